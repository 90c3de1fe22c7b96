/*
 * Builds an Experiment from an XML experiment file by walking it with one forward-only reader.
 * Load creates a blank experiment of the file's type and clears its stages and detectors. It then
 * hands each child element to a dispatch method that fills the protocol, detectors, wells, gain
 * and thresholds; every nested level goes through ExecuteReadSubtree with its own handler. Two
 * fields carry state between handlers. _detectors links file detector Ids to the assays made for
 * them, so Detectors must come before Wells. _dissociationStepTemp holds a stage's melt step size
 * until its dissociation step exists. Because loads on one instance share these fields, they must
 * not overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.ExperimentEditHelpers;

namespace Qualero.LineGene.Services
{
	/// <summary>
	/// 实验文件xml格式序列化器
	/// </summary>
	public class XmlExperSerializer
	{
		/// <summary>
		/// Detector entries read from the Detectors element. The list is reset on each Load and
		/// searched by Id when well tasks are read.
		/// </summary>
		private List<DetectorInfo> _detectors;
        /// <summary>
        /// Stage-level dissociation step size. It is reset to -1 at each Stage, and a value above
        /// zero is pushed onto that stage's dissociation step.
        /// </summary>
        private double _dissociationStepTemp = -1;
		/// <summary>
		/// 从实验xml文件加载实验
		/// </summary>
		public Experiment Load(string xmlFilePath, PlateType PlateType)
		{
			// XmlTextReader exposes IXmlLineInfo, which ExecuteReadSubtree uses to tell whether a
			// handler moved the reader.
			using (var filereader = new XmlTextReader(xmlFilePath))
			{
				return Load(filereader, PlateType);
			}
		}

		/// <summary>
		/// 从实验xml文本加载实验
		/// </summary>
		public Experiment Load(XmlReader reader, PlateType PlateType)
		{
			// A fresh list per call keeps Ids from an earlier file from resolving tasks in this
			// one.
			_detectors = new List<DetectorInfo>();
			// ReadToDescendant leaves the reader on the Experiment start tag, so its attributes
			// can be read and the subtree walk starts there. A document with no such element
			// yields null.
			if (reader.ReadToDescendant("Experiment"))
			{
				// Type must match an ExperimentType member name exactly. A missing or unknown
				// value makes Enum.Parse throw.
				var expType = (ExperimentType)Enum.Parse(typeof(ExperimentType), reader.GetAttribute("Type"));
				var exper = ExperimentEditor.CreateExperiment(expType, PlateType);
				// The new experiment's default stages and detectors are dropped so that only those
				// in the file remain.
				exper.Program.Stages.Clear();
				exper.Detectors.Clear();

				exper.Properties.Name = reader.GetAttribute("Name");
				exper.Properties.Comment = reader.GetAttribute("Comment");

				//加载实验内容
				ExecuteReadSubtree(reader, exper, OnReadExperiment);

				//重设目标基因渲染设置
				ExperimentEditor.ResetAssayRenderSetting(exper);
				//重设样品渲染设置
				ExperimentEditor.ResetSampleRenderSetting(exper);

				return exper;
			}
			return null;
		}

		#region Private Methods

		private void OnReadExperiment(XmlReader reader, Experiment exper)
		{
			if (reader.Name == "ReferenceDye")
			{
				exper.Properties.PassiveReferenceDyeName = reader.ReadElementContentAsString();
			}
			else if (reader.Name == "ConcentrationUnit")
			{
				exper.Properties.ConcentrationUnit = reader.ReadElementContentAsString();
			}
			else if (reader.Name == "Protocol")
			{
				ExecuteReadSubtree(reader, exper, OnReadProtocol);
			}
			else if (reader.Name == "Detectors")
			{
				ReadDetectors(reader, exper);
			}
			else if (reader.Name == "Wells")
			{
				// Well tasks resolve DetectorId through _detectors, so this element only works
				// after Detectors has been read.
				ReadWells(reader, exper);
			}
			else if (reader.Name == "Gain")
			{
				ReadGain(reader, exper);
			}
			else if (reader.Name == "Thresholds")
			{
				ReadThreshold(reader, exper);
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		#region Read Protocol

		private void OnReadProtocol(XmlReader reader, Experiment exper)
		{
			if (reader.Name == "Hotlid")
			{
				exper.Program.CoverTemp = reader.ReadElementContentAsDouble();
				// Any value of 0 or below turns the heated lid off. For example, 105 stores 105
				// and enables it.
				exper.Program.IsCoverEnabled = (exper.Program.CoverTemp > 0);
			}
			else if (reader.Name == "LiqQuant")
			{
				exper.Program.TubeVolume = reader.ReadElementContentAsDouble();
			}
			else if (reader.Name == "Stages")
			{
				ExecuteReadSubtree(reader, exper, OnReadRunStages);
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		private void OnReadRunStages(XmlReader reader, Experiment exper)
		{
			if (reader.Name == "Stage")
			{
				var stage = new RunStage();
				// The Type attribute must name a RunStageType member, or Enum.Parse throws.
				stage.StageType = (RunStageType)Enum.Parse(typeof(RunStageType), reader.GetAttribute("Type"));
				exper.Program.Stages.Add(stage);
				// Cleared so a StepTemp from the previous stage can't leak into this one.
				_dissociationStepTemp = -1;

				ExecuteReadSubtree(reader, stage, OnReadRunStage);
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		private void OnReadRunStage(XmlReader reader, RunStage stage)
		{
			if (reader.Name == "CycleCount")
			{
				stage.CycleCount = reader.ReadElementContentAsInt();
			}
			else if (reader.Name == "StepTemp")
			{
				// StepTemp may come before or after Steps. If the dissociation step already exists
				// it is updated here; otherwise the saved value is applied once Steps has been
				// read.
				_dissociationStepTemp = reader.ReadElementContentAsDouble();
				var dissociationStep = stage.Steps.FirstOrDefault(x => x.IsDissociation);
				if (dissociationStep != null)
				{
					dissociationStep.StepTemp = _dissociationStepTemp;
				}
			}
			else if (reader.Name == "StepHoldingTime")
			{
				stage.StepHoldingSeconds = (int)(TimeSpan.Parse(reader.ReadElementContentAsString()).TotalSeconds);
			}
			else if (reader.Name == "Steps")
			{
				ExecuteReadSubtree(reader, stage, OnReadRunSteps);

				// Runs after the steps exist. First throws if a positive StepTemp was given but no
				// step is marked Dissociation.
				if (_dissociationStepTemp > 0) //新解链模式
				{
					stage.Steps.First(x => x.IsDissociation).StepTemp = _dissociationStepTemp;
				}
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		private void OnReadRunSteps(XmlReader reader, RunStage stage)
		{
			if (reader.Name == "Step")
			{
				var step = new RunStep();
				stage.Steps.Add(step);

				// Temp and Rate are parsed with the invariant culture, so "95.5" always reads with
				// a dot as the decimal separator.
				step.TargetTemp = double.Parse(reader.GetAttribute("Temp"), CultureInfo.InvariantCulture);
                // Hold stages keep their temperature indefinitely: int.MaxValue seconds is stored
                // and the Time attribute is never read.
                if (stage.StageType == RunStageType.Hold) //如果是Hold阶段无时间
                {
                    step.HoldingSeconds = int.MaxValue;//无限大
                }
                else
                {
                    // Time is a TimeSpan string: "00:01:30" gives 90 seconds, and any fraction of
                    // a second is cut off by the int cast.
                    step.HoldingSeconds = (int)(TimeSpan.Parse(reader.GetAttribute("Time")).TotalSeconds); 
                }
				step.RampRate = double.Parse(reader.GetAttribute("Rate"), CultureInfo.InvariantCulture);
                // A missing Sampling attribute gives false through AsBoolean.
                step.IsScan=AsBoolean(reader.GetAttribute("Sampling"));

				ExecuteReadSubtree(reader, step, OnReadRunStep);
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		private void OnReadRunStep(XmlReader reader, RunStep step)
		{
			if (reader.Name == "Dissociation")
			{
				step.IsDissociation = AsBoolean(reader.ReadElementContentAsString());
			}
			else if (reader.Name == "SecondTemp")
			{
				step.ExtionTargetTemp = reader.ReadElementContentAsDouble();
			}
			else if (reader.Name == "StepSize")
			{
				step.StepTemp = reader.ReadElementContentAsDouble();
			}
			else if (reader.Name == "StepDelayCycle")
			{
				step.ExtionBeginCycle = reader.ReadElementContentAsInt();
			}
			else if (reader.Name == "GradTemp")
			{
				step.GradTemp = reader.ReadElementContentAsDouble();
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

        #endregion
        #region Read Detectors

        private void ReadDetectors(XmlReader reader, Experiment exper)
		{
            // The raw entries are collected first, because how they are grouped into Detector
            // objects depends on the experiment type.
            ExecuteReadSubtree(reader, _detectors, OnReadDetectors);

            if (exper.Properties.ExperimentType == ExperimentType.AbsoluteQuantification)
            {
                // Adjacent entries with the same Name share one Detector, with one Assay each. For
                // example, A/FAM, A/HEX, B/FAM gives detector A with two assays and B with one. A
                // repeated name that isn't adjacent starts a new Detector.
                Detector detector = null;
                foreach (var detectorInfo in _detectors)
                {
                    detectorInfo.Assay = new Assay();
                    // The dye must exist in exper.Dyes under that name, or First throws.
                    detectorInfo.Assay.Dye = exper.Dyes.First(x => x.Name == detectorInfo.DyeName);

                    if (detector == null || detector.Name != detectorInfo.Name)
                    {
                        detector = new Detector { Name = detectorInfo.Name };
                        exper.Detectors.Add(detector);
                    }
                    detector.Assays.Add(detectorInfo.Assay);
                }
            }
            else if (exper.Properties.ExperimentType == ExperimentType.SNPTyping)
            {
                // Entries must come in adjacent pairs with the same name, and each pair becomes
                // one Detector with two assays. An odd count or a mismatched pair throws.
                if (_detectors.Count % 2 != 0)
                    throw new Exception("Detectors of SNP is wrong.");

                for (int i = 0; i < _detectors.Count; i += 2)
                {
                    if (_detectors[i].Name != _detectors[i + 1].Name)
                        throw new Exception("Detectors of SNP is wrong.");

                    _detectors[i].Assay = new Assay();
                    _detectors[i].Assay.Dye = exper.Dyes.First(x => x.Name == _detectors[i].DyeName);

                    _detectors[i + 1].Assay = new Assay();
                    _detectors[i + 1].Assay.Dye = exper.Dyes.First(x => x.Name == _detectors[i + 1].DyeName);

                    var dt = new Detector { Name = _detectors[i].Name };
                    dt.Assays.Add(_detectors[i].Assay);
                    dt.Assays.Add(_detectors[i + 1].Assay);
                    exper.Detectors.Add(dt);
                }
            }
            else
            {
                foreach (var detectorInfo in _detectors)
                {
                    detectorInfo.Assay = new Assay();
                    detectorInfo.Assay.Dye = exper.Dyes.First(x => x.Name == detectorInfo.DyeName);

                    // Only this branch copies the EndogenousControl flag onto the Detector.
                    var dt = new Detector { Name = detectorInfo.Name, IsEndogenousControl = detectorInfo.IsEndogenousControl };
                    dt.Assays.Add(detectorInfo.Assay);
                    exper.Detectors.Add(dt);
                }
            }
		}

		private void OnReadDetectors(XmlReader reader, List<DetectorInfo> detectors)
		{
			if (reader.Name == "Detector")
			{
				var detectorInfo = new DetectorInfo();
                detectors.Add(detectorInfo);

				// Id must parse as an integer. It is the key that well Task elements refer to
				// through DetectorId.
				detectorInfo.Id = int.Parse(reader.GetAttribute("Id"));
				detectorInfo.Name = reader.GetAttribute("Name");
                detectorInfo.DyeName = reader.GetAttribute("Dye");

				ExecuteReadSubtree(reader, detectorInfo, OnReadDetector);
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		private void OnReadDetector(XmlReader reader, DetectorInfo detector)
		{
            if(reader.Name == "EndogenousControl")
            {
                detector.IsEndogenousControl = AsBoolean(reader.ReadElementContentAsString());
            }
            else
            {
                LogUnkonwElement(reader.Name);
            }
		}

		#endregion
		#region Read Wells

		private void ReadWells(XmlReader reader, Experiment exper)
		{
			ExecuteReadSubtree(reader, exper, OnReadWells);

			// Each distinct non-empty SampleId found on the wells becomes one Sample, appended in
			// sorted order. Wells sharing an Id refer to the same sample.
			var sampleIds = exper.Plate.Wells.Where(x => !string.IsNullOrEmpty(x.SampleId)).Select(x => x.SampleId).Distinct().OrderBy(x => x).ToArray();
			if (sampleIds.Length > 0)
			{
				foreach (var id in sampleIds)
					exper.Samples.Add(new Sample(id));
			}
		}

		private void OnReadWells(XmlReader reader, Experiment exper)
		{
			if (reader.Name == "Well")
			{
				var wellName = reader.GetAttribute("Name");

				// Name must match an existing plate well, or First throws. A missing or empty
				// SampleId leaves the well's current value in place.
				var well = exper.Plate.Wells.First(x => x.Name == wellName);

				var sampleId = reader.GetAttribute("SampleId");
				if (!string.IsNullOrEmpty(sampleId))
				{
					well.SampleId = sampleId;
				}

				ExecuteReadSubtree(reader, well, OnReadWell);
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		private void OnReadWell(XmlReader reader, Well well)
		{
			if (reader.Name == "Tasks")
			{
				ExecuteReadSubtree(reader, well, OnReadDetectorTasks);
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		private void OnReadDetectorTasks(XmlReader reader, Well well)
		{
			if (reader.Name == "Task")
			{
				// DetectorId must match an Id read from Detectors, and Type an AssayTaskType name,
				// or the lookups below throw.
				int detectorId = int.Parse(reader.GetAttribute("DetectorId"));
                AssayTaskType taskType = (AssayTaskType)Enum.Parse(typeof(AssayTaskType), reader.GetAttribute("Type"));

				var detector = _detectors.First(x => x.Id == detectorId);

				//查询指定的检测通道任务
				var dvTask = well.Tasks.FirstOrDefault(x => x.DetectorName == detector.Name);
				AssayTask assayTask = null;
				// Several Task elements for detectors with the same name in one well go into a
				// single DetectorTask. For example, the two Ids of an SNP pair add two AssayTasks
				// to one DetectorTask.
				if (dvTask == null)
				{
					dvTask = new DetectorTask();
					assayTask = dvTask.AddAssayTask(detector.Assay, taskType, 0);
					well.Tasks.Add(dvTask);
				}
				else
				{
					assayTask = dvTask.AddAssayTask(detector.Assay, taskType, 0);
				}

                // Any Concentration child is written onto the assay task just created.
                ExecuteReadSubtree(reader, assayTask, OnReadAssayTask);
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

        private void OnReadAssayTask(XmlReader reader, AssayTask task)
        {
            if (reader.Name == "Concentration")
            {
                task.KnownConcentration = reader.ReadElementContentAsDouble();
            }
            else
            {
                LogUnkonwElement(reader.Name);
            }

        }

		#endregion

		#region Read Thresholds

		private void ReadThreshold(XmlReader reader, Experiment exper)
		{
			ExecuteReadSubtree(reader, exper, OnReadThreshold);
		}

		private void OnReadThreshold(XmlReader reader, Experiment exper)
		{
			if (reader.Name == "Threshold")
			{
				// The attributes are taken before ReadElementContentAsString, which moves the
				// reader past the element.
				var automatic = reader.GetAttribute("AutomaticThreshold");
				var channelIndex = reader.GetAttribute("ChannelIndex");
				var detectorName = reader.GetAttribute("DetectorName");
				var threshold = reader.ReadElementContentAsString();

				var analysisSetting = new CtAssayAnalysisSetting();
				// Convert.ToBoolean accepts "true" or "false" in any case and throws on other
				// text. ChannelIndex must fit in a byte.
				analysisSetting.AutomaticThreshold = Convert.ToBoolean(automatic);
				analysisSetting.ChannelIndex = Convert.ToByte(channelIndex);
				analysisSetting.Threshold = Convert.ToDouble(threshold, CultureInfo.InvariantCulture);
				analysisSetting.DetectorName = detectorName;

				// The settings collection is created on first use, and each Threshold is appended
				// to it.
				if (exper.AnalysisSetting2.AssaySettings == null)
				{
					exper.AnalysisSetting2.AssaySettings = new CtAssayAnalysisSettingCollection();
				}
				exper.AnalysisSetting2.AssaySettings.Add(analysisSetting);
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		#endregion
		#region Read Gain

		private void ReadGain(XmlReader reader, Experiment exper)
		{
			// The Type attribute is read while the reader is still on the Gain start tag, before
			// its children are walked.
			exper.Calibration.Gain.GainType = (GainType)Enum.Parse(typeof(GainType), reader.GetAttribute("Type"));
			ExecuteReadSubtree(reader, exper.Calibration.Gain, OnReadGain);
		}

		private void OnReadGain(XmlReader reader, CaliGain gain)
		{
			if (reader.Name == "AutoGainTargetIntensities")
			{
				// Comma-separated doubles read with the invariant culture. For example, "1000,
				// 2000" fills entries 0 and 1. Values beyond the array length are dropped, and
				// entries with no value keep what they held.
				var values = reader.ReadElementContentAsString().Trim().Split(',').Select(x => double.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();

				if (gain.AutoGainTargetIntensities == null)
				{
					// The array is sized to AppConsts.ChannelCount only when none exists yet.
					gain.AutoGainTargetIntensities = new double[(int)AppConsts.ChannelCount];
				}

				for (int i = 0; i < values.Length && i < gain.AutoGainTargetIntensities.Length; i++)
				{
					gain.AutoGainTargetIntensities[i] = values[i];
				}
			}
			else if (reader.Name == "CustomGains")
			{
				// Each value must parse as a byte (0 to 255), or byte.Parse throws. Filling
				// follows the same rules as the target intensities.
				var values = reader.ReadElementContentAsString().Trim().Split(',').Select(x => byte.Parse(x.Trim())).ToArray();

				if (gain.Gains == null)
				{
					gain.Gains = new byte[(int)AppConsts.ChannelCount];
				}

				for (int i = 0; i < values.Length && i < gain.Gains.Length; i++)
				{
					gain.Gains[i] = values[i];
				}
			}
			else
			{
				LogUnkonwElement(reader.Name);
			}
		}

		#endregion

        #endregion
        #region Util Methods

        private static void ExecuteReadSubtree<T>(XmlReader reader, T arg, Action<XmlReader, T> handler)
        {
            // Handlers receive this subtree reader, so they can't read beyond the element the
            // caller is on, and each nested call narrows it further.
            reader = reader.ReadSubtree();

            // The first element read is the caller's own element. It is skipped so the handler
            // sees only its descendants.
            var isRoot = true;
            var readNext = true;
            // When readNext is false the reader already sits on an unhandled element, so Read is
            // not called this time.
            while (!readNext || reader.Read())
            {
                readNext = true;
                // Text, end tags and other non-element nodes are passed over. An element the
                // handler leaves untouched is read into, so its child elements then reach the same
                // handler.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (isRoot)
                    {
                        isRoot = false;
                        continue;
                    }
                    else
                    {
                        // The position is recorded before the handler runs, so moving onto a new
                        // start tag, as ReadElementContentAs* can do with a following sibling, can
                        // be told apart from staying put. Without line info readNext stays true.
                        var lineInfo = reader as IXmlLineInfo;
                        var line = lineInfo != null ? lineInfo.LineNumber : 0;
                        var pos = lineInfo != null ? lineInfo.LinePosition : 0;
                        handler(reader, arg);
                        // If the handler moved onto another element, that element is handled next
                        // without reading past it.
                        readNext = !(reader.NodeType == XmlNodeType.Element && lineInfo != null
                            && (lineInfo.LineNumber != line || lineInfo.LinePosition != pos));
                    }
                }
            }
        }

        private static bool AsBoolean(string booleanString)
        {
            // Null gives false. Otherwise only "true" in any letter case gives true, so "1" or
            // "yes" give false.
            if (booleanString == null)
                return false;

            return "true".Equals(booleanString.ToLower());
        }

        /// <summary>
        /// Receives the names of elements no handler recognises. The body does nothing, and since
        /// the reader isn't moved, the caller's loop continues into that element's children.
        /// </summary>
        private static void LogUnkonwElement(string elementName)
        {
        }

        #endregion
        /// <summary>
        /// One file-level detector entry. Id is the key used by well tasks, and Assay is filled in
        /// by ReadDetectors before any task refers to it.
        /// </summary>
        class DetectorInfo
        {
            public int Id { get; set; }
            public string DyeName { get; set; }
            public string Name { get; set; }
            public bool IsEndogenousControl { get; set; }
            public Assay Assay { get; set; }
        }
    }
}
