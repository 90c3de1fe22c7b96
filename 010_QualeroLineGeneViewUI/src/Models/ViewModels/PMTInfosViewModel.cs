/*
 * Holds edit copies of channel sensitivities as a list with one row per PMTInfo, in collection
 * order. Rows change only their own copy; HasChanged compares each copy with its PMTInfo and Save
 * writes every copy back.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 各通道光电倍增管灵敏度的编辑副本 (每个通道一行): Save 时写回.
    /// </summary>
    public class PMTInfosViewModel : List<PMTInfosViewModel.PMTInfoViewModel>
    {
        public PMTInfosViewModel(PMTInfoCollection infos)
        {
            // Channel numbers come from the position: the first info is channel 1, the third is
            // channel 3.
            this.AddRange(infos.Select((x, i) => new PMTInfoViewModel(i + 1, x)));
        }

        public bool HasChanged()
        {
            return this.Any(x => x.Sensitivity != x.Info.Sensitivity);
        }

        public void Save()
        {
            foreach (PMTInfoViewModel item in this)
            {
                // Every row is written, changed or not.
                item.Info.Sensitivity = item.Sensitivity;
            }
        }

        /// <summary>
        /// 一个通道的灵敏度 (100 表示 1 倍).
        /// </summary>
        public class PMTInfoViewModel : ViewModelBase
        {
            private int sensitivity;

            public PMTInfoViewModel(int channel, PMTInfo info)
            {
                this.Channel = channel;
                this.Info = info;
                this.sensitivity = info.Sensitivity;
            }

            /// <summary>
            /// 通道, 从 1 开始.
            /// </summary>
            public int Channel { get; private set; }

            public int Sensitivity
            {
                get { return this.sensitivity; }
                set
                {
                    this.sensitivity = value;
                    this.OnPropertyChanged("Sensitivity");
                }
            }

            /// <summary>
            /// The wrapped info, read by the outer list's HasChanged and Save.
            /// </summary>
            internal PMTInfo Info { get; private set; }
        }
    }
}
