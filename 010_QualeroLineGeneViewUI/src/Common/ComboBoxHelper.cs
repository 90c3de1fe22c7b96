/*
 * Fills a target-selection combo box from an experiment's detectors and the assays used on its
 * plate, then restores the previous choice. Both public methods go through
 * _BindTargetSelectComboBox. The run variant forces assays in and, when a passive reference dye is
 * named, appends the reference-dye detector and its first assay. Each item is a T wrapping a
 * detector, an assay, or the whole detector list as an All entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using T = Qualero.LineGene.View.Models.Models.TargetSelectItem;


namespace Qualero.LineGene.View.UI.Common
{
    public static class ComboBoxHelper
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        public static void BindTargetSelectComboBox(ComboBox box, Experiment exper, bool includeAssay = true)
        {
            _BindTargetSelectComboBox(box, exper, includeAssay, forRun: false);
        }

        public static void BindTargetSelectComboBoxForRun(ComboBox box, Experiment exper)
        {
            _BindTargetSelectComboBox(box, exper, includeAssay: true, forRun: true);
        }

        private static void _BindTargetSelectComboBox(ComboBox box, Experiment exper, bool includeAssay, bool forRun)
        {
            // Read before ItemsSource is replaced, so the old choice can be matched by kind
            // against the new items.
            var selectedItem = (T)box.SelectedItem;

            List<T> itemsSource = new List<T>();

            List<Assay> usedAssays = exper.Plate.GetUsedAssays().ToList();
            List<Detector> usedDetectors = exper.Detectors.ToList();

            // 实验页面的选择样本/检测器 comboBox 不显示内参染料
            if (forRun && !string.IsNullOrEmpty(exper.Properties.PassiveReferenceDyeName))
            {
                usedDetectors = exper.Detectors.ToList();
                var referenceDyeDetector = exper.GetReferenceDyeDetector();
                // 添加一个假 Assay 目的是让 ViewModel 里获得一个 PassiveReferenceDye 类型（见 ResultPlateUtilBase.GetPolyLinesByDyes 。）
                usedAssays.Add(referenceDyeDetector.Assays[0]);
                usedDetectors.Add(referenceDyeDetector);
            }

            int detectorCount = 0;
            foreach (var detector in usedDetectors)
            {
                // Detectors without any used assay add no item and do not count toward the All
                // entry.
                if (usedAssays.Any(x => x.Detector == detector))
                {
                    detectorCount++;
                    var assays = usedAssays.Where(x => x.Detector == detector).ToArray();
                    // A detector with several assays, or any detector when assays are excluded,
                    // gets its own item, followed by its assays if they are included. A detector
                    // with exactly one assay appears only as that assay. Example: A with a1 and
                    // a2, plus B with b1, gives A, a1, a2, b1, with All inserted in front.
                    if (assays.Count() > 1 || !includeAssay)
                    {
                        itemsSource.Add(new T(detector));

                        if (includeAssay)
                        {
                            foreach (var assay in assays)
                            {
                                itemsSource.Add(new T(assay));
                            }
                        }
                    }
                    else
                    {
                        itemsSource.Add(new T(assays[0]));
                    }
                }
            }
            if (detectorCount > 1) //一个detector处理插入特殊的'All'项
                itemsSource.Insert(0, new T(usedDetectors));

            box.DisplayMemberPath = "Text";
            box.SelectedValuePath = "Value";
            box.ItemsSource = itemsSource;

            // Matching is by kind; if the new list has no equal entry, FirstOrDefault returns null
            // and the box ends with no selection.
            if (selectedItem != null)
            {
                // 切换到其他试验时选择合适的值。
                if (selectedItem.IsAll)
                    box.SelectedItem = itemsSource.FirstOrDefault(x => x.IsAll);
                else if (selectedItem.IsDetector)
                    box.SelectedItem = itemsSource.FirstOrDefault(x => x.Detector == selectedItem.Detector);
                else
                    box.SelectedItem = itemsSource.FirstOrDefault(x => x.Assay == selectedItem.Assay);
            }
        }
    }
}
