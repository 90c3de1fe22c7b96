/*
 * Wraps SampleAssayValueProvider so that some report columns return null. One set of hidden
 * columns is chosen once from the experiment type and analysis settings. Ct and calculated
 * concentration are also hidden for any sample–assay pair whose Ct value is empty or "0".
 * SetSampleAssay must run before GetColumnValue so that the per-pair list matches the current
 * pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.Impl
{
  public class FilterSampleAssayValueProvider : SampleAssayValueProvider
  {

    private List<string> cachedFilters = new List<string>();
    private List<string> byCtCachedFilters = new List<string>();
    private ColumnDef ctColumn=null;
    public FilterSampleAssayValueProvider(Experiment exper) : base(exper)
    {
      InitilizeFilterColumns();
      // The Ct column is looked up among query-category columns; if it is absent, per-pair
      // filtering never happens.
      ctColumn=Exper.ColumnSetting.GetColumns(ColumnHelper.Categoies.Query).FirstOrDefault(x=>x.Name==KnownColumns.Ct);
    }
    public override void SetSampleAssay(Sample sample, Assay assay)
    {
      base.SetSampleAssay(sample, assay);
      if (ctColumn != null)
      {
        // Cleared on every call so a filter from the previous pair does not carry over.
        // base.GetColumnValue is used so this class's own filtering does not affect the Ct check.
        byCtCachedFilters.Clear();
        var ctValue = base.GetColumnValue(ctColumn);
        if (string.IsNullOrEmpty(ctValue)||ctValue=="0")
        {
          byCtCachedFilters.Add(KnownColumns.Ct);
          byCtCachedFilters.Add(KnownColumns.CalculatedConcentration);
        }
      }
    }
    private void InitilizeFilterColumns()
    {
      if (((Exper.Properties.ExperimentType == ExperimentType.AbsoluteQuanPooled) || (Exper.Properties.ExperimentType == ExperimentType.RelativeQuantification))
           || ((Exper.Properties.ExperimentType == ExperimentType.Qualitative) && (Exper.AnalysisSetting2.DefaultNegativeJudgementSetting.Judgement == NegativeJudgementTargets.Both)))
        cachedFilters.Add(KnownColumns.ReferenceConcentration);
      if ((Exper.Properties.ExperimentType == ExperimentType.AbsoluteQuanPooled) ||
             ((Exper.Properties.ExperimentType == ExperimentType.RelativeQuantification) && (Exper.Analysis.Setting.RqSetting.Algorithm == RqAnalysisAlgorithm.DeltaDeltaCt)))
        cachedFilters.Add(KnownColumns.CalculatedConcentration);
    }
    public override string GetColumnValue(ColumnDef column)
    {
      // Filtered columns and empty strings both come back as null.
      if (cachedFilters.Contains(column.Name) || byCtCachedFilters.Contains(column.Name))
        return null;
      var value = base.GetColumnValue(column);
      if (string.IsNullOrEmpty(value))
        return null;
      return value;
    }
  }
}
