/*
 * Runs the analysis algorithm on an experiment and picks the algorithm by an AnalysisReason that
 * each public entry point supplies. The public methods fill in missing default settings or update
 * SNP cycle indices. They then all call the private Analyze, which switches the process working
 * directory to the executing assembly's folder for the duration of the run. _Analyze checks an
 * imported standard curve against the sampled cycle count and sets omitted wells' intensities to 1
 * while the algorithm runs. Afterwards it puts back a deep clone of the untouched raw data and, if
 * the imported curve is not in use, clears it.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Commons.Log;
using System.IO;
using System.Reflection;

namespace Qualero.LineGene.Services.Impl
{
  class DefaultAnalysisService : IAnalysisService
  {
    #region IAnalysisService 成员
    public void AutoAnalyze(Experiment exper)
    {
      // Unlike Analyze(exper), this always replaces the setting with defaults, so earlier user
      // changes are discarded before the PCR-reason analysis runs.
      exper.Analysis.Setting = AnalysisHelper.CreateDefaultAnalysisSetting(exper);

      Analyze(exper);
    }
    public CtAnalysisAlgInfo[] GetCtAlgorithmInfos(Experiment exper)
    {
      return AlgorithmManager.Analysis.GetCtAlgorithmInfos();
    }
    public void Analyze(Experiment exper)
    {
      // Settings are created only when missing. Melt assay settings are initialised separately
      // because an existing setting may lack them when melt results are present.
      if (exper.Analysis.Setting == null)
        exper.Analysis.Setting = AnalysisHelper.CreateDefaultAnalysisSetting(exper);
      if (exper.HasMeltResult() && exper.Analysis.Setting.MeltSetting.AssaySettings == null)
      {
        AnalysisHelper.InitializeDefaultMeltAnalysisSetting(exper.Analysis.Setting.MeltSetting,exper);
      }
      Analyze(exper, AnalysisReason.PcrAnalysisSettingChanged);
    }
    public void ExcuteForSnpCycleChanged(Experiment exper,int cycleIndex)
    {
      // Every detector receives the same cycle index before re-analysis.
      foreach (var detectorSetting in exper.Analysis.Setting.SnpSetting.DetectorSettings)
        detectorSetting.CycleIndex = cycleIndex;
      Analyze(exper, AnalysisReason.SnpCycleSettingChanged);
    }

    public void ExcuteForSnpSettingChanged(Experiment exper)
    {
      Analyze(exper, AnalysisReason.SnpDetectorSettingChanged);
    }

    public void ExcuteForMeltThresholdChanged(Experiment exper)
    {
      Analyze(exper, AnalysisReason.MeltAnalysisSettingChanged);
    }

    public void ExcuteForPrePostMeltRegionChanged(Experiment exper)
    {
      Analyze(exper, AnalysisReason.PrePostMeltRegionSettingChanged);
    }
    #endregion

    private static void Analyze(Experiment exper, AnalysisReason reason)
    {
      // The working directory is process-wide, so the old value is captured first and restored in
      // finally even when the algorithm throws.
      var oldpath = System.IO.Directory.GetCurrentDirectory();
      var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
       try
       {
         System.IO.Directory.SetCurrentDirectory(path);
         _Analyze(exper, reason);
       }
       finally
       {
         System.IO.Directory.SetCurrentDirectory(oldpath);

       }
    }
    private static void _Analyze(Experiment exper, AnalysisReason reason)
    {
      // For non-pooled experiments with quantification results and an imported standard curve
      // holding at least one assay, the raw-data entries in the used Ct stages must match the
      // curve's sampling cycle count. Otherwise analysis stops with a localized error before any
      // data is touched.
      if (exper.Properties.ExperimentType != ExperimentType.AbsoluteQuanPooled &&  exper.HasQuanResult())
      {
        if (exper.Analysis.Setting.StdCurveSetting.IsUsedImportedSetting)
        {
          if (exper.Analysis.Setting.StdCurveSetting.ImportedSetting.ImportedAssays.Count > 0)
          {
            var stages = exper.Analysis.Setting.CtSetting.UsedStages;
            var count = exper.RawData.Where(x => stages.Contains((int)x.StageIndex)).Count();
            if (count != exper.Analysis.Setting.StdCurveSetting.ImportedSetting.GetSamplingCycleCount())
            {
              throw new ApplicationException(I18nHelper.GetMessage("CannotAnalyzeBecauseOfImportedStdCurveNotSameSampleCount"));
            }
          }
        }
      }

      try
      {
        //当保存数据中包含了掩蔽数据时，需要将数据中的掩蔽数据设置为固定值，防止算法差异
        var raw = exper.RawData.DeepClone();
        // The clone is taken before this loop, so the overwritten values never reach it. Each
        // intensity row is indexed by well, and omitted wells get the fixed value 1 in both
        // processed and raw intensities.
        foreach (var rawFlrData in exper.RawData)
        {
          foreach (var intensitys in rawFlrData.Intensities)
          {
            for (int wellIndex = 0; wellIndex < exper.Plate.Wells.Count; wellIndex++)
            {
              if (exper.Plate.Wells[wellIndex].Omit)
                intensitys[wellIndex] = 1d;
            }
          }
          foreach (var intensitys in rawFlrData.RawIntensities)
          {
            for (int wellIndex = 0; wellIndex < exper.Plate.Wells.Count; wellIndex++)
            {
              if (exper.Plate.Wells[wellIndex].Omit)
                intensitys[wellIndex] = 1d;
            }
          }
        }
        try
        {
          // IsNeedAnalyzeAgain is cleared only when Execute returns normally.
          var algorithm = AlgorithmManager.Analysis.GetAlgorithm(reason);
          algorithm.Execute(exper);
          exper.Analysis.IsNeedAnalyzeAgain = false;
        }
        finally
        {
          //算法执行完后将掩蔽数据还原
          exper.RawData = raw;
        }
      }
      catch (Exception ex)
      {
        // The failure is logged and rethrown; the inner finally has already restored the raw data.
        LogManager.GetCurrentClassLogger().Error(ex);
        throw ex;
      }
      // After a successful analysis that did not use the imported curve, any imported curve data
      // is dropped.
      if (exper.Properties.ExperimentType != ExperimentType.AbsoluteQuanPooled && exper.HasQuanResult() 
        && !exper.Analysis.Setting.StdCurveSetting.IsUsedImportedSetting)
      {
        exper.Analysis.Setting.StdCurveSetting.ClearImportedSetting();
      }

    }
  }
}
