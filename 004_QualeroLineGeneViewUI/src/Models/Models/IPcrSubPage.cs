namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// A page shown inside a document's main page.
    /// </summary>
    public interface IPcrSubPage
    {
        IPcrMainPage MainPage { get; set; }

        /// <summary>
        /// The part of the experiment view model named by the page's DataContextKey.
        /// </summary>
        object Data_Context { get; set; }

        /// <summary>
        /// Called after the page has been shown.
        /// </summary>
        void PageNavigated();

        /// <summary>
        /// False keeps the page shown.
        /// </summary>
        bool RequireNavigateOut();

        /// <summary>
        /// False refuses to show the page.
        /// </summary>
        bool RequireNavigateIn();
    }
}
