/*
 * Builds and runs the melt curve report page, where the user picks which sample rows to print and
 * then prints or previews them with a chosen template. ReloadReportContent rebuilds everything in
 * order: it prepares the experiment's melt reports, creates a new SampleReportEditor, builds
 * DataTable and grid columns from the editor's column definitions, then fills one row per report
 * sample and binds the table's DefaultView to dgReport. Editable cells hold EditableCellWrap
 * objects that read and write the underlying ExperReportItem directly. Two PropertyChanged
 * handlers keep each row's print checkbox and the IsPrinted flags of its assays in step in both
 * directions. Template choice and the one-assay-per-report option are stored on
 * Experiment.Report.MeltSetting whenever that setting exists.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Views.Other;
using Qualero.LineGene.View.UI.Windows;
using Microsoft.Windows.Controls;
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using DataGridColumn = Microsoft.Windows.Controls.DataGridColumn;
using ExperimentEditHelpers = Qualero.LineGene.Services.ExperimentEditHelpers;

namespace Qualero.LineGene.View.UI.Views
{
    public partial class MeltCurveReportPage : UserControl, IPcrSubPage
    {
        /// <summary>
        /// Name of the print checkbox column in the DataTable. EditableCellWrap also checks for
        /// this name to map the cell to ExperReportItem.IsPrinted, and uses it as the property name
        /// it raises, which is how ecw_PropertyChanged recognises a checkbox change.
        /// </summary>
        const string ColName_IsSelected = "IsSelected";

        /// <summary>
        /// Object stored in every editable DataTable cell; grid columns bind to
        /// "&lt;column&gt;.Value", so edits go straight to the wrapped report item instead of
        /// staying in the DataRow.
        /// </summary>
        class EditableCellWrap : ViewModelBase
        {
            readonly ExperReportItem Item;
            readonly ColumnDef FieldDef;
            readonly string Name;

            public ExperReportItem ReportSampleDetectorItem
            {
                get
                {
                    return Item;
                }
            }

            public EditableCellWrap(ExperReportItem item, string name, ColumnDef fieldDef)
            {
                Item = item;
                FieldDef = fieldDef;
                Name = name;
            }

            /// <summary>
            /// For the checkbox column this is the nullable IsPrinted flag, where null means the
            /// row's assays disagree; for other columns it is the stored string parsed by the
            /// column definition.
            /// </summary>
            public object Value
            {
                get
                {
                    if (Name == MeltCurveReportPage.ColName_IsSelected)
                        return Item.IsPrinted;
                    else
                        return FieldDef.Parse(Item.Properties.Get(Name));
                }
                // Compares before writing and raises a notification only on a real change, so
                // writing the value already held fires nothing. Text columns compare the string
                // produced by FieldDef.AsString, not the original objects.
                set
                {
                    var changed = false;
                    if (Name == MeltCurveReportPage.ColName_IsSelected)
                    {
                        changed = Item.IsPrinted != (bool?)value;
                        Item.IsPrinted = (bool?)value;
                    }
                    else
                    {
                        var newValueStr = FieldDef.AsString(value);
                        changed = Item.Properties.Get(Name) != newValueStr;
                        Item.Properties.Set(Name, newValueStr);
                    }

                    if (changed)
                    {
                        OnPropertyChanged(Name);
                    }
                }
            }
        }

        /// <summary>
        /// Recreated on every ReloadReportContent; supplies the column definitions and report
        /// samples the table is built from.
        /// </summary>
        SampleReportEditor editor;

        

        public MeltCurveReportPage()
        {
            InitializeComponent();
            // Checking or unchecking the box writes the option to MeltSetting; the setter does
            // nothing while the experiment or MeltSetting is null.
            RoutedEventHandler isPAorPNH = new RoutedEventHandler((sender, e) =>
            {
                IsPrintOneAssayPerReport = chkAssayPerReport.IsChecked.GetValueOrDefault();
            });
            chkAssayPerReport.Checked += isPAorPNH;
            chkAssayPerReport.Unchecked += isPAorPNH;
            // Setting SelectedItem in initTemplateCmb can raise this too, so the name chosen there
            // is written back as DefaultTemplateName.
            cmbTemplate.SelectionChanged += (sender, e) =>
            {
                if (Experiment != null && Experiment.Report.MeltSetting != null)
                {
                    Experiment.Report.MeltSetting.DefaultTemplateName = SelectedTemplate;
                }
            };
            ctrlAnalysisResult.IsShowMeltSummary = true;
        }



        bool IsSnp
        {
            get
            {
                return Experiment.Properties.ExperimentType == ExperimentType.SnpTyping;
            }
        }
         IPcrMainPage _MainPage;

        public Experiment Experiment
        {
            get
            {
                return MainPage.BaseDocument.Experiment;
            }

        }
        

        /// <summary>
        /// Reads false when no MeltSetting exists yet, so the checkbox starts unchecked in that
        /// case.
        /// </summary>
        bool IsPrintOneAssayPerReport
        {
            get
            {
                if (Experiment == null || Experiment.Report.MeltSetting == null)
                    return false;
                else
                    return Experiment.Report.MeltSetting.IsPrintOneAssayPerReport;
            }
            set
            {
                if (Experiment != null && Experiment.Report.MeltSetting != null)
                {
                    Experiment.Report.MeltSetting.IsPrintOneAssayPerReport = value;
                }
            }
        }

        /// <summary>
        /// Null when nothing is selected; preview printing then does nothing.
        /// </summary>
        string SelectedTemplate
        {
            get
            {
                if (cmbTemplate.SelectedIndex > -1)
                {
                    return cmbTemplate.SelectedItem as string;
                }

                return null;
            }
        }
        private void initDataGrid()
        {

            // The alternating background is applied only if the resource is found and is a Brush;
            // otherwise the grid keeps its current one.
            dgReport.RowStyle = null;
            var brush = this.FindResource("AlternateRowBackgroundBrush") as System.Windows.Media.Brush;
            if (brush != null)
                dgReport.AlternatingRowBackground = brush;
        }

        /// <summary>
        /// Only SnpTyping experiments get the plain grid styling and lose the one-assay-per-report
        /// option.
        /// </summary>
        private void initForSnp()
        {
            if (IsSnp)
            {
                initDataGrid();
                chkAssayPerReport.Visibility = Visibility.Collapsed;
                
            }

        }

        private void initTemplateCmb()
        {
            string defaultTemplate = null;
            if (Experiment != null && Experiment.Report.MeltSetting != null &&
                Experiment.Report.MeltSetting.DefaultTemplateName != null)
            {
                defaultTemplate = Experiment.Report.MeltSetting.DefaultTemplateName;
            }
            // The current default is passed by ref, so the helper may replace it; the combo then
            // selects whatever name comes back.
            var allTemplates = ReportConfigHelper.GetTemplateNames(ReportType.MeltCurveReport,ref defaultTemplate);
            cmbTemplate.ItemsSource = allTemplates;
            cmbTemplate.SelectedItem = defaultTemplate;
        }

        private bool? IsRowPrintSelected(DataRow row)
        {
            // Reads through the wrapper, so the result is the report item's IsPrinted, including
            // null for a mixed row.
            return ((EditableCellWrap)row[ColName_IsSelected]).Value as bool?;
        }

        private void SetRowPrintSelected(DataRow row, bool?  isPrint)
        {
            var cellWrap = row[ColName_IsSelected] as EditableCellWrap;
            // Setting Value updates the report item and, if it changed, raises the notification
            // that pushes the value to the row's assays.
            cellWrap.Value = isPrint;

            row[ColName_IsSelected] = cellWrap;
        }

        /// <summary>
        /// 如果当前选中项都已选中打印，返回true
        /// </summary>
        /// <returns></returns>
        private bool HasPrintSelectedInSelectedRows()
        {
            // A null (mixed) row counts as not selected. With no rows selected the loop never runs
            // and the method returns true.
            var selectedRows = dgReport.SelectedItems;
            foreach (DataRowView view in selectedRows)
                if (!IsRowPrintSelected(view.Row).HasValue || !IsRowPrintSelected(view.Row).Value )
                    return false;
            return true;
        }

        private void SetSelectedRowsPrintSelected(bool  isSelected)
        {
            var selectedRows = dgReport.SelectedItems;
            foreach (DataRowView view in selectedRows)
                SetRowPrintSelected(view.Row, isSelected);
        }

        private void setAllRowsSelected(bool isSelected)
        {
            // Walks every row in the grid, not just the selected ones.
            foreach (DataRowView view in dgReport.Items)
            {
                SetRowPrintSelected(view.Row, isSelected);
            }
        }

        private void BuildGrid2TableColumns()
        {
            // A new table each time, so rows and handlers from an earlier load are no longer
            // bound.
            source = new DataTable();
            
            dgReport.Columns.Clear();

            // Bound through the wrapper's Value, so ticking the box writes IsPrinted on the report
            // item.
            var checkboxPrintColumn = CreateCheckBoxGridColumn(ColName_IsSelected + ".Value", I18nHelper.GetMessage("InspectionView.Print"));
            checkboxPrintColumn.Width = 48;
            checkboxPrintColumn.IsReadOnly = false;
            dgReport.Columns.Add(checkboxPrintColumn);

            source.Columns.Add(ColName_IsSelected, typeof(EditableCellWrap));
            // Holds each row's assay array for print-flag syncing; it gets no grid column and is
            // never shown.
            source.Columns.Add("Assays", typeof(AqReportAssayModel[]));
            DataGridColumn column = null;
            foreach (var columnDef in editor.Columns)
            {
                // Assay columns are skipped here; their data is reached through the Assays column
                // instead.
                if (editor.IsAassayColumn(columnDef.Name))
                {
                    continue;
                }
                // 先处理只可输入列
                else if (editor.CanInput(columnDef.Name))
                {
                    // Input columns bind to the wrapper's Value so edits reach the report item;
                    // the DataTable column is typed for the wrapper.
                    column = DataGridColumnHelper.CreateCustomTextColumn(columnDef.Name + ".Value", columnDef.GetLocalizedName());
                    column.IsReadOnly = false;
                    source.Columns.Add(columnDef.Name, typeof(EditableCellWrap));
                }
                else
                {
                    // Other columns hold plain formatted strings bound by name and cannot be
                    // edited.
                    column = DataGridColumnHelper.CreateTextColumn(columnDef.Name, columnDef.GetLocalizedName());
                    column.IsReadOnly = true;
                    source.Columns.Add(columnDef.Name);
                }
                dgReport.Columns.Add(column);
            }
        }

        DataGridColumn CreateCheckBoxGridColumn(string path, string header)
        {
            // TryFindResource returns null when the template is missing; that null is passed on as
            // is.
            var template = TryFindResource("IsPrintDt") as DataTemplate;
            return DataGridColumnHelper.CreateCheckBoxColumn(path, header, template);
        }

        /// <summary>
        /// Creates one row per report sample of the melt curve report. Columns are handled by type:
        /// wrapper columns get a new EditableCellWrap, Genotype comes from the SNP analysis result,
        /// and the rest are formatted values taken from the sample.
        /// </summary>
        private void FillTableThenBindToGrid()
        {
            DataRow row = null;
            var samples = editor.GetReportSamples(ReportType.MeltCurveReport);
            foreach (var item in samples)
            {
                row = source.NewRow();
                if (item.AqTestItems != null)
                {
                    row["Assays"] = item.AqTestItems;

                    foreach (var assay in item.AqTestItems)
                    {
                        // Lets a change to any assay's print flag update this row's checkbox
                        // through assay_PropertyChanged.
                        assay.PropertyChanged += assay_PropertyChanged;
                    }
                }

                foreach (DataColumn dc in source.Columns)
                {
                    if (dc.ColumnName == "Assays")
                        continue;
                    // Null for the IsSelected column; that is harmless because a wrapper for that
                    // column reads IsPrinted and never uses its column definition.
                    var columnDef =
                        editor.Columns.FirstOrDefault(x => x.Name == dc.ColumnName);
                    if (dc.DataType == typeof(EditableCellWrap))
                    {
                        EditableCellWrap cellWrap = new EditableCellWrap(item.Report, dc.ColumnName, columnDef);
                        cellWrap.PropertyChanged += ecw_PropertyChanged;
                        row[dc] = cellWrap;
                    }
                    else
                    {
                        if (dc.ColumnName == KnownColumns.Genotype)
                        {
                            // Matched on well index and detector name; when no result matches, the
                            // cell stays empty.
                            var wdResult = Experiment.Analysis.Result.SnpResult.WdResults.FirstOrDefault(x => x.WellIndex == item.Report.WellIndex && x.DetectorName == item.Report.DetectorName);
                            if (wdResult != null)
                                row[dc] = I18nHelper.GetEnumText(wdResult.Genotype);
                        }
                        else if (columnDef != null)
                            row[dc] = columnDef.Format(item.GetValue(dc.ColumnName));
                        else
                            row[dc] = item.GetValue(dc.ColumnName);
                    }
                }
                source.Rows.Add(row);

            }

            // The grid shows the table through its DefaultView, so handlers below look rows up in
            // source directly.
            dgReport.ItemsSource = source.DefaultView;
        }

        /// <summary>
        /// Derives the row checkbox from its assays after any one of them changes. Example: with
        /// three assays, two printed and one not, the row becomes null (mixed); once the third is
        /// set to printed, all agree and the row becomes true. Setting null stops in
        /// ecw_PropertyChanged, and setting true or false only writes the same value back to assays
        /// that already hold it.
        /// </summary>
        void assay_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var assay = sender as AqReportAssayModel;
            if (e.PropertyName == "IsPrinted")
            {
                var newIsPrinted = assay.IsPrinted;
                var item = assay.SampleReport;
                var rowView = getDataRow(item.Report.SampleId, item.Report.DetectorName);

                if (item.AqTestItems.All(it => it.IsPrinted == newIsPrinted))
                {
                    if (rowView != null)
                    {
                        SetRowPrintSelected(rowView, newIsPrinted);
                    }

                }
                else
                {
                    if (rowView != null)
                        SetRowPrintSelected(rowView, null);
                }
            }
        }


        /// <summary>
        /// Pushes a row checkbox change down to every assay of that row. Null is the mixed state
        /// written by assay_PropertyChanged; returning on it keeps that state from overwriting the
        /// assays' own differing flags.
        /// </summary>
        void ecw_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var cellWrap = sender as EditableCellWrap;
            if (e.PropertyName == ColName_IsSelected)
            {
                var newIsPrinted = cellWrap.Value as bool?;
                if (!newIsPrinted.HasValue)  // 初始化为null，不需要修改
                {
                    return;
                }
                var rowView = getDataRow(cellWrap.ReportSampleDetectorItem.SampleId, cellWrap.ReportSampleDetectorItem.DetectorName);
                if (rowView != null && rowView["Assays"] is AqReportAssayModel[])
                {
                    var assays = (AqReportAssayModel[])rowView["Assays"];
                    foreach (var assay in assays)
                    {
                        assay.IsPrinted = newIsPrinted.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan returning the first row whose TestItem column equals the detector name and
        /// whose SampleId column equals the sample id, or null when none does. The table must
        /// contain both columns, which come from the editor's column definitions.
        /// </summary>
        private DataRow getDataRow(string sampleId, string detectorName)
        {
            DataRow row = null;
            foreach (DataRow tmp in source.Rows)
            {
                if (detectorName.Equals(tmp[KnownColumns.TestItem]) && sampleId.Equals(tmp[KnownColumns.SampleId]) )
                {
                    row = tmp;
                    break;
                }
            }
            return row;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is set on each Loaded event, and every load rebuilds the page from the
            // experiment.
            AppHelper.IsMeltReport = true;
            Reload();
        }

        /// <summary>
        /// Content is rebuilt first, then the template list, then the checkbox. Setting IsChecked
        /// raises the checked handlers, which write the same value back to MeltSetting.
        /// </summary>
        public void Reload()
        {
            ReloadReportContent();
            initTemplateCmb();
            chkAssayPerReport.IsChecked = IsPrintOneAssayPerReport;
        }

        public void ReloadReportContent()
        {
            // 1. 校正
            ExperimentEditHelpers.ExperimentEditor.PrepareSampleMeltReports(Experiment);
            // 2. 创建editor
            editor = new SampleReportEditor(Experiment);
            // 3. 创建dataTable的columns
            BuildGrid2TableColumns();

            FillTableThenBindToGrid();

            // Reordering and sorting are turned off for the rebuilt grid after its items are
            // bound.
            dgReport.CanUserReorderColumns = false;
            dgReport.CanUserSortColumns = false;
        }

        /// <summary>
        /// Replaced by BuildGrid2TableColumns on each reload; null until the first one.
        /// </summary>
        DataTable source = null;
        /// <summary>
        /// Toggles the selected rows as a group: if every selected row is ticked they are all
        /// unticked, otherwise all are ticked. Example: one ticked and one mixed row both become
        /// ticked.
        /// </summary>
        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            if (HasPrintSelectedInSelectedRows())
            {
                SetSelectedRowsPrintSelected(false);
            }
            else
            {
                SetSelectedRowsPrintSelected(true);
            }
        }

        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            setAllRowsSelected(true);
        }

        private void btnUnselectAll_Click(object sender, RoutedEventArgs e)
        {
            setAllRowsSelected(false);
        }

        private void btnPrintSetting_Click(object sender, RoutedEventArgs e)
        {
            var settingWindow = new MeltReportPrintSettingWindow();
            settingWindow.Owner = App.Current.MainWindow;

            settingWindow.ExperimentType = Experiment.Properties.ExperimentType;
            // A missing MeltSetting is loaded through ReportConfigHelper and stored on the
            // experiment before the window edits it, so later reads of the setting find it.
            var expReportPrintSetting = MainPage.BaseDocument.Experiment.Report.MeltSetting;
            if (expReportPrintSetting == null)
            {
                expReportPrintSetting
                    = MainPage.BaseDocument.Experiment.Report.MeltSetting
                    = ReportConfigHelper.LoadSetting(ReportType.MeltCurveReport, true); 
            }

            settingWindow.ExpReportPrintSetting = expReportPrintSetting;
            
            // The page reloads only when the dialog is confirmed and the reference concentration
            // changed; other confirmed edits leave the grid as it is.
            if (settingWindow.ShowDialog().GetValueOrDefault() && settingWindow.IsReferenceConcentrationChanged)
            {
                Reload();
            }
        }

        private void btnPreviewPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Printing is refused while analysis settings have changed since the last
                // analysis, because the report would not match the current settings.
                if (MainPage.BaseDocument.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
                {
                    MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("CannotPrintReportBecauseOfNeedAnayzeAgain"));
                    return;
                }
                if (!string.IsNullOrEmpty(SelectedTemplate))
                {
                    InspectionSheetHelper.Print(Experiment,SelectedTemplate, true, ReportType.MeltCurveReport);
                }

            }
            catch (InvalidPrinterException)
            {
                // A printer problem gets its own warning; any other error is logged and its
                // message shown.
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("InvalidPrinter"));
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBoxHelper.MsgBox.ShowError(ex.Message);
            }
        }

        #region Interface


        /// <summary>
        /// Must be set before any member that reads Experiment, which goes through
        /// MainPage.BaseDocument.
        /// </summary>
        public IPcrMainPage MainPage
        {
            get
            {
                return _MainPage;
            }
            set
            {
                _MainPage = value;
            }
        }

        public object Data_Context
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        public void PageNavigated()
        {
            
        }

        public bool RequireNavigateOut()
        {
            return true;
        }

        /// <summary>
        /// The page can only be entered once the experiment has analysis results.
        /// </summary>
        public bool RequireNavigateIn()
        {
            if (!MainPage.BaseDocument.Experiment.HasResult())
            {
                return false;
            }
            return true;
        }



        #endregion

        private void btnPositiveNegativeSetting_Click(object sender, RoutedEventArgs e)
        {
            var settingWindow = new PositiveJudgementSettingWindow();
            settingWindow.Owner = App.Current.MainWindow;

            settingWindow.Detectors = Experiment.Detectors;

            // A default negative judgement setting is created when missing before the dialog
            // opens; the dialog's result is not checked.
            if (Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting == null)
                Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting = NegativeJudgementHelper.GetDefaultSetting();

            settingWindow.ShowDialog();
        }

        private void btnSummary_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the report grid for the analysis summary panel; btnColseAnalysisInfo_Click
            // swaps them back.
            mainGrid.Visibility = Visibility.Collapsed;
            gridAnalysisInfo.Visibility = Visibility.Visible;

            
            ctrlAnalysisResult.ExperimentViewModel = MainPage.BaseDocument.ExperimentViewModel;

            var usedDyes = MainPage.BaseDocument.Experiment.GetPlateUsedDyes();

            // Distinct task types across every assay task of every task in every well on the
            // plate, so the summary shows only types in use.
            var existTaskType = MainPage.BaseDocument.Experiment.Plate.Wells.SelectMany(w => w.Tasks).SelectMany(t => t.AssayTasks).Select(a => a.TaskType).Distinct().ToList();
            IList<string> displayedDyes = new List<string>();
            // Only dye names are passed to the summary, not the dye objects.
            foreach (var dy in usedDyes)
            {
                displayedDyes.Add(dy.Name);
            }
            ctrlAnalysisResult.DisplayedDyes = displayedDyes;
            ctrlAnalysisResult.DisplayedTaskType = existTaskType;

        }

        private void btnColseAnalysisInfo_Click(object sender, RoutedEventArgs e)
        {
            mainGrid.Visibility = Visibility.Visible;
            gridAnalysisInfo.Visibility = Visibility.Collapsed;
        }

        private void btnExporttoexcel_Click(object sender, RoutedEventArgs e)
        {
            // Opens the summary window modally, owned by the main window; nothing is read back
            // from it.
            var sw = new MeltSummary();
            sw.Owner = App.Current.MainWindow;
            sw.ShowDialog();
        }
    }
}
