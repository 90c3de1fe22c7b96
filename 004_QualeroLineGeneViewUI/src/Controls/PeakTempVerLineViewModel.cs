/*
 * Holds one bindable string Value and raises PropertyChanged through the base class on every set,
 * even when the value has not changed.
 */
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    public class PeakTempVerLineViewModel : ViewModelBase
    {
        private string _value;

        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged("Value");
            }
        }
    }
}
