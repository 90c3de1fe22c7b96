using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// One navigation group (tab) of a document: setup, run, analysis or report, with its pages.
    /// </summary>
    public class PageGroup : INotifyPropertyChanged
    {
        private bool isSelected;
        private bool groupVisibility = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public string GroupTitle { get; set; }

        /// <summary>
        /// Unique per built group; the pages of the group carry the same key.
        /// </summary>
        public string GroupKey { get; set; }

        /// <summary>
        /// One of the UIConsts.GroupName_ values.
        /// </summary>
        public string GroupName { get; set; }

        public ICollection<PageInfo> Pages { get; set; }

        /// <summary>
        /// An element shown beside the pages while the group is current (e.g. analysis buttons).
        /// </summary>
        public UIElement OtherElement { get; set; }

        /// <summary>
        /// True while the group's tab is the selected one.
        /// </summary>
        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                if (this.isSelected == value)
                    return;
                this.isSelected = value;
                this.OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// False while the group's tab is hidden.
        /// </summary>
        public bool GroupVisibility
        {
            get { return this.groupVisibility; }
            set
            {
                if (this.groupVisibility == value)
                    return;
                this.groupVisibility = value;
                this.OnPropertyChanged("GroupVisibility");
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
