/*
 * Hosts one document's left-hand navigation: a tab strip of page groups, each listing pages,
 * beside a frame that shows one sub-page at a time. Assigning PageGroups maps page URIs to
 * data-context keys, hooks each page's PropertyChanged, creates and caches every page control up
 * front with its view model, and only then binds the groups to the tab strip. Checking a page or
 * switching tabs calls Navigate, which lets the outgoing and incoming IPcrSubPage refuse, swaps
 * the cached control into the frame and refreshes the group's extra element. The control also
 * drives a busy indicator around background work and mirrors the shared run manager's running
 * state into its document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using Qualero.LineGene.View.Models.Enums;
using System.Windows.Media.Animation;
using Microsoft.Windows.Controls;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.Models.Models;
using System.ComponentModel;
using Qualero.LineGene.View.Commons.Extension;
using Qualero.LineGene.View.UI.Consts;
using static Qualero.LineGene.View.UI.AppCommon;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.UI.ConsolidatedReports;
using Qualero.LineGene.View.Models.Events;
using System.Windows.Threading;
using DataGrid = Microsoft.Windows.Controls.DataGrid;
using DataGridCellInfo = Microsoft.Windows.Controls.DataGridCellInfo;
using DataGridSelectionUnit = Microsoft.Windows.Controls.DataGridSelectionUnit;
using NoArgDelegate = Qualero.LineGene.View.Models.Events.Delegates.NoArgDelegate;
namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// SubMainWindowPage.xaml 的交互逻辑
    /// </summary>
    public partial class SubMainWindowPage : UserControl, IPcrMainPage, IDisposable, ISubMainWindowPage
    {
        public string CurrentUri { get { return _CurrentUri; } }
        public UserControl CurrentPage { get { return _CurrentPage; } }
        /// <summary>
        /// Registered under the name "DocTypeString", so it backs the DocTypeString CLR property
        /// below rather than DocType.
        /// </summary>
        public static readonly DependencyProperty DocTypeDependency = DependencyProperty.Register("DocTypeString", typeof(string), typeof(SubMainWindowPage));
        public static readonly DependencyProperty ExperimentNameDependency = DependencyProperty.Register("ExperimentName", typeof(string), typeof(SubMainWindowPage));
        private PcrDocumentType _DocType;
        /// <summary>
        /// Each assignment reruns SetDocType, even when the value is unchanged.
        /// </summary>
        public PcrDocumentType DocType
        {
            get
            {
                return _DocType;
            }
            set
            {
                _DocType = value;
                SetDocType(_DocType);
            }
        }
        /// <summary>
        /// The border is shown first and then collapsed again for Geno and for any unlisted type.
        /// In those cases DocTypeString keeps whatever label it held before; it is just hidden.
        /// Relative, Absolute, HRM and SNP look up localized labels; Uncertain gets a fixed string.
        /// </summary>
        private void SetDocType(PcrDocumentType DocType)
        {
            docTypeBorder.Visibility = Visibility.Visible;
            switch (DocType)
            {
                case PcrDocumentType.Relative:
                    DocTypeString = I18nHelper.GetMessage("ExperimentType.Relative");
                    break;
                case PcrDocumentType.Absolute:
                    DocTypeString = I18nHelper.GetMessage("ExperimentType.Absolute");
                    break;
                case PcrDocumentType.HRM:
                    DocTypeString = I18nHelper.GetMessage("ExperimentType.HRM");
                    break;
                case PcrDocumentType.SNP:
                    DocTypeString = I18nHelper.GetMessage("ExperimentType.Snp");
                    break;
                case PcrDocumentType.Geno:
                    docTypeBorder.Visibility = Visibility.Collapsed;
                    break;
                case PcrDocumentType.Uncertain:
                    DocTypeString = "Unknow";
                    break;
                default:
                    docTypeBorder.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Only the page cache is emptied. The shown page, the frame's child and the URI-to-key map
        /// are kept, so a later Navigate to another URI rebuilds its control through
        /// CreateInstance. Only PreLoadUris, not Navigate, calls loadDataContext.
        /// </summary>
        public void Clear()
        {
            this.navCahce.Clear();
        }
        public string DocTypeString
        {
            get { return (string)GetValue(DocTypeDependency); }
            set { SetValue(DocTypeDependency, value); }
        }
        public string ExperimentName
        {
            get { return (string)GetValue(ExperimentNameDependency); }
            set { SetValue(ExperimentNameDependency, value); }
        }

        /// <summary>
        /// Maps a page URI to its control. PreLoadUris and Navigate fill it, and a null value is
        /// stored when CreateInstance finds no matching type.
        /// </summary>
        Dictionary<string, UserControl> navCahce = new Dictionary<string, UserControl>();
        /// <summary>
        /// Maps a page URI to the key passed to ExperimentViewModel.Get; filled by CreateTabItem
        /// and read by loadDataContext.
        /// </summary>
        Dictionary<string, string> dataContextCahce = new Dictionary<string, string>();
        /// <summary>
        /// Null until the first successful Navigate. Navigate compares against it so that asking
        /// for the shown page does nothing.
        /// </summary>
        string _CurrentUri = null;
        UserControl _CurrentPage = null;

        /// <summary>
        /// Selection snapshots keyed by grid instance; cahceDataGrid fills them and reSetDataGrid
        /// replays them.
        /// </summary>
        Dictionary<DataGrid, List<object>> selectItemsDic = new Dictionary<DataGrid, List<object>>();
        Dictionary<DataGrid, IList<DataGridCellInfo>> selectCellsDic = new Dictionary<DataGrid, IList<DataGridCellInfo>>();

        /// <summary>
        /// 构造函数
        /// </summary>
        public SubMainWindowPage()
        {
            // BaseDocument and PageGroups stay unset here, so Navigate returns without doing
            // anything until both are assigned.
            InitializeComponent();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="_PageGroups">页面组</param>
        public SubMainWindowPage(ICollection<PageGroup> _PageGroups, PcrDocument baseDoc)
        {
            InitializeComponent();

            // The execute handler is empty, so the binding only decides whether RequireNavCommand
            // is enabled for this page.
            CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.RequireNavCommand, OnExecuteCommand, OnCanExecuteCommand));

            // BaseDocument must be assigned before PageGroups. The PageGroups setter preloads
            // pages, and loadDataContext reads BaseDocument.ExperimentViewModel to give each page
            // its Data_Context. The setter also subscribes to RunExperimentManager.
            this.BaseDocument = baseDoc;
            BaseDocument.MainPage = this;

            this.PageGroups = _PageGroups;

            // Runs after InitializeComponent because SetDocType touches docTypeBorder.
            DocType = baseDoc.DocumentType;

            spExpInfo.DataContext = BaseDocument.ExperimentViewModel;

            // The show/hide button only appears in pad simple mode. Elsewhere it keeps its XAML
            // visibility.
            if (AppHelper.IsPadSimpleMode)
                btnShowHidden.Visibility = System.Windows.Visibility.Visible;
        }

        #region 导航窗口最大化/最小化

        //当mainWindow最大或最小时由View.Window调用该方法
        public void Maximized()
        {
            LeftNavContent.Visibility = System.Windows.Visibility.Collapsed;
            docTypeBorder.Visibility = System.Windows.Visibility.Collapsed;
        }

        public void Minimized()
        {
            LeftNavContent.Visibility = System.Windows.Visibility.Visible;
            docTypeBorder.Visibility = System.Windows.Visibility.Visible;
        }

        #endregion

        #region BindingCommand
        private void OnExecuteCommand(object sender, ExecutedRoutedEventArgs e)
        {
        }
        /// <summary>
        /// CanExecute is left at its default false unless this control raised the query and the
        /// parameter's text names a URI other than the shown one. For example, a parameter equal to
        /// _CurrentUri keeps the command disabled.
        /// </summary>
        private void OnCanExecuteCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (sender == this && e.Parameter != null)
            {
                if (e.Parameter.ToString() != _CurrentUri)
                    e.CanExecute = true;
            }
        }
        #endregion

        #region 界面显示

        /// <summary>
        /// 创建TabItem
        /// </summary>
        private void CreateTabItem()
        {
            // Builds only dataContextCahce. The tab items themselves come from tc.ItemsSource in
            // the PageGroups setter.
            foreach (PageGroup pg in PageGroups)
            {
                foreach (PageInfo pi in pg.Pages)
                {
                    // Each PageUri is mapped once, to its first DataContextKey; pages may share a
                    // key.
                    if (pi.DataContextKey != null && !dataContextCahce.ContainsKey(pi.PageUri))
                    {
                        dataContextCahce.Add(pi.PageUri, pi.DataContextKey);
                    }
                }
            }
        }

        /// <summary>
        /// 取消隐藏的按钮
        /// </summary>
        /// <param name="parent"></param>
        private void UnSelectHidden(PageGroup parent)
        {
            // Unchecks every page whose Visibility is false. Each uncheck raises PropertyChanged,
            // and page_PropertyChanged ignores IsChecked == false outside the report case, so this
            // does not navigate.
            if (parent == null)
            {
                return;
            }
            foreach (PageInfo pi in parent.Pages)
            {
                if (!pi.Visibility)
                {
                    pi.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// 获取边栏的
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        private string GetSelectUri(PageGroup parent)
        {
            // Returns the first page, in list order, that is checked, visible and has a URI. It
            // returns null when the group holds only hidden or unchecked pages, and
            // tc_SelectionChanged then stays on the current page.
            if (parent == null)
            {
                return null;
            }
            foreach (PageInfo pi in parent.Pages)
            {
                if (pi.IsChecked && pi.Visibility && !string.IsNullOrEmpty(pi.PageUri))
                {
                    return pi.PageUri;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the group owning a page whose PageUri equals CurrentUri. Enumerable.First throws
        /// InvalidOperationException when no group has one.
        /// </summary>
        private PageGroup getCurrentPageGroup()
        {
            if (!string.IsNullOrEmpty(CurrentUri))
                return PageGroups.First(pg => pg.Pages.FirstOrDefault(f => f.PageUri == CurrentUri) != null);
            else return null;
        }

        /// <summary>
        /// Linear search that stops at the first page with the current URI. When several groups
        /// list the same URI, only the first group's page is re-selected.
        /// </summary>
        private void UnNavigate()
        {
            PageInfo currentPi = null;
            bool isfinded = false;
            foreach (PageGroup pg in PageGroups)
            {
                foreach (PageInfo p in pg.Pages)
                {
                    if (p.PageUri == CurrentUri)
                    {
                        currentPi = p;
                        isfinded = true;
                        break;
                    }
                }
                if (isfinded)
                {
                    break;
                }
            }
            // Restores the selection of the page still shown after a refused navigation. Nothing
            // is restored when CurrentUri matches no page in PageGroups.
            if (currentPi == null)
                return;
            currentPi.OwnerPageGroup.IsSelected = true;
            currentPi.IsChecked = true;
        }
        #endregion

        //定位到运行模块
        public void NavigateToRun()
        {
            // Maps every page to itself or null and then filters, which gives the first page,
            // across all groups in order, whose URI equals UIConsts.Uri_RunFlrGraphPage. The
            // result is null when no group has a run page.
            PageInfo runPi = PageGroups.SelectMany(pageGroup =>
            {
                return pageGroup.Pages.Select(page =>
                {
                    if (page.PageUri == UIConsts.Uri_RunFlrGraphPage)
                        return page;
                    return null;
                });
            })
            .Where(page => page != null)
            .FirstOrDefault();

            if (runPi != null)
            {
                // Telmerex unchecks the first page of the first group. Other themes switch the tab
                // to the group holding the run page. Checking runPi afterwards triggers
                // page_PropertyChanged, which performs the navigation.
                if (ThemeHelper.IsTelmerex())
                {
                    PageInfo selectPage = PageGroups.FirstOrDefault().Pages.FirstOrDefault();
                    if (selectPage != null)
                        selectPage.IsChecked = false;
                }
                else
                {
                    PageGroup parentGroup = PageGroups.Where(pageGroup =>
                    {
                        if (pageGroup.Pages.Contains(runPi))
                            return true;
                        return false;
                    }).FirstOrDefault();

                    // tc.ItemsSource is this same collection, so the list index is the tab index.
                    // For example, a run page in the third group gives SelectedIndex 2. That
                    // raises tc_SelectionChanged, which may first navigate to that group's checked
                    // page.
                    tc.SelectedIndex = PageGroups.ToList().IndexOf(parentGroup);
                }

                // When the run page is already shown, Navigate skips it because uri equals
                // _CurrentUri.
                runPi.IsChecked = true;
            }
        }

        /// <summary>
        /// 导航子页面
        /// </summary>
        /// <param name="uri">地址</param>
        private void Navigate(string uri)
        {
            // The wait indicator on the main window covers the whole navigation. The using block
            // ends it on every path: normal completion, either early return, or exception.
            using (ProcessWaiting.Start(Application.Current.MainWindow as Control, true))
            {
                try
                {
                    // An empty URI, a missing document or the URI already shown leaves everything
                    // unchanged.
                    if (!string.IsNullOrEmpty(uri) && BaseDocument != null && uri != _CurrentUri)
                    {
                        // A page that PreLoadUris did not cache is created here on demand.
                        if (!navCahce.ContainsKey(uri))
                        {
                            UserControl uc = CreateInstance(uri) as UserControl;
                            navCahce.Add(uri, uc);
                        }
                        //之前页面未通过检验
                        if (_CurrentPage != null && _CurrentPage is IPcrSubPage)
                        {
                            // The outgoing page may refuse to be left. UnNavigate then re-checks
                            // the shown page and re-selects its group, so the sidebar matches the
                            // frame again.
                            if (!((IPcrSubPage)_CurrentPage).RequireNavigateOut())
                            {
                                UnNavigate();
                                return;
                            }
                        }
                        if (navCahce[uri] != null && navCahce[uri] is IPcrSubPage)
                        {
                            // The incoming page is asked only after the outgoing one agreed; it
                            // may refuse as well.
                            if (!((IPcrSubPage)navCahce[uri]).RequireNavigateIn())
                            {
                                UnNavigate();
                                return;
                            }
                        }
                        // The current URI and page change only after both pages agreed.
                        _CurrentUri = uri;
                        _CurrentPage = navCahce[uri];
                        // The frame holds exactly one child: the old page is removed before the
                        // new one is added.
                        frame.Children.Clear();
                        frame.Children.Add(_CurrentPage);

                        // Queued dispatcher work runs here, before the group's extra element is
                        // updated and the page is told it was navigated to.
                        DispatcherHelper.DoEvents();
                        // Relies on _CurrentUri already holding the new URI, because
                        // getCurrentPageGroup looks it up.
                        setOtherElement();
                        if (_CurrentPage != null && _CurrentPage is IPcrSubPage)
                        {
                            //刷新子界面
                            ((IPcrSubPage)_CurrentPage).PageNavigated();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the source and target URIs before rethrowing. The wait indicator still
                    // closes through the using block.
                    AppCommon.Logger.Error("从{0}导航到{1}时发生错误！\n{2}", CurrentUri, uri, ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Keeps at most one OtherElement in the placeholder. Moving between pages of one group
        /// leaves the element in place. Moving to a group with a different element swaps it, and
        /// the new one is added only when GroupVisibility is true. A group without an element, or
        /// no current group, empties the placeholder.
        /// </summary>
        private void setOtherElement()
        {
            PageGroup currentPg = getCurrentPageGroup();
            if (currentPg != null && currentPg.OtherElement != null)
            {
                //判断当前左侧区域是否需要清除
                if (otherElementPlaceHolder.Children.Count > 0 && otherElementPlaceHolder.Children[0] != currentPg.OtherElement)
                    otherElementPlaceHolder.Children.Clear();
                if (otherElementPlaceHolder.Children.Count == 0 && currentPg.GroupVisibility)
                    otherElementPlaceHolder.Children.Add(currentPg.OtherElement);
            }
            else
                otherElementPlaceHolder.Children.Clear();
        }

        /// <summary>
        /// 通过字符串得到name相同的对象【反射】
        /// </summary>
        /// <param name="name">对象名称</param>
        /// <returns>对象</returns>
        private UserControl CreateInstance(string name)
        {
            // Strips ".xaml" and prefixes this class's namespace; for example, "SomePage.xaml"
            // becomes that namespace plus ".SomePage". This assembly is tried first and then
            // "View.Windows". The result is null when neither has such a type or it is not a
            // UserControl. Load failures are logged and rethrown.
            try
            {
                name = name.Replace(".xaml", "");
                #region missing

                string myNameSpace = this.GetType().Namespace;
                var myUC = this.GetType().Assembly.CreateInstance(myNameSpace + "." + name) as UserControl;
                if (myUC == null)
                {
                    System.Reflection.Assembly myAssembly = System.Reflection.Assembly.Load("View.Windows");
                    if (myAssembly != null)
                    {
                        myUC = (myAssembly.CreateInstance(myNameSpace + "." + name)) as UserControl;
                    }
                }

                return myUC;

                #endregion
            }
            catch
            {
                AppCommon.Logger.Error("创建{0}的实例失败!", name);
                throw;
            }
        }

        /// <summary>
        /// 根据绑定的时间加载UI
        /// </summary>
        private void BindEvents()
        {
            // Removing the handler before adding it keeps one subscription per page even when the
            // same pages appear in a reassigned PageGroups.
            foreach (PageGroup pg in PageGroups)
            {
                foreach (PageInfo pi in pg.Pages)
                {
                    pi.PropertyChanged -= new PropertyChangedEventHandler(page_PropertyChanged);
                    pi.PropertyChanged += new PropertyChangedEventHandler(page_PropertyChanged);
                }
            }
        }

        /// <summary>
        /// Only the first added group is considered. The tab strip is disabled while Navigate runs,
        /// and the finally block re-enables it even if navigation throws.
        /// </summary>
        private void tc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                UnSelectHidden(e.AddedItems[0] as PageGroup);
                string gotoUri = GetSelectUri(e.AddedItems[0] as PageGroup);
                if (!string.IsNullOrEmpty(gotoUri))
                {
                    try
                    {
                        tc.IsEnabled = false;
                        Navigate(gotoUri);
                    }
                    finally
                    {
                        tc.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Only IsChecked changes matter, and sender is taken to be a PageInfo. Unchecking a page
        /// never navigates.
        /// </summary>
        private void page_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked")
            {
                var pi = sender as PageInfo;

                // In the Telmerex theme, checking "ConsolidReportPage" opens a modal report window
                // instead of navigating. Nothing opens when there is no experiment or no result,
                // when the experiment is not a normal one, or when analysis settings have unsaved
                // changes.
                if (ThemeHelper.IsTelmerex())
                {
                    if (pi.PageUri == "ConsolidReportPage" && pi.IsChecked)
                    {
                        if (this.BaseDocument.ExperimentViewModel.Experiment == null)
                            return;
                        if (!this.BaseDocument.ExperimentViewModel.Experiment.HasResult())
                            return;

                        if (!(Qualero.LineGene.Models.ExperimentPurpose.IsNormalExperiment(this.BaseDocument.ExperimentViewModel.Experiment)))
                            return;

                        if (PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
                            return;

                        // ShowDialog blocks until the report window closes. Unchecking the page
                        // afterwards lets it be checked again; that uncheck re-enters this handler
                        // with IsChecked false and does nothing.
                        ConsolidatedReportWindow window = new ConsolidatedReportWindow();
                        window.Owner = Application.Current.MainWindow;
                        window.Experiment = this.BaseDocument.ExperimentViewModel;
                        window.ExperFileName = PcrDocuments.Current.FilePath;
                        window.Experiment.IsInConsolidatedReport = true;
                        window.ShowDialog();

                        pi.IsChecked = false;
                        return;
                    }
                }

                if (pi.IsChecked)
                {
                    try
                    {
                        // The tab strip is disabled during navigation outside Telmerex, so it
                        // cannot start a second navigation. The finally block always re-enables
                        // it.
                        if (!ThemeHelper.IsTelmerex())
                            tc.IsEnabled = false;

                        Navigate((sender as PageInfo).PageUri);
                    }
                    finally
                    {
                        tc.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// SnapshotAndReplace starts the fade from the frame's current animated opacity and
        /// replaces any fade still running.
        /// </summary>
        private void frame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            DoubleAnimation fadeInAnimation = (DoubleAnimation)(this.Resources["MyFadeInAnimationResource"]);
            frame.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation, HandoffBehavior.SnapshotAndReplace);

        }

        /// <summary>
        /// Reacts to every property change raised by the run manager, but only copies IsRunning
        /// while the manager's owner is this page's document.
        /// </summary>
        private void Instance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (RunExperimentManager.Instance.OwnerDocument == this.BaseDocument)
            {
                BaseDocument.IsRunning = (sender as RunExperimentManager).IsRunning;
            }
        }
        #region IPcrMainPage Members

        PcrDocument _BaseDocument;
        public PcrDocument BaseDocument
        {
            get
            {
                return this._BaseDocument;
            }
            set
            {
                // Subscribes to the shared run manager each time a different document is assigned,
                // including the first assignment from null. Dispose removes the handler.
                if (this._BaseDocument != value)
                {
                    RunExperimentManager.Instance.PropertyChanged += Instance_PropertyChanged;
                }
                this._BaseDocument = value;
            }
        }



        ICollection<PageGroup> _PageGroups;
        /// <summary>
        /// 左边栏所包含的页面
        /// </summary>
        public ICollection<PageGroup> PageGroups
        {
            get
            {
                return this._PageGroups;
            }
            // The order matters. The URI-to-key map is built before PreLoadUris, because
            // loadDataContext reads it. Handlers are hooked before ItemsSource is set, so tab
            // selection, which can navigate, starts only after pages are cached and wired.
            set
            {
                this._PageGroups = value;
                this.CreateTabItem();
                this.BindEvents();
                this.PreLoadUris();
                this.tc.ItemsSource = _PageGroups;
            }
        }
        #endregion

        /// <summary>
        /// Snapshots the selected rows and cells of every DataGrid under gridLefeNav. The
        /// dictionaries are cleared first, so a grid with no selection now is not restored later.
        /// Selections are copied into new lists so later changes to the grids' live collections do
        /// not alter the snapshot.
        /// </summary>
        private void cahceDataGrid()
        {
            List<DataGrid> dtg = this.gridLefeNav.GetDescendants().Where(d => d is DataGrid).Cast<DataGrid>().ToList();
            this.selectItemsDic.Clear();
            this.selectCellsDic.Clear();
            foreach (DataGrid d in dtg)
            {
                //处理DataGrid的行选择
                if (d.SelectedItems.Count > 0)
                {
                    if (!selectItemsDic.ContainsKey(d))
                    {
                        List<Object> objList = new List<object>();
                        foreach (object o in d.SelectedItems)
                        {
                            objList.Add(o);
                        }
                        selectItemsDic.Add(d, objList);
                    }
                }
                //处理DataGrid的单元格选择
                if (d.SelectedCells.Count > 0)
                {
                    if (!selectCellsDic.ContainsKey(d))
                    {
                        IList<DataGridCellInfo> objList = new List<DataGridCellInfo>();
                        foreach (DataGridCellInfo o in d.SelectedCells)
                        {
                            objList.Add(o);
                        }
                        selectCellsDic.Add(d, objList);
                    }
                }
            }
        }

        /// <summary>
        /// Replays the snapshot: rows first, then cells. Cell selection is skipped for FullRow
        /// grids, where the restored SelectedItems already define the selection.
        /// </summary>
        private void reSetDataGrid()
        {
            foreach (var d in this.selectItemsDic.Keys)
            {
                d.SelectedItems.Clear();
                foreach (object o in this.selectItemsDic[d])
                {
                    d.SelectedItems.Add(o);
                }
            }
            foreach (var d in this.selectCellsDic.Keys)
            {
                if (d.SelectionUnit == DataGridSelectionUnit.FullRow)
                    continue;

                d.SelectedCells.Clear();

                {
                    foreach (object o in this.selectCellsDic[d])
                    {
                        d.SelectedCells.Add((DataGridCellInfo)o);
                    }
                }
            }
        }

        #region-------- 显示BusyIndictor ---------------
        /// <summary>
        /// DoEvents lets the indicator render before the caller continues its work on the UI
        /// thread.
        /// </summary>
        public void StartBusy(string str)
        {
            busyIndicator.BusyContent = str;
            busyIndicator.IsBusy = true;
            DispatcherHelper.DoEvents();     
        }

        public void StartBusy()
        {
            StartBusy("");
        }

        public void StopBusy()
        {
            busyIndicator.IsBusy = false;
        }
       


        /// <summary>
        /// The action runs asynchronously through delegate BeginInvoke, not on the UI thread.
        /// StopBusy is queued back to the indicator's dispatcher at Background priority in a
        /// finally block, so the indicator clears even when the action throws.
        /// </summary>
        public void StartBusy(Action a, string busyString)
        {
            StartBusy(busyString);
            NoArgDelegate dele = createDele(a);
            dele.BeginInvoke((AsyncCallback)null, null);
        }

        public void StartBusy(Action a, AsyncCallback ac, string busyString)
        {
            StartBusy(busyString);
            NoArgDelegate dele = createDele(a);
            dele.BeginInvoke(ac, null);
        }

        /// <summary>
        /// The result holder is passed as the async state. The callback can therefore read
        /// ((BusyExecReslut&lt;T&gt;)ar.AsyncState).Result, which is set only when the function
        /// returns normally. The callback runs off the UI thread, and StopBusy is merely queued, so
        /// it may not have run yet.
        /// </summary>
        public void StartBusy<T>(Func<T> a, AsyncCallback ac, string busyString)
        {
            StartBusy(busyString);
            BusyExecReslut<T> result = new BusyExecReslut<T>();
            NoArgDelegate dele = createDele(a,result);
            dele.BeginInvoke(ac,result);
        }

        /// <summary>
        /// Wraps the function so its return value lands in res before the busy indicator is
        /// stopped.
        /// </summary>
        private NoArgDelegate createDele<T>(Func<T> a,BusyExecReslut<T> res)
        {
            NoArgDelegate dele = new NoArgDelegate(() =>
            {
                try
                {
                    res.Result = a.Invoke();
                }
                finally
                {
                    busyIndicator.Dispatcher.BeginInvoke(DispatcherPriority.Background, new NoArgDelegate(StopBusy));
                }
            });
            return dele;
        }

        private NoArgDelegate createDele(Action a)
        {
            NoArgDelegate dele = new NoArgDelegate(() =>
            {
                try
                {
                    a.Invoke();
                }
                finally
                {
                    busyIndicator.Dispatcher.BeginInvoke(DispatcherPriority.Background, new NoArgDelegate(StopBusy));
                }
            });
            return dele;
        }

        #endregion

        /// <summary>
        /// Only a page without a MainPage is set up, so a page already owned keeps its context.
        /// Data_Context is fetched by the page's key only when a key and a view model exist;
        /// otherwise it stays unset.
        /// </summary>
        private void loadDataContext(UserControl p, string pageUri)
        {
            if (p is IPcrSubPage)
            {
                IPcrSubPage ips = (IPcrSubPage)p;
                if (ips.MainPage == null)
                {
                    ips.MainPage = this;
                    if (this.dataContextCahce.ContainsKey(pageUri) && this.BaseDocument != null
                        && this.BaseDocument.ExperimentViewModel != null)
                    {
                        ips.Data_Context = this.BaseDocument.ExperimentViewModel.Get(this.dataContextCahce[pageUri]);
                    }
                }
            }
        }

        /// <summary>
        /// Creates every page eagerly, so the first visit to a page reuses it from the cache. URIs
        /// repeated across groups are created once, and pages without a URI are skipped.
        /// </summary>
        private void PreLoadUris()
        {
            foreach (PageGroup pg in PageGroups)
            {
                foreach (PageInfo pi in pg.Pages)
                {
                    if (!string.IsNullOrEmpty(pi.PageUri))
                    {
                        if (!navCahce.ContainsKey(pi.PageUri))
                        {
                            UserControl uc = CreateInstance(pi.PageUri);
                            navCahce.Add(pi.PageUri, uc);
                            loadDataContext(uc, pi.PageUri);
                        }
                    }
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Unhooks page handlers and then clears each group's Pages and PageGroups itself, which
        /// empties the collections the caller passed in. It disposes every cached page that
        /// implements IDisposable and finally detaches from the shared run manager.
        /// </summary>
        public void Dispose()
        {
            _CurrentPage = null;
            frame.Children.Clear();
            foreach (PageGroup pg in PageGroups)
            {
                foreach (PageInfo pi in pg.Pages)
                {
                    pi.PropertyChanged -= new PropertyChangedEventHandler(page_PropertyChanged);
                }
                pg.Pages.Clear();
            }
            PageGroups.Clear();
            foreach (KeyValuePair<string, UserControl> kv in navCahce)
            {
                if (kv.Value is IDisposable)
                {
                    (kv.Value as IDisposable).Dispose();
                }
            }
            navCahce.Clear();
            RunExperimentManager.Instance.PropertyChanged -= Instance_PropertyChanged;
        }

        #endregion

        /// <summary>
        /// Toggles the tab strip and redraws the button's arrow. After collapsing, the triangle
        /// (0,0)-(0,12)-(10,6) points right. After showing, (5,0)-(5,12)-(-5,6) points left.
        /// </summary>
        private void btnShowHidden_Click(object sender, RoutedEventArgs e)
        {
            if (tc.Visibility == System.Windows.Visibility.Visible)
            {
                tc.Visibility = System.Windows.Visibility.Collapsed;
                System.Windows.Media.StreamGeometry s = new System.Windows.Media.StreamGeometry();
                using (System.Windows.Media.StreamGeometryContext ctx = s.Open())
                {
                    ctx.BeginFigure(new Point(0, 0), true, true);
                    ctx.LineTo(new Point(0, 12), true, false);
                    ctx.LineTo(new Point(10, 6), true, false);
                    ctx.LineTo(new Point(0, 0), true, false);
                }
                btnPath.Data = s;
                btnPath.Stroke = System.Windows.Media.Brushes.White;
                btnPath.Fill = System.Windows.Media.Brushes.White;
            }
            else
            {
                tc.Visibility = System.Windows.Visibility.Visible;
                System.Windows.Media.StreamGeometry s = new System.Windows.Media.StreamGeometry();
                using (System.Windows.Media.StreamGeometryContext ctx = s.Open())
                {
                    ctx.BeginFigure(new Point(5, 0), true, true);
                    ctx.LineTo(new Point(5, 12), true, false);
                    ctx.LineTo(new Point(-5, 6), true, false);
                    ctx.LineTo(new Point(5, 0), true, false);


                }
                btnPath.Data = s;
                btnPath.Stroke = System.Windows.Media.Brushes.White;
                btnPath.Fill = System.Windows.Media.Brushes.White;
            }
        }
    }
}
