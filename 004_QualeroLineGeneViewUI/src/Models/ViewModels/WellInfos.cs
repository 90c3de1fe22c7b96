/*
 * Builds the well table's rows from a plate view model, ordered by well index. It subscribes to
 * each well's Targets collection so that any target added or removed raises OnTargetAddedOrDelete,
 * but only while EventActive is true. The rows themselves are not rebuilt here.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;

    /// <summary>
    /// 孔表的行: 每个孔的每个靶标一行, 没有靶标的孔一行. 监视各孔的靶标增删.
    /// </summary>
    public class WellInfos : List<WellInfoViewModel>
    {
        /// <param name="isFilterEmptyWell">不列出没有检测任务的孔.</param>
        public WellInfos(PlateViewModel wells, bool isFilterEmptyWell)
        {
            // Wells of every row are flattened and sorted by WellIndex, so rows follow well
            // numbering rather than the row layout.
            foreach (WellViewModel well in wells.SelectMany(x => x.RowWells).OrderBy(x => x.WellIndex))
            {
                // Every well is subscribed, including empty wells left out by the filter. The
                // handler is not removed anywhere in this class.
                well.Targets.CollectionChanged += this.Targets_CollectionChanged;
                if (well.Targets.Count > 0)
                {
                    this.AddRange(well.Targets.Select(x => new WellInfoViewModel(well, x)));
                }
                else if (!isFilterEmptyWell)
                {
                    this.Add(new WellInfoViewModel(well, null));
                }
            }
        }

        /// <summary>
        /// 有孔增删了靶标 (EventActive 时).
        /// </summary>
        public event EventHandler OnTargetAddedOrDelete;

        /// <summary>
        /// 是否发出 OnTargetAddedOrDelete.
        /// </summary>
        public bool EventActive { get; set; }

        private void Targets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // EventActive starts false, so nothing is raised until a caller turns it on.
            if (this.EventActive && this.OnTargetAddedOrDelete != null)
            {
                this.OnTargetAddedOrDelete(this, EventArgs.Empty);
            }
        }
    }
}
