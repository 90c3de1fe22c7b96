// Stand-in for the outside Extended WPF Toolkit 1.x: the up/down boxes (DoubleUpDown, IntegerUpDown,
// DateTimeUpDown). Each is a text box with two repeat buttons: the text is parsed into Value, Value is
// shown with FormatString, the buttons step Value by one, and Value stays within Minimum..Maximum.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Microsoft.Windows.Controls
{
    public abstract class UpDownBase<T> : Control where T : struct, IComparable<T>, IFormattable
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(T?), typeof(UpDownBase<T>), new PropertyMetadata(null, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(T?), typeof(UpDownBase<T>), new PropertyMetadata(null, OnRangeChanged));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            "FormatString", typeof(string), typeof(UpDownBase<T>), new PropertyMetadata(null, OnFormatChanged));

        public static readonly DependencyProperty ShowButtonSpinnerProperty = DependencyProperty.Register(
            "ShowButtonSpinner", typeof(bool), typeof(UpDownBase<T>), new PropertyMetadata(true, OnShowButtonSpinnerChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        private TextBox _textBox;
        private FrameworkElement _spinner;
        private bool _syncing;

        static UpDownBase()
        {
            TemplateProperty.OverrideMetadata(typeof(UpDownBase<T>), new FrameworkPropertyMetadata(Templates.Get("UpDownTemplate")));
            BorderThicknessProperty.OverrideMetadata(typeof(UpDownBase<T>), new FrameworkPropertyMetadata(new Thickness(1)));
            BorderBrushProperty.OverrideMetadata(typeof(UpDownBase<T>), new FrameworkPropertyMetadata(SystemColors.ControlDarkBrush));
            BackgroundProperty.OverrideMetadata(typeof(UpDownBase<T>), new FrameworkPropertyMetadata(SystemColors.WindowBrush));
            IsTabStopProperty.OverrideMetadata(typeof(UpDownBase<T>), new FrameworkPropertyMetadata(false));
        }

        public T? Value
        {
            get { return (T?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public T? Minimum
        {
            get { return (T?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public T? Maximum
        {
            get { return (T?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        public bool ShowButtonSpinner
        {
            get { return (bool)GetValue(ShowButtonSpinnerProperty); }
            set { SetValue(ShowButtonSpinnerProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        /// <summary>Reads a value from the text; false where the text is no value.</summary>
        protected abstract bool TryParse(string text, out T value);

        /// <summary>The value moved by one increment up (+1) or down (-1).</summary>
        protected abstract T Step(T value, int direction);

        /// <summary>The value that the first step starts from when there is none.</summary>
        protected abstract T StartValue { get; }

        public override void OnApplyTemplate()
        {
            if (_textBox != null)
            {
                _textBox.LostFocus -= TextBox_LostFocus;
                _textBox.KeyDown -= TextBox_KeyDown;
            }
            base.OnApplyTemplate();
            _textBox = GetTemplateChild("PART_TextBox") as TextBox;
            _spinner = GetTemplateChild("PART_Spinner") as FrameworkElement;
            if (_textBox != null)
            {
                _textBox.Text = Text;
                _textBox.LostFocus += TextBox_LostFocus;
                _textBox.KeyDown += TextBox_KeyDown;
            }
            ButtonBase up = GetTemplateChild("PART_IncreaseButton") as ButtonBase;
            ButtonBase down = GetTemplateChild("PART_DecreaseButton") as ButtonBase;
            if (up != null)
                up.Click += (s, e) => DoStep(1);
            if (down != null)
                down.Click += (s, e) => DoStep(-1);
            UpdateSpinner();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_textBox != null && _textBox.IsKeyboardFocusWithin)
            {
                DoStep(e.Delta > 0 ? 1 : -1);
                e.Handled = true;
            }
        }

        private void DoStep(int direction)
        {
            if (_textBox != null)
                Text = _textBox.Text;
            Value = Value.HasValue ? Step(Value.Value, direction) : StartValue;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            Text = _textBox.Text;
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                Text = _textBox.Text;
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                DoStep(e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
        }

        private string Format(T value)
        {
            return value.ToString(FormatString, CultureInfo.CurrentCulture);
        }

        private void UpdateSpinner()
        {
            if (_spinner != null)
                _spinner.Visibility = ShowButtonSpinner ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowText(string text)
        {
            _syncing = true;
            try
            {
                Text = text;
                if (_textBox != null)
                    _textBox.Text = text;
            }
            finally
            {
                _syncing = false;
            }
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            UpDownBase<T> box = (UpDownBase<T>)d;
            T? value = (T?)baseValue;
            if (!value.HasValue)
                return baseValue;
            T result = value.Value;
            if (box.Minimum.HasValue && result.CompareTo(box.Minimum.Value) < 0)
                result = box.Minimum.Value;
            if (box.Maximum.HasValue && result.CompareTo(box.Maximum.Value) > 0)
                result = box.Maximum.Value;
            return result;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDownBase<T> box = (UpDownBase<T>)d;
            T? value = (T?)e.NewValue;
            if (!box._syncing)
                box.ShowText(value.HasValue ? box.Format(value.Value) : string.Empty);
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDownBase<T> box = (UpDownBase<T>)d;
            if (box._syncing)
                return;
            string text = (string)e.NewValue;
            if (box._textBox != null && box._textBox.Text != text)
                box._textBox.Text = text;
            T parsed;
            if (string.IsNullOrWhiteSpace(text))
                box.Value = null;
            else if (box.TryParse(text.Trim(), out parsed))
            {
                // A set Text stays as written while it reads as the value; only a clamped value is
                // shown again.
                box._syncing = true;
                try
                {
                    box.Value = parsed;
                }
                finally
                {
                    box._syncing = false;
                }
                if (box.Value.HasValue && box.Value.Value.CompareTo(parsed) != 0)
                    box.ShowText(box.Format(box.Value.Value));
            }
            else if (box.Value.HasValue)
                box.ShowText(box.Format(box.Value.Value));
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDownBase<T> box = (UpDownBase<T>)d;
            if (box.Value.HasValue)
                box.ShowText(box.Format(box.Value.Value));
        }

        private static void OnShowButtonSpinnerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((UpDownBase<T>)d).UpdateSpinner();
        }
    }

    public class DoubleUpDown : UpDownBase<double>
    {
        protected override bool TryParse(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        protected override double Step(double value, int direction)
        {
            // DoubleUpDown steps by a fixed 1 here; the toolkit's up/down boxes take the step from
            // their Increment property instead.
            return value + direction;
        }

        protected override double StartValue { get { return 0d; } }
    }

    public class IntegerUpDown : UpDownBase<int>
    {
        protected override bool TryParse(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }

        protected override int Step(int value, int direction)
        {
            // IntegerUpDown also steps by a fixed 1 here, where the toolkit uses its Increment
            // property.
            return value + direction;
        }

        protected override int StartValue { get { return 0; } }
    }

    /// <summary>A date and time box; the buttons step it by one second.</summary>
    public class DateTimeUpDown : UpDownBase<DateTime>
    {
        protected override bool TryParse(string text, out DateTime value)
        {
            if (!string.IsNullOrEmpty(FormatString)
                && DateTime.TryParseExact(text, FormatString, CultureInfo.CurrentCulture, DateTimeStyles.None, out value))
                return true;
            return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value);
        }

        protected override DateTime Step(DateTime value, int direction)
        {
            // The buttons, arrow keys and wheel always move the value by one second here, unlike
            // the toolkit's DateTimeUpDown, which steps the part of the date or time under the
            // caret.
            return value.AddSeconds(direction);
        }

        protected override DateTime StartValue { get { return DateTime.Today; } }
    }
}
