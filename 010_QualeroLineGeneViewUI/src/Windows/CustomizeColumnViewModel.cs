/*
 * Row model for one custom column name; the Name setter silently ignores values longer than 15
 * characters and keeps the previous name.
 */
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Windows {
    public class CustomizeColumnViewModel : ViewModelBase {
        private string name;

        public string Name {
            get { return name; }
			set {
				if (value != null && value.Length > 15 ) return;
				name = value;
				OnPropertyChanged("Name");
			}
        }

        public CustomizeColumnViewModel(string nm) {
			name = nm;
		}
    }
}
