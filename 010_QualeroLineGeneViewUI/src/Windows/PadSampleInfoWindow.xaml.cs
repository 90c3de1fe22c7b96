/*
 * Builds, at run time, a dialog where the user enters the sample ID, sample name and date fields
 * for the selected wells. It prefills these fields from an existing sample when every selected
 * well shares one sample ID. The constructor reads the experiment's sample column settings and
 * creates a label and input pair for each recognized column in a two-column grid. It keeps the
 * inputs in listTextBox and listDateTime, and gives each input the column's name as its Name.
 * Typing in the ID box searches the experiment's samples and either fills or resets the other
 * inputs. SetPadSampleProperties reads whatever the inputs hold into a dictionary, matching each
 * input to its column by that Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels;



namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// PadSampleInfoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PadSampleInfoWindow : Window
    {
        /// <summary>
        /// Output buffer returned by SetPadSampleProperties. Each call clears and refills this same
        /// instance, so a dictionary returned earlier changes with every later call.
        /// </summary>
        Dictionary<string, string> properites = new Dictionary<string, string>();
        /// <summary>
        /// ID and name text boxes. SetPadSampleProperties, btnOK_Click and the TextChanged handler
        /// find each box by its Name, which equals its column name.
        /// </summary>
        private List<TextBox> listTextBox = new List<TextBox>();
        /// <summary>
        /// Date pickers for the SamplingTime and "SubmittingTime" columns, found the same way by
        /// Name.
        /// </summary>
        private List<DatePicker> listDateTime = new List<DatePicker>();
        /// <summary>
        /// The experiment's samples, which tbxSampleId_TextChanged searches for a typed ID.
        /// </summary>
        private SampleCollection listSample = new SampleCollection();
        /// <summary>
        /// Sample to prefill from. It stays null unless the selected wells resolve to one sample
        /// found in exper.Samples.
        /// </summary>
        private Sample sample = null;
        public PadSampleInfoWindow(IList<WellViewModel> selectCell, Experiment exper)
        {
            InitializeComponent();
            // Assigned before the column loop because the ID box's TextChanged handler searches
            // this collection, and that handler is attached before the box's text is set.
            listSample = exper.Samples;
            Owner = System.Windows.Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Two equal star-width columns, with labels right-aligned in column 0 and inputs
            // left-aligned in column 1, so each pair meets at the middle of the window.
            ColumnDefinition column1 = new ColumnDefinition();
            ColumnDefinition column2 = new ColumnDefinition();

            column2.Width = new GridLength(1, GridUnitType.Star);
            column1.Width = new GridLength(1, GridUnitType.Star);

            grid.ColumnDefinitions.Add(column2);
            grid.ColumnDefinitions.Add(column1);

            // No grid rows are defined, so every control sits in the one row and is placed
            // vertically by its top margin. The margin starts at 20 and grows by 40 for each
            // recognized column. Example: ID, name and one date column give tops of 20, 60 and
            // 100, and the buttons then sit at 140 + 20 = 160.
            int marginLeft = 5;
            int marginRight = 20;
            int margintop = 20;
            // Prefill happens only when the first selected well has a Sample. With one well, the
            // sample is looked up by that well's SampleId. With several, count tallies the wells
            // whose SampleId differs from the first well's Sample.SampleId, and prefill happens
            // only when that count is zero. Example: wells with IDs A, A and B give count 1, so
            // nothing is prefilled.
            if (selectCell != null && selectCell.Count >= 1 && selectCell[0].Sample != null)
            {
                if (selectCell.Count == 1)
                    sample = exper.Samples.FirstOrDefault(s => s.SampleId == selectCell[0].SampleId);
                else if (selectCell.Count >= 2)
                {
                    int count = 0;
                    string sampleid = selectCell[0].Sample.SampleId;
                    foreach (var item in selectCell)
                        if (item.SampleId != sampleid)
                            count++;
                    if (count == 0)
                        sample = exper.Samples.FirstOrDefault(s => s.SampleId == selectCell[0].SampleId);
                }
            }

            // Only columns named SampleId, SampleName, SamplingTime or "SubmittingTime" get
            // controls. Any other column hits continue, so it gets no control and takes no
            // vertical space.
            var col = exper.ColumnSetting.GetSampleColumns();
            foreach (var colDef in col)
            {
                if (colDef.Name == KnownColumns.SampleId)
                {
                    Label label = new Label();
                    label.Content = colDef.GetLocalizedName();
                    label.Margin = new Thickness(0, margintop, marginRight, 0);
                    label.HorizontalAlignment = HorizontalAlignment.Right;
                    TextBox textBox = new TextBox();
                    textBox.TextChanged += new TextChangedEventHandler(tbxSampleId_TextChanged);
                    textBox.Margin = new Thickness(marginLeft, margintop, 0, 0);
                    textBox.Name = colDef.Name;
                    textBox.Height = 25;
                    textBox.Width = 100;
                    textBox.MaxLength = MaxLengthConsts.SampleId;
                    // With a prefill sample whose ID is not empty, the ID box shows that ID and is
                    // disabled. OK validation still reads it and passes, because the text is not
                    // empty.
                    if (sample != null)
                    {
                        if (sample.SampleId != string.Empty && colDef.Name == KnownColumns.SampleId)
                        {
                            textBox.IsEnabled = false;
                            textBox.Text = sample.SampleId;
                        }
                    }
                    textBox.HorizontalAlignment = HorizontalAlignment.Left;
                    textBox.VerticalAlignment = VerticalAlignment.Top;
                    listTextBox.Add(textBox);
                    grid.Children.Add(label);
                    grid.Children.Add(textBox);
                    Grid.SetColumn(label, 0);
                    Grid.SetColumn(textBox, 1);
                }
                else if (colDef.Name == KnownColumns.SampleName)
                {
                    Label label = new Label();
                    label.Content = colDef.GetLocalizedName();
                    label.Margin = new Thickness(0, margintop, marginRight, 0);
                    label.HorizontalAlignment = HorizontalAlignment.Right;
                    TextBox textBox = new TextBox();
                    textBox.Margin = new Thickness(marginLeft, margintop, 0, 0);
                    textBox.Name = colDef.Name;
                    textBox.Height = 25;
                    textBox.Width = 100;
                    textBox.MaxLength = MaxLengthConsts.Sample;
                    if (sample != null)
                    {
                        if (colDef.Name == KnownColumns.SampleName)
                        {
                            textBox.Text = sample.SampleName;
                        }
                    }
                    textBox.HorizontalAlignment = HorizontalAlignment.Left;
                    textBox.VerticalAlignment = VerticalAlignment.Top;
                    listTextBox.Add(textBox);
                    grid.Children.Add(label);
                    grid.Children.Add(textBox);
                    Grid.SetColumn(label, 0);
                    Grid.SetColumn(textBox, 1);
                }
                else if (colDef.Name == KnownColumns.SamplingTime || colDef.Name == "SubmittingTime")
                {
                    Label label = new Label();
                    label.Content = colDef.GetLocalizedName();
                    label.Margin = new Thickness(0, margintop, marginRight, 0);
                    label.HorizontalAlignment = HorizontalAlignment.Right;
                    DatePicker dateTimePicker = new DatePicker();
                    dateTimePicker.Margin = new Thickness(marginLeft, margintop, 0, 0);
                    dateTimePicker.Name = colDef.Name;
                    dateTimePicker.Height = 25;
                    dateTimePicker.Width = 100;
                    dateTimePicker.HorizontalAlignment = HorizontalAlignment.Left;
                    dateTimePicker.VerticalAlignment = VerticalAlignment.Top;
                    // A date picker takes its text from the sample's Properties entry whose key
                    // equals the column name. If the sample has no such entry, the picker stays
                    // empty. If there is no sample at all, it defaults to today's long date
                    // string.
                    if (sample != null)
                    {
                        foreach (var item in sample.Properties)
                        {
                            if (colDef.Name == item.Key) dateTimePicker.Text = item.Value;
                        }
                    }
                    else
                    {
                        dateTimePicker.Text = DateTime.Today.ToLongDateString();
                    }
                    listDateTime.Add(dateTimePicker);
                    grid.Children.Add(label);
                    grid.Children.Add(dateTimePicker);
                    Grid.SetColumn(label, 0);
                    Grid.SetColumn(dateTimePicker, 1);
                }
                else continue;

                // Reached only for recognized columns, so the next pair is placed 40 lower.
                margintop += 40;
            }

            // OK is right-aligned in the label column and Cancel is left-aligned in the input
            // column. Both sit 20 below the last row's top margin.
            Button button1 = new Button();
            button1.HorizontalAlignment = HorizontalAlignment.Right;
            button1.VerticalAlignment = VerticalAlignment.Top;
            button1.Content = I18nHelper.GetMessage("Button.OK");
            button1.Click += new RoutedEventHandler(btnOK_Click);
            button1.Margin = new Thickness(0, margintop + 20, marginRight, 0);
            button1.Width = 60;
            button1.Height = 28;
            grid.Children.Add(button1);
            Grid.SetColumn(button1, 0);

            Button button2 = new Button();
            button2.HorizontalAlignment = HorizontalAlignment.Left;
            button2.VerticalAlignment = VerticalAlignment.Top;
            button2.Content = I18nHelper.GetMessage("Button.Cancel");
            button2.Click += new RoutedEventHandler(btnCancel_Click);
            button2.Margin = new Thickness(marginLeft, margintop + 20, marginRight, 0);
            button2.Width = 60;
            button2.Height = 28;
            grid.Children.Add(button2);
            Grid.SetColumn(button2, 1);
        }

        /// <summary>
        /// Walks the column settings in their order and adds an entry for each column that has an
        /// input with the same Name, taking the input's current text. Date values are the
        /// DatePicker's Text string, not a parsed date. If a column name appears twice in the
        /// settings, Add receives that key a second time, and Dictionary.Add throws on a duplicate
        /// key.
        /// </summary>
        public Dictionary<string, string> SetPadSampleProperties(Experiment exper)
        {
            properites.Clear();
            var col = exper.ColumnSetting.GetSampleColumns();
            foreach (var colDef in col)
            {
                if (colDef.Name == KnownColumns.SampleId ||
                    colDef.Name == KnownColumns.SampleName)
                {
                    foreach (var item in listTextBox)
                    {
                        if (colDef.Name == item.Name)
                        {
                            properites.Add(colDef.Name, item.Text);
                        }
                    }
                }
                else if (colDef.Name == KnownColumns.SamplingTime ||
                    colDef.Name == "SubmittingTime")
                {
                    foreach (var item in listDateTime)
                    {
                        if (colDef.Name == item.Name)
                        {
                            properites.Add(colDef.Name, item.Text);
                        }
                    }
                }
            }
            return properites;

        }

        /// <summary>
        /// Only the sample ID box is checked. An empty ID shows a localized message and returns,
        /// leaving the window open with DialogResult unset. The name and date inputs may be empty.
        /// </summary>
        public void btnOK_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in listTextBox)
            {
                if (item.Name == KnownColumns.SampleId)
                {
                    if (item.Text.Equals(null) || item.Text.Equals(string.Empty))
                    {
                        MessageBox.Show(I18nHelper.GetMessage("Setup.PadSampleSetup.SampleIDNotEmpty"));
                        return;
                    }

                }
            }
            // DialogResult true makes ShowDialog return true to the caller. Cancel never sets it,
            // so closing through Cancel makes ShowDialog return false.
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Walks the samples in order. For each sample whose ID does not match the typed text, it
        /// clears the name box and sets both date pickers to the current time. At the first match,
        /// it fills the name and dates from that sample and stops. The result is that a match fills
        /// the fields and no match leaves them reset. With no samples, nothing changes. Example:
        /// samples [A, B] with "B" typed reset the fields at A, then fill them from B.
        /// </summary>
        private void tbxSampleId_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tbx = sender as TextBox;
            foreach (var sample in listSample)
            {
                if (sample.SampleId != null && tbx.Text == sample.SampleId)
                {
                    foreach (var item in listTextBox)
                    {
                        if (item.Name == KnownColumns.SampleName)
                        {
                            item.Text = sample.SampleName;
                        }
                    }
                    foreach (var item in listDateTime)
                    {
                        if (item.Name == KnownColumns.SamplingTime)
                        {
                            item.Text = sample.Properties.FirstOrDefault(x => x.Key == KnownColumns.SamplingTime).Value;
                        }
                        else if (item.Name == "SubmittingTime")
                        {
                            item.Text = sample.Properties.FirstOrDefault(x => x.Key == "SubmittingTime").Value;
                        }
                    }
                    break;
                }
                else
                {
                    foreach (var item in listTextBox)
                    {
                        if (item.Name == KnownColumns.SampleName)
                        {
                            item.Text = null;
                        }
                    }
                    foreach (var item in listDateTime)
                    {
                        if (item.Name == KnownColumns.SamplingTime)
                        {
                            // DateTime.Now.ToString() gives a culture-formatted date and time,
                            // unlike the long-date-only default the constructor uses for a new
                            // sample.
                            item.Text = DateTime.Now.ToString();
                        }
                        else if (item.Name == "SubmittingTime")
                        {
                            item.Text = DateTime.Now.ToString();
                        }
                    }
                }
            }

        }

    }
}
