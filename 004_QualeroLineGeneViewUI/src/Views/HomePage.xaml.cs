/*
 * Builds the home page's buttons for recently used files and for templates grouped by category,
 * and opens the chosen item as a PCR document. When the page loads it reloads the recent-file data
 * and rebuilds every panel. The online template panel is filled only when online mode is on, the
 * service is connected and a user is logged in. Each generated file or template button keeps its
 * RecentOpenExperItem in Tag and shares one click handler. That handler downloads an online
 * template to disk first, reselects a document already open under the same path, or opens a new
 * document on the UI dispatcher inside a wait box. When the handler runs to its end, it raises the
 * bubbling OpenRecentFileButtonClick routed event so that containers can react.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.Impl;
using Qualero.LineGene.View.Controllers.DataProvider;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Windows;
using static Qualero.LineGene.WaitBoxHelper;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// HomePage.xaml 的交互逻辑
    /// </summary>
    public partial class HomePage : UserControl, IHomePage
    {
        #region 事件
        /// <summary>
        /// Registered with a bubbling strategy so that ancestors in the visual tree can handle the
        /// click without holding a reference to this control.
        /// </summary>
        public static readonly RoutedEvent OpenRecentFileButtonClickEvent =
            EventManager.RegisterRoutedEvent("OpenRecentFileButtonClick", RoutingStrategy.Bubble,
                typeof (RoutedEventHandler), typeof (HomePage));
        /// <summary>
        /// CLR wrapper that maps += and -= onto AddHandler and RemoveHandler for the routed event
        /// registered above.
        /// </summary>
        public event RoutedEventHandler OpenRecentFileButtonClick
        {
            add
            {
                this.AddHandler(OpenRecentFileButtonClickEvent, value);
            }
            remove
            {
                this.RemoveHandler(OpenRecentFileButtonClickEvent, value);
            }
        }

        #endregion

        public bool IsDiagnosisVersion
        {
            get
            {
                return AppHelper.IsDiagnosisVersion;
            }
        }

        public HomePage()
        {
            InitializeComponent();

            // Pad simple mode and single mode both hide the online template list; all other modes
            // leave it as the XAML declares it.
            if (AppHelper.IsPadSimpleMode)
            {
                OnlineTemplateList.Visibility = Visibility.Collapsed;
            }
            else if (AppHelper.IsSingleMode)
            {
                OnlineTemplateList.Visibility = Visibility.Collapsed;
            }
            // Also called again from Page_Loaded.
            setButtonVisibility();
     
        }

        /// <summary>
        /// The diagnosis version hides the four analysis-type buttons and keeps the new-experiment
        /// button; any other build hides only the new-experiment button. This method only ever
        /// collapses buttons and never makes one visible again.
        /// </summary>
        private void setButtonVisibility()
        {
            if (IsDiagnosisVersion)
            {
                this.btnAbs.Visibility = Visibility.Collapsed;
                this.btnRelative.Visibility = Visibility.Collapsed;
                this.btnSnp.Visibility = Visibility.Collapsed;
                this.btnHighResolution.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnNewExp.Visibility = Visibility.Collapsed;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loading runs first so that any list it refreshes is current when the panels below
            // read from AppCommon.
            AppCommon.LoadRecentFiles();
            CreateMostUsedFiles();
            CreateAllTemplate();
            setButtonVisibility();
        }

        /// <summary>
        /// Both panels are cleared first, so repeated calls (on load and each time the second tab
        /// is selected) replace the buttons instead of appending to them. If the online conditions
        /// fail, the online panel stays empty.
        /// </summary>
        public void CreateAllTemplate()
        {
            // 我的模板
            MyTemplateStackPanel.Children.Clear();

            // 常见实验模板
            MyTemplateStackPanelOnline.Children.Clear();

            // GroupBy keeps the order in which keys first appear, so sorting beforehand makes the
            // groups come out in ascending category order.
            var groupsByCategory = AppCommon.BuildinTemplate.OrderBy(x=>x.TemplateCategory).GroupBy(x => x.TemplateCategory);
            createTemplateList(groupsByCategory, false);

            if (AppHelper.IsOnlineMode
               && UpperService.Current.IsConnected
               && UpperService.CurrentUserSet.UserInfo != null)
            {
                var groupsByCategoryOnline =
                    AppCommon.BuildinTemplateOnline.OrderBy(x => x.TemplateCategory).GroupBy(x => x.TemplateCategory);
                createTemplateList(groupsByCategoryOnline, true);
            }
            
           
            
        }

        /// <summary>
        /// For each category, adds a toggle header followed by an indented StackPanel of template
        /// buttons. The panel's Visibility is bound to the toggle's IsChecked through
        /// BooleanToVisibilityConverter. For example, category "A" with two templates gives the
        /// header "+ A" and a hidden panel of two buttons that appears once the header is checked.
        /// </summary>
        private void createTemplateList(IEnumerable<IGrouping<string, RecentOpenExperItem>> groupsByCategory, bool isOnlineList)
        {
            foreach (var tempExpItems in groupsByCategory)
            {
                var tmpCate = new ToggleButton();
                tmpCate.Style = (Style)FindResource("HomePageToggleButtonStyle");
                tmpCate.HorizontalAlignment = HorizontalAlignment.Left;
                tmpCate.MinWidth = 250;
                tmpCate.Margin = new Thickness(0,5,0,0);
                // Tag holds the bare category name so that tb_Click can rebuild the prefix.
                // First() cannot fail here, because GroupBy never yields an empty group.
                tmpCate.Tag = tempExpItems.First().TemplateCategory;
                tmpCate.Content = "+ " + tempExpItems.First().TemplateCategory;
                // Copies this control's own font family onto the header.
                tmpCate.FontFamily = new FontFamily(FontFamily.ToString());
                tmpCate.FontSize = 16;
                tmpCate.Padding = new Thickness(3, 0, 10, 0);
                tmpCate.Click += tb_Click;

                var sp = new StackPanel();
                var binding = new Binding();
                binding.Path = new PropertyPath("IsChecked");
                binding.Converter = new BooleanToVisibilityConverter();
                binding.Source = tmpCate;
                BindingOperations.SetBinding(sp, VisibilityProperty, binding);
                sp.Margin = new Thickness(30, 0, 0, 0);

                foreach (var experItem in tempExpItems)
                {
                    var tmpButton = new Button();
                    tmpButton.Content = replaceUnderLine(experItem.TemplateName);
                    // The item itself goes into Tag, and OpenRecentFile_Click casts it back.
                    tmpButton.Tag = experItem;
                       tmpButton.Style = (Style) getButtonStyleFromResource("BuildinFileButtonStyle");
                    tmpButton.Click += OpenRecentFile_Click;
                    sp.Children.Add(tmpButton);
                }

                if (isOnlineList)
                {
                    MyTemplateStackPanelOnline.Children.Add(tmpCate);
                    MyTemplateStackPanelOnline.Children.Add(sp);
                }
                else
                {
                    MyTemplateStackPanel.Children.Add(tmpCate);
                    MyTemplateStackPanel.Children.Add(sp);
                }
            }
        }

        /// <summary>
        /// WPF reads a single underscore in button content as an access-key marker and hides it.
        /// Doubling it, so that "std_a" becomes "std__a", shows the underscore literally.
        /// </summary>
        private string replaceUnderLine(string path)
        {
            return path.Replace("_", "__");
        }

        /// <summary>
        /// Switches the header between "- Category" when expanded and "+ Category" when collapsed.
        /// The panel itself shows or hides through the binding, not through this handler.
        /// </summary>
        private void tb_Click(object sender, RoutedEventArgs e)
        {
            var tb = sender as ToggleButton;
            if (tb.IsChecked == true)
            {
                tb.Content = "- " + tb.Tag;
            }
            else
            {
                tb.Content = "+ " + tb.Tag;
            }
        }

        private void CreateMostUsedFiles()
        {
            // The iterator builds the buttons lazily, so they are created inside the foreach loop
            // after the panel is cleared.
            var buttons = CreateTempButtons(AppCommon.RecentOpenExperItems);
            MostUsedFilesStackPanel.Children.Clear();
            foreach (var button in buttons)
            {
                MostUsedFilesStackPanel.Children.Add(button);
            }
        }
        
        /// <summary>
        /// 创建最近使用文件按钮
        /// </summary>
        /// <param name="experItems"></param>
        /// <returns></returns>
        private IEnumerable<Button> CreateTempButtons(IEnumerable<RecentOpenExperItem> experItems)
        {
            foreach (var experItem in experItems)
            {
                var tmpButton = new Button();
                // A non-empty category marks a template entry, shown as "Name [Category]". For
                // example, "std_a" in category "Demo" becomes "std__a [Demo]".
                bool isTemplate = !string.IsNullOrEmpty(experItem.TemplateCategory);

                if (isTemplate)
                {
                    tmpButton.Content = replaceUnderLine(string.Format("{0} [{1}]", experItem.TemplateName, experItem.TemplateCategory));
                }
                else
                {
                    tmpButton.Content = replaceUnderLine(experItem.TemplateName);
                }

                tmpButton.ToolTip = experItem.FilePath;
                tmpButton.Tag = experItem;
                tmpButton.Style = (Style)getButtonStyleFromResource("RecentFileButtonStyle");
                tmpButton.Click += OpenRecentFile_Click;
                yield return tmpButton;
            }
        }

        /// <summary>
        /// Resolves the style from application-level resources rather than from this control's
        /// resources; FindResource throws if the key is missing.
        /// </summary>
        private static object getButtonStyleFromResource(string key)
        {
            return Application.Current.FindResource(key);
        }

        private void OpenRecentFile_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn.Tag != null)
            {
                var recentFile = (RecentOpenExperItem) btn.Tag;
                // An online template is first downloaded and written to the item's FilePath, after
                // its category directory has been created. A missing login or connection, a null
                // download or an empty path shows a warning and stops before any document is
                // opened.
                if (recentFile.IsOnlineList) //从模板管理里打开模特
                {
                    // 如果在线
                    if (AppHelper.IsOnlineMode
                        && UpperService.Current.IsConnected
                        && UpperService.CurrentUserSet.UserInfo != null)
                    {

                        var file = UpperService.Current.TemplateServProvider.DownloadTemplate(recentFile.TemplateID);
                        
                        if (file != null)
                        {
                            //保存临时文件
                            string path = recentFile.FilePath;
                            var templateCategoryPath = ExperimentTemplateService.GetTemplateCategoryPath(recentFile.TemplateCategory);
                            if (!Directory.Exists(templateCategoryPath))
                            {
                                Directory.CreateDirectory(templateCategoryPath);
                            }
                            if (path!=null && path!= string.Empty)
                            {
                                File.WriteAllBytes(path, file);
                            }
                            else
                            {
                                MsgBoxHelper.MsgBox.ShowWarning(
                                I18nHelper.GetMessage(
                                    "HomePage.OnlineTemplateOpenFailed"));
                                return;
                            }
                            
                        }
                        else
                        {
                            MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("HomePage.OnlineTemplateOpenFailed"));
                            return;
                        }
                    }
                    else
                    {
                        //如果不在线，给警告
                        MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("HomePage.LoginFirst"));
                        return;
                    }
                }

                // Opening is abandoned silently once the open-document count exceeds
                // UIConsts.MaxAvailableDocuments, and the routed event is not raised.
                if (AppCommon.PcrDocuments.Count > UIConsts.MaxAvailableDocuments)
                {
                    return;
                }

                // A document already open under the same path is selected instead of being opened
                // a second time.
                PcrDocument pDocument = AppCommon.PcrDocuments.FirstOrDefault(d => d.FilePath == recentFile.FilePath);
                if (pDocument != null)
                {
                    pDocument.IsSelected = true;
                    return;
                }

                DispatcherHelper.DoEvents();

                // Invoke marshals the opening back onto the application dispatcher and blocks
                // until it finishes, so documents are created on the UI thread while the wait box
                // shows the open-document message.
                WaitBox.Process(
                    (x =>
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() => // 相当于 UI.IO.Thread
                        {
                            var tmpExp = RecentOpenExperHelper.Open(recentFile);
                            PcrDocument pcrDocument = null;
                            // A GeneStudyInfo result opens directly. Any other result is cast to
                            // Experiment, which throws if the result is neither type.
                            var studyInfo = tmpExp as GeneStudyInfo;
                            if (studyInfo != null)
                            {
                                pcrDocument = App.OpenPcrDocument(studyInfo, false);
                            }
                            else
                            {
                                var exp = (Experiment) tmpExp;
                                // Experiments on 48-well or 16-well plates are rejected with an
                                // error, and no document is opened.
                                if (exp.Plate.PlateType.AreEqual(PlateType.Pt48))
                                {
                                    MsgBoxHelper.MsgBox.ShowError(I18nHelper.GetMessage("HomePage.Open96WellExp"));
                                    return;
                                }
                                if (exp.Plate.PlateType.AreEqual(PlateType.Pt16))
                                {
                                    MsgBoxHelper.MsgBox.ShowError(I18nHelper.GetMessage("HomePage.Open96WellExp"));
                                    return;
                                }
                                pcrDocument = App.OpenPcrDocument(exp, false);
                            }

                            //修改 文件不存在的实验也可以生成
                            if (!recentFile.IsTemplate())
                            {
                                // Non-template items take the recent file's path, so the path
                                // check above finds this document on the next click. Templates
                                // keep whatever path OpenPcrDocument assigned.
                                pcrDocument.FilePath = recentFile.FilePath;
                            }
                            pcrDocument.IsSelected = true;

                        }), DispatcherPriority.Normal);
                    }),
                    I18nHelper.GetMessage("WaitBox.OpenDocument"));
            }
            // Also raised when Tag is null, but not after any of the early returns above.
            this.RaiseEvent(new RoutedEventArgs( OpenRecentFileButtonClickEvent, sender));
        }

        /// <summary>
        /// After confirmation, clears the stored usage frequency and empties the recent-files
        /// panel. The panel stays empty until the page builds it again.
        /// </summary>
        private void btnClrHistory_Click(object sender, RoutedEventArgs e)
        {
            var msg = I18nHelper.GetMessage("HomePage.ConfirmClearUsedFrequency");
            if (MsgBoxHelper.MsgBox.ShowYesNo(msg) == MsgBoxResult.Yes)
            {
                UIServiceDataProvider.ClearUsedFrequency(96);
                this.MostUsedFilesStackPanel.Children.Clear();
            }
        }

        /// <summary>
        /// Starts a process on the template directory path so that the system opens that folder.
        /// </summary>
        private void btnOpenTempFile_Click(object sender, RoutedEventArgs e)
        {
            Process p = new Process();
            p.StartInfo = new ProcessStartInfo(AppHelper.Config.GetTemplateDir());
            p.Start();
        }

        private void btnOnlineTempFileManage_Click(object sender, RoutedEventArgs e)
        {
            // Requires only a connection and a logged-in user, whereas the template lists also
            // check IsOnlineMode; the management window opens modally.
            if (UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null)
            {
                var window = new TemplateManagementWindow();
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                window.ShowDialog();
            }
            else
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("HomePage.LoginFirst"));
            }
        }

        /// <summary>
        /// Tab 0 shows the button that opens the local template folder. Tab 1 shows the online
        /// management button, then reloads recent files and rebuilds both template panels so the
        /// online list reflects the current login state. Any other index changes nothing.
        /// </summary>
        private void tc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tc = sender as TabControl;
            if (tc.SelectedIndex == 0)
            {
                this.btnOpenTempFile.Visibility = Visibility.Visible;
                this.btnOnlineTempFileManage.Visibility = Visibility.Collapsed;
            }
            else if (tc.SelectedIndex == 1)
            {
                this.btnOpenTempFile.Visibility = Visibility.Collapsed;
                this.btnOnlineTempFileManage.Visibility = Visibility.Visible;
                AppCommon.LoadRecentFiles();
                CreateAllTemplate();
            }
        }
    }
}
