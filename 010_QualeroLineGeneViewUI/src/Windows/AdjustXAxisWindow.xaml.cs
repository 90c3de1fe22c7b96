/*
 * Shows a dialog with one checkable row per configured channel, and after OK returns the
 * zero-based indices of the ticked rows in SelectedChannels. The first channel cannot be unticked,
 * because the row model's setter forces it back to true. A confirmed result therefore contains
 * index 0 whenever at least one channel is configured.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for AdjustXAxisWindow.xaml
    /// </summary>
    public partial class AdjustXAxisWindow
    {
        public byte[] SelectedChannels { get; private set; }

        private readonly ObservableCollection<_ViewModel> _viewModels;

        private class _ViewModel : ViewModelBase
        {
            public readonly byte ChannelIndex;
            /// <summary>
            /// Display is one-based: ChannelIndex 0 shows as "Channel 1".
            /// </summary>
            public string Channel { get { return string.Format("Channel {0}", ChannelIndex + 1); } }
            public bool Selected
            {
                get { return _selected; }
                set
                {
                    _selected = value;
                    if(ChannelIndex==0) _selected = true;
                    OnPropertyChanged("Selected");
                }
            }
            private bool _selected = false;

            public _ViewModel(byte channelIndex)
            {
                ChannelIndex = channelIndex;
            }
        }

        public AdjustXAxisWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _viewModels = new ObservableCollection<_ViewModel>();
            var channelCount = AppHelper.Config.GetValidChannelCount();
            for (byte i = 0; i < channelCount;i++ )
            {
                _viewModels.Add(new _ViewModel(i));
                // The setter only forces true when it is called, and the field starts false, so
                // this assignment is what makes channel 1 appear ticked when the dialog opens.
                if(i==0) _viewModels[0].Selected = true;
            }
            dgChannels.ItemsSource = _viewModels;
        }

        private void OKButtonClick(object sender, RoutedEventArgs e)
        {
            // Pushes any pending checkbox edit into the row models before Selected is read.
            dgChannels.CommitEdit();
            SelectedChannels = _viewModels.Where(x => x.Selected).Select(x => x.ChannelIndex).ToArray();
            DialogResult = true;
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
