/*
 * Shows the run program in two parts. The first is an info line with the tube volume and cover
 * temperature. The second is a grid with one row per step of every stage, where stage number, type
 * and cycle count appear only on the first step of each stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The run program of the report: one row per step of each stage.
    /// </summary>
    public partial class ReportRunProgramControl : UserControl
    {
        public ReportRunProgramControl()
        {
            this.InitializeComponent();
        }

        public void UpdateView(ExperimentViewModel experimentViewModel)
        {
            RunProgram program = experimentViewModel.Experiment.Program;
            // The cover temperature uses the format "0.#", so 105 shows as "105" and 104.56 as
            // "104.6". When the cover is disabled a dash is shown instead.
            this.txtProgramInfo.Text = I18nHelper.GetMessage("ConsolidatedReport.RunProgramInfo", program.TubeVolume,
                program.IsCoverEnabled ? program.CoverTemp.ToString("0.#") : "-");
            List<object> rows = new List<object>();
            for (int s = 0; s < program.Stages.Count; s++)
            {
                RunStage stage = program.Stages[s];
                for (int i = 0; i < stage.Steps.Count; i++)
                {
                    RunStep step = stage.Steps[i];
                    // Leaving the stage columns blank after a stage's first step makes each stage
                    // read as one block. Stage and step numbers count from 1.
                    rows.Add(new
                    {
                        Stage = i == 0 ? (s + 1).ToString() : string.Empty,
                        Type = i == 0 ? stage.StageType.GetEnumText() : string.Empty,
                        Cycles = i == 0 ? stage.CycleCount.ToString() : string.Empty,
                        Step = i + 1,
                        Temperature = step.TargetTemp,
                        Time = string.Format("{0}:{1:00}", step.HoldingSeconds / 60, step.HoldingSeconds % 60),
                        Scan = step.IsScan ? "√" : string.Empty,
                    });
                }
            }
            // A fresh list is assigned on each call, so the grid shows the program as it was at
            // that moment.
            this.dgSteps.ItemsSource = rows;
        }
    }
}
