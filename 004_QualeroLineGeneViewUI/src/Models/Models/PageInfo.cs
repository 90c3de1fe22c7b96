using System.ComponentModel;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// One page of a navigation group. Checking it navigates the document's main page to
    /// PageUri.
    /// </summary>
    public class PageInfo : INotifyPropertyChanged
    {
        private bool isChecked;
        private bool visibility = true;

        public PageInfo(PageGroup ownerPageGroup)
        {
            this.OwnerPageGroup = ownerPageGroup;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public PageGroup OwnerPageGroup { get; private set; }

        /// <summary>
        /// The page class name plus ".xaml" (see UIConsts).
        /// </summary>
        public string PageUri { get; set; }

        public string PageTitle { get; set; }

        public string GroupKey { get; set; }

        /// <summary>
        /// The type name of the ExperimentViewModel part given to the page as its data context;
        /// null for pages that take none.
        /// </summary>
        public string DataContextKey { get; set; }

        public ItemPosition ItemPosition { get; set; }

        public bool IsChecked
        {
            get { return this.isChecked; }
            set
            {
                if (this.isChecked == value)
                    return;
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// False while the page's button is hidden.
        /// </summary>
        public bool Visibility
        {
            get { return this.visibility; }
            set
            {
                if (this.visibility == value)
                    return;
                this.visibility = value;
                this.OnPropertyChanged("Visibility");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
