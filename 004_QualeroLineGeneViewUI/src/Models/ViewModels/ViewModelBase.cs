/*
 * Supplies the PropertyChanged event that the view models raise by property name through
 * OnPropertyChanged.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.ComponentModel;

    /// <summary>
    /// 视图模型的基类: 属性改变通知.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // a null delegate.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
