/*
 * Shows the analyzed experiment's sample reports in an editable grid, where the user picks what to
 * print, edits input fields, chooses a report template and starts preview printing. Reload
 * rebuilds everything in order: it prepares the sample reports, creates a SampleReportEditor,
 * builds the DataTable columns, fills one row per report sample, then restores the template and
 * per-assay options. Each row's print flag and its assays' IsPrinted flags are kept in step
 * through two PropertyChanged handlers, which find rows with getDataRow. Template and print-option
 * changes are written straight into Experiment.Report.Setting, so they stay with the experiment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Windows;
using System.Drawing.Printing;
using Qualero.LineGene.MsgBoxHelper;
using System.ComponentModel;
using DataGridColumn = Microsoft.Windows.Controls.DataGridColumn;


namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// Interaction logic for InspectionPage.xaml
    /// </summary>
    public partial class InspectionPage : UserControl, IPcrSubPage
    {
        /// <summary>
        /// Name of both the DataTable column and the wrapper name that hold a row's print flag; the
        /// PropertyChanged handler uses it to recognise print changes.
        /// </summary>
        private const string ColName_IsSelected = "IsSelected";

        public InspectionPage()
        {
            InitializeComponent();

            // One handler serves both Checked and Unchecked, writing the checkbox state into the
            // report setting through IsPrintOneAssayPerReport.
            RoutedEventHandler printCheckChanged = (sender, e) =>
                {
                    IsPrintOneAssayPerReport = chkAssayPerReport.IsChecked.GetValueOrDefault();
                };
            chkAssayPerReport.Checked += printCheckChanged;
            chkAssayPerReport.Unchecked += printCheckChanged;

            // Each template choice is stored as the experiment's default template, so
            // initTemplateCmb selects it again on the next reload.
            cmbTemplate.SelectionChanged += delegate
            {
                if (this.Experiment != null && Experiment.Report.Setting != null)
                {
                    Experiment.Report.Setting.DefaultTemplateName = this.SelectedTemplate;
                }
            };
        }

        /// <summary>
        /// Reads through Experiment, so MainPage must be set before this is used.
        /// </summary>
        private bool IsSnp
        {
            get
            {
                return Experiment.Properties.ExperimentType == ExperimentType.SnpDetection;
            }
        }

        #region For Generate Report Grid's Items. Once initialized after ExperimentAnalyzed, never changed.

            /// <summary>
            /// Recreated by ReloadReportContent; it supplies the column definitions and report
            /// samples that the grid-building methods read.
            /// </summary>
            private SampleReportEditor editor;
            private IPcrMainPage _MainPage;
            /// <summary>
            /// Backing table for the grid, replaced each time BuildGrid2TableColumns runs;
            /// getDataRow searches its rows.
            /// </summary>
            private DataTable source = null;

        #endregion

        #region Button & Event Handlers

            public Experiment Experiment { get { return MainPage.BaseDocument.Experiment; } }

            /// <summary>
            /// Drops any row style and uses the themed alternating background when the resource
            /// exists; used only for SNP experiments.
            /// </summary>
            private void initDataGrid()
            {
                this.dgReport.RowStyle = null;
                Brush alernatingRowBgBrush = (Brush)this.FindResource("AlternateRowBackgroundBrush");
                if (alernatingRowBgBrush != null)
                {
                    this.dgReport.AlternatingRowBackground = alernatingRowBgBrush;                   
                }
            }

            /// <summary>
            /// Runs when MainPage is assigned; only SNP experiments change the layout, hiding the
            /// per-assay print option and, under the theme that IsCalvetix checks, the negative
            /// judgement button.
            /// </summary>
            private void initForSnp()
            {
                if (IsSnp)
                {
                    initDataGrid();
                    this.chkAssayPerReport.Visibility = System.Windows.Visibility.Collapsed;
                    if (ThemeHelper.IsCalvetix())
                    {
                        this.btnNegativeJudgeSetting.Visibility = System.Windows.Visibility.Collapsed;
                    }

                }
            }

            /// <summary>
            /// Starts from the experiment's stored default template, or null when there is none.
            /// </summary>
            void initTemplateCmb()
            {
               
                string template = null;
                if (Experiment != null && Experiment.Report.Setting != null && Experiment.Report.Setting.DefaultTemplateName != null) 
                {
                    template = Experiment.Report.Setting.DefaultTemplateName;

                }

                // Template is passed by ref, so GetTemplateNames may replace it before it is
                // selected in the combo box.
                string[] names = ReportConfigHelper.GetTemplateNames(ReportConfigHelper.SnpOrAbsoluteReportType(Experiment.Properties.ExperimentType),
                  ref template);

                cmbTemplate.ItemsSource = names;
                cmbTemplate.SelectedItem = template;
            }


            /// <summary>
            /// Clears the melt-report flag and rebuilds the page each time it is loaded, so edits
            /// made on other pages show up.
            /// </summary>
            private void Page_Loaded(object sender, RoutedEventArgs e)
            {
                AppHelper.IsMeltReport = false;

                Reload();
            }

            /// <summary>
            /// Null when nothing is selected; preview printing is skipped in that case.
            /// </summary>
            private string SelectedTemplate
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

            #region Prepare DataSource to Display

                #region Header

                /// <summary>
                /// Relies on the IsSelected cell holding an EditableCellWrap; null means the row's
                /// assays are partly printed.
                /// </summary>
                private Nullable<bool> IsRowPrintSelected(DataRow row)
                {
                    return ((EditableCellWrap)row[ColName_IsSelected]).Value as Nullable<bool>;                    
                }

                /// <summary>
                /// Setting the wrapper's Value writes IsPrinted on the report item and may raise
                /// its PropertyChanged event, which then pushes the value to the row's assays.
                /// </summary>
                private void SetRowPrintSelected(DataRow row, Nullable<bool> isPrint)
                {
                    EditableCellWrap ecw = row[ColName_IsSelected] as EditableCellWrap;
                    ecw.Value = isPrint;
                    // Stores the wrapper again through the DataRow indexer instead of only
                    // changing the object.
                    row[ColName_IsSelected] = ecw;
                }

                /// <summary>
                /// True only if every selected row is marked for printing; a null (mixed) or false
                /// row gives false, and an empty selection gives true.
                /// </summary>
                private bool HasPrintSelectedInSelectedRows()
                {
                    var rows = this.dgReport.SelectedItems;
                    foreach (DataRowView row in rows)
                        if (!IsRowPrintSelected(row.Row).HasValue || !IsRowPrintSelected(row.Row).Value)
                            return false;
                    return true;
                }

                /// <summary>
                /// Applies one print state to the selected grid rows only.
                /// </summary>
                private void SetSelectedRowsPrintSelected(bool isSelected)
                {
                    var rows = this.dgReport.SelectedItems;
                    foreach (DataRowView row in rows)
                        SetRowPrintSelected(row.Row, isSelected);
                }

                /// <summary>
                /// Walks the grid's items instead of the table's rows, so it covers the rows the
                /// view currently shows.
                /// </summary>
                private void setAllRowsSelected(bool isSelected)
                {
                    foreach (DataRowView row in this.dgReport.Items)
                    {
                        SetRowPrintSelected(row.Row, isSelected);                    
                    }
                }

                #endregion

                #region Get DataSource, Fill DataSource, Create Display Column

                /// <summary>
                /// Grid columns and table columns are built together so that each editable grid
                /// column binds to a matching EditableCellWrap table column.
                /// </summary>
                private void BuildGrid2TableColumns()
                {
                    source = new DataTable();
                    dgReport.Columns.Clear();

                    // The binding path goes through the wrapper's Value property, so the checkbox
                    // reads and writes the report item's IsPrinted.
                    DataGridColumn col = CreateCheckBoxGridColumn("IsSelected.Value", I18nHelper.GetMessage("InspectionView.Print"));
                    col.Width = 48;
                    col.IsReadOnly = false;
                    dgReport.Columns.Add(col);
                    source.Columns.Add(ColName_IsSelected, typeof(EditableCellWrap));
                    // Holds each sample's assay array for print syncing; no grid column is made
                    // for it.
                    source.Columns.Add("Assays", typeof(AqReportAssayModel[]));

                    foreach (var colDef in editor.Columns)
                    {
                        // Assay columns are left out of the grid; assay print state is reached
                        // only through the Assays column.
                        if (editor.IsAassayColumn(colDef.Name))
                            continue;                       
                        
                        // Input columns store an EditableCellWrap and bind to its Value, so edits
                        // flow back to the report item's properties.
                        if (editor.CanInput(colDef.Name))
                        {
                            col = DataGridColumnHelper.CreateCustomTextColumn(colDef.Name + ".Value", colDef.GetLocalizedName());
                            col.IsReadOnly = false;
                            source.Columns.Add(colDef.Name, typeof(EditableCellWrap));
                        }
                        else
                        {
                            // Read-only columns are plain string table columns, filled once with
                            // formatted values.
                            col = DataGridColumnHelper.CreateTextColumn(colDef.Name, colDef.GetLocalizedName());
                            col.IsReadOnly = true;
                            source.Columns.Add(colDef.Name);
                        }

                        dgReport.Columns.Add(col);
                    }
                }

                private DataGridColumn CreateCheckBoxGridColumn(string path, string header)
                {
                    DataTemplate dt = (DataTemplate)TryFindResource("IsPrintDt");
                    return DataGridColumnHelper.CreateCheckBoxColumn(path, header, dt);
                }

                /// <summary>
                /// Adds one row per report sample and then binds the grid to the table's default
                /// view.
                /// </summary>
                private void FillTableThenBindToGrid()
                {
                    DataRow row = null;
               
                    // The same report type used for the template list selects which samples come
                    // back.
                    var samples = editor.GetReportSamples(ReportConfigHelper.SnpOrAbsoluteReportType(Experiment.Properties.ExperimentType));
                    using (var sample = samples.GetEnumerator())
                    {
                        while (sample.MoveNext())
                        {
                            var reportSample = sample.Current;

                            row = source.NewRow();

                            if (reportSample.AqTestItems != null)
                            {
                                row["Assays"] = reportSample.AqTestItems;
                                // Keep assays' IsPrinted property in consistency with IsSelected property of this row in data source.
                                foreach (var assay in reportSample.AqTestItems)
                                    assay.PropertyChanged += assay_PropertyChanged;
                            }

                            // Each table column is either the print flag or an input column (both
                            // wrappers), a read-only value, or the Assays column, which was filled
                            // above.
                            foreach (DataColumn dc in source.Columns)
                            {
                                //dc的三种情况：index, 输入项, assay 
                                if (dc.ColumnName == "Assays")
                                    continue;

                                // May be null, for example for the IsSelected column, which is not
                                // among the editor's columns.
                                ColumnDef colDef = editor.Columns.FirstOrDefault(x => x.Name == dc.ColumnName);                               

                                // Every wrapper is subscribed so that print-flag changes reach the
                                // row's assays.
                                if (dc.DataType == typeof(EditableCellWrap)) //EditableCellWrap here indicates input item columns.
                                {
                                    EditableCellWrap ecw = new EditableCellWrap(reportSample.Report, dc.ColumnName, colDef);
                                    ecw.PropertyChanged += ecw_PropertyChanged;
                                    row[dc] = ecw;
                                }
                                else
                                {
                                    // The genotype text is built from the well task's assay names;
                                    // when there is no matching SNP result the cell stays empty.
                                    if (dc.ColumnName == KnownColumns.Genotype)
                                    {        
                                        SnpWdResult wdRslt = Experiment.Analysis.Result.SnpResult.WdResults.FirstOrDefault(x => x.WellIndex == reportSample.Report.WellIndex 
                                                                                                                             && x.DetectorName == reportSample.Report.DetectorName);
                                        if (wdRslt != null)
                                        {
                                            DetectorTask task = Experiment.Plate.Wells[wdRslt.WellIndex].Tasks.FirstOrDefault(x => x.DetectorName == reportSample.Report.DetectorName);
                                            // With assays named X and Y, Homozygote1 gives "X/X",
                                            // Homozygote2 gives "Y/Y", Heterzygote gives "X/Y",
                                            // and any other genotype shows its localized enum
                                            // text.
                                            if (wdRslt.Genotype == SnpGenotype.Homozygote1) //纯合SNP1
                                                row[dc] = task.Assays[0].Name + "/" + task.Assays[0].Name;
                                            else if(wdRslt.Genotype == SnpGenotype.Homozygote2)//纯合SNP2              
                                                row[dc] = task.Assays[1].Name + "/" + task.Assays[1].Name;
                                            else if (wdRslt.Genotype == SnpGenotype.Heterzygote) //杂合
                                                row[dc] = task.Assays[0].Name + "/" + task.Assays[1].Name;                                               
                                            else                                                
                                                row[dc] = EnumHelper.GetLocalizationString(wdRslt.Genotype);
                                        }                                        
                                    }
                                    else if (colDef != null)
                                        row[dc] = colDef.Format(reportSample.GetValue(dc.ColumnName));
                                    else
                                        row[dc] = reportSample.GetValue(dc.ColumnName);
                                }
                            }
                            
                            source.Rows.Add(row);
                        }
                    }

                    // Binding to the DefaultView makes each grid item a DataRowView, which the
                    // selection helpers cast to.
                    dgReport.ItemsSource = source.DefaultView;
                }

                #endregion
                                           
                /// <summary>
                /// Sets the row's print flag from its assays: all printed gives true, none gives
                /// false, and a mix gives null, shown as indeterminate.
                /// </summary>
                private void assay_PropertyChanged(object sender, PropertyChangedEventArgs e)
                {
                    AqReportAssayModel assay = sender as AqReportAssayModel;
                    if (e.PropertyName == "IsPrinted")
                    {
                        bool isPrint = assay.IsPrinted;
                        ISampleReportItem model = assay.SampleReport;

                        //rows 的 PrintSelected 的 Header 状态在此(随着该列的任一assay的print状态改变而改变)                     
                        var row = getDataRow(model.Report.SampleId, model.Report.DetectorName);
                        // Compares every assay of the same sample report against the changed
                        // assay's new value.
                        if (model.AqTestItems.All(it => it.IsPrinted == isPrint))
                        {
                             if (row != null)
                             {
                                 SetRowPrintSelected(row, isPrint);
                             }
                        }
                        else if (row != null)
                        {
                            // A null flag is ignored by ecw_PropertyChanged, so the mixed assay
                            // choices are not overwritten.
                            SetRowPrintSelected(row, null);                      
                        }
                    }
                }


                #endregion

        #endregion

        #region Details

            #region Remember Print Setting

                /// <summary>
                /// Reads false and ignores writes while there is no experiment or report setting.
                /// </summary>
                private bool IsPrintOneAssayPerReport
                {
                    get
                    {
                        if (Experiment == null || Experiment.Report.Setting == null)
                            return false;
                        return Experiment.Report.Setting.IsPrintOneAssayPerReport;
                    }
                    set
                    {
                        if (Experiment != null && Experiment.Report.Setting != null)
                        {
                           Experiment.Report.Setting.IsPrintOneAssayPerReport = value;
                        }
                    }
                }
            #endregion

            /// <summary>
            /// Pushes a definite row print flag down to all of the row's assays; SNP experiments
            /// skip this sync completely.
            /// </summary>
            void ecw_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (IsSnp)
                   return;
                
                EditableCellWrap ecw = sender as EditableCellWrap;
                // Only the print-flag wrapper raises this name, because wrappers raise their own
                // column name.
                if (e.PropertyName == ColName_IsSelected)
                {                 
                    Nullable<bool> isPrint = ecw.Value as Nullable<bool>;
                    // A null (mixed) flag comes from assay_PropertyChanged and must not reset the
                    // assays.
                    if (!isPrint.HasValue)
                        return;
                    
                    // The report item's DetectorName matches the row's TestItem column.
                    DataRow row = getDataRow(ecw.ReportSampleDetectorItem.SampleId, ecw.ReportSampleDetectorItem.DetectorName);
                    if ( row != null && row["Assays"] is AqReportAssayModel[])
                    {
                        //change this row item's assays' isPrinted state.
                        AqReportAssayModel[] assays = (AqReportAssayModel[])row["Assays"];
                        foreach (AqReportAssayModel assay in assays)
                        {
                            assay.IsPrinted = isPrint.Value;
                        }
                    }
                }
            }
       
            /// <summary>
            /// Linear scan returning the first row whose TestItem and SampleId equal the arguments,
            /// or null when none matches.
            /// </summary>
            private DataRow getDataRow(string sampleId, string detectorName)
            {
                DataRow reportRow = null;
                foreach (DataRow row in source.Rows)
                {
                    if (detectorName.Equals(row[KnownColumns.TestItem]) && sampleId.Equals(row[KnownColumns.SampleId]))
                    {
                        reportRow = row;
                        break;
                    }
                }
               return reportRow;
            }

            #region EditableCellWrap

            /// <summary>
            /// Binds one grid cell to a report item: the print column maps to IsPrinted, and input
            /// columns map to a named string property that is parsed and formatted by the column
            /// definition.
            /// </summary>
            class EditableCellWrap : ViewModelBase
            {
                readonly ExperReportItem Item;
                readonly ColumnDef FieldDef;
                readonly string Name;

                public ExperReportItem ReportSampleDetectorItem { get { return Item; } }
                
                public EditableCellWrap(ExperReportItem item, string name, ColumnDef fieldDef)
                {
                    Item = item;
                    FieldDef = fieldDef;
                    Name = name;                  
                }
                /// <summary>
                /// Getter and setter branch on Name, so one class serves both the print checkbox
                /// and the text input cells.
                /// </summary>
                public object Value
                {
                    get
                    {

                        if (Name == ColName_IsSelected)
                            return Item.IsPrinted;                  
                        
                        // Input cells are stored as strings and converted to display values by
                        // FieldDef.Parse.
                        return FieldDef.Parse(Item.Properties.Get(Name));
                      
                    }
                    // Raises PropertyChanged, named after the column, only when the stored value
                    // really changes, so writing the same value again triggers no sync.
                    set
                    {
                        bool changed = false;
                        if (Name == ColName_IsSelected)
                        {
                            Nullable<bool> current = Item.IsPrinted;
                            Nullable<bool> changeTo = value as Nullable<bool>;
                            // A value that is not a bool becomes null here, so it counts as a
                            // change from any definite state.
                            changed = current != changeTo;
                            Item.IsPrinted = value as Nullable<bool>;

                        }
                        else
                        {
                            string newValue =  FieldDef.AsString(value);
                            // Compares the formatted string with the stored string, so input that
                            // formats to the same text is not a change.
                            changed = Item.Properties.Get(Name) != newValue;    

                            Item.Properties.Set(Name, newValue);
                        }

                        if (changed)
                        {
                            OnPropertyChanged(Name);
                        }                                    
                    }
                }
            }

            #endregion

        #endregion

        #region IPcrSubPage Members

        /// <summary>
        /// Assigning the main page is what triggers the SNP layout adjustments.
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
                initForSnp();
            }
        }

        public Object Data_Context
        {
            get
            {
                return this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }

        /// <summary>
        /// Content comes first, and the template list and checkbox are then restored from the
        /// experiment's report setting.
        /// </summary>
        public void Reload()
        {
            ReloadReportContent();
            initTemplateCmb();            
            // Setting IsChecked fires the Checked or Unchecked handler, which writes the same
            // value back to the setting.
            chkAssayPerReport.IsChecked = IsPrintOneAssayPerReport; //specialized.
        }

        /// <summary>
        /// Rebuilds the editor, the columns and the rows, leaving the template and print option
        /// untouched.
        /// </summary>
        public void ReloadReportContent()
        {
            ExperimentEditor.PrepareSampleReports(Experiment);
            editor = new SampleReportEditor(Experiment);
            BuildGrid2TableColumns();
            FillTableThenBindToGrid();

            // Column order and row order stay as built, matching the editor's column sequence and
            // sample order.
            dgReport.CanUserReorderColumns = false;
            dgReport.CanUserSortColumns = false;  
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

        /// <summary>
        /// Toggles the selected rows: if all are already marked for printing they are cleared,
        /// otherwise all are marked.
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

        /// <summary>
        /// Edits the experiment's own print setting, creating it from the stored configuration for
        /// the report type when it is missing.
        /// </summary>
        private void btnPrintSetting_Click(object sender, RoutedEventArgs e)
        {
             ReportPrintSettingWindow win = new ReportPrintSettingWindow();
             win.Owner = Application.Current.MainWindow;
             win.ReportType= ReportConfigHelper.SnpOrAbsoluteReportType(Experiment.Properties.ExperimentType);

             ReportPrintSetting setting = MainPage.BaseDocument.Experiment.Report.Setting;
             if (setting == null)
             {
                 setting = MainPage.BaseDocument.Experiment.Report.Setting = ReportConfigHelper.LoadSetting(win.ReportType, true);
             }
             win.ExpReportPrintSetting = setting;

             // The grid is rebuilt only when the dialog is accepted and the reference
             // concentration changed; other accepted changes are kept without a reload.
             if (win.ShowDialog().GetValueOrDefault() && win.IsReferenceConcentrationChanged)
             {
                 Reload();
             }                   
        }

        private void btnPreviewPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Printing is refused while IsSettingChanged reports analysis settings that differ
                // from the last analysis.
                if (MainPage.BaseDocument.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("CannotPrintReportBecauseOfNeedAnayzeAgain"));
                  return;
                }

                // Without a selected template nothing is printed and no message is shown.
                if (!string.IsNullOrEmpty(this.SelectedTemplate))
                {
                    InspectionSheetHelper.Print(Experiment, SelectedTemplate, true,ReportConfigHelper.SnpOrAbsoluteReportType(Experiment.Properties.ExperimentType));
                }
            }
            catch(InvalidPrinterException)
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("InvalidPrinter"));
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Makes sure a default negative judgement setting exists before the dialog edits it;
        /// accepting stores the result and rebuilds the grid content.
        /// </summary>
        private void btnNegativeJudgeSetting_Click(object sender, RoutedEventArgs e)
        {
            NegativeJudgementSettingWindow win = new NegativeJudgementSettingWindow(Experiment.Detectors);
            win.Owner = Application.Current.MainWindow;
            win.Detectors = Experiment.Detectors;
            if (Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting == null)
                Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting = NegativeJudgementHelper.GetDefaultSetting();
            win.DefaultJudgementSetting = Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting;
            if (win.ShowDialog().GetValueOrDefault())
            {
                Experiment.AnalysisSetting2.DefaultNegativeJudgementSetting = win.DefaultJudgementSetting;
                ReloadReportContent();
            }
        
        }

        private void btnColseAnalysisInfo_Click(object sender, RoutedEventArgs e)
        {
            mainGrid.Visibility = System.Windows.Visibility.Visible;
            gridAnalysisInfo.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Swaps the grid for the analysis summary panel and gives it the plate's dyes and task
        /// types; btnColseAnalysisInfo_Click swaps back.
        /// </summary>
        private void btnSummary_Click(object sender, RoutedEventArgs e)
        {
            mainGrid.Visibility = System.Windows.Visibility.Collapsed;
            gridAnalysisInfo.Visibility = System.Windows.Visibility.Visible;
            this.ctrlAnalysisResult.ExperimentViewModel = MainPage.BaseDocument.ExperimentViewModel;
            //dye
            var dyes = MainPage.BaseDocument.Experiment.GetPlateUsedDyes();
            // Collects the distinct task types of every assay task in every well of the plate.
            var tasktypes = MainPage.BaseDocument.Experiment.Plate.Wells.SelectMany(w => w.Tasks.SelectMany(t => t.AssayTasks.Select(a => a.TaskType))).Distinct().ToList();

            IList<string> dyeNames = new List<string>();
            foreach (Dye dye in dyes)
            {
                dyeNames.Add(dye.Name);
            }

            this.ctrlAnalysisResult.DisplayedDyes = dyeNames;
            this.ctrlAnalysisResult.DisplayedTaskType = tasktypes;

        }
    }
}
