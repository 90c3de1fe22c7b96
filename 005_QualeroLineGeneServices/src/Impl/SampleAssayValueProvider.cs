/*
 * Supplies report column values for one sample–assay pair of an experiment. SetSampleAssay finds
 * the matching report item, its AQ assay entry by channel, and the quantification result by sample
 * and channel. GetColumnValue then resolves a column in a fixed order of sources: reference
 * concentration from the AQ entry, report item input the editor allows, the sample's own
 * properties, and report print settings. Anything still unresolved is computed from results, plate
 * and experiment in GetColumnValue2. An empty string from one source falls through to the next.
 */
using System;
using System.Linq;
using System.Text;
using Qualero.LineGene.Models;
using System.IO;

namespace Qualero.LineGene.Services.Impl
{
  public class SampleAssayValueProvider : ISampleAssayValueProvider
  {
    private readonly Experiment _exper;
    private readonly ReportPrintSetting _reportSetting;
    private Sample _sample;
    private Assay _assay;
    private ExperReportItem _detectorReport;
    private CtScResult _quanResult;
    private AqReportAssayItem _aqAssay;
    private SampleReportEditor _sampleReportEditor;
    protected Assay CurrentAssay { get { return _assay; } }
    protected Experiment Exper { get { return _exper; } }
    public SampleAssayValueProvider(Experiment exper)
    {
      _exper = exper;
      _reportSetting = exper.Report.Setting;
      // The editor decides which columns accept per-item input and exists only for qualitative and
      // pooled absolute quantification experiments. For any other type, report item properties are
      // never consulted.
      if (exper.Properties.ExperimentType == ExperimentType.Qualitative || exper.Properties.ExperimentType == ExperimentType.AbsoluteQuanPooled)
      {
        _sampleReportEditor = new SampleReportEditor(exper);
      }
    }
    public virtual void SetSampleAssay(Sample sample, Assay assay)
    {
      _sample = sample;
      _assay = assay;
      // Each lookup may yield null, and later code checks these fields before use. The AQ entry is
      // reset to null so that no stale value remains from a previous pair.
      _detectorReport = _exper.Report.Items.FirstOrDefault(x => x.SampleId == _sample.SampleId && x.DetectorName == _assay.Detector.Name);
      if (_detectorReport != null)
      {
        _aqAssay = _detectorReport.AqAssays.FirstOrDefault(x => x.ChannelIndex == assay.ChannelIndex);
      }
      else
      {
        _aqAssay = null;
      }
      _quanResult = _exper.Analysis.Result.ScResults.FirstOrDefault(x => x.SampleId == _sample.SampleId && x.ChannelIndex == _assay.ChannelIndex);
    }
    public virtual string GetColumnValue(ColumnDef column)
    {
      string value = null;
      if (_aqAssay != null)
      {
        if (column.Name == KnownColumns.ReferenceConcentration)
        {
          // When the AQ entry is judged by Ct, reference concentration returns null without trying
          // any other source.
          if (_aqAssay.IsJudgeByCt)
            return null;
          return ConcentrationHelper.Format( _aqAssay.ReferenceValue);
        }
      }
      if (_detectorReport != null && _sampleReportEditor != null && _sampleReportEditor.CanInput(column.Name))
      {
        //获得当前检测项内设定的参数
        value = _detectorReport.Properties.Get(column.Name);
        if (!string.IsNullOrEmpty(value))
          return value;
      }
      //获得当前样本内设定的参数
      value = _sample.Get(column.Name);
      if (!string.IsNullOrEmpty(value))
        return value;

      //获得报告打印参数配置界面中的相关信息
      if (_reportSetting != null)
      {
        value = _reportSetting.Properties.Get(column.Name);
        if (!string.IsNullOrEmpty(value))
          return value;
      }
      return GetColumnValue2(column);
    }

    private string GetColumnValue2(ColumnDef column)
    {
      if (column.Name == KnownColumns.Ct)
      {
        if (_quanResult != null)
          return _quanResult.CtMean.ToString("0.##");
      }
      else if (column.Name == KnownColumns.CalculatedConcentration)
      {
        if (_quanResult != null)
          return ConcentrationHelper.Format(_quanResult.ConcentrationMean);
      }
      else if (column.Name == KnownColumns.TestItem)
      {
        return _assay.Detector.Name;
      }
      else if (column.Name == KnownColumns.Fluorescence)
      {
        // Selects non-omitted wells of this sample whose tasks include this assay. Each well's
        // intensities become a comma list with one decimal, wells are joined by semicolons
        // ("1.2,3.4;5.6,7.8"), and the channel is made zero-based for the lookup.
        var wells = _exper.Plate.Wells.Where(
          (x) => !x.IsOmitted() && x.SampleId == _sample.SampleId
           && x.Tasks.Any(task => task.Assays.Contains(_assay))).ToArray();
        var sb = new StringBuilder();
        foreach (var well in wells)
        {
          var datas = _exper.Analysis.CtData.GetIntensities(_assay.Dye.Channel - 1, (int)well.WellIndex);
          if (sb.Length > 0)
            sb.Append(";");
          sb.Append(string.Join(",", datas.Select(x => x.ToString("0.#"))));

        }
        return sb.ToString();
      }
      else if (column.Name == KnownColumns.Dye)
      {
        return _assay.DyeName;
      }
      else if (column.Name == KnownColumns.FileName)
      {
        if (!string.IsNullOrEmpty(_exper.FileName))
        {
          return System.IO.Path.GetFileName(_exper.FileName);
        }
        return null;
      }
      else if (column.Name == KnownColumns.StandardConcentration)
      {
        // Known concentration is shown only without a quantification result. It comes from the
        // first well of the sample whose task for this assay is of type CF with a positive
        // concentration.
        if ( _quanResult == null) //标准品或质控品CF
        {
          var well = _exper.Plate.Wells.FirstOrDefault((x) => x.SampleId == _sample.SampleId);
          var task = well.Tasks.FindAssayTask(_assay);
          if (task != null && task.TaskType == AssayTaskType.CF && task.KnownConcentration > 0)
            return ConcentrationHelper.Format(task.KnownConcentration);
        }
        return null;
      }
      else if (column.Name == KnownColumns.ConcentrationUnit)
      {
        if (!string.IsNullOrEmpty(_exper.Properties.ConcentrationUnit))
          return _exper.Properties.ConcentrationUnit;
        // If the experiment sets no unit, the first entry of the localized comma-separated unit
        // list is used.
        return I18nHelper.GetMessage("ConcentrationUnits").Split(',').First();
      }
      else if (column.Name == KnownColumns.Assay)
      {
        if (_exper.Properties.ExperimentType == ExperimentType.Qualitative)
          return _assay.Name;
        return null;
      }
      else if (column.Name == KnownColumns.AqConclusion||column.Name==KnownColumns.ConcentrationConclusion)
      {
        // Conclusions are returned only for qualitative experiments that have an AQ entry.
        if (_exper.Properties.ExperimentType == ExperimentType.Qualitative)
        {
          if (_aqAssay != null)
          {
            return I18nHelper.GetEnumText(_aqAssay.Conclusion);
          }
        }
        return null;
      }
      return null;
    }
  }
}
