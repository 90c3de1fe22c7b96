/*
 * Imports a sectioned CSV export into an Experiment. Execute opens the file as GB2312 text, and
 * FqjToFqd walks its marker-delimited sections in a fixed order, each reader consuming only the
 * rows of its own section so the next SkipToID search starts after them. Read_001 stores the stage
 * count in _programCount, which Read_020_Program needs. Read_020_Program then sets
 * RunInfo.Program, from which the fluorescence and melt readers take stages, so this call order
 * must hold. All readers share one CsvReader and the columnValues row field, and Execute finally
 * derives the valid channel count from the channels the plate uses.
 */
using System;
using System.IO;
using System.Linq;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.FileUpgrade
{
    /// <summary>
    /// CSV文件向FQD文件升级
    /// </summary>
    public class CsvToFqd : ICsvToFqd
    {
        /// <summary>
        /// Number of stage blocks in the program section, read by Read_001; Read_020_Program reads
        /// this many blocks, including type 2 blocks it discards.
        /// </summary>
        private int _programCount = 0;
        private int _currentProgram = 0;

        /// <summary>
        /// Last row read, shared by SkipToID and the section readers; after a successful SkipToID
        /// it holds the marker row.
        /// </summary>
        private string[] columnValues = null;

        public void Execute(string csvPath, Experiment exper)
        {
            // The file is decoded as GB2312 so Chinese task names in the plate section compare
            // equal to the literals in Read_002_Plate.
            using (var stream = File.OpenRead(csvPath))
            using (var reader = new StreamReader(stream, System.Text.Encoding.GetEncoding("gb2312")))
            {
                var csvReader = new CsvReader(reader);
                FqjToFqd(csvReader, exper);

                //重新计算有效通道
                var maxChannelCount = exper.GetPlateUsedChannels().Max();
                // Odd maxima are rounded up to the next even count, e.g. 3 used channels gives 4
                // and 5 gives 6; even counts stay as they are.
                if (maxChannelCount % 2 == 1)
                    maxChannelCount++;
                exper.Properties.ValidChannelCount = maxChannelCount;
            }
        }

        /// <summary>
        /// FQJ转FQD
        /// </summary>
        private void FqjToFqd(CsvReader csvReader, Experiment exper)
        {
            // Read_001 starts at the very first row with no marker search, reading the reaction
            // info block by fixed positions.
            Read_001(csvReader, exper);
            // Each SkipToID consumes rows up to and including its marker, so each reader starts on
            // the first row after that marker.
            SkipToID(csvReader, "#id=plate_start#"); Read_002_Plate(csvReader, exper);
            SkipToID(csvReader, "#id=sample#"); Read_010_Sample(csvReader, exper);

            SkipToID(csvReader, "#id=program#"); Read_020_Program(csvReader, exper);
            SkipToID(csvReader, "#id=flr_data#"); Read_030_FlrData(csvReader, exper);
            SkipToID(csvReader, "#id=melt_data#"); Read_031_MeltData(csvReader, exper);

            // Only genotype experiments read the allele dye section, and if its marker is absent
            // the import ends with assays as the plate section left them.
            if (exper.Properties.ExperimentType == ExperimentType.Genotype)
            {
                if (!SkipToID(csvReader, "#id=allele_dyes#")) return;
                Read_901_AlleleDyes(csvReader, exper);
            }
        }


        /// <summary>
        /// 跳到指定ID下
        /// </summary>
        private bool SkipToID(CsvReader csvReader, string id)
        {
            // The search runs forward from the current position, so markers must appear in the
            // order FqjToFqd asks for them; it returns false once ReadLine yields null.
            columnValues = csvReader.ReadLine();
            while (columnValues != null)
            {
                if (columnValues[0] == id)
                    return true;

                columnValues = csvReader.ReadLine();
            }
            return false;
        }

        /// <summary>
        /// Reads fixed rows with the value in column 1: marker, stage count, current program,
        /// marker, cover temperature, tube volume, cover flag, user name, experiment name, marker,
        /// then a gains row whose label column is skipped and whose other columns are parsed as
        /// bytes.
        /// </summary>
        private void Read_001(CsvReader csvReader, Experiment exper)
        {
            csvReader.ReadLine();//#id=reaction_info#
            //[0]|[1]
            _programCount = int.Parse(csvReader.ReadLine()[1]);
            _currentProgram = int.Parse(csvReader.ReadLine()[1]);
            csvReader.ReadLine();//#id=reaction_data#
            //[0]|[1]
            exper.Program.CoverTemp = double.Parse(csvReader.ReadLine()[1]);
            exper.Program.TubeVolume = double.Parse(csvReader.ReadLine()[1]);
            // Any value other than "1" leaves the cover disabled.
            exper.Program.IsCoverEnabled = csvReader.ReadLine()[1] == "1";
            exper.Properties.UserName = csvReader.ReadLine()[1];
            exper.Properties.Name = csvReader.ReadLine()[1];
            //[0]
            csvReader.ReadLine();//#id=par_set#
            //[0]|[1]|[2]|[3]|[4]
            exper.Calibration.Gain.Gains = csvReader.ReadLine().Skip(1).Select(x => byte.Parse(x)).ToArray();
        }


        //Plate
        private void Read_002_Plate(CsvReader csvReader, Experiment exper)
        {
            // The header row is discarded; data rows follow until the plate_end marker row.
            csvReader.ReadLine();//#header#
            columnValues = csvReader.ReadLine();
            while (columnValues[0] != "#id=plate_end#")
            {
                // Well, detector and dye numbers are 1-based in the file and converted to 0-based
                // indexes here.
                var wellIndex = int.Parse(columnValues[0]) - 1;
                var detectorIndex = int.Parse(columnValues[1]) - 1;
                var dyeIndex = int.Parse(columnValues[2]) - 1;
                var dyeName = columnValues[3];
                var taskTypeName = columnValues[4];
                var taskValue = double.Parse(columnValues[5]);

                // taskType stays 0 for experiment types other than genotype and fitted
                // quantification; in those two types an unrecognized name falls back to 1.
                var taskType = 0;
                #region 内容类型映射
                if (exper.Properties.ExperimentType == ExperimentType.Genotype)
                {
                    if (taskTypeName == "标准等位基因1" || taskTypeName == "Std. Allele1") taskType = 5;
                    else if (taskTypeName == "标准等位基因2" || taskTypeName == "Std. Allele2") taskType = 7;
                    else if (taskTypeName == "标准杂合" || taskTypeName == "Std. Allele1&2") taskType = 6;
                    else if (taskTypeName == "未知" || taskTypeName == "Undetermined") taskType = 1;
                    else if (taskTypeName == "空白对照" || taskTypeName == "NTC") taskType = 3;
                    else taskType = 1;
                }
                else if (exper.Properties.ExperimentType == ExperimentType.GeneQuantFit)
                {
                    // Negative and blank both map to 3 in this type, so the two are not told apart
                    // afterwards.
                    if (taskTypeName == "标准" || taskTypeName == "S") taskType = 2;
                    else if (taskTypeName == "未知" || taskTypeName == "U") taskType = 1;
                    else if (taskTypeName == "阴性" || taskTypeName == "N") taskType = 3;
                    else if (taskTypeName == "阳性" || taskTypeName == "P") taskType = 4;
                    else if (taskTypeName == "空白" || taskTypeName == "B") taskType = 3;
                    else taskType = 1;
                } 
                #endregion

                // A dye is created once per name, numbered with the file's 1-based dye index;
                // later rows with the same name reuse it whatever index they carry.
                if (!exper.Dyes.Any(x => x.Name == dyeName))
                {
                    exper.Dyes.Add(new Dye(dyeName, (byte)(dyeIndex + 1), false));
                }

                // Detectors are matched by a generated name, e.g. a detector column of 2 gives
                // "target2", so rows with the same detector column share one detector.
                var detectorName = string.Format("target{0}", detectorIndex + 1);
                var detector = exper.Detectors.FirstOrDefault(x => x.Name == detectorName);
                if (detector == null)
                {
                    // A new detector gets an assay for this row's dye straight away; in genotype
                    // experiments it is marked as same-tube.
                    detector = ExperimentEditHelpers.ExperimentEditor.CreateDetectorWithoutAssay(exper);
                    detector.Name = detectorName;
                    detector.Assays.Add(
                        ExperimentEditHelpers.ExperimentEditor.CreateAssayWithDye(exper, 
                        exper.Dyes.Where(x => x.Name == dyeName).First()));
                    exper.Detectors.Add(detector);

                    if(exper.Properties.ExperimentType == ExperimentType.Genotype)
                        detector.IsSameTube = true;
                }
                else
                {
                    // An existing detector gains one assay per new dye name, so repeated rows for
                    // the same detector and dye add no second assay.
                    if (!detector.Assays.Any(x => x.DyeName == dyeName))
                        detector.Assays.Add(ExperimentEditHelpers.ExperimentEditor.CreateAssayWithDye(exper, 
                            exper.Dyes.Where(x => x.Name == dyeName).First()));
                }

                // First throws if no well has this index, so a well number outside the plate stops
                // the import.
                var well = exper.Plate.Wells.Where(x => x.WellIndex == wellIndex).First();
                well.Tasks.AddAssayTask(detector.Assays.Where(x => x.DyeName == dyeName).First(), (AssayTaskType)taskType, taskValue);

                // Advancing at the end of the loop makes the plate_end row the stop condition.
                columnValues = csvReader.ReadLine();
            }
            //[WellIndex][FundamentalIndex][DyeIndex][DyeName][TaskType][TaskValue]
        }

        /// <summary>
        /// Moves the reader past the sample block: its header row and then one row for each of 96
        /// wells.
        /// </summary>
        private void Read_010_Sample(CsvReader csvReader, Experiment exper)
        {
            //line0
            string[] header = csvReader.ReadLine();
            for (int wellIndex = 0; wellIndex < 96; wellIndex++)
            {
                columnValues = csvReader.ReadLine();
                for (int i = 4; i < columnValues.Length; i++)
                {
                }
            }
        }

        #region Read_020_Program
        /// <summary>
        /// Builds exper.Program.Stages from _programCount blocks, each a type row, a step-count
        /// row, a cycle-count row and eight parameter rows holding one value per step from column 1
        /// on.
        /// </summary>
        private void Read_020_Program(CsvReader csvReader, Experiment exper)
        {
            RunStage stage = null;
            int stepCount = 0;
            // Helper reads one row and passes column stepIndex + 1 to the setter for each step of
            // the current stage, so every call consumes exactly one parameter row.
            Action<Action<RunStep, string>> Helper = (setStepValue) =>
            {
                columnValues = csvReader.ReadLine();
                for (int stepIndex = 0; stepIndex < stepCount; stepIndex++)
                    setStepValue(stage.Steps[stepIndex], columnValues[stepIndex + 1]);
            };

            for (int i = 0; i < _programCount; i++)
            {
                var stageType = csvReader.ReadLine()[1];
                // Type "2" stages are skipped. Their step-count row, cycle row and eight step rows
                // are consumed first, so the next stage starts on its own rows.
                if (stageType == "2")
                {
                    for (int k = 0; k < 10; k++)
                        csvReader.ReadLine();
                    continue;
                }
                // Type "1" becomes a melt curve; every other type that reaches this line becomes a
                // cycling stage.
                var type = (stageType == "1") ? RunStageType.MeltCurve : RunStageType.Cycling;
				stepCount = int.Parse(csvReader.ReadLine()[1]);

                stage = new RunStage(type);
				for (int j = 0; j < stepCount; j++)
                    stage.Steps.Add(new RunStep());

                stage.CycleCount = int.Parse(csvReader.ReadLine()[1]);
                
                // A cycling stage run only once is stored as a hold stage.
                if (type == RunStageType.Cycling && stage.CycleCount == 1)
                    stage.StageType = RunStageType.HoldOn;
                // [TargetTemp] x10
                Helper((step, value) => step.TargetTemp = double.Parse(value) / 10.0);
                // [ExtionTargetTemp] x10
                Helper((step, value) =>
                {
                    var temp = double.Parse(value);
                    // Temperatures are stored times ten, e.g. 950 becomes 95.0; zero or a negative
                    // value means the step has none, so the property keeps its default.
                    if (temp > 0)
                        step.ExtionTargetTemp = temp / 10.0;
                });
                // [GradTemp] x10
                Helper((step, value) =>
                {
                    var temp = double.Parse(value);
                    if (temp > 0)
                        step.GradTemp = temp / 10.0;
                });
                // [RampRate] x10
                Helper((step, value) => step.RampRate = double.Parse(value) / 10.0);
                // [HoldTime]
                Helper((step, value) => step.HoldingSeconds = int.Parse(value));
                // [StepTemp] x10 不能确保每步都有
                Helper((step, value) =>
                {
                    var temp = double.Parse(value);
                    if (temp > 0)
                        step.StepTemp = temp / 10.0;
                });
                // [StepCycle]步阶步进 不能确保每步都有
                Helper((step, value) =>
                {
                    var temp = int.Parse(value);
                    // This value is not scaled; only a positive value sets ExtionBeginCycle.
                    if (temp > 0)
                        step.ExtionBeginCycle = temp;
                });
                // [Scan]
                Helper((step, value) => step.IsScan = value == "1");

                // 将融解曲线转换为4段式[78][60]HoldSeconds[95]
                if (type == RunStageType.MeltCurve)
                {
                    // Example for a single-step melt stage with TargetTemp 60 and ExtionTargetTemp
                    // 95: step 0 becomes a 95 step without scanning, and the clone at index 1
                    // keeps 60 and its scan flag and becomes the dissociation step; both get ramp
                    // rate 4.
                    stage.StepHoldingSeconds = 5;
                    // The clone is taken before step 0 is changed, so it keeps the values read
                    // from the file.
                    stage.Steps.Add(stage.Steps[0].DeepClone());

                    // If no end temperature was read, step 0 targets 0.
                    stage.Steps[0].TargetTemp = stage.Steps[0].ExtionTargetTemp ?? 0;
                    stage.Steps[0].ExtionTargetTemp = null;
                    stage.Steps[0].IsScan = false;

                    stage.Steps[0].StepTemp = null;
                    stage.Steps[0].RampRate = 4;

                    stage.Steps[1].ExtionTargetTemp = null;
                    stage.Steps[1].RampRate = 4;

                    stage.Steps[1].IsDissociation = true;
                }

                // Skipped type 2 blocks add no stage, so stage indexes count only kept blocks.
                exper.Program.Stages.Add(stage);
            }

            // Read_030_FlrData and Read_031_MeltData take stage indexes and cycle counts from
            // RunInfo.Program, set here from the finished program.
            exper.RunInfo.Program = exper.Program.DeepClone();
        }
        #endregion

        /// <summary>
        /// Reads a data flag, the total cycle count, then 96 × 8 rows in well-major order (all
        /// eight channels of well 1, then of well 2, and so on), each holding one value per scanned
        /// cycle after a label column, and shares those columns among the scanning stages.
        /// </summary>
        private void Read_030_FlrData(CsvReader csvReader, Experiment exper)
        {
            // csvReader已经在 #id=flr_data# 这一行了
            //[0]|[1]
            bool hasData = csvReader.ReadLine()[1] == "1";

            // Without the flag "1" nothing more of this section is read and the run state is
            // unchanged.
            if (!hasData) return;
            exper.RunState = RunStatus.Finished;
            //[0]|[1]
            var totalCycles = int.Parse(csvReader.ReadLine()[1]);

            var data = new double[96, 8][];
            for (int i = 0; i < 96; i++)
            {
                for (int j = 0; j < 8; j++)
                    data[i, j] = csvReader.ReadLine()
                    .Skip(1).Select(x => double.Parse(x)).ToArray();
            }

            var skipCount = 0;
            // Holds stages, not steps: each non-melt stage with at least one scanning step, in
            // program order.
            var scanSteps = exper.RunInfo.Program.Stages
                .Where(x => x.StageType != RunStageType.MeltCurve 
                    && x.Steps.Any(y => y.IsScan))
                .ToList();
            var lastCycleStage = scanSteps.Where(x => x.StageType == RunStageType.Cycling).LastOrDefault();
            var sumCyclecount = scanSteps
                .Where(x => x != lastCycleStage)
                .Sum(x => x.CycleCount);
            // The last cycling scan stage absorbs the cycles the others do not cover, e.g. 45
            // total cycles with a 1-cycle hold stage and a 40-cycle stage makes the latter 44; a
            // remainder of 1 or less leaves the counts as read.
            if (totalCycles - sumCyclecount > 1 && lastCycleStage != null) lastCycleStage.CycleCount = totalCycles - sumCyclecount;
            foreach (var step in scanSteps)
            {
                // The loop counter is a byte and would wrap before passing 255, so larger counts
                // are rejected.
                if (step.CycleCount > byte.MaxValue)
                    throw new InvalidDataException("Cycle count exceeds the supported range.");
                for (byte cycleIndex = 0; cycleIndex < step.CycleCount; cycleIndex++)
                {
                    var rawData = new RawFlrData()
                    {
                        CycleIndex = cycleIndex,
                        StageIndex = (byte)exper.RunInfo.Program.Stages.IndexOf(step),
                        Intensities = ArrayHelper.Initalize<double>(8, 96)
                    };

                    // Intensities are indexed [channel][well], the transpose of data[well,
                    // channel]; column cycleIndex + skipCount selects this stage's cycle, e.g.
                    // after a 1-cycle stage the next stage's first cycle reads column 1.
                    for (int wellIndex = 0; wellIndex < 96; wellIndex++)
                    {
                        for (int channelIndex = 0; channelIndex < 8; channelIndex++)
                            rawData.Intensities[channelIndex][wellIndex] = data[wellIndex, channelIndex][(cycleIndex + skipCount)];
                    }

                    exper.RawData.Add(rawData);
                }

                // skipCount moves past this stage's columns so the next stage reads its own
                // cycles.
                skipCount += step.CycleCount;
            }
        }

        /// <summary>
        /// Reads a flag row, the point count, 96 × 8 intensity rows laid out like the cycle block,
        /// then one temperature row per point.
        /// </summary>
        private void Read_031_MeltData(CsvReader csvReader, Experiment exper)
        {
            columnValues = csvReader.ReadLine();
            //[0]|[1]
            //是否有溶解曲线扫描数据
            bool hasData = columnValues[1] == "2";
            // Melt data is present only when the flag is "2", unlike the "1" of the cycle block.
            if (!hasData) return;
            exper.RunState = RunStatus.Finished;
            //[0]|[1]
            var totalCycles = int.Parse(csvReader.ReadLine()[1]);

            var data = new double[96, 8][];
            for (int i = 0; i < 96; i++)
            {
                for (int j = 0; j < 8; j++)
                    data[i, j] = csvReader.ReadLine()
                    .Skip(1).Select(x => double.Parse(x)).ToArray();
            }

            // All points go to the first melt-curve stage; First throws if the program has none.
            var scanStep = exper.RunInfo.Program.Stages
                .Where(x => x.StageType == RunStageType.MeltCurve).First();
            var scanStepIndex = exper.RunInfo.Program.Stages.IndexOf(scanStep);

            // The loop counter is a byte, so counts above 255 are rejected rather than wrapping.
            if (totalCycles > byte.MaxValue)
                throw new InvalidDataException("Cycle count exceeds the supported range.");
            for (byte cycleIndex = 0; cycleIndex < totalCycles; cycleIndex++)
            {
                var rawData = new RawFlrData()
                {
                    CycleIndex = cycleIndex,
                    StageIndex = (byte)scanStepIndex,
                    Intensities = ArrayHelper.Initalize<double>(8, 96)
                };

                // Column cycleIndex is used directly because this block holds only melt points;
                // the temperature row for each point is read after the intensity loop, so
                // temperature rows follow the whole intensity block in point order and are divided
                // by ten, e.g. 652 gives 65.2.
                for (int wellIndex = 0; wellIndex < 96; wellIndex++)
                {
                    for (int channelIndex = 0; channelIndex < 8; channelIndex++)
                        rawData.Intensities[channelIndex][wellIndex] = data[wellIndex, channelIndex][cycleIndex];
                }
                //[0]|[1]
                rawData.Temp = double.Parse(csvReader.ReadLine()[1]) / 10.0;
                exper.RawData.Add(rawData);
            }
        }


        private void Read_901_AlleleDyes(CsvReader csvReader, Experiment exper)
        {
            columnValues = csvReader.ReadLine();
            // Only a row of a label plus two dye names is used; any other column count leaves the
            // detectors unchanged.
            if (columnValues.Length != 3) return;
            var allele1Dye = columnValues[1];
            var allele2Dye = columnValues[2];

            foreach (var detector in exper.Detectors)
            {
                var allele1Assay = detector.Assays.FirstOrDefault(x => x.DyeName == allele1Dye);
                var allele2Assay = detector.Assays.FirstOrDefault(x => x.DyeName == allele2Dye);
                // A detector with assays for both dyes is cut down to just those two, allele 1
                // first; its other assays are dropped, and detectors lacking either dye keep
                // theirs.
                if (allele1Assay != null && allele2Assay != null)
                {
                    detector.Assays.Clear();
                    detector.Assays.Add(allele1Assay);
                    detector.Assays.Add(allele2Assay);
                }
            }
        }
    }
}
