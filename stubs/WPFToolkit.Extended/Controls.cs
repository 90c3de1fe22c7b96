// Stand-in for the outside Extended WPF Toolkit 1.x: DropDownButton, BusyIndicator and CheckListBox,
// in plain working form.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Microsoft.Windows.Controls
{
    /// <summary>A button that opens DropDownContent below itself while IsOpen is true.</summary>
    public class DropDownButton : ContentControl
    {
        public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register(
            "DropDownContent", typeof(object), typeof(DropDownButton), new PropertyMetadata(null));

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            "IsOpen", typeof(bool), typeof(DropDownButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static DropDownButton()
        {
            TemplateProperty.OverrideMetadata(typeof(DropDownButton), new FrameworkPropertyMetadata(Templates.Get("DropDownButtonTemplate")));
        }

        public object DropDownContent
        {
            get { return GetValue(DropDownContentProperty); }
            set { SetValue(DropDownContentProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }
    }

    /// <summary>Shows its content, covered while IsBusy by BusyContent and a running progress bar.</summary>
    public class BusyIndicator : ContentControl
    {
        /// <summary>
        /// The overlay shows as soon as IsBusy turns true. The toolkit's BusyIndicator first waits
        /// for its DisplayAfter delay.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            "IsBusy", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(
            "BusyContent", typeof(object), typeof(BusyIndicator), new PropertyMetadata("Please wait..."));

        static BusyIndicator()
        {
            TemplateProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(Templates.Get("BusyIndicatorTemplate")));
            FocusableProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(false));
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public object BusyContent
        {
            get { return GetValue(BusyContentProperty); }
            set { SetValue(BusyContentProperty, value); }
        }
    }

    public delegate void CheckListBoxCheckedChangedEventHandler(object sender, CheckListBoxCheckedChangedEventArgs e);

    public class CheckListBoxCheckedChangedEventArgs : RoutedEventArgs
    {
        public CheckListBoxCheckedChangedEventArgs(RoutedEvent routedEvent, object item)
            : base(routedEvent)
        {
            Item = item;
        }

        /// <summary>The item whose check was changed.</summary>
        public object Item { get; private set; }

        protected override void InvokeEventHandler(System.Delegate genericHandler, object genericTarget)
        {
            ((CheckListBoxCheckedChangedEventHandler)genericHandler)(genericTarget, this);
        }
    }

    /// <summary>
    /// A list of check boxes, one per item: each shows the item's DisplayMemberPath and is bound both
    /// ways to its SelectedMemberPath. A click on a box raises CheckedChanged.
    /// </summary>
    public class CheckListBox : ItemsControl
    {
        public static readonly DependencyProperty SelectedMemberPathProperty = DependencyProperty.Register(
            "SelectedMemberPath", typeof(string), typeof(CheckListBox), new PropertyMetadata(null));

        public static readonly RoutedEvent CheckedChangedEvent = EventManager.RegisterRoutedEvent(
            "CheckedChanged", RoutingStrategy.Bubble, typeof(CheckListBoxCheckedChangedEventHandler), typeof(CheckListBox));

        static CheckListBox()
        {
            TemplateProperty.OverrideMetadata(typeof(CheckListBox), new FrameworkPropertyMetadata(Templates.Get("CheckListBoxTemplate")));
            BorderThicknessProperty.OverrideMetadata(typeof(CheckListBox), new FrameworkPropertyMetadata(new Thickness(1)));
            BorderBrushProperty.OverrideMetadata(typeof(CheckListBox), new FrameworkPropertyMetadata(SystemColors.ControlDarkBrush));
        }

        public CheckListBox()
        {
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
        }

        public string SelectedMemberPath
        {
            get { return (string)GetValue(SelectedMemberPathProperty); }
            set { SetValue(SelectedMemberPathProperty, value); }
        }

        public event CheckListBoxCheckedChangedEventHandler CheckedChanged
        {
            add { AddHandler(CheckedChangedEvent, value); }
            remove { RemoveHandler(CheckedChangedEvent, value); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new CheckBox { Margin = new Thickness(2) };
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is CheckBox;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (!string.IsNullOrEmpty(SelectedMemberPath) && element != item)
                BindingOperations.SetBinding(element, ToggleButton.IsCheckedProperty,
                    new Binding(SelectedMemberPath) { Source = item, Mode = BindingMode.TwoWay });
        }

        private void OnItemClick(object sender, RoutedEventArgs e)
        {
            CheckBox box = e.OriginalSource as CheckBox;
            if (box == null || ItemContainerGenerator.IndexFromContainer(box) < 0)
                return;
            RaiseEvent(new CheckListBoxCheckedChangedEventArgs(CheckedChangedEvent, ItemContainerGenerator.ItemFromContainer(box)));
        }
    }
}
