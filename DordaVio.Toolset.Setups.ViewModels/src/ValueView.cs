/*
 * A WPF control that edits a FixedUnitValue by binding a templated DoubleUpDown to the value's
 * Contents and DecimalPlaces. It shows either a unit combo box or a user-unit text block,
 * depending on the value's type, its quantity and whether UserUnit is set. Setting Value moves the
 * QuantityChanged subscription to the new object, rebinds the parts, recomputes visibility and
 * raises the bubbling ValueChanged event. The template parts can arrive before or after Value is
 * set, so OnApplyTemplate and OnValueChanged both run the same rebinding and visibility steps, and
 * each step skips any part that is still null.
 */
using System;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DordaVio.Toolset.Setups;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;

namespace DordaVio.Toolset.Setups.ViewModels
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [TemplatePart(Name = "PART_ContentsDoubleUpDown", Type = typeof(DoubleUpDown))]
    [TemplatePart(Name = "PART_UnitTextBlock", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_UnitComboBox", Type = typeof(ComboBox))]
    [TemplatePart(Name = "PART_QuantityComboBox", Type = typeof(ComboBox))]
    public class ValueView
        : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(FixedUnitValue), typeof(ValueView),
                new FrameworkPropertyMetadata((PropertyChangedCallback)OnValueChanged));
        public static readonly DependencyProperty UserUnitProperty =
            DependencyProperty.Register("UserUnit", typeof(string), typeof(ValueView),
                new FrameworkPropertyMetadata(
                    null, OnUserUnitChanged));
        static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ValueView)d).OnValueChanged(e.NewValue as FixedUnitValue);
        }

        public string UserUnit
        {
            get { return (string)GetValue(UserUnitProperty); }
            set { SetValue(UserUnitProperty, value); }
        }

        private static void OnUserUnitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ValueView)d).OnUserUnitChanged(e);
        }

        private void OnUserUnitChanged(DependencyPropertyChangedEventArgs e)
        {
            // Visibility depends only on whether UserUnit is empty, so only a switch between empty
            // and non-empty triggers an update; changing "m" to "kg" does not.
            if (string.IsNullOrEmpty(e.OldValue as string) != string.IsNullOrEmpty(e.NewValue as string))
            {
                UpdateControlVisibility();
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public FixedUnitValue Value
        {
            get { return (FixedUnitValue)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ValueView));
        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }
        /// <summary>
        /// Unhooks the previous value before storing the new one, so the old object no longer
        /// changes this control's visibility; a null on either side is simply skipped.
        /// </summary>
        protected virtual void OnValueChanged(FixedUnitValue value)
        {
            if (m_value != null)
            {
                m_value.QuantityChanged -= m_value_QuantityChanged;
            }

            m_value = value;

            if (m_value != null)
            {
                m_value.QuantityChanged += m_value_QuantityChanged;
            }

            UpdateBindings();
            UpdateControlVisibility();

            // The event is raised last, so handlers see the bindings and visibility already
            // updated for the new value.
            RaiseEvent(new RoutedEventArgs(ValueChangedEvent, this));
        }
        private TextBlock m_unitTextBlock;
        private ComboBox m_unitComboBox;
        private DoubleUpDown m_upDown;
        /// <summary>
        /// Holds the value whose QuantityChanged is subscribed, so the handler can be removed when
        /// Value changes again.
        /// </summary>
        private FixedUnitValue m_value;

        private void UpdateBindings()
        {
            if (m_upDown != null)
            {
                // Detaches from the previous value before the bindings are replaced; nothing
                // happens until the template has supplied the up-down part.
                m_upDown.DataContext = null;
                BindingOperations.ClearBinding(m_upDown, NumericUpDown<double?>.FormatStringProperty);
                BindingOperations.ClearBinding(m_upDown, UpDownBase<double?>.ValueProperty);

                // DecimalPlaces becomes a numeric format string, so 3 gives "F3"; the invariant
                // culture makes the pattern the same in every locale.
                Binding decimalPlacesBinding = new Binding("DecimalPlaces")
                {
                    StringFormat = "F{0}",
                    Mode = BindingMode.OneWay,
                    ConverterCulture = CultureInfo.InvariantCulture,
                };
                BindingOperations.SetBinding(m_upDown, NumericUpDown<double?>.FormatStringProperty, decimalPlacesBinding);

                Binding contentsBinding = new Binding("Contents");
                // PropertyChanged pushes each edit to Contents at once instead of waiting for
                // focus loss.
                contentsBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                BindingOperations.SetBinding(m_upDown, UpDownBase<double?>.ValueProperty, contentsBinding);

                // DataContext is set last, so both relative paths resolve against the new value; a
                // null value leaves them unresolved.
                m_upDown.DataContext = m_value;
            }
        }

        void m_value_QuantityChanged(object sender, EventArgs eventArgs)
        {
            UpdateControlVisibility();
        }

        /// <summary>
        /// Does nothing when Value is null, which leaves the earlier visibility in place. The combo
        /// box shows only for an instance of the Value type whose quantity is not None. The text
        /// block needs a non-empty UserUnit, and either a value that is neither Value nor
        /// VariableQuantityValue or a quantity of None. For example, a Value with Quantity.None and
        /// UserUnit "rpm" shows the text block and collapses the combo box.
        /// </summary>
        private void UpdateControlVisibility()
        {
            FixedUnitValue value = Value;

            if (value != null)
            {
                bool isUnitValue = value is Value;
                bool isVariableValue = value is VariableQuantityValue;

                if (m_unitComboBox != null)
                {
                    m_unitComboBox.Visibility = isUnitValue && value.Quantity != Quantity.None ? Visibility.Visible : Visibility.Collapsed;
                }

                if (m_unitTextBlock != null)
                {
                    m_unitTextBlock.Visibility = !string.IsNullOrEmpty(UserUnit) && (!isVariableValue && !isUnitValue || value.Quantity == Quantity.None) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static ValueView()
        {
            // Points the default style key at ValueView, so the theme style that supplies the
            // PART_ template is applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ValueView), new FrameworkPropertyMetadata(typeof(ValueView)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The up-down part is fetched with as and the others with casts, so a missing part
            // yields null and is skipped later, but a text block or combo box part of the wrong
            // type throws here.
            m_upDown = GetTemplateChild("PART_ContentsDoubleUpDown") as DoubleUpDown;
            m_unitTextBlock = (TextBlock)GetTemplateChild("PART_UnitTextBlock");
            m_unitComboBox = (ComboBox)GetTemplateChild("PART_UnitComboBox");

            // These steps repeat here because Value may have been set before the template existed,
            // when every part was still null.
            UpdateBindings();
            UpdateControlVisibility();
        }
    }
}
