/*
 * Fills an Experiment from a CSV export of a 48-tube, 4-channel run file, read as GB2312 text.
 * Execute opens the file, and FqjToFqd walks its marker-delimited blocks in a fixed order: header
 * values, plate layout, sample rows, PCR program, amplification fluorescence, melt fluorescence
 * and, for genotype experiments, allele dyes. Every reader consumes rows from one shared
 * CsvReader, so a block's row count must match the file or later blocks misalign. The program
 * reader copies the program into RunInfo, and the two data readers use that copy to place
 * fluorescence cycles by stage.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.FileUpgrade
{
    public class CsvToFqd4800 : ICsvToFqd
    {
        /// <summary>
        /// Tube count per plate; each fluorescence block has this many groups of rows, one group
        /// per tube.
        /// </summary>
        const int TUBE_MAX = 48;
        /// <summary>
        /// Channels recorded per tube; each tube has this many consecutive rows in a fluorescence
        /// block.
        /// </summary>
        const int CHANNEL_MAX = 4;

        /// <summary>
        /// Number of stage blocks in the program section, read by Read_001 and used by
        /// Read_020_Program as its loop count.
        /// </summary>
        private int _programCount = 0;
        private int _currentProgram = 0;
        /// <summary>
        /// Last row read from the CSV, shared by the readers; after SkipToID succeeds it holds the
        /// marker row itself.
        /// </summary>
        private string[] columnValues = null;

        public void Execute(string csvPath, Experiment exper)
        {

            using (FileStream fs = File.OpenRead(csvPath))
            {
                using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.GetEncoding("gb2312")))
                {
                    CsvReader csvReader = new CsvReader(sr);

                    FqjToFqd(csvReader, exper);

                    // Rounds the highest used channel up to an even number before storing it as
                    // the valid channel count: 3 becomes 4, while 4 stays 4.
                    int maxUsedChannel = exper.GetPlateUsedChannels().Max();
                    if (maxUsedChannel % 2 == 1) maxUsedChannel++;
                    exper.Properties.ValidChannelCount = (byte)(maxUsedChannel);
                }
            }
        }

        /// <summary>
        /// The calls follow the block order in the file; SkipToID only scans forward, so reordering
        /// them would miss markers that were already passed.
        /// </summary>
        private void FqjToFqd(CsvReader csvReader, Experiment exper)
        {
            Read_001(csvReader,exper);

            SkipToID(csvReader,"#id=plate_start#");
            Read_002_Plate(csvReader,exper);

            SkipToID(csvReader,"#id=sample#");
            Read_010_Sample(csvReader,exper);

            SkipToID(csvReader,"#id=program#");
            Read_020_Program(csvReader,exper);


            SkipToID(csvReader,"#id=flr_data#");
            Read_030_FlrData(csvReader, exper);


            SkipToID(csvReader,"#id=melt_data#");
            Read_031_MeltData(csvReader,exper);

            if (exper.Properties.ExperimentType == ExperimentType.Genotype)
            {
                // The allele-dye block may be absent; if its marker is not found before end of
                // input, reading stops without error.
                bool hasNext = SkipToID(csvReader, "#id=allele_dyes#");
                if (!hasNext) return;
                Read_901_AlleleDyes(csvReader, exper);
            }

        }

        /// <summary>
        /// Reads forward from the next row until a row whose first cell equals id, and returns true
        /// with that row in columnValues; at end of input ReadLine yields null and the result is
        /// false.
        /// </summary>
        private bool SkipToID(CsvReader csvReader, string id)
        {
            columnValues = csvReader.ReadLine();
            while (columnValues != null)
            {
                if (columnValues[0] == id) return true;
                columnValues = csvReader.ReadLine();
            }
            return false;
        }

        /// <summary>
        /// Reads fixed header rows by position, taking each value from the second cell; the
        /// unassigned ReadLine calls skip section heading rows, so one row out of place shifts
        /// every later value and can make a Parse throw.
        /// </summary>
        private void Read_001(CsvReader csvReader, Experiment exper)
        {
            //#======================================================================
            //# 此数据块包括：１）荧光读台的PCR程序文件一共含有几个子程序块，以方便查阅
            //# ２）当前的是文件含有的PCR程序块是第几个
            //#========================================================================
            csvReader.ReadLine();

            // 一共，并获取当前
            _programCount = int.Parse(csvReader.ReadLine()[1]);
            _currentProgram = int.Parse(csvReader.ReadLine()[1]);

            //#=============================================================
            //# 此数据块是开盖温度、反应管体积以及选用的荧光通道
            //#=============================================================
            csvReader.ReadLine();
            exper.Program.CoverTemp = double.Parse(csvReader.ReadLine()[1]);
            exper.Program.TubeVolume = double.Parse(csvReader.ReadLine()[1]);
            // Cover heating is enabled only when the cell is exactly "1".
            exper.Program.IsCoverEnabled = csvReader.ReadLine()[1] == "1";


            //#======================================================================
            //# 此数据块包括：１） 操作者的姓名或编号         Default : 操作员
            //# ２） 实验的名字                     Default : <none>
            //#========================================================================
            exper.Properties.UserName = csvReader.ReadLine()[1];
            exper.Properties.Name = csvReader.ReadLine()[1];


            //#=============================================================
            //# 当前的7个通道的增益值
            //#=============================================================
            csvReader.ReadLine();
            // Every cell after the label is parsed as one byte gain, so the array length follows
            // the row width.
            exper.Calibration.Gain.Gains = csvReader.ReadLine().Skip(1).Select(x => byte.Parse(x)).ToArray();
        }



        /// <summary>
        /// Reads plate rows after one header row until the plate_end marker, each row assigning one
        /// dye of one detector to one well. Well, detector and dye numbers in the file are
        /// one-based: a row starting 5,2,1 targets well index 4 and detector "target2", with the
        /// dye on channel 1.
        /// </summary>
        private void Read_002_Plate(CsvReader csvReader, Experiment exper)
        {

            csvReader.ReadLine();

            columnValues = csvReader.ReadLine();
            while (columnValues[0] != "#id=plate_end#")
            {
                int wellIndex = int.Parse(columnValues[0]) - 1;
                int detectorIndex = int.Parse(columnValues[1]) - 1;
                int dyeIndex = int.Parse(columnValues[2]) - 1;
                string dyeName = columnValues[3];
                string sampleName = columnValues[4];
                double initQuantity = double.Parse(columnValues[5]);

                int taskType = 0;

                // Sample names map to task type numbers in Chinese or English; unrecognised names
                // fall back to 1, and for other experiment types the value stays 0.
                if (exper.Properties.ExperimentType == ExperimentType.Genotype)
                {
                    if (sampleName == "标准等位基因1" || sampleName == "Std. Allele1") taskType = 5;
                    else if (sampleName == "标准等位基因2" || sampleName == "Std. Allele2") taskType = 7;
                    else if (sampleName == "标准杂合" || sampleName == "Std. Allele1&2") taskType = 6;
                    else if (sampleName == "未知" || sampleName == "Undetermined") taskType = 1;
                    else if (sampleName == "空白对照" || sampleName == "NTC") taskType = 3;
                    else taskType = 1;
                }
                else if (exper.Properties.ExperimentType == ExperimentType.Standard)
                {
                    if (sampleName == "标准" || sampleName == "S") taskType = 2;
                    else if (sampleName == "未知" || sampleName == "U") taskType = 1;
                    else if (sampleName == "阴性" || sampleName == "N") taskType = 3;
                    else if (sampleName == "阳性" || sampleName == "P") taskType = 4;
                    else if (sampleName == "空白" || sampleName == "B") taskType = 3;
                    else taskType = 1;
                }


                //添加需要的染料
                if (!exper.Dyes.Any(x => x.Name == dyeName))
                {
                    // A dye is registered once per name, so its channel comes from the first row
                    // that uses it.
                    exper.Dyes.Add(new Models.Dye(dyeName, (byte)(dyeIndex + 1), false));
                }

                string detectorName = string.Format("target{0}", detectorIndex + 1);
                Detector detector = exper.Detectors.FirstOrDefault(x => x.Name == detectorName);

                // A detector is created per target number on first use, with an assay for this
                // row's dye; later rows for the same target add an assay only for a dye it lacks.
                if (detector == null)
                {
                    detector = Services.ExperimentEditHelpers.ExperimentEditor.CreateDetectorWithoutAssay(exper);
                    detector.Name = detectorName;
                    detector.Assays.Add(Services.ExperimentEditHelpers.ExperimentEditor.CreateAssayWithDye(exper, exper.Dyes.Where(x => x.Name == dyeName).First()));
                    exper.Detectors.Add(detector);
                    if (exper.Properties.ExperimentType == ExperimentType.Genotype) detector.IsSameTube = true;
                }
                else
                {
                    if (!detector.Assays.Any(x => x.DyeName == dyeName))
                        detector.Assays.Add(Services.ExperimentEditHelpers.ExperimentEditor.CreateAssayWithDye(exper, exper.Dyes.Where(x => x.Name == dyeName).First()));
                }



                // First throws if no well has this index, which aborts the whole conversion.
                Well well = exper.Plate.Wells.Where(x => x.WellIndex == wellIndex).First();

                // The task points at the detector's assay for this dye, which the steps above make
                // sure exists.
                well.Tasks.AddAssayTask(detector.Assays.Where(x => x.DyeName == dyeName).First(),
                 (AssayTaskType)taskType,
                    initQuantity
                    );

                columnValues = csvReader.ReadLine();
            }
        }


        /// <summary>
        /// Consumes one header row and then exactly one row per tube, leaving the reader after the
        /// sample block; nothing from these rows is stored in the experiment.
        /// </summary>
        private void Read_010_Sample(CsvReader csvReader, Experiment exper)
        {
            string[] header = csvReader.ReadLine();
            for (int i = 0; i < TUBE_MAX; i++)
            {
                columnValues = csvReader.ReadLine();
                int j = 4;
                while (j < columnValues.Length)
                {
                    j++;
                }
            }
        }

        /// <summary>
        /// Builds one RunStage per stage block. Each block has a type row, a step-count row and a
        /// cycle row, then eight rows with one column per step; temperatures and ramp rates are
        /// stored in tenths, so 950 becomes 95.0.
        /// </summary>
        private void Read_020_Program(CsvReader csvReader, Experiment exper)
        {
            RunStage stage = null;
            int stepCount = 0;

            // Reads one row and hands cell j+1 to step j; the lambda captures stage and stepCount,
            // so both must be set for the current block before it runs.
            Action<Action<RunStep, string>> setStepValues = (setStepValue) =>
            {
                columnValues = csvReader.ReadLine();
                for (int j = 0; j < stepCount; j++) setStepValue.Invoke(stage.Steps[j], columnValues[j + 1]);
            };

            for (int i = 0; i < _programCount; i++)
            {

                string stageType = csvReader.ReadLine()[1];

                // Fluorescence-calibration stages are skipped. Their step-count row, cycle row and
                // eight step rows are consumed first, so the next stage starts on its own rows.
                if (stageType == "2") //是荧光校正,不需要
                {
                    for (int k = 0; k < 10; k++)
                        csvReader.ReadLine();
                    continue;
                }
                // Type "1" becomes a holding stage; any other type is thermal cycling.
                RunStageType myStageType = (stageType == "1"
                    ? RunStageType.Holding
                    : RunStageType.AmThermalCycling
                    )
                    ;
                stepCount = int.Parse(csvReader.ReadLine()[1]);
                stage = new RunStage(myStageType);
                for (int j = 0; j < stepCount; j++) stage.Steps.Add(new RunStep());

                stage.CycleCount = int.Parse(csvReader.ReadLine()[1]);
                // A cycling stage run only once becomes a beginning stage, which also keeps it out
                // of the last-cycle-stage adjustment in Read_030_FlrData.
                if (myStageType == RunStageType.AmThermalCycling && stage.CycleCount == 1) stage.StageType = RunStageType.Begining;


                setStepValues((step, value) =>
                {
                    step.TargetTemp = double.Parse(value) / 10;
                });

                // A zero or negative value leaves the optional field unset, here and in the
                // similar rows below.
                setStepValues((step, value) =>
                {
                    var v = double.Parse(value);
                    if (v > 0) step.ExtionTargetTemp = v / 10;
                });

                setStepValues((step, value) =>
                {
                    var v = double.Parse(value);
                    if (v > 0) step.GradTemp = v / 10;
                });

                setStepValues((step, value) =>
                {
                    step.RampRate = double.Parse(value) / 10;
                });

                setStepValues((step, value) =>
                {
                    step.HoldingSeconds = int.Parse(value);
                });

                setStepValues((step, value) =>
                {
                    var v = double.Parse(value);
                    if (v > 0) step.StepTemp = v / 10;
                });

                setStepValues((step, value) =>
                {
                    var v = int.Parse(value);
                    if (v > 0) step.ExtionBeginCycle = v;
                });


                setStepValues((step, value) =>
                {
                    step.IsScan = value == "1";
                });

                // Appends a copy of step 0, then turns step 0 into a ramp to the extension
                // temperature (0 if none), with no scan and rate 4. Steps[1], which is that copy
                // when the block had one step, loses its extension, gets rate 4 and is marked as
                // dissociation.
                if (myStageType == RunStageType.Holding)
                {
                    stage.StepHoldingSeconds = 5;
                    stage.Steps.Add(stage.Steps[0].DeepClone());

                    //RampRate 是步进温度速度！	升降温时候都是4
                    stage.Steps[0].TargetTemp = stage.Steps[0].ExtionTargetTemp ?? 0; //目标温度是下面的延伸温度
                    stage.Steps[0].ExtionTargetTemp = null;//没有延伸

                    stage.Steps[0].IsScan = false;
                    stage.Steps[0].StepTemp = null;

                    stage.Steps[0].RampRate = 4;

                    stage.Steps[1].ExtionTargetTemp = null;
                    stage.Steps[1].RampRate = 4;

                    stage.Steps[1].IsDissociation = true;

                }

                exper.Program.Stages.Add(stage);
            }

            // The data readers below look up stages in RunInfo.Program, so it is set only after
            // every stage has been added.
            exper.RunInfo.Program = exper.Program.DeepClone();

        }

        /// <summary>
        /// Runs only when the flag cell is "1". It reads a total cycle count, then four rows per
        /// tube, one per channel, each holding one value per recorded cycle. The values are split
        /// into one RawFlrData per cycle of every non-holding stage that has a scanning step, in
        /// program order.
        /// </summary>
        private void Read_030_FlrData(CsvReader csvReader, Experiment exper)
        {

            bool hasRunProgram = csvReader.ReadLine()[1] == "1";
            if (!hasRunProgram) return;

            //有了数据之后
            exper.RunState = RunStatus.RunFinished;

            int flrAllCycleCount = int.Parse(csvReader.ReadLine()[1]);

            double[,][] receis = new double[TUBE_MAX, CHANNEL_MAX][];
            for (int i = 0; i < TUBE_MAX; i++)
            {
                for (int j = 0; j < CHANNEL_MAX; j++)
                    receis[i, j] = csvReader.ReadLine().Skip(1).Select(x => double.Parse(x)).ToArray();
            }

            /////////////////////////////////////////////////////
            int beginFrom = 0;

            List<RunStage> sourceStages =
                exper.RunInfo.Program.Stages.Where(x =>
                    x.StageType != RunStageType.Holding
                    && x.Steps.Any(y => y.IsScan)
                    ).ToList();


            RunStage lastCycleStage = sourceStages
                .Where(x => x.StageType == RunStageType.AmThermalCycling).LastOrDefault();

            int prevCycleCount = sourceStages.Where(x => x != lastCycleStage).Sum(x => x.CycleCount);

            // When the file recorded more cycles than the earlier scanning stages account for, the
            // last cycling stage takes the remainder. With a 1-cycle beginning stage and 40
            // planned cycles but 35 recorded, it is set to 34; a remainder of 1 or less keeps the
            // planned count.
            if (flrAllCycleCount - prevCycleCount > 1 && lastCycleStage != null)
                lastCycleStage.CycleCount = (flrAllCycleCount - prevCycleCount);


            foreach (var item in sourceStages)
            {
                for (byte cycleIndex = 0; cycleIndex < item.CycleCount; cycleIndex++)
                {

                    RawFlrData data = new RawFlrData()
                    {
                        CycleIndex = cycleIndex,
                        StageIndex = (byte)exper.RunInfo.Program.Stages.IndexOf(item),
                        Intensities = ArrayHelper.Initalize<double>(CHANNEL_MAX, TUBE_MAX)
                    };

                    for (int tubeIndex = 0; tubeIndex < TUBE_MAX; tubeIndex++)
                    {
                        // Intensities is indexed [channel][tube], the reverse of the file's
                        // tube-then-channel row order; beginFrom moves the read position past the
                        // cycles of earlier stages.
                        for (int c = 0; c < CHANNEL_MAX; c++) data.Intensities[c][tubeIndex] = receis[tubeIndex, c][cycleIndex + beginFrom];
                    }
                    exper.RawData.Add(data);
                }

                // Each later stage starts reading at the column after the previous stage's last
                // cycle.
                beginFrom = beginFrom + item.CycleCount;
            }

        }

        /// <summary>
        /// Runs only when the flag cell is "2". It reads a point count, four channel rows per tube
        /// as above, then one temperature row per point in tenths, so 655 gives 65.5. Every point
        /// is assigned to the first holding stage; First throws if the program has none.
        /// </summary>
        private void Read_031_MeltData(CsvReader csvReader, Experiment exper)
        {
            columnValues = csvReader.ReadLine();

            bool hasHRM = columnValues[1] == "2";
            if (!hasHRM) return;

            //有了数据之后
            exper.RunState = RunStatus.RunFinished;

            int hrmCycleCount = int.Parse(csvReader.ReadLine()[1]);

            double[,][] receis = new double[TUBE_MAX, CHANNEL_MAX][];
            for (int i = 0; i < TUBE_MAX; i++)
            {
                for (int j = 0; j < CHANNEL_MAX; j++)
                    receis[i, j] = csvReader.ReadLine().Skip(1).Select(x => double.Parse(x)).ToArray();
            }

            RunStage hrmStage = exper.RunInfo.Program.Stages.Where(x => x.StageType == RunStageType.Holding).First();
            int hrmStageIndex = exper.RunInfo.Program.Stages.IndexOf(hrmStage);
            for (int cycleIndex = 0; cycleIndex < hrmCycleCount; cycleIndex++)
            {
                RawFlrData data = new RawFlrData()
                {
                    CycleIndex = cycleIndex,
                    StageIndex = (byte)hrmStageIndex,
                    Intensities = ArrayHelper.Initalize<double>(CHANNEL_MAX, TUBE_MAX)
                };

                for (int tubeIndex = 0; tubeIndex < TUBE_MAX; tubeIndex++)
                {
                    for (int c = 0; c < CHANNEL_MAX; c++) data.Intensities[c][tubeIndex] = receis[tubeIndex, c][cycleIndex];
                }
                data.Temp = double.Parse(csvReader.ReadLine()[1]) / 10;
                exper.RawData.Add(data);
            }

        }


        /// <summary>
        /// Expects a row of exactly three cells, the marker plus two dye names; any other width
        /// leaves the detectors unchanged. Each detector that has assays for both dyes is cut down
        /// to those two, allele 1 first, dropping its other assays.
        /// </summary>
        private void Read_901_AlleleDyes(CsvReader csvReader, Experiment exper)
        {
            columnValues = csvReader.ReadLine();
            if (columnValues.Length != 3) return;
            string allele1Dye = columnValues[1];
            string allele2Dye = columnValues[2];

            foreach (var d in exper.Detectors)
            {
                Assay allele1 = d.Assays.FirstOrDefault(x => x.DyeName == allele1Dye);
                Assay allele2 = d.Assays.FirstOrDefault(x => x.DyeName == allele2Dye);
                if (allele1 != null && allele2 != null)
                {
                    d.Assays.Clear();
                    d.Assays.Add(allele1);
                    d.Assays.Add(allele2);
                }
            }
        }

    }
}
