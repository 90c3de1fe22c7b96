/*
 * Saves an experiment as a template under a category and name the user chooses. The checkboxes
 * become ExperTemplateContents flags, and the template is saved locally. It is then added to the
 * template list index file. In pad-simple mode, or online with the server position chosen, the
 * saved file is also uploaded and its info recorded on the server. The window closes once
 * validation passes, even if the server steps fail.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.Impl;
using Qualero.LineGene.View.Controllers;
using DataProvider = Qualero.LineGene.View.Controllers.DataProvider;
using Qualero.LineGene.View.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// SaveTemplateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SaveTemplateWindow : Window
    {
        /// <summary>
        /// Set by the constructor; read by Window_Loaded and by the OK handler.
        /// </summary>
        private Qualero.LineGene.Models.Experiment experiment = null;

        public SaveTemplateWindow(Qualero.LineGene.Models.Experiment exp)
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            // Here the position selector is hidden, so in pad-simple mode the upload is decided by
            // the mode alone.
            if(AppHelper.IsPadSimpleMode|| AppHelper.IsSingleMode)
            {
                this.txtSavePostion.Visibility = Visibility.Collapsed;
                this.cmbSavePostion.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Index 0 is local and index 1 is server; the OK handler tests for index 1.
                string[] savepostions = new string[] { I18nHelper.GetMessage("SaveTemplateWindow.LocalSave"), I18nHelper.GetMessage("SaveTemplateWindow.ServerSave") };
                cmbSavePostion.ItemsSource = savepostions;
                cmbSavePostion.SelectedIndex = 0;
            }

            experiment = exp;
            var cats = Qualero.LineGene.View.Controllers.DataProvider.UIServiceDataProvider.GetTemplateCategries();
            cmbCategory.ItemsSource = cats;
            // Editable so a new category can be typed; later code uses cmbCategory.Text rather
            // than the selected item.
            cmbCategory.IsEditable = true;

            DefaultName = exp.Properties.Name;
            // With no categories the box starts blank, and checkTemplateName rejects a blank
            // category.
            if (cats.Length > 0)
            {
                cmbCategory.SelectedIndex = 0;
            }
        }

        private string _DefaultName;

        public string DefaultName
        {
            get { return _DefaultName; }
            set
            {
                _DefaultName = value;
                // Only the initial value is kept in _DefaultName; later typing changes txtName
                // alone, which is what OK reads.
                this.txtName.Text = _DefaultName;
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            string name = txtName.Text;
            // An empty string means the category and name are valid.
            string nameErrMessage = checkTemplateName(name);
            if (!string.IsNullOrEmpty(nameErrMessage))
            {
                MsgBox.ShowInformation(nameErrMessage);

                return;
            }

            DataProvider.UIServiceDataProvider.SaveTemplate(cmbCategory.Text, txtName.Text, experiment, GetTemplateContents());

            
            //保存模板索引文件
            string templatefullname = ExperimentTemplateService.GetTemplateFullPath(cmbCategory.Text, txtName.Text);
            // The relative path is the last two path segments: a path ending in "\Cat\File" yields
            // "Cat\File". The path needs at least two segments.
            List<string> fullnamepart = templatefullname.Split('\\').ToList();
            string templatefullnamerelative = fullnamepart[fullnamepart.Count - 2] + "\\" + fullnamepart[fullnamepart.Count - 1];

            //确定保存根目录
            string templateRootDir;
            //云反应：使用用户在独享空间中的指定目录；单机反应：使用默认目录
            if(AppHelper.IsPadSimpleMode)
                templateRootDir = AppHelper.Config.GetTemplateDir();
            else
                templateRootDir = Path.Combine(Path.Combine(AppHelper.Config.GetConfigDir(), "PCR"), "template"); 

            //更新索引信息至模板库列表文件
            TemplateListFileHelper.UpdateTemplateListFile_Add(AppHelper.Config.GetTemplateDir(), cmbCategory.Text, txtName.Text, (int)experiment.Plate.PlateType.WellCount, templatefullnamerelative, templateRootDir);

            //write templates to client or server
            Qualero.LineGene.Models.TemplateInfo newTemplateInfo = createTemplateInfo();
            // && binds tighter than ||, so this means pad-simple mode, or online mode with the
            // server position chosen.
            if (AppHelper.IsPadSimpleMode||AppHelper.IsOnlineMode && cmbSavePostion.SelectedIndex == 1)
            {
                string modelFullName = ExperimentTemplateService.GetTemplateFullPath(newTemplateInfo.TemplateCategory, newTemplateInfo.TemplateName);
                // If the local file is missing, the upload is skipped without a message and the
                // window still closes.
                if (System.IO.File.Exists(modelFullName))
                {
                    byte[] modelConent = System.IO.File.ReadAllBytes(modelFullName);
                    // Short-circuiting means the upload is not attempted while disconnected or
                    // with no user. Any return value other than 1 counts as a failure.
                    if (UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null&& UpperService.Current.TemplateServProvider.UploadTemplate(modelConent, newTemplateInfo) == 1)
                    {
                        this.saveTemplateToServerDB(newTemplateInfo);
                    }
                    else
                    {
                        MsgBox.ShowWarning(I18nHelper.GetMessage("SaveTemplateWindow.TemplateServerSaveFailed"));
                    }
                }
            }

            // Reached after a failed upload too, once the warning has been dismissed.
            this.Close();
        }
        private void saveTemplateToServerDB(Qualero.LineGene.Models.TemplateInfo template)
        {
            // Checks the connection again, with its own message, because the connection could drop
            // between the upload and this call.
            if (UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null)
            {
                UpperService.Current.TemplateServProvider.SaveTemplate(template);
            }
            else
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("SaveTemplateWindow.TemplateUpperSaveFailed"));
            }
        }

        private Qualero.LineGene.Models.TemplateInfo createTemplateInfo()
        {
            Qualero.LineGene.Models.TemplateInfo newTemplateInfo = new Qualero.LineGene.Models.TemplateInfo();
            newTemplateInfo.TemplateCategory = cmbCategory.Text;
            newTemplateInfo.TemplateName = txtName.Text;
            // Stored as the well count, the same value the index file receives.
            newTemplateInfo.PlateType = (int)experiment.Plate.PlateType.WellCount;

            return newTemplateInfo;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// check template name
        /// </summary>
        /// <param name="name"></param>
        /// <returns>null-no error</returns>
        private string checkTemplateName(string name)
        {
            // The first failing check returns its message, and callers test with IsNullOrEmpty.
            string strMessage = "";
            // The category is checked fully before the name. It must not be blank or whitespace.
            if (string.IsNullOrWhiteSpace(cmbCategory.Text))
            {
                return string.Format(I18nHelper.GetMessage("CannotBeNull"), I18nHelper.GetMessage("SaveTemplateWindow.Category"));
            }
            //Check if contains invalide chars
            char[] invalideFileNameChars = Path.GetInvalidFileNameChars();
            string categoryName = cmbCategory.Text;
            foreach (char c in categoryName)
            {
                if (invalideFileNameChars.Contains(c))
                {
                    // The first disallowed character found is appended to the message.
                    return string.Format(I18nHelper.GetMessage("SaveTemplateWindow.CannotContainsInavidChars"), I18nHelper.GetMessage("SaveTemplateWindow.Category")) + c;
                }
            }

            if (string.IsNullOrEmpty(name))
            {
                return string.Format(I18nHelper.GetMessage("CannotBeNull"), I18nHelper.GetMessage("TemplateName.TemplateName"));
            }

            //Check if contains invalide chars
            char[] invalideFileNameChars2 = Path.GetInvalidFileNameChars();
            foreach (char c in name)
            {
                if (invalideFileNameChars2.Contains(c))
                {
                    // A template name is rejected only when null or empty, so it is checked with a
                    // looser test than the category.
                    return string.Format(I18nHelper.GetMessage("SaveTemplateWindow.CannotContainsInavidChars"), I18nHelper.GetMessage("TemplateName.TemplateName")) + c;
                }
            }

            return strMessage;
        }

        /// <summary>
        /// Hides options that do not apply and unchecks them. GetTemplateContents reads IsChecked
        /// whether or not a box is visible.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //preexp
            if (experiment.RunState == RunStatus.None)
            {
                cbGainParam.Visibility = System.Windows.Visibility.Collapsed;
                cbGainParam.IsChecked = false;

                cbThresholdAndBaseline.Visibility = System.Windows.Visibility.Collapsed;
                cbThresholdAndBaseline.IsChecked = false;
            }
            else if (!(experiment.RunState == RunStatus.Finished
                 && experiment.HasQuanResult())
                 || !experiment.Analysis.Setting.CtSetting.AssaySettings.Any(x => x.AutomaticThreshold == false))
            {
                cbThresholdAndBaseline.Visibility = System.Windows.Visibility.Collapsed;
                cbThresholdAndBaseline.IsChecked = false;
            }

            // The XY option is shown and checked only for finished SNP experiments whose first
            // detector uses ManualTSV. DetectorSettings[0] needs at least one detector.
            if (experiment.RunState == RunStatus.Finished
                 && experiment.Properties.ExperimentType== ExperimentType.Lgsnp
                 && experiment.Analysis.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.ManualTSV)
            {
                XYManualThreshold.Visibility = System.Windows.Visibility.Visible;
                XYManualThreshold.IsChecked = true;
            }
            else
            {
                XYManualThreshold.Visibility = System.Windows.Visibility.Collapsed;
                XYManualThreshold.IsChecked = false;
            }
        }

        private ExperTemplateContents GetTemplateContents()
        {
            // Model is always included, and each checked box adds its flag: checking Sample and
            // Run method gives Model | Sample | RunMethod.
            var aaa = ExperTemplateContents.Model;
            if (cbSample.IsChecked.GetValueOrDefault())
                aaa |= ExperTemplateContents.Sample;

            if (cbPlateSetting.IsChecked.GetValueOrDefault())
                aaa |= ExperTemplateContents.PlateSetting;

            if (cbRunmethod.IsChecked.GetValueOrDefault())
                aaa |= ExperTemplateContents.RunMethod;

            if (cbGainParam.IsChecked.GetValueOrDefault())
                aaa |= ExperTemplateContents.GainParam;

            if (cbThresholdAndBaseline.IsChecked.GetValueOrDefault())
                aaa |= ExperTemplateContents.BaseLineAndThreshold;

            if (XYManualThreshold.IsChecked.GetValueOrDefault())
                aaa |= ExperTemplateContents.XYManualThreshold;

            return aaa;
        }
    }
}
