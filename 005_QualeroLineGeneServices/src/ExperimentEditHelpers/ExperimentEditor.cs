/*
 * Builds and edits PCR experiments. It creates new experiments with default programs, detectors,
 * samples and colours, and derives special calibration experiments (baseline, crosstalk, reference
 * gain, well calibration) from an absolute-quantification base. Before a run,
 * PrepareRunAndValidate attaches instrument data, loads gain and calibration files for the
 * instrument's serial number, fixes cycle counts for measurement purposes, and returns either a
 * failure message or success with warnings. After analysis, the three Prepare*Reports methods
 * rebuild the report item lists, keeping print flags and settings from items that already existed.
 * AutoDecideAbsoluteQuanAssayConclusion then sets each assay's positive/negative conclusion.
 * ImportSetup copies chosen parts of another experiment, but only after every check for the chosen
 * parts has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Commons.Utils;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.DAL;
using Qualero.LineGene.Models;
using System.IO;
using System.Drawing;
using Qualero.LineGene.Common.Utils;
using Qualero.LineGene.Services.CalibrationAnalysisHelpers;
using Qualero.LineGene.Services.CustomReport201604;
using Qualero.LineGene.Models.CustomConfig;
using Qualero.LineGene.Algorithms.QuantifiedAbsolute;
using System.Text.RegularExpressions;

namespace Qualero.LineGene.Services.ExperimentEditHelpers {
	/// <summary>
	/// 实验编辑辅助工具
	/// </summary>
	public static class ExperimentEditor {
		/// <summary>
		/// Shared logger for this static class; the crosstalk and reference-gain validators write a
		/// warning to it before they return a failure.
		/// </summary>
		internal static ILogger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Composite format placeholder applied with string.Format to a DateTime. It yields eight
		/// date digits, an underscore and six time digits, so a generated name always contains six
		/// consecutive digits.
		/// </summary>
		public static readonly string ExperimentNameTimeFormat = "{0:yyyyMMdd_HHmmss}";

		/// <summary>
		/// 生成实验名称
		/// </summary>
		/// <param name="oldExperimentName"></param>
		/// <returns></returns>
		public static string CreateExperimentName(string oldExperimentName = null) {
			// Three cases. A null or empty name gets a fresh timestamp. Any name containing six
			// consecutive digits anywhere, for example "abc123456", is returned unchanged, so
			// names already stamped by this method are not stamped twice. Any other name gets "_"
			// plus the current timestamp appended.
			if (string.IsNullOrEmpty(oldExperimentName))
				return string.Format(ExperimentNameTimeFormat, DateTime.Now);
			else if (Regex.IsMatch(oldExperimentName, @"\d{6}"))
				return oldExperimentName;
			else
				return oldExperimentName +"_"+string.Format(ExperimentNameTimeFormat, DateTime.Now);
		}

		/// <summary>
		/// 创建一个实验
		/// </summary>
		/// <param name="experType">实验类型</param>
		/// <param name="plateType">板类型</param>
		/// <returns></returns>
		public static Experiment CreateExperiment(ExperimentType experType, PlateType plateType) {
			// SNP and relative-quantification experiments need dyes on at least two distinct
			// channels, because CreateDetector's two-assay branch takes one dye from each of the
			// first two channel groups.
			if (experType == ExperimentType.SnpAssay || experType == ExperimentType.RelativeQuan) {
				if (DyeHelper.UsedDyes.GroupBy(x => x.Channel).Count() < 2)
					throw new ApplicationException("Cannot create experiment because of no dye.");
			}

			// The experiment's channel count comes from the application configuration, not from
			// the dyes.
			var exper = new Experiment(experType, AppHelper.Config.GetValidChannelCount(), plateType);
			
            // Theme-specific defaults: one theme changes the tube volume, and another switches
            // gain to the custom calibration type with the default custom gain values.
            if (AppHelper.CurrentTheme.GetThemeName().Equals("telmerex")) exper.Program.TubeVolume = 20;
            if (AppHelper.CurrentTheme.GetThemeName().Equals("calvetix")) {
                exper.Calibration.Gain.GainType = GainType.CaliCustom;
                exper.Calibration.Gain.Gains=GainHelper.GetDefaultCustomGains();
            }
			// Called with no argument, so the name is always a fresh timestamp.
			exper.Properties.Name = CreateExperimentName();
			exper.Properties.LangName = I18nHelper.GetCurrentLangName();
			//软件版本
			exper.Properties.Properties.Set("SoftVersion", AppHelper.SoftVersion);
			exper.Properties.Purpose=ExperimentPurpose.Normal;
			//设置实验创建者
			if(AppHelper.IsOnlineMode){
                // The creator is recorded only in online mode and only when user info is present;
                // otherwise CreateUserID is left as the constructor set it.
                if (UpperService.CurrentUserSet.UserInfo != null)
                {
                    exper.Properties.CreateUserID = UpperService.CurrentUserSet.UserInfo.UserID.ToString();
                }
			}
			
			// Every new experiment gets pre-denaturation and thermal cycling; only melt-curve
			// assays get a third melt stage.
			exper.Program.Stages.Add(CreateRunStage(exper, RunStageType.PreDenaturation));
			exper.Program.Stages.Add(CreateRunStage(exper, RunStageType.ThermalCycling));
			if (experType == ExperimentType.MeltCurveAssay) {
				exper.Program.Stages.Add(CreateRunStage(exper, RunStageType.MeltCurve));
			}
			// Dyes are frozen right after they are added. The detector is created last because
			// CreateDetector reads exper.Dyes, and it reads exper.Detectors for naming and
			// colours.
			exper.Dyes.Add(DyeHelper.UsedDyes);
			exper.Dyes.Freeze();

			exper.ColumnSetting = ColumnHelper.ColumnSetting;
			
			exper.Detectors.Add(CreateDetector(exper));
			return exper;
		}

		/// <summary>
		/// 创建一个检测器
		/// </summary>
		/// <param name="exper"></param>
		/// <returns></returns>
		public static Detector CreateDetector(this Experiment exper) {
			// The assay set depends on the experiment type. Absolute, relative and melt-curve
			// types get one assay with the first dye, or a null dye when the experiment has none.
			// Every other type, SNP included, gets a two-assay same-tube detector.
			var detector = CreateDetectorWithoutAssay(exper);
			if (exper.Properties.ExperimentType == ExperimentType.AbsoluteQuan) {
				detector.Assays.Add(CreateAssayWithDye(exper, exper.Dyes.Count > 0 ? exper.Dyes[0] : null));
			}
			else if (exper.Properties.ExperimentType == ExperimentType.RelativeQuan) {
				detector.Assays.Add(CreateAssayWithDye(exper, exper.Dyes.Count > 0 ? exper.Dyes[0] : null));
			}
			else if (exper.Properties.ExperimentType == ExperimentType.MeltCurveAssay) {
				detector.Assays.Add(CreateAssayWithDye(exper, exper.Dyes.Count > 0 ? exper.Dyes[0] : null));
			}
			else {
				// Dyes are grouped by channel so that the two assays are guaranteed different
				// channels. With fewer than two groups, First() or Skip(1).First() throws
				// InvalidOperationException.
				var dyesGroupByChannel = exper.Dyes.GroupBy(x => x.Channel);
				// Colours already used by assays in every existing detector are gathered so the
				// new assays favour unused colours.
				var usedColors = exper.Detectors.SelectMany(x => x.Assays.Select(y => y.RenderSetting.BackColor)).ToList();

				var assay = new Assay { Dye = dyesGroupByChannel.First().First() };
				assay.RenderSetting.BackColor = GetNewColor(ColorTables.AssayColors, usedColors);
				detector.Assays.Add(assay);
				// The first assay's colour is added to the used list before the second colour is
				// picked, so the two assays in this detector get different colours while the table
				// has unused entries.
				usedColors.Add(assay.RenderSetting.BackColor);

				assay = new Assay { Dye = dyesGroupByChannel.Skip(1).First().First() };
				assay.RenderSetting.BackColor = GetNewColor(ColorTables.AssayColors, usedColors);
				detector.Assays.Add(assay);

				// Both assays share one tube, as in a two-dye SNP setup.
				detector.IsSameTube = true;
			}
			return detector;
		}

		/// <summary>
		/// 创建一个检测器(不包含Assay)
		/// </summary>
		/// <param name="exper"></param>
		/// <returns></returns>
		public static Detector CreateDetectorWithoutAssay(this Experiment exper) {
			var detector = new Detector();
			// Tries message-formatted names with i = 1, 2, 3 and so on, and stops at the first
			// name that no existing detector has. With detectors named for 1 and 2 already
			// present, the new detector gets the name for 3.
			for (int i = 1; i > 0; i++) {
				detector.Name = I18nHelper.GetMessage("CreateDetector.DefaultNameA", i);
				if (!exper.Detectors.Any(x => x.Name == detector.Name)) break;
			}
			return detector;
		}

		/// <summary>
		/// 创建一个Assay
		/// </summary>
		/// <param name="exper"></param>
		/// <param name="detector"></param>
		/// <returns></returns>
		public static Assay CreateAssay(this Experiment exper, Detector detector) {
			// Channels already used by this detector's assays; a detector holds at most one assay
			// per channel when it is built through this method.
			var usedChannels = detector.Assays.Select(x => x.Dye.Channel).Distinct().ToArray();
			// Picks the first dye in experiment order whose channel is still free in this
			// detector. When every channel is taken, a localized ApplicationException is thrown.
			var dye = exper.Dyes.Where(x => Array.IndexOf(usedChannels, x.Channel) < 0).FirstOrDefault();
			if (dye == null) throw new ApplicationException(I18nHelper.GetMessage("CannotCreateAssayBecauseOfNoAvaliableChannel"));

			return CreateAssayWithDye(exper,dye);
		}

		public static Assay CreateAssayWithDye(this Experiment exper, Dye dye) {
			var assay = new Assay { Dye = dye };
			// Colours are counted across all assays of all detectors, not just one detector, and
			// the least-used colour is chosen.
			var usedColors = exper.Detectors.SelectMany(x => x.Assays.Select(y => y.RenderSetting.BackColor)).ToArray();
			assay.RenderSetting.BackColor = GetNewColor(ColorTables.AssayColors, usedColors);
			return assay;
		}

		/// <summary>
		/// 创建一个样本
		/// </summary>
		/// <param name="properties"></param>
		/// <returns></returns>
		public static Sample CreateSample(this Experiment exper, Dictionary<string, string> properties) {
			// The sample ID is mandatory because it is passed to the Sample constructor; any other
			// key is optional.
			if (!properties.ContainsKey(KnownColumns.SampleId))
				throw new ArgumentException(string.Format("Column '{0}' not found.", KnownColumns.SampleId));

			var smp = new Sample(properties[KnownColumns.SampleId]);

			// Only keys that match a column in the experiment's column setting are copied; unknown
			// keys in the dictionary are ignored silently. The ID is skipped here because the
			// constructor already holds it.
			foreach (var col in exper.ColumnSetting.Columns) {
				if (properties.ContainsKey(col.Name) && col.Name != KnownColumns.SampleId)
					smp.Set(col.Name, properties[col.Name]);
			}

			// Sample colours are picked from their own table and balanced against the colours of
			// the samples already in the experiment.
			var usedColors = exper.Samples.Select(x => x.RenderSetting.BackColor).ToArray();
			smp.RenderSetting.BackColor = GetNewColor(ColorTables.SampleColors, usedColors);

			return smp;
		}

		/// <summary>
		/// 创建一个样本
		/// </summary>
		/// <param name="sampleId">样本唯一ID</param>
		/// <returns></returns>
		public static Sample CreateSample(this Experiment exper, string sampleId) {
			// The dictionary starts with the ID and is passed to the dictionary overload above,
			// which does the column filtering and the colour choice.
			var dict = new Dictionary<string, string>{
					{KnownColumns.SampleId, sampleId}
				};

			// Only date and string columns other than the sample ID get a default value; for a
			// date column the default is resolved against the current time.
			foreach (var col in exper.ColumnSetting.GetSampleColumns().Where(x => x.Name != KnownColumns.SampleId && (x.DataType == ColumnDataType.Date || x.DataType==ColumnDataType.String)))
				dict.Add(col.Name, col.DefaultValue.AsString(DateTime.Now));

			// The sample is returned but not added to exper.Samples; the caller must add it, or
			// later colour choices will not count it.
			var smp = CreateSample(exper, dict);

			return smp;
		}

		/// <summary>
		/// Picks the least-used colour from the table, breaking ties by the lowest index. Each
		/// candidate is encoded as (usage count &lt;&lt; 16) + index, so Min compares counts first
		/// and indexes second, and &amp; 0xffff recovers the index. Example: table [A,B,C] with
		/// used [A,A,B] gives 131072, 65537 and 2, so C is chosen. The encoding needs fewer than
		/// 65536 table entries, and an empty table makes Min throw.
		/// </summary>
		private static Color GetNewColor(Color[] avilableColors, IEnumerable<Color> usedColors) {
			var index = 0;
			// index++ runs once per element in order, because ToArray evaluates the projection
			// exactly once.
			var standbyColors = avilableColors.Select(x => ((usedColors.Where(y => x == y).Count() << 16) + (index++))).ToArray();
			var color = avilableColors[standbyColors.Min() & 0xffff];
			return color;
		}

		/// <summary>
		/// 创建一个程序阶段
		/// </summary>
		/// <param name="exper"></param>
		/// <param name="stageType"></param>
		/// <returns></returns>
		public static RunStage CreateRunStage(this Experiment exper, RunStageType stageType) {
			// Default stage templates by type. Any other stage type comes back as an empty stage.
			var st = new RunStage(stageType);
			if (stageType == RunStageType.PreDenaturation) {
				// A single 95-degree hold.
				st.Steps.Add(new RunStep(st) { TargetTemp = 95, RampRate = 4, HoldingSeconds = 20 });
			}
			else if (stageType == RunStageType.ThermalCycling) {
				// 40 cycles of a 95-degree step and a 60-degree step; only the 60-degree step
				// scans, so fluorescence is read once per cycle.
				st.CycleCount = 40;
				st.Steps.Add(new RunStep(st) { TargetTemp = 95, RampRate = 4, HoldingSeconds = 15 });
				st.Steps.Add(new RunStep(st) { TargetTemp = 60, RampRate = 4, HoldingSeconds = 20, IsScan = true });
			}
			else if (stageType == RunStageType.MeltCurve) {
				st.Steps.Add(new RunStep(st) { TargetTemp = 95, RampRate = 4, HoldingSeconds = 15 });
				st.Steps.Add(new RunStep(st) { TargetTemp = 60, RampRate = 4, HoldingSeconds = 60 });
				// The third melt step ramps slowly to 95 and scans in 0.3-degree increments rather
				// than continuously, with StepHoldingSeconds giving the hold at each increment.
				st.Steps.Add(new RunStep(st) { TargetTemp = 95, RampRate = 0.2, HoldingSeconds = 15,
					IsDissociation = true, IsScan = true, StepTemp=0.3,IsContinueScan=false
				});
				st.StepHoldingSeconds = 20;
			}
			else if (stageType == RunStageType.TemperatureKeep) {
				// The hold time is set to the largest int, so the keep stage does not end on a
				// normal timer.
				st.Steps.Add(new RunStep(st) { TargetTemp = 8, RampRate = 4, HoldingSeconds= int.MaxValue});
			}
			return st;
		}

		/// <summary>
		/// 创建一个运行步骤
		/// </summary>
		/// <param name="exper"></param>
		/// <returns></returns>
		public static RunStep CreateRunStep(this Experiment exper, RunStep currentStep) {
			// Only the target temperature, holding time and ramp rate are copied. Scan,
			// dissociation and step-temperature settings start at their defaults, and the new step
			// is not bound to a stage through the stage constructor.
			var step = new RunStep {
				TargetTemp = currentStep.TargetTemp,
				HoldingSeconds = currentStep.HoldingSeconds,
				RampRate = currentStep.RampRate,
			};
			return step;
		}

		/// <summary>
		/// Builds the list of passive reference dye choices, in which the empty string is the "no
		/// dye" entry and always comes first. Experiments that are not normal get an empty array.
		/// </summary>
		public static string[] GetAvailablePassiveReferenceDyes(this Experiment exper) {
			var sourceList = new List<string>();
			// Before a run or after results exist, only the stored dye name is offered. In any
			// other run state, every experiment dye is offered.
			if (ExperimentPurpose.IsNormalExperiment(exper)) {
				//根据实验状态动态获取数据
				if (exper.RunState == RunStatus.NotStarted || exper.HasResult()) {
					//防止实验设置没保存，仪器的被动染料变化了，实验的被动染料不存在的问题。
					sourceList.Add(string.Empty);
					if (!string.IsNullOrEmpty(exper.Properties.PassiveReferenceDyeName))
						sourceList.Add(exper.Properties.PassiveReferenceDyeName);
				}
				else {
					sourceList.Add(string.Empty);
					sourceList.AddRange(exper.Dyes.Select(x => x.Name));
				}
			}
			return sourceList.ToArray();
		}

		/// <summary>
		/// 获取目前可用的任务类型
		/// </summary>
		/// <param name="exper"></param>
		/// <returns></returns>
		public static AssayTaskType[] GetAvailableTaskTypes(this Experiment exper) {
			// The task types allowed on the plate for each experiment type. A type not listed here
			// gets an empty array, so no task can be assigned.
			var types = new List<AssayTaskType>();
			if (exper.Properties.ExperimentType == ExperimentType.AbsoluteQuan) {
				types.Add(AssayTaskType.Unknown);
				types.Add(AssayTaskType.Negative);
				types.Add(AssayTaskType.Water);
				types.Add(AssayTaskType.Standard);
			}
			else if (exper.Properties.ExperimentType == ExperimentType.MeltCurveAssay) {
                types.Add(AssayTaskType.Unknown);
                types.Add(AssayTaskType.Water);
				types.Add(AssayTaskType.Positive);
				types.Add(AssayTaskType.RedundancyOutside);
				types.Add(AssayTaskType.RedundancyInside);
			}
			else if (exper.Properties.ExperimentType == ExperimentType.SnpAssay) {
                types.Add(AssayTaskType.Unknown);
				types.Add(AssayTaskType.Water);
				types.Add(AssayTaskType.Positive);
				types.Add(AssayTaskType.RedundancyOutside);
				types.Add(AssayTaskType.RedundancyInside);
			}
			else if (exper.Properties.ExperimentType == ExperimentType.RelativeQuan) {
                types.Add(AssayTaskType.Unknown);
                types.Add(AssayTaskType.Negative);
                types.Add(AssayTaskType.Water);
			}
			return types.ToArray();
		}

		public static bool CanUseAutoGain(this Experiment exper) {
			// Auto gain is allowed only for normal experiments and crosstalk-correction
			// measurements.
			return ExperimentPurpose.IsNormalExperiment(exper) || ExperimentPurpose.IsCrosstalkCorrectionParameterMeasurement(exper);
		}


        /// <summary>
        /// Reassigns assay colours in detector order by cycling through the assay colour table,
        /// ignoring the colours they had before.
        /// </summary>
        public static void ResetAssayRenderSetting(this Experiment exper) {
            var settings = exper.Detectors.SelectMany(x => x.Assays).Select(x => x.RenderSetting).ToArray();
            ResetRenderSettingBackColor(settings, ColorTables.AssayColors);
        }

        /// <summary>
        /// Same as the assay reset, but for samples, using the sample colour table.
        /// </summary>
        public static void ResetSampleRenderSetting(this Experiment exper) {
            var settings = exper.Samples.Select(x => x.RenderSetting).ToArray();
            ResetRenderSettingBackColor(settings, ColorTables.SampleColors);
        }

        /// <summary>
        /// Used only by the measurement-experiment builders; it refuses anything that is not
        /// absolute quantification, and each detector gets exactly one assay for the given dye.
        /// </summary>
        private static Detector CreateDetector(Experiment exper, string detectorName, Dye dye) {
            if (exper.Properties.ExperimentType != ExperimentType.AbsoluteQuan)
                throw new System.NotSupportedException("Only absolute quantification can use the method.");

			var detector = new Detector { Name = detectorName };
			detector.Assays.Add(exper.CreateAssayWithDye(dye));
			return detector;
		}

		/// <summary>
		/// Assigns colours round-robin. Five settings with a three-colour table get indexes 0, 1,
		/// 2, 0, 1.
		/// </summary>
		private static void ResetRenderSettingBackColor(IEnumerable<RenderSetting> renderSettings, Color[] colors) {
			var i = 0;
			foreach (var renderSetting in renderSettings) {
				renderSetting.BackColor = colors[i];
				i = (i + 1) % colors.Length;
			}
		}

		/// <summary>
		/// 运行前的准备工作
		/// </summary>
		/// <param name="instrument"></param>
		/// <returns></returns>
        public static PrepareRunResult PrepareRunAndValidate(this Experiment exper,IInstrument instrument) {
            // The serial number is required because every calibration and gain file below is
            // looked up by it.
            var serialNo = instrument.SerialNo;

			// Run info is written before the validation returns, so even a failed preparation
			// leaves the serial number and instrument version on the experiment.
			if (string.IsNullOrEmpty(serialNo)) throw new ArgumentNullException("serialNo");
			var warningMessages = new List<string>();
			exper.RunInfo.SerialNo = serialNo;
			exper.RunInfo.InstrumentVersion = instrument.InstFeature.Version;


			//加一个检测我板中是否已经没有样本了
			if (exper.Detectors.Count == 0)
				return new PrepareRunResult(I18nHelper.GetMessage("Setup.PleaseSetDetector"));
			// At least one well must carry a task, or there is nothing to run.
			if (!exper.Plate.Wells.Any(x => x.Tasks.Count > 0))
				return new PrepareRunResult(I18nHelper.GetMessage("Setup.PleaseSetPlate"));
			//检查扫描方式
            exper.ScanMethod = ScanMethodHelper.Parse(AppHelper.UserConfig.ScanMethod);
             

            
            
			// Partial scanning: if any row that will not be scanned holds a task, one warning is
			// added and the break stops the row loop, so the warning appears only once.
			if (!exper.ScanMethod.IsScanAll)
			{
				for (int ir = 0; ir < exper.Plate.PlateType.RowCount; ir++)
				   if(!exper.ScanMethod.IsScanLine(ir))
					   if (exper.Plate.GetRowWells(ir).Any(x => x.Tasks.Count > 0))
						{
							warningMessages.Add(I18nHelper.GetMessage("Setup.HasAssayInNotScanRow"));
							break;
						}
			}

			//读取增益配置
            GainSettingConfig.SetGainConfig(Path.Combine(Path.Combine(AppHelper.Config.GetConfigDir(), exper.RunInfo.SerialNo), "gain_setting.ini"));
            // Gain parameters are read from gain_setting.ini in the instrument's serial-number
            // folder under the config directory. Loading happens first so that the cycle-count
            // calculations below use this instrument's values.
            exper.GainSetting = new GainSetting {
                GainZoom = GainSettingConfig.GainZoom,
                CrosstalkFlag = GainSettingConfig.CrosstalkFlag,
                AddGainValuePer3Cycle = GainSettingConfig.AddGainValuePer3Cycle,
                CrosstalkStartCycleGain = GainSettingConfig.CrosstalkStartCycleGain,
                BaselineStartCycleGain = GainSettingConfig.BaselineStartCycleGain,
                MaxGainNum = GainSettingConfig.MaxGainNum
            };

			// The crosstalk gain measurement runs three cycles per gain level, so MaxGainNum 10
			// gives 30 cycles. The warning compares the computed value before it is clamped to the
			// maximum cycle count.
			if (exper.Properties.Purpose == ExperimentPurpose.CrosstalkGainParameterMeasurement) {
				int cycleCount = exper.GainSetting.MaxGainNum * 3;
				if (cycleCount != exper.RunInfo.Program.Stages[0].CycleCount) {
					warningMessages.Add(I18nHelper.GetMessage("Setup.CrosstalkGainCycleCountIsChanged"));
				}
				if (cycleCount > AppConsts.MaxCycleCount) {
					warningMessages.Add(I18nHelper.GetMessage("Setup.CycleCountOutOfRange"));
					cycleCount = AppConsts.MaxCycleCount;
				}				
				// The cycle count is written to both the run-info program and the editable program
				// so the two stay consistent; both assume the cycling stage is at index 0.
				exper.RunInfo.Program.Stages[0].CycleCount = cycleCount;
				exper.Program.Stages[0].CycleCount = cycleCount;
			}

			if (ExperimentPurpose.IsBaselineMeasurement(exper)) {
				int oneGainCount = exper.GainSetting.AddGainValuePer3Cycle;
				int crosstalkStartCycleGain = exper.GainSetting.CrosstalkStartCycleGain;
				int baselineStartCycleGain = exper.GainSetting.BaselineStartCycleGain;
				int gainNum = exper.GainSetting.MaxGainNum;
				// Integer arithmetic. With MaxGainNum 10, crosstalk start 40, baseline start 10
				// and step 5: 30 + (30/5)*3 - 6 = 42. A step of 0 throws DivideByZeroException,
				// and a remainder in the division is dropped.
				int cycleCount = gainNum * 3 + (crosstalkStartCycleGain - baselineStartCycleGain) / oneGainCount * 3-6;
				if (cycleCount != exper.RunInfo.Program.Stages[0].CycleCount) {
					warningMessages.Add(I18nHelper.GetMessage("Setup.BaselineCycleCountIsChanged"));
				}
				if (cycleCount > AppConsts.MaxCycleCount) {
					warningMessages.Add(I18nHelper.GetMessage("Setup.CycleCountOutOfRange"));
					cycleCount = AppConsts.MaxCycleCount;
				}
				// On version-4 instruments the baseline run is forced to 5 cycles after the clamp,
				// overriding the formula.
				if (AppConsts.InstrumentVersion ==4||PcrInstrument.Current.InstFeature.Version.ToString() == "4")
				{
					cycleCount = 5;
				}
				exper.RunInfo.Program.Stages[0].CycleCount = cycleCount;
				exper.Program.Stages[0].CycleCount = cycleCount;
			}

			//检查校准项
			var crosstalkCaliFile = AppHelper.ConfigFile.GetCrosstalkFile(serialNo);
			// Crosstalk calibration is applied whenever its file exists; a missing file leaves the
			// current value.
			if (crosstalkCaliFile.Exists()) exper.Calibration.Crosstalk = crosstalkCaliFile.Load().Model;

			// A baseline measurement is itself producing the baseline, so it does not load an
			// existing one.
			if (!ExperimentPurpose.IsBaselineMeasurement(exper)) {
				var baselineFile = AppHelper.ConfigFile.GetBaselineFile(serialNo);
				if (baselineFile.Exists()) {
					CaliBackground baseline = null;
					try {
						//会优先加载出厂基线
						baseline = baselineFile.Load().GetModel<CaliBackground>(serialNo);
					}
					catch (Exception ex) { logger.Error(ex); }

					// A load that throws is logged and treated like missing data, so the result is
					// a warning rather than a failure.
					if (baseline == null) {
						warningMessages.Add(I18nHelper.GetMessage("Setup.NoBaselineData"));
					}
					else if (baseline.ChannelCount < exper.GetValidChannelCount() || baseline.WellCount != exper.GetWellCount()) {
						warningMessages.Add(I18nHelper.GetMessage("Setup.InvalidBaseline"));
					}
					else {//基线有效时，再设置至实验中
						exper.Baseline = baseline;
					}
				}
			}

			// The fluorescence proportion calibration is applied to normal experiments only.
			if (ExperimentPurpose.IsNormalExperiment(exper)) {
				var flrProportionFile = AppHelper.ConfigFile.GetFlrProportionFile(serialNo);
				if (flrProportionFile.Exists()) exper.Calibration.FlrProportion = flrProportionFile.Load().GetModel<CaliFlrProportion>(serialNo);
			}

            //自动增益的的默认设定值
            exper.AutoGainDefaultTargetIntensities = new double[] { 1000, 1000, 1000, 1000, 1000, 1000, 1000, 1000 };
            // The default targets are always reset to 1000 per channel, while user targets are
            // only filled when missing. They are cloned so that later edits to the targets do not
            // change the defaults.
            if (exper.AutoGainTargetIntensities == null)
                exper.AutoGainTargetIntensities = (double[])exper.AutoGainDefaultTargetIntensities.Clone();
            // -1 per channel in the well index array means no well has been chosen for auto gain.
            if (exper.AutoGainWellIndexes == null) exper.AutoGainWellIndexes = new short[] { -1, -1, -1, -1, -1, -1, -1, -1 };

			//参考增益            
			if (exper.Calibration.Gain.GainType == GainType.Automatic) {
                byte[] gainArray=null;
                // Template gains come first; if the template has none, reference gains measured
                // for the instrument are used, and dyes without a measured reference gain produce
                // one warning naming them.
                if (exper.TemplateSetting!=null && exper.TemplateSetting.IsUseTemplateGain)
                {
                    gainArray = TemplateReferenceGainHelper.GetGain(serialNo, exper.TemplateSetting.TemplateCategory, exper.TemplateSetting.TemplateName);
                }
                if (gainArray==null)
                {
                    IEnumerable<string> notUsedDyes;
                    gainArray = ReferenceGainHelper.GetReferenceGains(exper, serialNo, out notUsedDyes);
				    if (notUsedDyes != null&&notUsedDyes.Count()>0) {
					    warningMessages.Add(I18nHelper.GetMessage("Setup.UseDefaultGainReplaceNotMeasuredRefrenceGainOfDyeA", string.Join(",",notUsedDyes)));
				    }                    
                }


                var gains=new List<byte>();
                if (gainArray != null)
                {
                    // A zero gain is replaced by the default gain. The array is then padded with
                    // defaults to the channel count but never truncated. Example: [30, 0] with six
                    // channels becomes [30, D, D, D, D, D], where D is the default gain.
                    for (int i = 0; i < gainArray.Length;i++ )
                        if (gainArray[i]==0) gainArray[i]=AppConsts.DefaultGain;
                    gains.AddRange(gainArray);
                }
                while (gains.Count < AppConsts.ChannelCount) gains.Add(AppConsts.DefaultGain);
                exper.Calibration.Gain.Gains = gains.ToArray();
			}

			// Purpose-specific plate checks turn a bad setup into a failure result, unlike the
			// earlier checks, which only warn.
			if (ExperimentPurpose.IsReferenceGainMeasurement(exper)) {
				if (!IsValidReferenceGainMeasurement(exper)) {
					return new PrepareRunResult(I18nHelper.GetMessage("Setup.InvalidReferenceGainMeasurementExperiment"));
				}
			}
			else if (ExperimentPurpose.IsCrosstalkMeasurement(exper)) {
				// The problem codes map to messages: 1 means more than one assay in a well, 2
				// means no unknown task, 3 means no water task.
				int problem=GetCrosstalkMeasurementProblem(exper);
				if (problem == 1) {
					return new PrepareRunResult(I18nHelper.GetMessage("Setup.AWellCanOnlyBePlacedADye"));
				}
				if (problem == 2) {
					return new PrepareRunResult(I18nHelper.GetMessage("Setup.SetUpPlateDetectorsUnknownProperty"));
				}
				if (problem ==3) {
					return new PrepareRunResult(I18nHelper.GetMessage("Setup.SetUpPlateDetectorsNegativeProperty"));
				}
			}

			// If there are pre-denaturation or cycling stages and none of their steps scans, the
			// run would give no quantification data, so a warning is added.
			var tcStages = exper.Program.Stages.Where(x => x.StageType == RunStageType.PreDenaturation || x.StageType == RunStageType.ThermalCycling).ToArray();
			if(tcStages.Length > 0 && !tcStages.Any(x => x.Steps.Any(y => y.IsScan)))
				warningMessages.Add(I18nHelper.GetMessage("Setup.NoQuanSamplingPoint"));

            CheckChannelCountForExperiment2Instrument(exper, warningMessages);

			// Success, with null instead of an empty array when there are no warnings.
			return new PrepareRunResult(
				true, warningMessages.Count > 0 ? warningMessages.ToArray() : null);
		}

		private static void CheckChannelCountForExperiment2Instrument(Experiment exper, List<string> warningMsgs) {
            // The highest channel the experiment samples is compared with the instrument's channel
            // count. An experiment with no sampling channels makes Max throw.
            var usedChannels = exper.GetSamplingChannels();
            var maxChannelIndex = usedChannels.Max();
            if (maxChannelIndex > PcrInstrument.GetInstrumentChannelCount(exper.RunInfo.SerialNo)) warningMsgs.Add(I18nHelper.GetMessage("Setup.ExperimentUsedChannelGreaterThanInstrument"));
		}
			

		/// <summary>
		/// 创建基线测定实验
		/// </summary>
		/// <param name="PlateType"></param>
		/// <returns></returns>
		public static Experiment CreateBaselineMeasurementExperiment(PlateType PlateType) {
			// Starts from a normal absolute-quant experiment, then replaces the program,
			// detectors, plate tasks and gain.
			var exp = ExperimentEditor.CreateExperiment(ExperimentType.AbsoluteQuan,PlateType);
			exp.Properties.Name = I18nHelper.GetMessage("BaselineMeasurement.Experiment.Name");
			exp.Properties.Comment = I18nHelper.GetMessage("BaselineMeasurement.Experiment.Comment");
			//设置实验用途为基线测定
			exp.Properties.Purpose = ExperimentPurpose.BaselineMeasurement;
			// The gain parameters come from GainSettingConfig's current static values, and the
			// formula is the one PrepareRunAndValidate later recomputes with the instrument's own
			// file.
			int oneGainCount = GainSettingConfig.AddGainValuePer3Cycle;
			int crosstalkStartCycleGain = GainSettingConfig.CrosstalkStartCycleGain;
			int baselineStartCycleGain = GainSettingConfig.BaselineStartCycleGain;
			int gainNum = GainSettingConfig.MaxGainNum;
			exp.Program.Stages.Clear();
			var stage = new RunStage(RunStageType.ThermalCycling) {
				CycleCount = gainNum * 3 + (crosstalkStartCycleGain - baselineStartCycleGain) / oneGainCount * 3 - 6,
			};
			stage.Steps.Add(new RunStep {
				TargetTemp = 60,
				HoldingSeconds = 25,
				RampRate = 4,
				IsScan = true
			});

			exp.Program.Stages.Add(stage);
			exp.Detectors.Clear();
			// Channels are numbered from 1, so iteration i looks for a dye on channel i+1 and
			// names the detector "F" plus that number. Channels without a dye get no detector.
			for (int iChannel = 0; iChannel < exp.GetValidChannelCount(); iChannel++) {
				var dye = exp.Dyes.FirstOrDefault(x => x.Channel == iChannel + 1);
				if (dye != null) {
					var detector = CreateDetector(exp,string.Format("F{0}", iChannel + 1), dye);
					exp.Detectors.Add(detector);
				}
			}
			// Every well gets one water task per detector, so every well is measured on every
			// channel.
			foreach (var detector in exp.Detectors) {
				foreach (var well in exp.Plate.Wells) {
					var task = new DetectorTask();
					task.AddAssayTask(detector.Assays[0],AssayTaskType.Water, 0);//设置为水
					well.Tasks.Add(task);
				}
			}
			exp.Calibration.PassiveReferenceDyeName = null;
			// Fixed custom gains are used instead of automatic gains during the baseline
			// measurement.
			exp.Calibration.Gain.GainType = GainType.CaliCustom;
            exp.Calibration.Gain.Gains=GainHelper.GetDefaultCustomGains();
			return exp;
		}

		/// <summary>
		/// 创建串扰修正参数测定实验
		/// </summary>
		/// <param name="PlateType"></param>
		/// <returns></returns>
		public static Experiment CreateCrosstalkCorrectionParameterMeasurementExperiment(PlateType PlateType) {
			var exp = ExperimentEditor.CreateExperiment(ExperimentType.AbsoluteQuan, PlateType);
			exp.Properties.Name = I18nHelper.GetMessage("CrosstalkCorrectionParameterMeasurement.Experiment.Name");
			exp.Properties.Comment = I18nHelper.GetMessage("CrosstalkCorrectionParameterMeasurement.Experiment.Comment");
			//设置实验用途为串扰修正参数测定
			exp.Properties.Purpose = ExperimentPurpose.CrosstalkCorrectionParameterMeasurement;
			exp.Program.Stages.Clear();
			// A short three-cycle scan stage comes first, followed by a melt from 30 to 90 degrees
			// scanned in 1-degree steps.
			var stage = new RunStage(RunStageType.ThermalCycling) {
				CycleCount = 3,
			};
			stage.Steps.Add(new RunStep {
				TargetTemp = 60,
				HoldingSeconds = 25,
				RampRate = 4,
				IsScan = true
			});

			exp.Program.Stages.Add(stage);


			stage = new RunStage(RunStageType.MeltCurve) {
				StepHoldingSeconds = 35
			};
			stage.Steps.Add(new RunStep {
				TargetTemp = 30,
				HoldingSeconds = 5,
				RampRate = 4,
			});
			stage.Steps.Add(new RunStep {
				TargetTemp = 90,
				HoldingSeconds = 5,
				RampRate = 4,
				StepTemp = 1,
				IsDissociation = true,
				IsScan = true
			});

			exp.Program.Stages.Add(stage);


			exp.Detectors.Clear();
			// At most the first two channels get detectors; the plate is left without tasks for
			// the user to fill.
			for (int iChannel = 0; iChannel < Math.Min((byte)2, exp.Properties.ValidChannelCount); iChannel++) {
				var dye = exp.Dyes.FirstOrDefault(x => x.Channel == iChannel + 1);
				if (dye != null) {
					var detector = CreateDetector(exp, string.Format("F{0}", iChannel + 1), dye);
					exp.Detectors.Add(detector);
				}
			}


			exp.Calibration.PassiveReferenceDyeName = null;
			return exp;
		}

		/// <summary>
		/// 创建串扰增益参数测定实验
		/// </summary>
		/// <param name="PlateType"></param>
		/// <returns></returns>
		public static Experiment CreateCrosstalkGainParameterMeasurementExperiment(PlateType PlateType) {
			var exp = ExperimentEditor.CreateExperiment(ExperimentType.AbsoluteQuan, PlateType);
			exp.Properties.Name = I18nHelper.GetMessage("CrosstalkGainParameterMeasurement.Experiment.Name");
			exp.Properties.Comment = I18nHelper.GetMessage("CrosstalkGainParameterMeasurement.Experiment.Comment");
			//设置实验用途为串扰增益参数测定
			exp.Properties.Purpose = ExperimentPurpose.CrosstalkGainParameterMeasurement;
			exp.Program.Stages.Clear();
			// Three cycles per gain level, matching the cycle check in PrepareRunAndValidate.
			var stage = new RunStage(RunStageType.ThermalCycling) {
				CycleCount = GainSettingConfig.MaxGainNum * 3,
			};
			stage.Steps.Add(new RunStep {
				TargetTemp = 60,
				HoldingSeconds = 25,
				RampRate = 4,
                IsScan = true
			});

			exp.Program.Stages.Add(stage);
			exp.Detectors.Clear();
			for (int iChannel = 0; iChannel < Math.Min((byte)2, exp.Properties.ValidChannelCount); iChannel++) {
				var dye = exp.Dyes.FirstOrDefault(x => x.Channel == iChannel + 1);
				if (dye != null) {
					var detector = CreateDetector(exp, string.Format("F{0}", iChannel + 1), dye);
					exp.Detectors.Add(detector);
				}
			}
			
			// This clears the dye name on Properties, while the baseline and crosstalk-correction
			// builders clear it on Calibration.
			exp.Properties.PassiveReferenceDyeName = null;
			return exp;
		}

		/// <summary>
		/// 检查交叉串扰测定实验，返回问题代码（0 为有效）
		/// </summary>
		/// <param name="exp"></param>
		/// <returns></returns>
		private static int GetCrosstalkMeasurementProblem(this Experiment exp) {
			//板子上的任意孔，不能放有两种以上染料
			if (exp.Plate.Wells.Any(x => x.FindAssayTasks(y => true).Count() > 1)) {
				// The checks run in order and the first failure wins, so a plate that fails
				// several checks reports only the lowest code.
				logger.Warn("A well can only be placed a dye.");
				return 1;
			}

			if (!exp.Plate.Wells.Any(x => x.FindAssayTasks(y => y.TaskType == AssayTaskType.Unknown).Count() > 0)) {
				logger.Warn("Not found unknown dye in plate.");
				return 2;
			}

			if (!exp.Plate.Wells.Any(x => x.FindAssayTasks(y => y.TaskType == AssayTaskType.Water).Count() > 0)) {
				logger.Warn("Not found water in plate.");
				return 3;
			}

			return 0;
		}

		public static Experiment CreateReferenceGainMeasurementExperiment(PlateType PlateType) {
			// 21 scanned cycles at 60 degrees with fixed gain; detectors are cleared and left for
			// the user to define.
			var exp = ExperimentEditor.CreateExperiment(ExperimentType.AbsoluteQuan, PlateType);
			exp.Properties.Name = I18nHelper.GetMessage("ReferenceGainMeasurement.Experiment.Name");
			exp.Properties.Comment = I18nHelper.GetMessage("ReferenceGainMeasurement.Experiment.Comment");
			//设置实验用途为参考增益测定
			exp.Properties.Purpose = ExperimentPurpose.ReferenceGainMeasurement;
			exp.Program.Stages.Clear();
			var stage = new RunStage(RunStageType.ThermalCycling) {
				CycleCount = 21,
			};
			stage.Steps.Add(new RunStep {
				TargetTemp = 60,
				HoldingSeconds = 30,
				RampRate = 4,
				IsScan = true
            });
			exp.Program.Stages.Add(stage);
			exp.Detectors.Clear();
			exp.Calibration.Gain.GainType = GainType.Fixed;
			exp.Properties.PassiveReferenceDyeName = null;
			return exp;
		}

		/// <summary>
		/// A valid plate has one assay per well at most, at least one unknown task, and no two
		/// plate dyes on the same channel. Each failure logs a warning and returns false.
		/// </summary>
		private static bool IsValidReferenceGainMeasurement(this Experiment experiment) {
			//板子上的任意孔，不能放有两种以上染料
			if (experiment.Plate.Wells.Any(well => well.FindAssayTasks(x => true).Count() > 1)) {
				logger.Warn("A well can only be placed a dye.");
				return false;
			}

			//板子上存在未知样本
			if (!experiment.Plate.Wells.Any(
				well => well.FindAssayTasks(x => x.TaskType == AssayTaskType.Unknown).Count() > 0)) {
				logger.Warn("Not found unknown dye in plate.");
				return false;
			}

			//同一通道，不能放有两种染料
			var dyes = experiment.GetPlateUsedDyes();
			if (dyes.GroupBy(x => x.Channel).Any(x => x.Count() > 1)) {
				logger.Warn("There are more than two dyes in one channel.");
				return false;
			}

			return true;
		}
	
		/// <summary>
		/// 定量绝对实验-用户自定信息打印
		/// </summary>
		/// <param name="exper"></param>
		public static void PrepareSampleCustom1Reports(this Experiment exper) {
			// The old items are deep-cloned before the list is cleared so that print flags can be
			// carried over. Without quantification results the method leaves the list empty.
			var oldItems = exper.Report.Custom1Items.DeepClone();
			exper.Report.Custom1Items.Clear();
			
			if (!exper.HasQuanResult()) return;
						
			// Missing report and negative-judgement settings are filled from defaults and stored
			// on the experiment.
			if (exper.Report.Custom1Setting == null) exper.Report.Custom1Setting = ReportConfigHelper.LoadSetting(ReportType.Custom1, true);
			if (exper.AnalysisSetting2.DefaultNegativeJudgementSetting == null) exper.AnalysisSetting2.DefaultNegativeJudgementSetting = NegativeJudgementHelper.GetDefaultSetting();
						
			// Wells are grouped by sample ID, so one report item covers all wells of a sample;
			// wells without an ID are skipped.
			var wellsBySampleIds = exper.Plate.Wells.Where(x => !string.IsNullOrEmpty(x.SampleId)).GroupBy(x => x.SampleId).ToList();
			var scResults = exper.Analysis.Result.ScResults;
			var defaultNjSetting = exper.AnalysisSetting2.DefaultNegativeJudgementSetting;
			foreach (var wellsBySampleId in wellsBySampleIds) {
				var sampleId = wellsBySampleId.Key;
				// Unknown and standard tasks from all the sample's wells, with duplicates removed
				// and ordered by detector name and then channel.
				var assayTasks = wellsBySampleId.SelectMany(x => x.FindAssayTasks(at => at.TaskType == AssayTaskType.Unknown || at.TaskType == AssayTaskType.Standard)).Distinct().OrderBy(x => x.Detector.Name).ThenBy(x => x.ChannelIndex).ToArray();

				// An existing item with the same sample ID is reused with its assays cleared,
				// which keeps its print state; otherwise a new unprinted item is made.
				var newReport = oldItems.FirstOrDefault(x => x.SampleId == sampleId);
				if (newReport == null) {
					newReport = new ExperReportItem {
						SampleId = sampleId,
						IsPrinted = false,
					};
				}
				else {
					newReport.AqAssays.Clear();
				}
				exper.Report.Custom1Items.Add(newReport);

				foreach (var assayTask in assayTasks) {
					var aqAssay = new AqReportAssayItem {
						ChannelIndex = assayTask.ChannelIndex,
                        Title = Custom1ReportHelper.EncodeAqAssayTitle(assayTask.Detector.Name, assayTask.Assay.DyeName)//自定义报告里有限定
					};
					CtScResult ctScResult = null;
					if (assayTask.TaskType == AssayTaskType.Unknown) {
                        ctScResult = scResults.Find(sampleId, assayTask);
					}
					else if (assayTask.TaskType == AssayTaskType.Standard) {
						//动态创建ScResult:两个well对应同一个sampleId，那么必须先得到所有上机数据后才能处理CtScResult结果
						ctScResult = new CtScResult(wellsBySampleId.Key, assayTask.Assay, assayTask.TaskType);
						// A standard's result is computed from the well results of this sample's
						// wells on the assay's channel. If any of them has Ct ≤ 0, both means are
						// set to -1, which AutoDecideAbsoluteQuanAssayConclusion turns into 0 with
						// no conclusion.
						var wellscCtResults = exper.Analysis.Result.WcResults.Where(x => x.ChannelIndex == assayTask.ChannelIndex && wellsBySampleId.Any(well => well.WellIndex == x.WellIndex)).ToArray();
						if (wellscCtResults.Any(x => x.Ct <= 0)) {//其中一个孔的Ct值没算出来
                            ctScResult.CtMean = -1;
                            ctScResult.ConcentrationMean = -1;
						}
						else {
							Algorithms.Commons.CtScResultHelper.Calculate(ctScResult, wellscCtResults);
						}
					}
					SetAqAssayResult(aqAssay, assayTask.Assay, ctScResult, defaultNjSetting);

					newReport.AqAssays.Add(aqAssay);
				}
			}
            // Conclusions run after every item is filled, followed by the kit-level results.
            AutoDecideAbsoluteQuanAssayConclusion(exper.Report.Custom1Items);
            Custom1ReportKitResultHelper.CalculateSampleKitResults(exper);
		}

		/// <summary>
		/// 创建基因分型和定量绝对检测打印报告
		/// </summary>
		/// <param name="exper"></param>
		public static void PrepareSampleReports(this Experiment exper) {
			// The whole report is cloned because old items are looked up in the clone after Items
			// is cleared.
			var oldItems = exper.Report.DeepClone();
			exper.Report.Items.Clear();
			
			if (!exper.HasQuanResult()) return;
            
			ReportType reportType = ReportConfigHelper.SnpOrAbsoluteReportType(exper.Properties.ExperimentType);
			if (exper.Report.Setting == null) exper.Report.Setting = ReportConfigHelper.LoadSetting(reportType, true);
			if (exper.AnalysisSetting2.DefaultNegativeJudgementSetting == null) exper.AnalysisSetting2.DefaultNegativeJudgementSetting = NegativeJudgementHelper.GetDefaultSetting();
			IList<ExperReportItem> exList = new List<ExperReportItem>();
            var defaultNjSetting = exper.AnalysisSetting2.DefaultNegativeJudgementSetting;
			foreach (var well in exper.Plate.Wells) {
				if (string.IsNullOrEmpty(well.SampleId)) continue;
				var tasks = well.FindAssayTasks(x => x.TaskType == AssayTaskType.Unknown);
				// Absolute quantification uses well index 0 for all wells, so items merge per
				// sample and detector across wells; other types keep one item per well.
				var reportWellIndex = exper.Properties.ExperimentType == ExperimentType.AbsoluteQuan ? 0 : well.WellIndex;
				foreach (var task in tasks) {
					// The first well seen for a sample, detector and index produces the item;
					// later matching tasks are skipped.
					if (exList.Any(x => x.SampleId == well.SampleId && x.DetectorName == task.Detector.Name && x.WellIndex == reportWellIndex)) {
						continue;
					}
					var oldReportItem = oldItems.Items.Find(well.SampleId, task.Detector.Name, reportWellIndex);
					if (oldReportItem != null) {
						var newReportItem = oldReportItem.DeepClone();
						//软件升级,旧报告没有AqAssays时
						if (exper.Properties.ExperimentType == ExperimentType.AbsoluteQuan){
							newReportItem.AqAssays.Clear();
							// For absolute quantification the assays are rebuilt from the current
							// unknown results, ordered by channel. Old assay entries are reused by
							// channel so that their print flag and settings survive.
							var scResults = exper.Analysis.Result.ScResults.Where(x => x.SampleId == newReportItem.SampleId  && x.DetectorName == newReportItem.DetectorName && x.TaskType ==AssayTaskType.Unknown).ToArray().OrderBy(x => x.ChannelIndex).ToArray();
							foreach (var scResult in scResults) {
								var aqAssay = oldReportItem.AqAssays.Find(scResult.ChannelIndex);
								if (aqAssay == null)
									aqAssay = new AqReportAssayItem { ChannelIndex = scResult.ChannelIndex, IsPrinted = newReportItem.IsPrinted??false };
								newReportItem.AqAssays.Add(aqAssay);
								// For one theme, each assay writes its reference concentration
								// into the shared report setting, or clears it when judging by Ct,
								// so the last assay processed decides the stored value.
								if (AppHelper.CurrentTheme.GetThemeName().Equals("calvetix")) {
									if(aqAssay.IsJudgeByCt){
										exper.Report.Setting.Properties.Set("ReferenceConcentration", null);
									}
									else{
										exper.Report.Setting.Properties.Set("ReferenceConcentration", aqAssay.ReferenceValue.ToString());
									}
								}

								// First() throws if the detector has no assay on the result's
								// channel.
								var assay = task.Detector.Assays.First(x => x.ChannelIndex == scResult.ChannelIndex);
								SetAqAssayResult(aqAssay, assay, scResult,defaultNjSetting);
							}

							//当无检品反应体系里面配置的所有染料数>检品反应体系输出的所有染料数时，旧的报告不相等，则要更新PrintFlag
							var test = newReportItem.AqAssays.Count(x => x.IsPrinted);
							// The item's print flag becomes tri-state: true when every assay is
							// printed, false when none is, and null when only some are.
							if (test == newReportItem.AqAssays.Count)
								newReportItem.IsPrinted = true;
							else if (test == 0)
								newReportItem.IsPrinted = false;
							else
								newReportItem.IsPrinted = null;
						}
						exList.Add(newReportItem);
					}
					else {//新产生的报告
						exList.Add(CreateReportItem(exper,well, task.Detector,defaultNjSetting));
					}
				}
			}
			//排序
			exList = exList.OrderBy(x => x.WellIndex).ThenBy(x => x.SampleId).ThenBy(x => x.DetectorName).ToList();
			foreach (var newReport in exList)
				exper.Report.Items.Add(newReport);
            AutoDecideAbsoluteQuanAssayConclusion(exper.Report.Items);
		}

		/// <summary>
		/// 创建报告（融解曲线）
		/// </summary>
		/// <param name="exper"></param>
		public static void PrepareSampleMeltReports(this Experiment exper) {
			// Melt reports are rebuilt even without quantification results, because melt data does
			// not depend on them.
			var oldItems = exper.Report.DeepClone();
			exper.Report.MeltItems.Clear();
			
			if (exper.Report.MeltSetting == null) exper.Report.MeltSetting = ReportConfigHelper.LoadSetting(ReportType.Melt, true);
			if (exper.AnalysisSetting2.DefaultNegativeJudgementSetting == null) exper.AnalysisSetting2.DefaultNegativeJudgementSetting = NegativeJudgementHelper.GetDefaultSetting();
			var defaultNjSetting = exper.AnalysisSetting2.DefaultNegativeJudgementSetting;
			IList<ExperReportItem> exList = new List<ExperReportItem>();
			//若存在A1和A2的样本号都为SampleA, 若A1有3个靶点，A2有4个靶点。那么报告里面只需要有4个记录即可
			foreach (var well in exper.Plate.Wells) {
				if (string.IsNullOrEmpty(well.SampleId)) continue;
				var tasks = well.FindAssayTasks(x => x.TaskType == AssayTaskType.Unknown);
				var reportWellIndex = exper.Properties.ExperimentType == ExperimentType.AbsoluteQuan ? 0 : well.WellIndex;
				// Channels already in the report item, gathered per well, so assays found in other
				// wells of the same sample are added only once.
				var allReportedAssay = new List<byte>();
				foreach (var task in tasks) {
					//如果SampleId相同和检测器相同的项已经在报告里了，则不创建新的报告项
					if (exList.Any(x => x.SampleId == well.SampleId  && x.DetectorName == task.Detector.Name &&x.WellIndex == reportWellIndex))
						continue;

					var oldReportItem = oldItems.MeltItems.Find(well.SampleId, task.Detector.Name, reportWellIndex);
					//根据报告数据创建报告
					if (oldReportItem != null) {
						var newReportItem = oldReportItem.DeepClone();
						//当无检品反应体系里面配置的所有染料数>检品反应体系输出的所有染料数时，旧的报告不相等，则要更新PrintFlag
						var isAllAssayPrint = false;
						if (oldReportItem.AqAssays.Where(x => x.IsPrinted) != null) {
							if (oldReportItem.AqAssays.Where(x => x.IsPrinted).ToList().Count == oldReportItem.AqAssays.Count)
								isAllAssayPrint = true;
						}
						foreach (var aqAssay in oldReportItem.AqAssays) {
							allReportedAssay.Add(aqAssay.ChannelIndex);
						}
						// Other wells with the same sample ID and detector add their unknown
						// channels to this item, so a sample spread over several wells gets one
						// combined item.
						foreach (var otherWell in exper.Plate.Wells) {
							if (!otherWell.AreEqual(well) && otherWell.SampleId == well.SampleId) {
								var otherTasks = otherWell.FindAssayTasks(x => x.TaskType == AssayTaskType.Unknown);
								foreach (var otherTask in otherTasks) {
									if (!allReportedAssay.Contains(otherTask.ChannelIndex)) {
										if (task.Detector.Name == otherTask.Detector.Name) {
											allReportedAssay.Add(otherTask.ChannelIndex);
											if (isAllAssayPrint) {
												var aqAssay = new AqReportAssayItem { ChannelIndex = otherTask.Assay.ChannelIndex, IsPrinted = true };
												newReportItem.AqAssays.Add(aqAssay);
											}
											else {
												var aqAssay = new AqReportAssayItem { ChannelIndex = otherTask.Assay.ChannelIndex, IsPrinted = false };
												newReportItem.AqAssays.Add(aqAssay);
											}
										}
									}
								}
							}
						}
						exList.Add(newReportItem);
					}
					else {//根据检品反应体系创建报告
						// A new item starts with this well's assays for the same detector; other
						// wells' assays are then merged in by dye name rather than by channel.
						var newReportItem = new ExperReportItem {
							SampleId = well.SampleId,
							DetectorName = task.Detector.Name,
							IsPrinted = false
						};
						var allAssayDyeSameDetector = new List<string>();
						foreach (var task2 in tasks){
							if (task.Detector.Name == task2.Detector.Name) {
								allAssayDyeSameDetector.Add(task2.Assay.DyeName);
								var aqAssay = new AqReportAssayItem { ChannelIndex = task2.Assay.ChannelIndex, IsPrinted = false };
								newReportItem.AqAssays.Add(aqAssay);
							}
						}
						foreach (var otherWell in exper.Plate.Wells) {
							if (!otherWell.AreEqual(well) && otherWell.SampleId == well.SampleId) {
								var otherTasks = otherWell.FindAssayTasks(x => x.TaskType == AssayTaskType.Unknown);
								foreach (var otherTask in otherTasks) {
									if (!allAssayDyeSameDetector.Contains(otherTask.Assay.DyeName)) {
										if (task.Detector.Name == otherTask.Detector.Name) {
											allAssayDyeSameDetector.Add(otherTask.Assay.DyeName);
											var aqAssay = new AqReportAssayItem { ChannelIndex = otherTask.Assay.ChannelIndex, IsPrinted = false };
											newReportItem.AqAssays.Add(aqAssay);
										}
									}
								}
							}
						}
						// The sampling time is added only when the report columns include it, and
						// it uses the run start time.
						if (exper.ColumnSetting.ReportColumnNames().Any(x => x == KnownColumns.SamplingTime))
							newReportItem.Properties.Add(KnownColumns.SamplingTime, exper.RunInfo.StartTime.ToString());
						exList.Add(newReportItem);
					}
				}
			}
			exList = exList.OrderBy(x => x.WellIndex).ThenBy(x => x.SampleId).ThenBy(x => x.DetectorName).ToList();
			foreach (var newReport in exList)
				exper.Report.MeltItems.Add(newReport);
            
		}

        public static void AutoDecideAbsoluteQuanAssayConclusion(ExperReportItemCollection items) {
            foreach (var report in items) {
                foreach (var assayItem in report.AqAssays) {
                    // A negative result resets the value to 0 with no conclusion. A reference
                    // value of 0 or below also gives no conclusion.
                    if (assayItem.DetectResult >= 0) {
                        if (assayItem.ReferenceValue <= 0) assayItem.Conclusion = AqResultConclusion.None;
                        else {
                            if (assayItem.IsJudgeByCt) {
                                // By Ct, a result is positive only when 1 < Ct < reference. With
                                // reference 35, Ct 28 is positive, while Ct 36 and Ct 0 (no
                                // result) are negative.
                                if (assayItem.DetectResult > 1 && assayItem.DetectResult < assayItem.ReferenceValue) assayItem.Conclusion = AqResultConclusion.Positive;
                                else assayItem.Conclusion = AqResultConclusion.Negative;
                            }
                            else {
                                // By concentration, a result is positive only when it is strictly
                                // above the reference.
                                if (assayItem.DetectResult > assayItem.ReferenceValue) assayItem.Conclusion = AqResultConclusion.Positive;
                                else assayItem.Conclusion = AqResultConclusion.Negative;
                            }
                        }
                    }
                    else {
                        assayItem.DetectResult = 0;
                        assayItem.Conclusion = AqResultConclusion.None;
                    }
                }
            }
        }
        
        /// <summary>
		/// 创建基因分型和定量绝对检测报告对象
		/// </summary>
		/// <param name="exper"></param>
		/// <param name="well"></param>
		/// <param name="detector"></param>
		/// <param name="defaultNjSetting"></param>
		/// <returns></returns>
		private static ExperReportItem CreateReportItem(this Experiment exper,Well well,Detector detector,NegativeJudgementSetting defaultNjSetting) {

			var newReportItem = new ExperReportItem {
				SampleId = well.SampleId,
				DetectorName = detector.Name,
				IsPrinted = false
			};
			// Absolute-quant items get one assay per result for this sample and detector, in
			// channel order, whatever the result's task type. Other types record the well index
			// instead.
			if (exper.Properties.ExperimentType == ExperimentType.AbsoluteQuan) {
				var scResults = exper.Analysis.Result.ScResults.Where(x => x.SampleId == well.SampleId  && x.DetectorName == detector.Name);
				scResults = scResults.OrderBy(x => x.ChannelIndex).ToArray();
				foreach (var scResult in scResults) {
					var aqAssay = new AqReportAssayItem { ChannelIndex = scResult.ChannelIndex, IsPrinted = false };
					newReportItem.AqAssays.Add(aqAssay);
					var assay = detector.Assays.First(x => x.ChannelIndex == scResult.ChannelIndex);
					SetAqAssayResult(aqAssay, assay, scResult,defaultNjSetting);
				}
			}
			else {
				newReportItem.WellIndex = well.WellIndex;
			}

			if (exper.ColumnSetting.ReportColumnNames().Any(x => x == KnownColumns.SamplingTime))
				newReportItem.Properties.Add(KnownColumns.SamplingTime, exper.RunInfo.StartTime.ToString());
			return newReportItem;
		}

        private static void SetAqAssayResult(AqReportAssayItem aqAssay, Assay assay, CtScResult scResult, NegativeJudgementSetting defaultNjSetting) {
			// An assay with an unknown judgement falls back to the default setting's target and
			// reference. If that default is neither Ct nor concentration, the report assay is left
			// unchanged. A null result is reported as 0.
			if (assay.Judgement == NegativeJudgementTargets.Unknown) {
				if (defaultNjSetting.Judgement == NegativeJudgementTargets.Ct) {
					SetAqAssayResult(aqAssay, true, scResult == null ? 0 : scResult.CtMean, defaultNjSetting.ReferenceCt, defaultNjSetting.PrintReferenceValue);
				}
				else if (defaultNjSetting.Judgement == NegativeJudgementTargets.Concentration) {
					SetAqAssayResult(aqAssay, false, scResult == null ? 0 : scResult.ConcentrationMean, defaultNjSetting.ReferenceConcentration, defaultNjSetting.PrintReferenceValue);
				}
			}
			else if (assay.Judgement == NegativeJudgementTargets.Ct) {
                // Assay-specific references are used here, but the printed reference text still
                // comes from the default setting.
                SetAqAssayResult(aqAssay, true, scResult == null ? 0 : scResult.CtMean, assay.ReferenceCt, defaultNjSetting.PrintReferenceValue);
			}
			else if (assay.Judgement == NegativeJudgementTargets.Concentration) {
                SetAqAssayResult(aqAssay, false, scResult == null ? 0 : scResult.ConcentrationMean, assay.ReferenceConcentration, defaultNjSetting.PrintReferenceValue);
			}
		}

		private static void SetAqAssayResult(AqReportAssayItem aqAssay, bool isJudgeByCt, double detectResult, double? referenceValue, string printReferenceValue) {
			aqAssay.DetectResult = detectResult;
			aqAssay.IsJudgeByCt = isJudgeByCt;
			// A missing reference becomes 0, which makes AutoDecideAbsoluteQuanAssayConclusion
			// give no conclusion.
			if (referenceValue.HasValue)
				aqAssay.ReferenceValue = referenceValue.Value;
			else
				aqAssay.ReferenceValue = 0;
			//将阴阳性判定参考值设置至报告中
			if (!string.IsNullOrEmpty(printReferenceValue))
				aqAssay.PrintReferenceValue = printReferenceValue;
			else
				aqAssay.PrintReferenceValue = null;

		}

		/// <summary>
		/// 从其他实验导入实验设置信息(检测器/靶标/板类型/板上样本/程序/样本列)
		/// 已有的信息会被覆盖掉
		/// </summary>
		/// <param name="destExper"></param>
		/// <param name="srcExper"></param>
		/// <param name="importFlags"></param>
		public static void ImportSetup(this Experiment destExper, Experiment srcExper, ImportFileSetupOptions importFlags) {
			// Every precondition for the selected parts is checked before anything is copied, so a
			// thrown exception leaves the destination unchanged.
			if (destExper.Properties.ExperimentType != srcExper.Properties.ExperimentType)
				throw new ApplicationException(I18nHelper.GetMessage("ImportSetup.CannotImportBecauseOfExperimentTypeNotSame"));

			if (importFlags.HasFlag(ImportFileSetupOptions.Plate)) {
				if (!destExper.Plate.PlateType.AreEqual(srcExper.Plate.PlateType)) 
					throw new ApplicationException(I18nHelper.GetMessage("ImportSetup.CannotImportPlateBecauseOfPlateTypeNotSame"));
			}

			if (importFlags.HasFlag(ImportFileSetupOptions.Target)) {
				// Targets can be replaced only while no well uses a task. The source's highest dye
				// channel must fit the configured channel count, and every source dye must exist
				// by name in the destination; a source without detectors makes Max throw.
				if (destExper.Plate.Wells.Any(x => x.Tasks.Count > 0))
					throw new ApplicationException(I18nHelper.GetMessage("ImportSetup.CannotImportDetectorBecauseOfDetectorIsUsed"));

				var srcMaxChannel = srcExper.Detectors.Max(x => x.Assays.Max(y => y.Dye.Channel));
				if (srcMaxChannel > AppHelper.Config.GetValidChannelCount())
					throw new ApplicationException(I18nHelper.GetMessage("ImportSetup.CannotImportDetectorBecauseOfChannelNotMatch"));

				var dyes = srcExper.Detectors.SelectMany(x => x.Assays.Select(y => y.Dye)).Distinct().ToArray();
				if (dyes.Any(x => !destExper.Dyes.Any(y => y.Name == x.Name)))
					throw new ApplicationException(I18nHelper.GetMessage("ImportSetup.CannotImportDetectorBecauseOfDyeNotExist"));
			}

			if (importFlags.HasFlag(ImportFileSetupOptions.Sample)) {
				// Samples can be imported only when no destination well has a sample ID.
				if (destExper.Plate.Wells.Any(x => !string.IsNullOrEmpty(x.SampleId)))
					throw new ApplicationException(I18nHelper.GetMessage("ImportSetup.CannotImportSampleBecauseOfSampleIsUsed"));
			}

			if (importFlags.HasFlag(ImportFileSetupOptions.Target)) {
				destExper.Detectors.Clear();
				// Deep clones are copied so the two experiments share no detector, sample or well
				// objects.
				foreach (var detector in srcExper.Detectors) destExper.Detectors.Add(detector.DeepClone());
				destExper.Properties.PassiveReferenceDyeName = srcExper.Properties.PassiveReferenceDyeName;
			}

			if (importFlags.HasFlag(ImportFileSetupOptions.Sample)) {
				destExper.Samples.Clear();
				foreach (var smp in srcExper.Samples) destExper.Samples.Add(smp.DeepClone());
			}

			if (importFlags.HasFlag(ImportFileSetupOptions.Plate)) {
				// The well collection is unfrozen only for the replacement and frozen again
				// afterwards; the sample column shown on the plate and the concentration unit come
				// along with the wells.
				destExper.Plate.Wells.Unfreeze();
				destExper.Plate.Wells.Clear();
				foreach (var well in srcExper.Plate.Wells) destExper.Plate.Wells.Add(well.DeepClone());
				destExper.Plate.Wells.Freeze();
				destExper.ViewState.SetPlateSampleColumnName(srcExper.ViewState.GetPlateSampleColumnName());
				destExper.Properties.ConcentrationUnit = srcExper.Properties.ConcentrationUnit;
			}

			if (importFlags.HasFlag(ImportFileSetupOptions.Program)) {
				// The program is updated in place from a clone of the source program rather than
				// replaced.
				destExper.Program.UpdateFrom(srcExper.Program.DeepClone());
			}

			if (importFlags.HasFlag(ImportFileSetupOptions.Plate) || importFlags.HasFlag(ImportFileSetupOptions.Target)) {
				// After wells or detectors change, related objects are linked again, because the
				// cloned tasks and detectors are new objects.
				Experiment.AssociateRelatedObjects(destExper);
			}
		}

		public static Experiment CreateWellCofeeMeasurementExperiment(PlateType PlateType) {
			// This uses the baseline measurement's name and comment messages, but sets its own
			// purpose.
			var exp = ExperimentEditor.CreateExperiment(ExperimentType.AbsoluteQuan, PlateType);
			exp.Properties.Name = I18nHelper.GetMessage("BaselineMeasurement.Experiment.Name");
			exp.Properties.Comment = I18nHelper.GetMessage("BaselineMeasurement.Experiment.Comment");
			exp.Properties.Purpose = ExperimentPurpose.WellCalMeasurement;
			exp.Program.Stages.Clear();
            // A single unscanned 120-second hold at 60 degrees. There are no detectors, and fixed
            // custom default gains are used.
            var stage = new RunStage(RunStageType.PreDenaturation);
			stage.Steps.Add(new RunStep {
				TargetTemp = 60,
				HoldingSeconds = 120,
				RampRate = 4,
				IsScan = false
			});

			exp.Program.Stages.Add(stage);
			exp.Detectors.Clear();
			exp.Calibration.PassiveReferenceDyeName = null;
			exp.Calibration.Gain.GainType = GainType.CaliCustom;
            exp.Calibration.Gain.Gains = GainHelper.GetDefaultCustomGains();
			return exp;
		}
	}
}
