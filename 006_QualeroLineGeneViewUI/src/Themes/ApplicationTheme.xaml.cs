using System.Windows;

namespace Qualero.LineGene.View.UI.Themes
{
    /// <summary>
    /// The resources of the program that code and views look up by key.
    /// </summary>
    public partial class ApplicationTheme : ResourceDictionary
    {
        public ApplicationTheme()
        {
            InitializeComponent();
        }
    }
}
