/*
 * Supplies the field values for the custom1 inspection sheets. The constructor keeps only the
 * printed custom1 report items, loads the cached per-sample kit results and the custom1 config,
 * and starts with every configured kit name. SetCurrentInspectionSheet selects one report by index
 * and finds its sample. It then rebuilds a map from report field names to each kit's gene type,
 * medication and metabolism velocity, writing "FALSE" when the kit has no result or the value is
 * null. GetDataFieldValue answers from that map first and falls back to the base provider, so
 * SetKitNames only takes effect from the next SetCurrentInspectionSheet call.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;
using Qualero.LineGene.Services.CustomReport201604;

namespace Qualero.LineGene.Services.Reports
{
    /// <summary>
    /// 报告常量测试接口实现
    /// </summary>
    internal class Custom1InspectionSheetValueProvider : BaseInspectionSheetValueProvider
    {
        private readonly Custom1ReportConfig _config;
        /// <summary>
        /// Holds printed items only, so the index given to SetCurrentInspectionSheet must be below
        /// InspectionSheetCount.
        /// </summary>
        private readonly IList<ExperReportItem> _reports = null;
        /// <summary>
        /// Rebuilt on every SetCurrentInspectionSheet call by filtering _sampleKitResults on the
        /// current sample id.
        /// </summary>
        private List<CrSampleKitResult> _currentKitResults = null;  // 当前样本的检测试剂结果列表
        private readonly List<CrSampleKitResult> _sampleKitResults = null;

        /// <summary>
        /// Keys come from ConvertToNameInReport for each kit and property, giving three keys per
        /// kit; the map is cleared and refilled for each sheet.
        /// </summary>
        private readonly Dictionary<string, string> _custom1Fields = null;
        private List<string> _kitNames = null;
        /// <summary>
        /// Values already in _custom1Fields keep the old kit list until the next
        /// SetCurrentInspectionSheet call.
        /// </summary>
        public void SetKitNames(List<string> kitNames)
        {
            _kitNames = kitNames;
        }

        public Custom1InspectionSheetValueProvider(Experiment exper)
            : base(exper)
        {
            _reports = exper.Report.Custom1Items.Where(x => x.IsPrinted.GetValueOrDefault()).ToList();
            InspectionSheetCount = _reports.Count;
            _sampleKitResults = Custom1ReportHelper.GetCachedSampleKitResults(exper);
            _config = Custom1ReportHelper.GetCustom1ReportConfig(exper);
            // Every kit of the config until SetKitNames narrows the list to a template's kits.
            _kitNames = _config.Kits.Select(x => x.Name).ToList();
            _custom1Fields = new Dictionary<string, string>();
        }

        /// <summary>
        /// 设置当前图像报告，以便正确接口方法返回数据
        /// </summary>
        /// <param name="index"></param>
        public override void SetCurrentInspectionSheet(int index)
        {
            CurrentReport = _reports[index];
            // First throws if no sample of the experiment has the report's sample id.
            CurrentSample = Exper.Samples.First(x => x.SampleId == CurrentReport.SampleId);
            _currentKitResults = _sampleKitResults.Where(x => x.SampleId == CurrentReport.SampleId).ToList();

            // Clearing stops fields of kits from the previous sheet from surviving when the kit
            // list has changed.
            _custom1Fields.Clear();
            foreach (string kitName in _kitNames)
            {
                // Only the first result with a matching kit name is used.
                var item = _currentKitResults == null ? null : _currentKitResults.FirstOrDefault(x => x.KitName == kitName);

                // For example, a kit with no result for this sample gets "FALSE" for all three of
                // its fields; if two kits map to the same report name, the later kit overwrites
                // the earlier one.
                _custom1Fields[Custom1ReportHelper.ConvertToNameInReport(_config, kitName, "GeneType")] = (item == null || item.Result == null || item.Result.GeneType == null ? "FALSE" : item.Result.GeneType);
                _custom1Fields[Custom1ReportHelper.ConvertToNameInReport(_config, kitName, "Medication")] = (item == null || item.Result == null || item.Result.Medication == null ? "FALSE" : item.Result.Medication);
                _custom1Fields[Custom1ReportHelper.ConvertToNameInReport(_config, kitName, "MetabolismVelocity")] = (item == null || item.Result == null || item.Result.MetabolismVelocity == null ? "FALSE" : item.Result.MetabolismVelocity);
            }
        }

        #region 常量数据获取
        public override string GetDataFieldValue(string name)
        {
            // Kit fields take priority over base fields that have the same name.
            if (_custom1Fields.ContainsKey(name)) // 测试结果
                return _custom1Fields[name];
            return base.GetDataFieldValue(name);
        }

        public override ColumnDef GetReportColumns(string name)
        {
            // Matches either the raw or the localized column name, and returns null when neither
            // matches.
            return Exper.ColumnSetting.GetAbsoluteReportColumns().FirstOrDefault(x => x.Name == name || x.GetLocalizedName() == name);
        }

        public override ColumnDef GetReportSettingColumns(string name)
        {
            return Exper.ColumnSetting.GetAbsoluteReportSettingColumns().FirstOrDefault(x => x.Name == name || x.GetLocalizedName() == name);
        }

        #endregion

        protected override ReportPrintSetting GetReportPrintSetting()
        {
            return Exper.Report.Custom1Setting;
        }

    }
}
