/*
 * Lets the user switch use of an imported standard curve on or off and pick another experiment
 * file to import one from. A picked file is opened and trial-imported into a deep clone of the
 * current experiment; on success the opened experiment and its path are held in importedExperiment
 * and importedFileName, and the real experiment is not changed until AcceptChange imports it.
 * HasImport counts either such a pending import or assays already imported into the setting, and
 * the use check box is enabled only when there is one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Controllers.DataProvider;
using Qualero.LineGene.View.Models;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The standard curve setting tab: whether the standard curve imported from another experiment
    /// file is used, and the import of one. The import is made into the experiment on AcceptChange.
    /// </summary>
    public partial class StdCurveAnalysisSettingControl : UserControl, IAnalysisSettingControl
    {
        /// <summary>
        /// Pending import opened by btnImport_Click; cleared again by Initialize and AcceptChange.
        /// </summary>
        private Experiment importedExperiment;
        /// <summary>
        /// Full path of the pending import, passed to AnalysisHelper.ImportStdCurve; only its file
        /// name part is shown.
        /// </summary>
        private string importedFileName;

        public StdCurveAnalysisSettingControl()
        {
            this.InitializeComponent();
        }

        public Experiment Experiment { get; set; }

        public AnalysisSettingCategory SettingCategory
        {
            get { return AnalysisSettingCategory.CT; }
        }

        private StandardCurveSetting Setting
        {
            get { return this.Experiment.Analysis.Setting.StdCurveSetting; }
        }

        private bool HasImport
        {
            get { return this.importedExperiment != null || this.Setting.ImportedSetting.ImportedAssays.Count > 0; }
        }

        public void Initialize()
        {
            // Drops any import picked earlier but not accepted.
            this.importedExperiment = null;
            this.importedFileName = null;
            this.chkUseImported.IsChecked = this.Setting.IsUsedImportedSetting;
            this.showImport(this.Setting.ImportedSetting.ExperimentName, this.Setting.ImportedSetting.FileName);
        }

        public bool IsChanged()
        {
            // A pending import counts as a change even when the box has been unticked since.
            return this.importedExperiment != null || this.chkUseImported.IsChecked.GetValueOrDefault() != this.Setting.IsUsedImportedSetting;
        }

        public void AcceptChange()
        {
            // Unticked: an import in use is cleared; ticked with a pending file: the real import
            // happens; ticked without one: the import already in the setting is switched on.
            if (!this.chkUseImported.IsChecked.GetValueOrDefault())
            {
                if (this.Setting.IsUsedImportedSetting)
                    this.Setting.ClearImportedSetting();
            }
            else if (this.importedExperiment != null)
            {
                AnalysisHelper.ImportStdCurve(this.Experiment, this.importedExperiment, this.importedFileName);
            }
            else
            {
                // ValidateBeforeSave rejects this case when no assays were imported before.
                this.Setting.IsUsedImportedSetting = true;
            }
            this.importedExperiment = null;
        }

        public bool ValidateBeforeSave()
        {
            if (this.chkUseImported.IsChecked.GetValueOrDefault() && !this.HasImport)
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("StdCurveAnalysisSettingControl.NoImportedCurve"));
                return false;
            }
            return true;
        }

        private void showImport(string experimentName, string fileName)
        {
            this.txtImported.Text = this.HasImport ? string.Format("{0} ({1})", experimentName, fileName) : string.Empty;
            this.chkUseImported.IsEnabled = this.HasImport;
        }

        /// <summary>
        /// Opens an experiment file and checks, on a copy of this experiment, that its standard
        /// curves can be imported.
        /// </summary>
        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            string fileName = FileNameGetter.GetOpenExperimentFileName();
            if (string.IsNullOrEmpty(fileName))
                return;
            try
            {
                Experiment imported = UIServiceDataProvider.OpenExperiment(fileName);
                // Importing into a clone first means an ApplicationException from a file that
                // cannot be used reaches the catch below before this control's fields or the
                // experiment have changed.
                AnalysisHelper.ImportStdCurve(this.Experiment.DeepClone(), imported, fileName);
                this.importedExperiment = imported;
                this.importedFileName = fileName;
                this.chkUseImported.IsChecked = true;
                this.showImport(imported.Properties.Name, System.IO.Path.GetFileName(fileName));
            }
            catch (ApplicationException ex)
            {
                MsgBox.ShowWarning(ex.Message);
            }
        }
    }
}
