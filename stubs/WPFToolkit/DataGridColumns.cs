// Stand-in for the outside WPFToolkit library (DataGrid family): the grid columns. Each builds the
// element that shows a cell and the element that edits it, bound to the row item.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Sys = System.Windows.Controls;

namespace Microsoft.Windows.Controls
{
    public abstract class DataGridColumn : Sys.DataGridColumn
    {
    }

    /// <summary>A column whose cells show one bound value.</summary>
    public abstract class DataGridBoundColumn : DataGridColumn
    {
        private BindingBase _binding;

        public BindingBase Binding
        {
            get { return _binding; }
            set
            {
                _binding = value;
                Binding path = value as Binding;
                if (string.IsNullOrEmpty(SortMemberPath) && path != null && path.Path != null)
                    SortMemberPath = path.Path.Path;
            }
        }

        public override BindingBase ClipboardContentBinding
        {
            get { return base.ClipboardContentBinding ?? _binding; }
            set { base.ClipboardContentBinding = value; }
        }

        public Style ElementStyle { get; set; }

        public Style EditingElementStyle { get; set; }

        protected T Bind<T>(T element, DependencyProperty property, Style style) where T : FrameworkElement
        {
            if (style != null)
                element.Style = style;
            if (_binding != null)
                BindingOperations.SetBinding(element, property, _binding);
            return element;
        }
    }

    public class DataGridTextColumn : DataGridBoundColumn
    {
        protected override FrameworkElement GenerateElement(Sys.DataGridCell cell, object dataItem)
        {
            TextBlock text = new TextBlock { Margin = new Thickness(2, 0, 2, 0) };
            return Bind(text, TextBlock.TextProperty, ElementStyle);
        }

        protected override FrameworkElement GenerateEditingElement(Sys.DataGridCell cell, object dataItem)
        {
            TextBox box = new TextBox { BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            return Bind(box, TextBox.TextProperty, EditingElementStyle);
        }

        /// <summary>
        /// This stub ignores editingEventArgs: it always selects the whole text, unlike WPF's text
        /// column, which puts a typed character that began the edit into the box or places the
        /// caret where the cell was clicked.
        /// </summary>
        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            TextBox box = editingElement as TextBox;
            if (box == null)
                return null;
            box.Focus();
            box.SelectAll();
            return box.Text;
        }
    }

    public class DataGridCheckBoxColumn : DataGridBoundColumn
    {
        protected override FrameworkElement GenerateElement(Sys.DataGridCell cell, object dataItem)
        {
            CheckBox box = new CheckBox { IsHitTestVisible = false, Focusable = false, HorizontalAlignment = HorizontalAlignment.Center };
            return Bind(box, ToggleButtonIsChecked, ElementStyle);
        }

        protected override FrameworkElement GenerateEditingElement(Sys.DataGridCell cell, object dataItem)
        {
            CheckBox box = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center };
            return Bind(box, ToggleButtonIsChecked, EditingElementStyle);
        }

        /// <summary>
        /// This stub ignores editingEventArgs, so the click or space key that began the edit does
        /// not toggle the box, unlike WPF's check box column, which toggles it.
        /// </summary>
        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            CheckBox box = editingElement as CheckBox;
            if (box == null)
                return null;
            box.Focus();
            return box.IsChecked;
        }

        private static DependencyProperty ToggleButtonIsChecked
        {
            get { return ToggleButton.IsCheckedProperty; }
        }
    }

    public class DataGridComboBoxColumn : DataGridColumn
    {
        private IEnumerable _itemsSource;

        /// <summary>The choices; a new list reaches the cells already shown.</summary>
        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                _itemsSource = value;
                NotifyPropertyChanged("ItemsSource");
            }
        }

        public string DisplayMemberPath { get; set; }

        public string SelectedValuePath { get; set; }

        public BindingBase SelectedValueBinding { get; set; }

        public BindingBase SelectedItemBinding { get; set; }

        protected override FrameworkElement GenerateElement(Sys.DataGridCell cell, object dataItem)
        {
            ComboBox box = MakeBox();
            box.IsHitTestVisible = false;
            box.Focusable = false;
            return box;
        }

        protected override FrameworkElement GenerateEditingElement(Sys.DataGridCell cell, object dataItem)
        {
            return MakeBox();
        }

        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            ComboBox box = editingElement as ComboBox;
            if (box == null)
                return null;
            box.Focus();
            return box.SelectedValue;
        }

        protected override void RefreshCellContent(FrameworkElement element, string propertyName)
        {
            Sys.DataGridCell cell = element as Sys.DataGridCell;
            ComboBox box = cell == null ? null : cell.Content as ComboBox;
            if (box != null && propertyName == "ItemsSource")
                box.ItemsSource = _itemsSource;
            else
                base.RefreshCellContent(element, propertyName);
        }

        private ComboBox MakeBox()
        {
            ComboBox box = new ComboBox
            {
                ItemsSource = ItemsSource,
                DisplayMemberPath = DisplayMemberPath,
                SelectedValuePath = SelectedValuePath,
            };
            if (SelectedValueBinding != null)
                BindingOperations.SetBinding(box, Selector.SelectedValueProperty, SelectedValueBinding);
            if (SelectedItemBinding != null)
                BindingOperations.SetBinding(box, Selector.SelectedItemProperty, SelectedItemBinding);
            return box;
        }
    }

    /// <summary>A column whose cells show the row item through a DataTemplate.</summary>
    public class DataGridTemplateColumn : DataGridColumn
    {
        private DataTemplate _cellTemplate;

        /// <summary>The template of a shown cell; a new template reaches the cells already shown.</summary>
        public DataTemplate CellTemplate
        {
            get { return _cellTemplate; }
            set
            {
                _cellTemplate = value;
                NotifyPropertyChanged("CellTemplate");
            }
        }

        public DataTemplate CellEditingTemplate { get; set; }

        protected override FrameworkElement GenerateElement(Sys.DataGridCell cell, object dataItem)
        {
            return Present(CellTemplate);
        }

        protected override FrameworkElement GenerateEditingElement(Sys.DataGridCell cell, object dataItem)
        {
            return Present(CellEditingTemplate ?? CellTemplate);
        }

        protected override void RefreshCellContent(FrameworkElement element, string propertyName)
        {
            Sys.DataGridCell cell = element as Sys.DataGridCell;
            ContentPresenter presenter = cell == null ? null : cell.Content as ContentPresenter;
            if (presenter != null && propertyName == "CellTemplate" && !cell.IsEditing)
                presenter.ContentTemplate = _cellTemplate;
            else
                base.RefreshCellContent(element, propertyName);
        }

        private static FrameworkElement Present(DataTemplate template)
        {
            ContentPresenter presenter = new ContentPresenter { ContentTemplate = template };
            BindingOperations.SetBinding(presenter, ContentPresenter.ContentProperty, new Binding());
            return presenter;
        }
    }
}
