/*
 * Holds the experiment, its file name and the two graph settings for the consolidated report,
 * builds the list of report items the experiment supports, and turns a selection of item types
 * into a FixedDocument. Document creation goes through one ConsolidatedReportDocumentManager made
 * on the first CreateDocument call and kept afterwards, so its control cache and setting snapshots
 * last across documents. The manager receives the model and file name only when it is created, so
 * ExperModel and ExperFileName need to be set before the first document, while the settings are
 * copied to it on every call.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.View.UI.ConsolidatedReports
{
    /// <summary>
    /// 综合报告单辅助类.
    /// </summary>
    internal class ConsolidatedReportHelper
    {
        private ExperimentViewModel _experModel;
        private string _experFileName;
        private readonly IList<ConsolidatedReportItem> _reportItems;

        /// <summary>
        /// Null until the first CreateDocument; the change checks treat that as changed, since no
        /// graph has been built yet.
        /// </summary>
        private ConsolidatedReportDocumentManager _docMgr;


        /// <summary>
        /// 当前的实验模型.
        /// </summary>
        public ExperimentViewModel ExperModel { get { return _experModel; } set { _experModel = value; } }

        /// <summary>
        /// 当前的实验文件名称.
        /// </summary>
        public string ExperFileName { get { return _experFileName; } set { _experFileName = value; } }

        /// <summary>
        /// 当前的实验.
        /// </summary>
        public Qualero.LineGene.Models.Experiment Exper { get { return this.ExperModel.Experiment; } }

        /// <summary>
        /// 扩增曲线设置
        /// </summary>
        public AmpCurveSettingViewModel AmpCurveSetting { get; set; }
            
        public bool IsAmpCurveSettingChanged()
        {
            if (_docMgr == null) return true;
            else return _docMgr.IsAmpCurveSettingChanged();
        }

        public RqCurveSettingViewModel RqCurveSetting { get; set; }

        public bool IsRqCurveSettingChanged()
        {
            if (_docMgr == null) return true;
            else return _docMgr.IsRqCurveSettingChanged();
        }


        /// <summary>
        /// 初始化ConsolidatedReportHelper类的新实例.
        /// </summary>
        public ConsolidatedReportHelper()
        {
            _reportItems = new List<ConsolidatedReportItem>();
        }

        /// <summary>
        /// 获取报表子项目.
        /// </summary>
        /// <returns>报表子项目集合.</returns>
        public IEnumerable<ConsolidatedReportItem> GetReportItems()
        {
            // The list is built once from the experiment present at the first call and then
            // reused; later changes to ExperModel do not alter it.
            if (_reportItems.Count == 0)
            {
                var items = GetReportItems(this.Exper);
                foreach (var item in items) _reportItems.Add(item);
            }
            return _reportItems;
        }

        public void Print(System.Windows.Controls.DocumentViewer docViewer)
        {
            docViewer.Print();
        }

        /// <summary>
        /// 创建文档.
        /// </summary>
        /// <param name="itemTypes">报告单子项类型的集合.</param>
        /// <returns>文档.</returns>
        public System.Windows.Documents.FixedDocument CreateDocument(IEnumerable<ConsolidatedReportItemType> itemTypes, bool isSizeTest = false)
        {
            if (_docMgr == null)
                _docMgr = new ConsolidatedReportDocumentManager(_experModel, _experFileName);
            // Copied before each build so the manager compares its snapshots with the caller's
            // latest settings.
            _docMgr.AmpCurveSetting = AmpCurveSetting;
            _docMgr.RqCurveSetting = RqCurveSetting;
            return _docMgr.CreateDocument(itemTypes, isSizeTest);
        }

        /// <summary>
        /// Builds a size-test document that puts the detector, run program and plate plot each on
        /// an unbounded page of its own.
        /// </summary>
        public System.Windows.Documents.FixedDocument CreateDocumentForNeedActualHeight()
        {
            var itemTypes = new List<ConsolidatedReportItemType>();
            itemTypes.Add(ConsolidatedReportItemType.Detector);
            itemTypes.Add(ConsolidatedReportItemType.RunProgram);
            itemTypes.Add(ConsolidatedReportItemType.PlotPlate);
            return this.CreateDocument(itemTypes, true);
        }


        /// <summary>
        /// 获取报告单子项目.
        /// </summary>
        /// <param name="exper">当前实验.</param>
        /// <returns>实验子项目集合.</returns>
        private static IEnumerable<ConsolidatedReportItem> GetReportItems(Experiment exper)
        {
            // Items are listed in this order; five base items are always present, and sample,
            // quantitative and melt items depend on the experiment's content and type.
            var result = new List<ConsolidatedReportItem>();
            result.Add(CreateItem(ConsolidatedReportItemType.ExperimentBaseInfo, false, true));
            result.Add(CreateItem(ConsolidatedReportItemType.RunProgram, true, true));
            result.Add(CreateItem(ConsolidatedReportItemType.Detector, true, true));
            result.Add(CreateItem(ConsolidatedReportItemType.PlotPlate, true, true));
            result.Add(CreateItem(ConsolidatedReportItemType.TablePlate, true, true));

            if (exper.Samples.Count > 0)
                result.Add(CreateItem(ConsolidatedReportItemType.Sample, true, true));

            if (exper.HasQuanResult())
            {
                result.Add(CreateItem(ConsolidatedReportItemType.AmpCurve, true, true));
                result.Add(CreateItem(ConsolidatedReportItemType.TableQuanResult, true, true));
                // The standard curve needs at least one standard result with more than one valid
                // standard.
                if (exper.Analysis.Result.StandardResults.Where(x => x.NumberOfValidStandard > 1).Count() > 0)
                    result.Add(CreateItem(ConsolidatedReportItemType.StandardCurve, true, true));
                // SNP and relative-quantity items are mutually exclusive and only offered when
                // quantitative results exist.
                if (exper.Properties.ExperimentType == ExperimentType.SnpTypingQuant)
                {
                    result.Add(CreateItem(ConsolidatedReportItemType.PlotSnpResult, true, true));
                    result.Add(CreateItem(ConsolidatedReportItemType.TableSnpResult, true, true));
                }
                else if (exper.Properties.ExperimentType == ExperimentType.RqAnalysis)
                {
                    result.Add(CreateItem(ConsolidatedReportItemType.PlotRelativeResult, true, true));
                    result.Add(CreateItem(ConsolidatedReportItemType.TableRelativeResult, true, true));
                }
            }

            if (exper.HasMeltResult())
            {
                result.Add(CreateItem(ConsolidatedReportItemType.MeltingCurve, true, true));
                result.Add(CreateItem(ConsolidatedReportItemType.DerivativeMeltingCurve, true, true));
                result.Add(CreateItem(ConsolidatedReportItemType.MeltResult, true, true));
                // HRM graphs are added only for HRM experiments that also have melt results.
                if (exper.Properties.ExperimentType == ExperimentType.Hrm)
                {
                    result.Add(CreateItem(ConsolidatedReportItemType.HRMAlignedResult, true, true));
                    result.Add(CreateItem(ConsolidatedReportItemType.HRMDifferenceResult, true, true));
                }
            }
            return result;
        }

        /// <summary>
        /// Every item is constructed as selected; the display text uses the same localized key as
        /// the page titles in the document manager.
        /// </summary>
        private static ConsolidatedReportItem CreateItem(ConsolidatedReportItemType itemType, bool selectable, bool selected = true)
        {
            var result = new ConsolidatedReportItem(true, selectable);
            result.ItemType = itemType;
            result.Text = I18nHelper.GetMessage("ConsolidatedReportItemType." + itemType.ToString());
            return result;
        }
    }

    /// <summary>
    /// 综合报告单子项类.
    /// </summary>
    internal class ConsolidatedReportItem
    {
        private bool _isSelected = false;

        /// <summary>
        /// 获取或设置子项的类型.
        /// </summary>
        public ConsolidatedReportItemType ItemType { get; set; }

        /// <summary>
        /// 获取或设置子项的显示文本.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// 获取或设置子项是否被选中.
        /// </summary> 
        public bool IsSelected
        {
            get { return _isSelected; }
            set { if (IsSelectable) _isSelected = value; }
        }

        /// <summary>
        /// 报告子项是否可以被选中.
        /// </summary>
        public readonly bool IsSelectable = true;

        /// <summary>
        /// 构造函数.
        /// </summary>
        public ConsolidatedReportItem(bool selected, bool selectable)
        {
            _isSelected = selected;
            this.IsSelectable = selectable;
        }
    }
}
