/*
 * Lists the templates returned by TemplateServProvider.TemplateQuery in gridProducts1 and lets the
 * user delete one, download one to a file, or sync the service's records with the template files
 * on disk. Each change ends by querying the service again and passing the result to Refresh, which
 * copies every TemplateInfo into a private row type with a formatted creation time. Download
 * writes the bytes to a chosen file and registers it in the local template list file. Sync adds
 * records for files the service lacks, deletes records whose files are gone, and reports the
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;       
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.View.Commons.Util;
using System.Collections;
using System.IO;
using Qualero.LineGene.View.Commons;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for TemplateManagementWindow.xaml
    /// </summary>
    public partial class TemplateManagementWindow : Window
    {
        Dictionary<int, String> Transform = new Dictionary<int, string>();

        /// <summary>
        /// Delete is disabled in online mode unless pad simple mode is on, then enabled again for
        /// an online user named admin, so the second check wins for that user. The sync button is
        /// hidden in every mode.
        /// </summary>
        public TemplateManagementWindow()
        {
            InitializeComponent();

            if (AppHelper.IsOnlineMode && !AppHelper.IsPadSimpleMode)
            {
                btnDelete.IsEnabled = false;
            }

            //在线版机器上登录人名字为admin时就可以删除模板

            if (AppHelper.IsOnlineMode && UpperService.CurrentUserSet.UserInfo.UserName == "admin")
            {
                btnDelete.IsEnabled = true;
            }

            //两个模板隐藏处理
            btnSynchronization.Visibility = System.Windows.Visibility.Hidden;
            // The grid is filled once here; later fills come from the delete and sync handlers.
            var templateInfos = UpperService.Current.TemplateServProvider.TemplateQuery();
            this.Refresh(templateInfos);
        }

        /// <summary>
        /// 转化时间
        /// </summary>
        /// <param name="templateInfos"></param>
        private void Refresh(List<TemplateInfo> templateInfos)
        {
            // Builds a new list on each call and replaces ItemsSource, so the grid shows only the
            // latest query. CreateTime becomes a year-month-day, 24-hour time string, and the
            // Update fields are not copied and keep their defaults.
            IList<MyTemplateInfo> list = new List<MyTemplateInfo>();
            foreach (TemplateInfo templateInfo in templateInfos)
            {
                MyTemplateInfo myTemplateInfo = new MyTemplateInfo();
                myTemplateInfo.TemplateID = templateInfo.TemplateID;
                myTemplateInfo.TemplateCategory = templateInfo.TemplateCategory;
                myTemplateInfo.TemplateName = templateInfo.TemplateName;
                myTemplateInfo.TemplateFullPath = templateInfo.TemplateFullPath;
                myTemplateInfo.CreateUserID = templateInfo.CreateUserID;
                myTemplateInfo.CreateUserName = templateInfo.CreateUserName;
               myTemplateInfo.CreateTime = templateInfo.CreateTime.ToString("yyyy-MM-dd HH:mm:ss");
 
                list.Add(myTemplateInfo);
            }

            gridProducts1.ItemsSource = list;
        }

        /// <summary>
        /// Row type for the grid; CreateTime is text, so the grid shows the preformatted value.
        /// </summary>
        private class MyTemplateInfo
        {
            public int TemplateID { get; set; }
            public string TemplateCategory { get; set; }
            public string TemplateName { get; set; }
            public string TemplateFullPath { get; set; }
            public int CreateUserID { get; set; }
            public string CreateTime { get; set; }
            public int UpdateUserID { get; set; }
            public string UpdateTime { get; set; }
            public string CreateUserName { get; set; }
            public string UpdateUserName { get; set; }
        }

        /// <summary>
        /// Deletes by TemplateID after a yes answer. On success it refreshes the grid before
        /// telling the user, then reloads the recent-files list and the home page's templates. A
        /// failed delete only warns, and no selection warns and does nothing.
        /// </summary>
        private void Del_Click(object sender, RoutedEventArgs e)
        {
           MyTemplateInfo template = gridProducts1.SelectedItem as MyTemplateInfo;
            if (template != null)
            {
                var result = MsgBox.ShowYesNo(I18nHelper.GetMessage("TemplateManagementWindow.IsDelete"));
                if (result == MsgBoxResult.Yes)
                {
                    if (UpperService.Current.TemplateServProvider.DelTemplate(template.TemplateID) == OperationResult.Success)
                    {
                        var templateInfos = UpperService.Current.TemplateServProvider.TemplateQuery();
                        this.Refresh(templateInfos);

                        MsgBox.ShowInformation(I18nHelper.GetMessage("TemplateManagementWindow.DeleteSuccess"));
                        AppCommon.LoadRecentFiles();
                        AppCommon.HomePage.CreateAllTemplate();
                    }
                    else
                    {
                        MsgBox.ShowWarning(I18nHelper.GetMessage("TemplateManagementWindow.DeleteFail"));
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("TemplateManagementWindow.SelectLine"));
            }
        }

        /// <summary>
        /// The service's bytes are saved under a name picked in a save dialog, preset to the
        /// template's stored full path. A null or empty name means the dialog was cancelled, and
        /// the method returns without a message.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            MyTemplateInfo template = gridProducts1.SelectedItem as MyTemplateInfo;
            if (template != null)
            {
                var bytes = UpperService.Current.TemplateServProvider.DownloadTemplate(template.TemplateID);
                if (bytes != null)
                {
                    String filter = I18nHelper.GetMessage("PcrFileFilter.Template");
                    String fileName = template.TemplateFullPath;
                   string saveFileName = FileNameGetter.GetSaveFileName(filter, x => x.DefaultFileName = fileName);

                    if (saveFileName != null && saveFileName != string.Empty)
                    {
                        File.WriteAllBytes(saveFileName, bytes);
                        //更新模板列表
                        Experiment exp = ExperimentFileHelper.Load(saveFileName);
                        // After splitting on backslashes, the next-to-last part is the category
                        // and the file name up to its first dot is the template name. For example,
                        // D:\tpl\Cat\Name.ext gives Cat and Name, and A.b.ext would give A. Paths
                        // with fewer than three parts are saved but not registered.
                        var filePathArray = saveFileName.Split('\\');
                        if (filePathArray.Length > 2)
                        {
                            string category = filePathArray[filePathArray.Length-2];
                            var tempArray = filePathArray.Last().Split('.');
                            string tempName = tempArray.First();
                            string templateRootDir = null;
                            // Pad simple mode takes the configured template directory as root;
                            // otherwise the root is PCR\template under the config directory.
                            if (AppHelper.IsPadSimpleMode)
                                templateRootDir = AppHelper.Config.GetTemplateDir();
                            else
                                templateRootDir = System.IO.Path.Combine(System.IO.Path.Combine(AppHelper.Config.GetConfigDir(), "PCR"), "template");
                            TemplateListFileHelper.UpdateTemplateListFile_Add(AppHelper.Config.GetTemplateDir(),
                                category, tempName, exp.Plate.PlateType.WellCount,
                                    saveFileName, templateRootDir);
                        }


                    }
                    else
                    {
                        return;
                    }
                    // Shown after any completed save, whether or not the list entry was updated.
                    MsgBox.ShowWarning(I18nHelper.GetMessage("TemplateManagementWindow.DownloadSuccess"));
                }
                else
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("TemplateManagementWindow.DownloadFail"));
                }
            }
            else
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("TemplateManagementWindow.SelectLine"));
            }
        }

        /// <summary>
        /// Compares the template files in each immediate subfolder of GetTemplateDir, matched by
        /// the template extension, with the paths the service stores. Each file without a stored
        /// path is saved as a new record, and each record without a file is deleted. A save or
        /// delete that fails or throws is counted as a failure.
        /// </summary>
        private void Synchronization_Click(object sender, RoutedEventArgs e)
        {
            String templateRootPath = AppHelper.Config.GetTemplateDir();
            String templateExt = I18nHelper.GetMessage("PcrFileExt.Template");
            String searchPattern = "*" + templateExt;

            var templateCateDirPaths = Directory.GetDirectories(templateRootPath);

            List<String> dbTemplateFullPaths = new List<string>();
            List<String> tempTemplateFullPaths = new List<string>();

            List<TemplateInfo> templateInfos = UpperService.Current.TemplateServProvider.TemplateQuery();
            foreach (TemplateInfo templateInfo in templateInfos)
            {
                dbTemplateFullPaths.Add(templateInfo.TemplateFullPath);
            }

            int saveSuccessCng = 0;
            int saveFailCng = 0;
            // The returned folder paths begin with the root, so cutting the root's length plus one
            // separator leaves the category: root C:\T and folder C:\T\Cat give Cat.
            int rootPathLen = templateRootPath.Length + 1;
            foreach (String templateCateDirPath in templateCateDirPaths)
            {
                String templateCateDirFullPath = System.IO.Path.Combine(templateRootPath, templateCateDirPath);
                var templateFiles = Directory.GetFiles(templateCateDirFullPath, searchPattern);

                int cateDirPathLen = templateCateDirPath.Length + 1;
                int templateExtLen = templateExt.Length;
                String category = null;
                String templateName = null;
                foreach (String templateFile in templateFiles)
                {
                    tempTemplateFullPaths.Add(templateFile);

                    String tempTemplateFullPath = System.IO.Path.Combine(templateCateDirFullPath, templateFile);
                    if (!dbTemplateFullPaths.Contains(tempTemplateFullPath))
                    {
                        category = templateCateDirPath.Substring(rootPathLen);
                        // Cutting the folder path and its separator leaves the file name, and
                        // dropping the extension's length leaves the template name: C:\T\Cat\A
                        // followed by the extension becomes A.
                        templateName = templateFile.Substring(cateDirPathLen);
                        templateName = templateName.Substring(0, templateName.Length - templateExtLen);
                        TemplateInfo templateInfo = new TemplateInfo();
                        templateInfo.TemplateCategory = category;
                        templateInfo.TemplateName = templateName;
                        templateInfo.TemplateFullPath = tempTemplateFullPath;
                        try
                        {
                            if (UpperService.Current.TemplateServProvider.SaveTemplate(templateInfo) == OperationResult.Success)
                            {
                                // Newly saved paths join dbTemplateFullPaths, and they are also in
                                // tempTemplateFullPaths, so the difference below does not delete
                                // them.
                                dbTemplateFullPaths.Add(tempTemplateFullPath);
                                saveSuccessCng++;
                            }
                            else
                            {
                                saveFailCng++;
                            }
                        }
                        catch (Exception)
                        {
                            saveFailCng++;
                        }
                    }
                }
            }

            int delSuccessCng = 0;
            int delFailCng = 0;
            // Except yields the stored paths with no matching file on disk, without duplicates.
            var deleteFullPaths = dbTemplateFullPaths.Except(tempTemplateFullPaths).ToList();
            foreach (String dbFullPath in deleteFullPaths)
            {
                // The ID comes from the query made before any saves, which holds every path that
                // can reach this list.
                int id = templateInfos.Where(x => x.TemplateFullPath == dbFullPath).FirstOrDefault().TemplateID;
                try
                {
                    if (UpperService.Current.TemplateServProvider.DelTemplate(id) == OperationResult.Success)
                    {
                        delSuccessCng++;
                    }
                    else
                    {
                        delFailCng++;
                    }
                }
                catch (Exception)
                {
                    delFailCng++;
                }
            }

            // Counts are never negative, so the message appears when any of the four is above zero
            // and stays silent when nothing changed.
            if (! (saveSuccessCng <= 0 && saveFailCng <= 0 && delSuccessCng <= 0) || delFailCng > 0)
            {
                String messageCng = I18nHelper.GetMessage("TemplateManagementWindow.SynchronizationMessage", saveSuccessCng, saveFailCng, delSuccessCng, delFailCng);
                MsgBox.ShowInformation(messageCng);
            }

            // Queries again so the grid shows the added and removed records.
            templateInfos = UpperService.Current.TemplateServProvider.TemplateQuery();
            this.Refresh(templateInfos);
        }
    }
}
