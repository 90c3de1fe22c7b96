/*
 * Builds predicates that decide which fluorescence graph models a chart shows. A model must pass
 * the target selection test and then the well selection test. The standard-curve variant also
 * admits wells listed in importedWellIndex and rejects models without WellInfo. The filters
 * capture the selection arguments, so the lists are read when the predicate runs, not when it is
 * built.
 */
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.View.UI.Common
{
    public class FlrGraphFilterHelper
    {
        /// <summary>
        /// The inner target and well filters are rebuilt on each call of the returned predicate.
        /// The well test runs only after the target test passes.
        /// </summary>
        public static Func<FlrGraphModel, bool> getGraphFilter(TargetSelectItem selectedItem, IList<WellViewModel> SelectedWell)
        {
            Func<FlrGraphModel, bool> FGVM_Filter = (fgvm => {
                var singleChartFilter = GetTargetSelectFilter(selectedItem);
                if (!singleChartFilter(fgvm)) return false;

                var wellFilter = GetWellSelectFilter(SelectedWell);
                return wellFilter(fgvm);
            });
            return FGVM_Filter;
        }

        /// <summary>
        /// FGVM_Filter for Std. Here the Std choosed then they always show.
        /// </summary>
        public static Func<FlrGraphModel, bool> getGraphFilterForStdCurve(TargetSelectItem selectedItem, IList<WellViewModel> SelectedWell,List<int> importedWellIndex)
        {
            Func<FlrGraphModel, bool> FGVM_Filter = (fgvm => {
                var singleChartFilter = GetTargetSelectFilter(selectedItem);
                if (!singleChartFilter(fgvm))
                    return false;
                if (fgvm.WellInfo == null)
                    return false;
                var wellFilter = GetWellSelectFilter(SelectedWell);
                // Example: the selected wells are 1 and 2, and importedWellIndex holds 5. A model
                // on well 5 that passes the target test is still shown.
                return wellFilter(fgvm) || (importedWellIndex != null && importedWellIndex.Contains(fgvm.WellInfo.WellIndex));
            });
            return FGVM_Filter;
        }

        /// <summary>
        /// Rules: a null or IsAll selection passes every model. An assay selection passes models
        /// with no Assay. When both assay names are blank, it compares detector name and dye name;
        /// otherwise it compares detector name and assay name. Any other selection passes models
        /// with no Assay, or a detector selection whose detector name matches.
        /// </summary>
        public static Func<FlrGraphModel, bool> GetTargetSelectFilter(TargetSelectItem selectedItem)
        {
            System.Func<FlrGraphModel, bool> func = fgvm => {
                bool passed = false;
                if (selectedItem == null)
                {
                    passed = true;
                }
                else
                {
                    if (selectedItem.IsAll) passed = true;
                    else if (selectedItem.IsAssay)
                    {
                        //（用于隐藏Absolute等实验的BaselineWell的Text那个曲线）
                        if (fgvm.Assay == null)
                        {
                            passed = true;
                        }
                        else
                        {
                            //For Absolute SNP，Allele1和Allele2项目名称为空
                            if (string.IsNullOrWhiteSpace(fgvm.Assay.Name) && string.IsNullOrWhiteSpace(selectedItem.Assay.Name))
                            {
                                passed = ((fgvm.Assay.Detector.Name == selectedItem.Assay.Detector.Name) &&
                                (fgvm.Assay.DyeName == selectedItem.Assay.DyeName));
                            }
                            else
                            {
                                passed = ((fgvm.Assay.Detector.Name == selectedItem.Assay.Detector.Name) &&
                            (fgvm.Assay.Name == selectedItem.Assay.Name));
                            }
                        }
                        
                    }
                    else if (fgvm.Assay == null || (selectedItem.IsDetector && fgvm.Assay.Detector.Name == selectedItem.Detector.Name))
                    {
                        passed = true;
                    }
                }
                return passed;
            };
            return func;
        }

        /// <summary>
        /// A null or empty well list passes every model. Otherwise the model passes only if its
        /// WellIndex equals a selected well's index, and WellInfo must then be non-null.
        /// </summary>
        public static Func<FlrGraphModel, bool> GetWellSelectFilter(IList<WellViewModel> SelectedWell)
        {
            System.Func<FlrGraphModel, bool> func = fgvm => {
                bool passed = false;
                if (SelectedWell == null || SelectedWell.Count == 0)
                {
                    passed = true;
                }
                else
                {
                    foreach (var well in SelectedWell)
                    {
                        if (fgvm.WellInfo.WellIndex == well.WellIndex)
                        {
                            passed = true;
                            break;
                        }
                    }
                }
                return passed;
            };
            return func;
        }
    }
}
