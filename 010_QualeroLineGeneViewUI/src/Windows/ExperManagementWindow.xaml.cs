/*
 * Lists, filters and manages experiments stored on the server through
 * UpperService.Current.ExperServProvider, in one of two modes fixed at construction: active
 * experiments or deleted experiments. Up to four condition rows (field combo, operator combo, text
 * box or date picker) are turned into QueryCond objects by QueryCond(). Query, delete, recover and
 * clear send those conditions to the server and then pass the returned ExperFileInfo list to
 * Refresh, which formats it into grid rows. Download and Edit fetch an experiment's bytes and
 * either save them where the user chooses or reopen them as a document. Transform must be filled
 * by Page_Loaded before any selection handler or QueryCond runs, because they all index it by
 * combo position.
 */
using Qualero.LineGene.MsgBoxHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Services;
using Qualero.LineGene.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Qualero.LineGene.Services.Config;
using System.IO;
using static Qualero.LineGene.WaitBoxHelper;

using Qualero.LineGene.View.Controllers.DataProvider;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Windows
{
    public partial class ExperManagementWindow : Window
    {
        /// <summary>
        /// Grid row model for gridProducts: a flat copy of ExperFileInfo in which the dates are
        /// already formatted strings and ExperType is already a localized display name.
        /// </summary>
        private class MyExperFileInfo
        {
            /// <summary>
            /// Server-side key of the experiment, passed back to DelExper, RecoverExper,
            /// DownloadExper and ClearExper.
            /// </summary>
            public int ExperID { get; set; }
            public string ExperType { get; set; }
            public string ExperName { get; set; }
            public string ExecutorName { get; set; }
            public string Notes { get; set; }
            public string SerialNo { get; set; }
            /// <summary>
            /// Formatted as "yyyy-MM-dd HH:mm:ss" in Refresh.
            /// </summary>
            public string StartTime { get; set; }
            /// <summary>
            /// Empty when the source EndTime is the default DateTime, whose date part is
            /// 0001-01-01; otherwise formatted like StartTime.
            /// </summary>
            public string EndTime { get; set; }
            /// <summary>
            /// Copied from the source; Refresh uses the source flag to decide whether the row is
            /// shown in the current mode.
            /// </summary>
            public bool Deleted { get; set; }
            public string CreateUserName { get; set; }
            public string CreateTime { get; set; }
            public string UpdateUserName { get; set; }
            public string UpdateTime { get; set; }
        }
        //判断所有实验还是已删除实验 false代表所有实验; true代表已删除实验
        public bool isDeletedExper = false;

        //第二个combbox选中值的变化
        private static class ProjectSelectionChanged
        {
            /// <summary>
            /// These four strings must equal the values stored in Transform for indexes 1 to 4,
            /// because the selection handlers compare Transform entries against them to choose the
            /// operator set and input control.
            /// </summary>
            public static string Executor {get{return "Executor";}}
            public static string StartTime {get{return "StartTime";}}
            public static string EndTime{ get{return "EndTime";} }
            public static string ExperName { get { return "ExperName"; } }
        }

        //关键词之间的映射
        private Dictionary<int, string> Transform = new Dictionary<int, string>();

        /// <summary>
        /// isDeleted selects the mode: true shows Recover and Clear and hides Download and Edit;
        /// false does the opposite. Every later query and refresh follows this flag.
        /// </summary>
        public ExperManagementWindow(bool isDeleted)
        {
            // Set before InitializeComponent so the mode is known before any XAML-raised event
            // runs.
            isDeletedExper = isDeleted;

            InitializeComponent();

            if (isDeletedExper)
            {
                this.Title = I18nHelper.GetMessage("ExperManagementWindow.ExperManagementDelete");
                this.btnRecover.Visibility = System.Windows.Visibility.Visible;
                this.btnClear.Visibility = System.Windows.Visibility.Visible;
                this.btnDownload.Visibility = System.Windows.Visibility.Hidden;
                this.btnEdit.Visibility = System.Windows.Visibility.Hidden;

            }
            else
            {
                this.Title = I18nHelper.GetMessage("ExperManagementWindow.ExperManagement");
                this.btnDownload.Visibility = System.Windows.Visibility.Visible;
                this.btnEdit.Visibility = System.Windows.Visibility.Visible;
                this.btnRecover.Visibility = System.Windows.Visibility.Hidden;
                this.btnClear.Visibility = System.Windows.Visibility.Hidden;
            }

            // Parenting to the main window lets CenterOwner place the dialog over it.
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            // Without the "exper:manage" permission (or with no permission list at all), every
            // button that changes server data is disabled. Download and Query stay usable, so read
            // access needs no permission.
            if (UpperService.CurrentUserSet.UserPermissions == null || !UpperService.CurrentUserSet.UserPermissions.Contains("exper:manage"))
            {
                this.btnEdit.IsEnabled = false;
                this.btnDel.IsEnabled = false;
                this.btnRecover.IsEnabled = false;
                this.btnClear.IsEnabled = false;
            }
        }

        //获取查询条件
        private List<QueryCond> QueryCond()
        {
            // Each of the four rows adds one condition only when its field combo is not at index 0
            // and it has either text or a date. Example: row 1 with field index 2, operator "like"
            // and text "abc" gives Name "Executor", Operator "like", Value "abc".
            List<QueryCond> queryConds = new List<QueryCond>();

            // Index 0 maps to an empty field name, which means the row is unused.
            if (CombProject1.SelectedIndex != 0 && (TextResult1.Text != string.Empty || dateResult1.SelectedDate.HasValue))
            {
                QueryCond queryCond = new QueryCond();
                // The combo position is turned into the field name through Transform, so the combo
                // items must stay in the same order as the Transform entries.
                queryCond.Name = Transform[CombProject1.SelectedIndex];
                // The operator items are plain strings added by the matching SelectionChanged
                // handler, so ToString returns the operator itself.
                queryCond.Operator = CombSelect1.SelectedItem.ToString();
                // Text is used only when no date is set; otherwise the nullable SelectedDate is
                // sent. The selection handlers clear the other input whenever the field changes,
                // so normally only one of the two holds a value.
                if (TextResult1.Text != string.Empty && !dateResult1.SelectedDate.HasValue)
                    queryCond.Value = this.TextResult1.Text;
                else
                    queryCond.Value = this.dateResult1.SelectedDate;
                queryConds.Add(queryCond);
            }

            // Same rule as row 1, applied to row 2.
            if (CombProject2.SelectedIndex != 0 && (TextResult2.Text != string.Empty || dateResult2.SelectedDate.HasValue))
            {
                QueryCond queryCond = new QueryCond();
                queryCond.Name = Transform[CombProject2.SelectedIndex];
               queryCond.Operator = CombSelect2.SelectedItem.ToString();
               if (TextResult2.Text != string.Empty && !dateResult2.SelectedDate.HasValue)
                   queryCond.Value = this.TextResult2.Text;
               else
                   queryCond.Value = this.dateResult2.SelectedDate;
                queryConds.Add(queryCond);
            }

            // Same rule, applied to row 3.
            if (CombProject3.SelectedIndex != 0 && (TextResult3.Text != string.Empty || dateResult3.SelectedDate.HasValue))
            {
                QueryCond queryCond = new QueryCond();
                queryCond.Name = Transform[CombProject3.SelectedIndex];
                queryCond.Operator = CombSelect3.SelectedItem.ToString();
                if (TextResult3.Text != string.Empty && !dateResult3.SelectedDate.HasValue)
                    queryCond.Value = this.TextResult3.Text;
                else
                    queryCond.Value = this.dateResult3.SelectedDate;
                queryConds.Add(queryCond);
            }

            // Same rule, applied to row 4.
            if (CombProject4.SelectedIndex != 0 && (TextResult4.Text != string.Empty || dateResult4.SelectedDate.HasValue))
            {
                QueryCond queryCond = new QueryCond();
                queryCond.Name = Transform[CombProject4.SelectedIndex];
                queryCond.Operator = CombSelect4.SelectedItem.ToString();
                if (TextResult4.Text != string.Empty && !dateResult4.SelectedDate.HasValue)
                    queryCond.Value = this.TextResult4.Text;
                else
                    queryCond.Value = this.dateResult4.SelectedDate;
                queryConds.Add(queryCond);
            }
            // An empty list means no filter: the server query then returns every experiment in the
            // requested mode.
            return queryConds;
        }

        //刷新
        private void Refresh(IEnumerable<ExperFileInfo> experFileInfos)
        {
            // A null source gives an empty list, so the grid is cleared rather than left with old
            // rows.
            IList<MyExperFileInfo> list = new List<MyExperFileInfo>();
            if (experFileInfos != null)
            {
                foreach (var item in experFileInfos)
                {
                    MyExperFileInfo file = new MyExperFileInfo();
                    file.ExperID = item.ExperID;
                    // For Purpose "Normal" the type label comes from "ExperimentType.<ExperType>";
                    // for any other Purpose it comes from "<Purpose>.Experiment.Name". An
                    // experiment with Purpose "Normal" and ExperType "X" therefore looks up
                    // "ExperimentType.X".
                    if (item.Purpose.Equals("Normal"))
                        file.ExperType = I18nHelper.GetMessage("ExperimentType." + item.ExperType);
                    else
                        file.ExperType = I18nHelper.GetMessage(item.Purpose + ".Experiment.Name");
                    file.ExperName = item.ExperName;
                    file.ExecutorName = item.ExecutorName;
                    file.Notes = item.Notes;
                    file.SerialNo = item.SerialNo;
                    // Times are stored as strings here, so the grid sorts and shows them as text
                    // in this fixed format.
                    file.StartTime = item.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    // Only the date part is checked: any EndTime on 0001-01-01 counts as "not
                    // finished" and is shown blank.
                    if (item.EndTime.ToString("yyyy-MM-dd") == "0001-01-01")
                        file.EndTime = string.Empty;
                    else
                        file.EndTime = item.EndTime.ToString("yyyy-MM-dd HH:mm:ss");
                    file.Deleted = item.Deleted;
                    file.CreateUserName = item.CreateUserName;
                    file.CreateTime = item.CreateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    file.UpdateUserName = item.UpdateUserName;
                    file.UpdateTime = item.UpdateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    // Rows are also filtered on the client, so the grid only shows items whose
                    // Deleted flag matches the window mode, even if the server returns both kinds.
                    if (isDeletedExper)
                    {
                        if (item.Deleted)
                            list.Add(file);
                    }
                    else
                    {
                        if (!item.Deleted)
                            list.Add(file);
                    }
                }
            }
            // A new list replaces ItemsSource on every call, and the grid's selection resets with
            // it.
            this.gridProducts.ItemsSource = list;
        }

        //初始化页面
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The keys are combo positions and must match the order of the field items in the
            // CombProject combos; index 0 is the "no field" entry.
            Transform.Add(0, string.Empty);
            Transform.Add(1, "ExperName");//ExperName
            Transform.Add(2, "Executor");
            Transform.Add(3, "StartTime");
            Transform.Add(4, "EndTime");
        }

        /// <summary>
        /// Rebuilds row 1's operator list and input control for the chosen field. The other three
        /// handlers do the same for their own rows.
        /// </summary>
        private void CombProject1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No field chosen: the operator list is emptied and both inputs are hidden, so the row
            // adds nothing to the query.
            if (Transform[CombProject1.SelectedIndex] == string.Empty)
            {
                this.CombSelect1.Items.Clear();
                this.TextResult1.Visibility = System.Windows.Visibility.Hidden;
                this.dateResult1.Visibility = System.Windows.Visibility.Hidden;
                this.TextResult1.Text = string.Empty;
            }
            else if (Transform[CombProject1.SelectedIndex] == ProjectSelectionChanged.Executor || Transform[CombProject1.SelectedIndex] == ProjectSelectionChanged.ExperName)
            {
                // Text fields get "like" and "=", with "like" selected by default.
                this.CombSelect1.Items.Clear();
                this.CombSelect1.Items.Add("like");
                this.CombSelect1.Items.Add("=");
                this.CombSelect1.SelectedIndex = 0;
                this.TextResult1.Text = string.Empty;
                // The date is cleared so QueryCond does not send a date left over from an earlier
                // time field.
                this.dateResult1.SelectedDate = null;
                this.TextResult1.Visibility = System.Windows.Visibility.Visible;
                this.dateResult1.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (Transform[CombProject1.SelectedIndex] == ProjectSelectionChanged.StartTime || Transform[CombProject1.SelectedIndex] == ProjectSelectionChanged.EndTime)
            {
                // Time fields get the five comparison operators, with "=" selected by default.
                this.CombSelect1.Items.Clear();
                this.CombSelect1.Items.Add("=");
                this.CombSelect1.Items.Add(">");
                this.CombSelect1.Items.Add(">=");
                this.CombSelect1.Items.Add("<=");
                this.CombSelect1.Items.Add("<");
                this.CombSelect1.SelectedIndex = 0;
                // The text is cleared because QueryCond prefers the date only when there is no
                // text.
                this.TextResult1.Text = string.Empty;
                this.dateResult1.Visibility = System.Windows.Visibility.Visible;
                this.TextResult1.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Same logic as the row 1 handler, for row 2's controls.
        /// </summary>
        private void CombProject2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Transform[CombProject2.SelectedIndex] == string.Empty)
            {
                this.CombSelect2.Items.Clear();
                this.TextResult2.Visibility = System.Windows.Visibility.Hidden;
                this.dateResult2.Visibility = System.Windows.Visibility.Hidden;
                this.TextResult2.Text = string.Empty;
            }
            else if (Transform[CombProject2.SelectedIndex] == ProjectSelectionChanged.Executor || Transform[CombProject2.SelectedIndex] == ProjectSelectionChanged.ExperName)
            {
                this.CombSelect2.Items.Clear();
                this.CombSelect2.Items.Add("like");
                this.CombSelect2.Items.Add("=");
                this.CombSelect2.SelectedIndex = 0;
                this.TextResult2.Text = string.Empty;
                this.dateResult2.SelectedDate = null;
                this.TextResult2.Visibility = System.Windows.Visibility.Visible;
                this.dateResult2.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (Transform[CombProject2.SelectedIndex] == ProjectSelectionChanged.StartTime || Transform[CombProject2.SelectedIndex] == ProjectSelectionChanged.EndTime)
            {
                this.CombSelect2.Items.Clear();
                this.CombSelect2.Items.Add("=");
                this.CombSelect2.Items.Add(">");
                this.CombSelect2.Items.Add(">=");
                this.CombSelect2.Items.Add("<=");
                this.CombSelect2.Items.Add("<");
                this.CombSelect2.SelectedIndex = 0;
                this.TextResult2.Text = string.Empty;
                this.dateResult2.Visibility = System.Windows.Visibility.Visible;
                this.TextResult2.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Same logic as the row 1 handler, for row 3's controls.
        /// </summary>
        private void CombProject3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Transform[CombProject3.SelectedIndex] == string.Empty)
            {
                this.CombSelect3.Items.Clear();
                this.TextResult3.Visibility = System.Windows.Visibility.Hidden;
                this.dateResult3.Visibility = System.Windows.Visibility.Hidden;
                this.TextResult3.Text = string.Empty;
            }
            else if (Transform[CombProject3.SelectedIndex] == ProjectSelectionChanged.Executor || Transform[CombProject3.SelectedIndex] == ProjectSelectionChanged.ExperName)
            {
                this.CombSelect3.Items.Clear();
                this.CombSelect3.Items.Add("like");
                this.CombSelect3.Items.Add("=");
                this.CombSelect3.SelectedIndex = 0;
                this.TextResult3.Text = string.Empty;
                this.dateResult3.SelectedDate = null;
                this.TextResult3.Visibility = System.Windows.Visibility.Visible;
                this.dateResult3.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (Transform[CombProject3.SelectedIndex] == ProjectSelectionChanged.StartTime || Transform[CombProject3.SelectedIndex] == ProjectSelectionChanged.EndTime)
            {
                this.CombSelect3.Items.Clear();
                this.CombSelect3.Items.Add("=");
                this.CombSelect3.Items.Add(">");
                this.CombSelect3.Items.Add(">=");
                this.CombSelect3.Items.Add("<=");
                this.CombSelect3.Items.Add("<");
                this.CombSelect3.SelectedIndex = 0;
                this.TextResult3.Text = string.Empty;
                this.dateResult3.Visibility = System.Windows.Visibility.Visible;
                this.TextResult3.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Same logic as the row 1 handler, for row 4's controls.
        /// </summary>
        private void CombProject4_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Transform[CombProject4.SelectedIndex] == string.Empty)
            {
                this.CombSelect4.Items.Clear();
                this.TextResult4.Visibility = System.Windows.Visibility.Hidden;
                this.dateResult4.Visibility = System.Windows.Visibility.Hidden;
                this.TextResult4.Text = string.Empty;
            }
            else if (Transform[CombProject4.SelectedIndex] == ProjectSelectionChanged.Executor || Transform[CombProject4.SelectedIndex] == ProjectSelectionChanged.ExperName)
            {
                this.CombSelect4.Items.Clear();
                this.CombSelect4.Items.Add("like");
                this.CombSelect4.Items.Add("=");
                this.CombSelect4.SelectedIndex = 0;
                this.TextResult4.Text = string.Empty;
                this.dateResult4.SelectedDate = null;
                this.TextResult4.Visibility = System.Windows.Visibility.Visible;
                this.dateResult4.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (Transform[CombProject4.SelectedIndex] == ProjectSelectionChanged.StartTime || Transform[CombProject4.SelectedIndex] == ProjectSelectionChanged.EndTime)
            {
                this.CombSelect4.Items.Clear();
                this.CombSelect4.Items.Add("=");
                this.CombSelect4.Items.Add(">");
                this.CombSelect4.Items.Add(">=");
                this.CombSelect4.Items.Add("<=");
                this.CombSelect4.Items.Add("<");
                this.CombSelect4.SelectedIndex = 0;
                this.TextResult4.Text = string.Empty;
                this.dateResult4.Visibility = System.Windows.Visibility.Visible;
                this.TextResult4.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Resets the four field combos to the empty entry. Each combo whose index really changes
        /// raises its SelectionChanged handler, which empties its operators and hides its inputs.
        /// Rows already at 0 raise no event.
        /// </summary>
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Rows at index 0 are skipped by QueryCond, so a later query is unfiltered.
            this.CombProject1.SelectedIndex = 0;
            this.CombProject2.SelectedIndex = 0;
            this.CombProject3.SelectedIndex = 0;
            this.CombProject4.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds the conditions from the four rows, asks the server for matching experiments in
        /// the current mode, and shows them through Refresh.
        /// </summary>
        private void Query_Click(object sender, RoutedEventArgs e)
        {
            //获取实验信息
            List<QueryCond> queryConds = QueryCond();

            // The server request wraps the condition list together with the mode flag.
            UpperExperQueryCond upperExperQueryCond = new UpperExperQueryCond();
            upperExperQueryCond.queryConds = queryConds;

            List<ExperFileInfo> exper;
            // isDeleted mirrors the window mode in both branches; Refresh filters by the same flag
            // again.
            if (isDeletedExper)
            {
                upperExperQueryCond.isDeleted = true;
                exper = UpperService.Current.ExperServProvider.ExperQuery(upperExperQueryCond);
            }
            else
            {
                upperExperQueryCond.isDeleted = false;
                exper = UpperService.Current.ExperServProvider.ExperQuery(upperExperQueryCond);
            }
            // Refresh also accepts a null result and then shows an empty grid.
            Refresh(exper);
        }

        /// <summary>
        /// Deletes the selected row after the user confirms, then runs the current query again so
        /// the grid shows the new state.
        /// </summary>
        private void Del_Click(object sender, RoutedEventArgs e)
        {
            //实验ID
            MyExperFileInfo myExper = gridProducts.SelectedItem as MyExperFileInfo;

            // Without a selected row, the user only sees a "select a line" warning.
            if (myExper != null)
            {
                // Answering anything other than Yes leaves the data unchanged and shows no
                // message.
                MsgBoxResult result = MsgBox.ShowYesNo(I18nHelper.GetMessage("ExperManagementWindow.IsDelete"));
                if (result == MsgBoxResult.Yes)
                {
                    int deleteResult = -1;
                    // The second DelExper argument is the window mode. In deleted mode the call
                    // acts on an experiment that is already marked deleted, and in normal mode on
                    // an active one.
                    if (isDeletedExper)
                    {
                        deleteResult = UpperService.Current.ExperServProvider.DelExper(myExper.ExperID, true);
                    }
                    else
                    {
                        deleteResult = UpperService.Current.ExperServProvider.DelExper(myExper.ExperID, false);
                    }
                    // Only a return value of exactly 1 counts as success; any other value shows
                    // the failure warning and leaves the grid as it was.
                    if (deleteResult == 1)
                    {
                        //获取查询条件
                        List<QueryCond> queryConds = QueryCond();

                        // Rebuilds the same request as Query_Click from the current filter rows,
                        // so the refreshed grid keeps the user's filter.
                        UpperExperQueryCond upperExperQueryCond = new UpperExperQueryCond();
                        upperExperQueryCond.queryConds = queryConds;

                        List<ExperFileInfo> exper;
                        if (isDeletedExper)
                        {
                            upperExperQueryCond.isDeleted = true;
                            exper = UpperService.Current.ExperServProvider.ExperQuery(upperExperQueryCond);
                        }
                        else
                        {
                            upperExperQueryCond.isDeleted = false;
                            exper = UpperService.Current.ExperServProvider.ExperQuery(upperExperQueryCond);
                        }
                        Refresh(exper);
                        MsgBox.ShowInformation(I18nHelper.GetMessage("ExperManagementWindow.DeleteSuccess"));
                    }
                    else
                    {
                        MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.DeleteFail"));
                    }
                }
            }
            else
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.SelectLine"));
            }
        }

        /// <summary>
        /// Fetches the selected experiment's bytes from the server and writes them to a path the
        /// user picks.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            //实验信息
            MyExperFileInfo myExper = gridProducts.SelectedItem as MyExperFileInfo;

            if (myExper != null)
            {
                // A null result from DownloadExper is treated as a failed download.
                byte[] bytes = UpperService.Current.ExperServProvider.DownloadExper(myExper.ExperID);
                if (bytes != null)
                {
                    string filter = I18nHelper.GetMessage("PcrFileFilter.Experiment");
                    // The suggested file name is the experiment name plus ".fqd", placed in the
                    // configured experiment directory.
                    string fileName = System.IO.Path.Combine(AppHelper.Config.GetExperimentDir(), myExper.ExperName.ToString() + ".fqd");
                    // The save dialog helper is given the suggested name through the configuration
                    // callback and returns the chosen path.
                    string sFilePath = Commons.Util.FileNameGetter.GetSaveFileName(filter, x => { x.DefaultFileName = fileName; });
                    // A null or empty path means the dialog was cancelled; the method returns with
                    // no file written and no message.
                    if (sFilePath != null && sFilePath != "")
                        File.WriteAllBytes(sFilePath, bytes);
                    else
                        return;

                    // Shown only after WriteAllBytes returns; an exception from the write leaves
                    // this method before this line.
                    MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.DownloadSuccess"));
                }
                else
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.DownloadFail"));
                }
            }
            else
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.SelectLine"));
            }
        }

        /// <summary>
        /// Opens a server experiment for editing: downloads it to the temp directory, closes this
        /// window, then loads it as a PcrDocument tagged with its server ID.
        /// </summary>
        private void Editor_Click(object sender, RoutedEventArgs e)
        {
            //实验信息
            MyExperFileInfo editor = gridProducts.SelectedItem as MyExperFileInfo;
            if (editor != null)
            {
                // A null result means the experiment could not be fetched; the edit-failed warning
                // is shown.
                byte[] bytes = UpperService.Current.ExperServProvider.DownloadExper(editor.ExperID);
                if (bytes != null)
                {
                    //将实验信息保存到本地
                    string filePath = System.IO.Path.Combine(AppHelper.Config.GetTempDir(), editor.ExperName.ToString() + ".fqd");
                    // The file is named after ExperName, so two downloads of experiments with the
                    // same name write to the same temp path.
                    File.WriteAllBytes(filePath, bytes);

                    //修改实验信息
                    if (File.Exists(filePath))
                    {
                        // The window is closed before the wait box starts, so the work below does
                        // not depend on this window staying open.
                        this.Close();
                        // The loading work runs inside the wait box. Document creation is sent to
                        // the application dispatcher with Invoke, which puts the UI work on the UI
                        // thread and waits for it to finish.
                        WaitBox.Process(delegate(IWaitBoxProcessing x)
                        {
                            // Chooses the loader by the file extension given by the localized
                            // "StudyFileExt" message. A downloaded ".fqd" file takes this branch
                            // only if that message matches the ending.
                            if (filePath.ToLower().EndsWith(I18nHelper.GetMessage("StudyFileExt")))
                            {
                                // The study is loaded here, before the UI action, so only the
                                // document construction runs on the dispatcher.
                                GeneStudyInfo studyInfo = RecentOpenExperHelper.OpenStudy(filePath);
                                // The document keeps the temp path, is selected, and is marked as
                                // opened from the server. The current user's ID and the server
                                // experiment ID are written into its properties.
                                Action act = new Action(delegate()
                                {
                                    PcrDocument currentDoc = PcrDocumentHelper.OpenPcrDocument(studyInfo, false);
                                    currentDoc.FilePath = filePath;
                                    currentDoc.IsSelected = true;
                                    currentDoc.IsOpenServerExpr = true;
                                    currentDoc.Experiment.Properties.UpdateUserID = UpperService.CurrentUserSet.UserInfo.UserID.ToString();
                                    currentDoc.Experiment.Properties.ExperID = editor.ExperID.ToString();
                                });
                                // Invoke is synchronous, so the wait box stays up until the
                                // document is open.
                                Application.Current.Dispatcher.Invoke(act, System.Windows.Threading.DispatcherPriority.Normal);
                            }
                            else
                            {
                                // isOldFile records that filePath was switched to an upgraded
                                // temporary copy, which changes cleanup and the document's
                                // FilePath below.
                                bool isOldFile = false;
                                // Files with the old absolute-format extension are converted
                                // before opening.
                                if (filePath.ToLower().EndsWith(I18nHelper.GetMessage("PcrFileExt.Old.Absolute")))
                                {
                                    isOldFile = true;
                                    // The upgraded copy goes to a new temp file named from the
                                    // current time down to milliseconds with a ".tmp" extension,
                                    // so repeated upgrades do not collide.
                                    Qualero.LineGene.Services.FileUpgrade.UpgradingFile request = new Qualero.LineGene.Services.FileUpgrade.UpgradingFile
                                    {
                                        OldFileName = filePath,
                                        NewFileName = System.IO.Path.Combine(AppHelper.Config.GetTempDir(), 
                                            DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".tmp")
                                    };
                                    // The upgrader reports its result through request.State
                                    // instead of a return value.
                                    Qualero.LineGene.Services.FileUpgrade.FileUpgrader.Upgrade(request);
                                    // Any state other than the exact string "successed" is logged
                                    // with the file name and state, then raised as an
                                    // ApplicationException carrying the localized failure message.
                                    if (request.State!= "successed")
                                    {
                                        AppCommon.Logger.Error("Upgrade file '{0}' failed:{1}", request.OldFileName, request.State);
                                        throw new ApplicationException(I18nHelper.GetMessage("FileUpgrade.UpgradeFailed"));
                                    }

                                    // From here on filePath points to the upgraded temp copy, not
                                    // to the downloaded file.
                                    filePath = request.NewFileName;
                                }


                                // The experiment is loaded here, before the UI action, so that the
                                // temp copy can be deleted before the document is built.
                                var exp = UIServiceDataProvider.OpenExperiment(filePath);
                                // The document carries the current user's ID and the server
                                // experiment ID.
                                exp.Properties.UpdateUserID = UpperService.CurrentUserSet.UserInfo.UserID.ToString();
                                exp.Properties.ExperID = editor.ExperID.ToString();

                                // For upgraded files this deletes the ".tmp" copy made by the
                                // upgrader; the downloaded original stays in the temp directory.
                                if (isOldFile)
                                    FileHelper.Delete(filePath);

                                // Builds the document on the UI thread from the experiment already
                                // loaded in memory.
                                Action act = new Action(delegate()
                                {
                                    PcrDocument currentDoc = PcrDocumentHelper.OpenPcrDocument(exp, false);
                                    // FilePath is set only when the file still exists; an upgraded
                                    // document gets no FilePath because its temp copy was deleted
                                    // above.
                                    if (!isOldFile)
                                        currentDoc.FilePath = filePath;
                                    currentDoc.IsSelected = true;
                                    currentDoc.IsOpenServerExpr = true;
                                });
                                // As in the study branch, this waits for the UI action to finish
                                // before the wait box closes.
                                Application.Current.Dispatcher.Invoke(act, System.Windows.Threading.DispatcherPriority.Normal);
                            }
                        }, I18nHelper.GetMessage("WaitBox.OpenDocument"));
                    }
                }
                else
                {
                    // Shown when DownloadExper returns null.
                    MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.EditorFail"));
                }
            }
            else
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.SelectLine"));
            }
        }

        /// <summary>
        /// Restores the selected deleted experiment after the user confirms, then reloads the
        /// deleted list with the current filters.
        /// </summary>
        private void Recover_Click(object sender, RoutedEventArgs e)
        {
            //实验ID
            MyExperFileInfo myExper = gridProducts.SelectedItem as MyExperFileInfo;

            if (myExper != null)
            {
                // Answering anything other than Yes does nothing.
                MsgBoxResult result = MsgBox.ShowYesNo(I18nHelper.GetMessage("ExperManagementWindow.IsRecover"));
                if (result == MsgBoxResult.Yes)
                {
                    // As with deletion, only a return value of 1 counts as success.
                    int recoverResult = UpperService.Current.ExperServProvider.RecoverExper(myExper.ExperID);
                    if (recoverResult == 1)
                    {
                        // Runs the current filters against the deleted set, so the restored
                        // experiment disappears from this grid.
                        List<QueryCond> queryConds = QueryCond();
                        UpperExperQueryCond upperExperQueryCond = new UpperExperQueryCond();
                        upperExperQueryCond.queryConds = queryConds;
                        // Fixed to true instead of reading isDeletedExper, because the Recover
                        // button is only shown in deleted mode.
                        upperExperQueryCond.isDeleted = true;
                        List<ExperFileInfo> exper = UpperService.Current.ExperServProvider.ExperQuery(upperExperQueryCond);
                        Refresh(exper);
                        MsgBox.ShowInformation(I18nHelper.GetMessage("ExperManagementWindow.RecoverSuccess"));
                    }
                    else
                    {
                        MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.RecoverFail"));
                    }
                }
            }
            else
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.SelectLine"));
            }
        }

        /// <summary>
        /// Sends every experiment currently shown in the grid, not only the selected row, to
        /// ClearExper after the user confirms.
        /// </summary>
        private void ClearExper_Click(object sender, RoutedEventArgs e)
        {
            // An empty grid only shows the "nothing to clear" message, and the server is not
            // called.
            if (gridProducts.Items.Count > 0)
            {
                MsgBoxResult result = MsgBox.ShowYesNo(I18nHelper.GetMessage("ExperManagementWindow.IsClear"));
                if (result == MsgBoxResult.Yes)
                {
                    List<int> lists = new List<int>();
                    // The grid's items are the MyExperFileInfo rows set by Refresh, so the IDs
                    // sent are those matching the current filters and mode.
                    foreach (MyExperFileInfo exper in gridProducts.Items)
                    {
                        lists.Add(exper.ExperID);
                    }

                    // ClearExper returns a count; any positive count is treated as success, even
                    // if it is smaller than the number of IDs sent.
                    int count = UpperService.Current.ExperServProvider.ClearExper(lists);
                    // After a successful clear, the deleted list is queried again with the same
                    // filters and shown.
                    if (count > 0)
                    {
                        List<QueryCond> queryConds = QueryCond();
                        UpperExperQueryCond upperExperQueryCond = new UpperExperQueryCond();
                        upperExperQueryCond.queryConds = queryConds;
                        upperExperQueryCond.isDeleted = true;
                        List<ExperFileInfo> exper = UpperService.Current.ExperServProvider.ExperQuery(upperExperQueryCond);
                        Refresh(exper);
                        MsgBox.ShowInformation(I18nHelper.GetMessage("ExperManagementWindow.ClearSuccess"));
                    }
                    else
                    {
                        // The failure is reported with an information box, the same kind used for
                        // success.
                        MsgBox.ShowInformation(I18nHelper.GetMessage("ExperManagementWindow.ClearFail"));
                    }
                }
            }
            else
            {
                // Shown when the grid holds no rows to clear.
                MsgBox.ShowInformation(I18nHelper.GetMessage("ExperManagementWindow.NothingClear"));
            }
        }
    }
}
