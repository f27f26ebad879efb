// A stand-in for the numeric up-down controls of the Xceed Extended WPF Toolkit (not served by any registry): a text
// box for the value with two buttons that step it by Increment; the text shows the value in FormatString, and text
// typed is read back into the value when it parses.

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit.Primitives
{
    /// <summary>A value shown in a text box, with buttons to step it up and down.</summary>
    public abstract class UpDownBase<T> : ContentControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((UpDownBase<T>)d).ShowValue()));

        private readonly TextBox m_textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        private bool m_showing;

        protected UpDownBase()
        {
            var up = new RepeatButton { Content = "\u25B2", FontSize = 6, Padding = new Thickness(2, 0, 2, 0) };
            var down = new RepeatButton { Content = "\u25BC", FontSize = 6, Padding = new Thickness(2, 0, 2, 0) };
            up.Click += (sender, e) => OnIncrement();
            down.Click += (sender, e) => OnDecrement();

            var buttons = new Grid();
            buttons.RowDefinitions.Add(new RowDefinition());
            buttons.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(down, 1);
            buttons.Children.Add(up);
            buttons.Children.Add(down);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(m_textBox);
            grid.Children.Add(buttons);
            Content = grid;

            m_textBox.TextChanged += (sender, e) => ReadText(false);
            m_textBox.LostKeyboardFocus += (sender, e) => ReadText(true);
            m_textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            ShowValue();
        }

        public T Value
        {
            get { return (T)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>The value that the text means, or throws if it means none.</summary>
        protected abstract T ConvertTextToValue(string text);

        protected abstract string ConvertValueToText();

        protected abstract void OnIncrement();

        protected abstract void OnDecrement();

        /// <summary>Shows the value as text again (after a change of how it is shown).</summary>
        protected void ShowValue()
        {
            m_showing = true;
            m_textBox.Text = ConvertValueToText();
            m_showing = false;
        }

        private void ReadText(bool showAfter)
        {
            if (m_showing)
                return;
            try
            {
                Value = ConvertTextToValue(m_textBox.Text);
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }

            if (showAfter)
                ShowValue();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    OnIncrement();
                    e.Handled = true;
                    break;
                case Key.Down:
                    OnDecrement();
                    e.Handled = true;
                    break;
                case Key.Enter:
                    ReadText(true);
                    break;
            }
        }
    }
}

namespace Xceed.Wpf.Toolkit
{
    using Xceed.Wpf.Toolkit.Primitives;

    /// <summary>A number shown in a format, stepped by an increment.</summary>
    public abstract class NumericUpDown<T> : UpDownBase<T>
    {
        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            "FormatString", typeof(string), typeof(NumericUpDown<T>),
            new FrameworkPropertyMetadata(string.Empty, (d, e) => ((NumericUpDown<T>)d).ShowValue()));

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }
    }

    /// <summary>A number (or none) shown in a text box with buttons to step it by <see cref="Increment"/>.</summary>
    public class DoubleUpDown : NumericUpDown<double?>
    {
        public DoubleUpDown()
        {
            Increment = 1;
        }

        public double Increment { get; set; }

        protected override double? ConvertTextToValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return double.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture);
        }

        protected override string ConvertValueToText()
        {
            var value = Value;
            return value.HasValue ? value.Value.ToString(FormatString, CultureInfo.CurrentCulture) : string.Empty;
        }

        protected override void OnIncrement()
        {
            Value = (Value ?? 0) + Increment;
        }

        protected override void OnDecrement()
        {
            Value = (Value ?? 0) - Increment;
        }
    }
}
