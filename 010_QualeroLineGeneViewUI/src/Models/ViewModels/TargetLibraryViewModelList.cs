/*
 * Turns detectors into one row per assay, ordered by detector and then by assay. Save writes the
 * rows, as they were edited, added, removed or reordered, back into the assay lists of their
 * detectors.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 靶标库的行: 各检测器的各检测.
    /// </summary>
    public class TargetLibraryViewModelList : ObservableCollection<TargetLibraryViewModel>
    {
        public TargetLibraryViewModelList(List<Dye> dyes, Detector detector)
            : this(dyes, new[] { detector })
        {
        }

        public TargetLibraryViewModelList(List<Dye> dyes, IEnumerable<Detector> detectors)
        {
            foreach (Detector detector in detectors)
            {
                foreach (Assay assay in detector.Assays)
                {
                    // Each row keeps both its detector and its assay, so Save can put the rows
                    // back into groups after the collection has been changed.
                    this.Add(new TargetLibraryViewModel(dyes, detector, assay));
                }
            }
        }

        /// <summary>
        /// 各行所属的检测器 (按出现顺序).
        /// </summary>
        public IEnumerable<Detector> CurrentDetectors()
        {
            // Distinct keeps the first time each detector appears, so detectors come in the order
            // of their first row. A detector that no longer has any row is not returned.
            return this.Select(x => x.Detector).Distinct();
        }

        /// <summary>
        /// 各检测器的检测与列表中的行一致 (同一顺序).
        /// </summary>
        public void Save()
        {
            // ToList takes the detectors before any assay list is cleared. Save does not touch a
            // detector that has no rows left, so its assays stay as they were.
            foreach (Detector detector in this.CurrentDetectors().ToList())
            {
                // Detectors are compared by reference. Each detector gets its assays in the order
                // its rows now have in the collection.
                var assays = this.Where(x => x.Detector == detector).Select(x => x.Assay).ToList();
                detector.Assays.Clear();
                foreach (Assay assay in assays)
                {
                    detector.Assays.Add(assay);
                }
            }
        }
    }
}
