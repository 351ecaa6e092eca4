/*
 * A WPF spin control that holds a double clamped between Minimum and Maximum. Its up and down
 * click handlers change the value by Step and round it to one decimal place. A property-descriptor
 * hook raises ValueChanged whenever ValueProperty changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Ixnetix
{
    /// <summary>
    /// The double-valued twin of NumericUpDown, for the recognition interval in seconds. The
    /// buttons step by 0.1 and round to one decimal place, so 0.6 + 0.1 gives 0.7.
    /// </summary>
    public partial class NumericUpDownDouble : UserControl
    {
        const double Step = 0.1;

        /// <summary>
        /// Both Value and the two limits bind two-way by default, so a binding writes edits back to
        /// its source without setting Mode.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                name: "Value",
                propertyType: typeof(double),
                ownerType: typeof(NumericUpDownDouble),
                typeMetadata: new FrameworkPropertyMetadata(
                    defaultValue: 0.0,
                    flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// The 0.0 default for Maximum and Minimum is replaced in the constructor before Value is
        /// first set.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(
                name: "Maximum",
                propertyType: typeof(double),
                ownerType: typeof(NumericUpDownDouble),
                typeMetadata: new FrameworkPropertyMetadata(
                    defaultValue: 0.0,
                    flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(
                name: "Minimum",
                propertyType: typeof(double),
                ownerType: typeof(NumericUpDownDouble),
                typeMetadata: new FrameworkPropertyMetadata(
                    defaultValue: 0.0,
                    flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public event EventHandler ValueChanged;

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            // Maximum is checked first, so a value that is both too high and too low (when Minimum
            // > Maximum) gets Maximum. Examples with the 0.6–1.0 range: 1.2 is stored as 1.0, 0.5
            // is stored as 0.6, and 0.8 is kept.
            set
            {
                if (value > Maximum)
                {
                    SetValue(ValueProperty, Maximum);
                }
                else if (value < Minimum)
                {
                    SetValue(ValueProperty, Minimum);
                }
                else
                {
                    SetValue(ValueProperty, value);
                }
            }
        }

        /// <summary>
        /// The range is the one readConfig accepts for the interval, 0.6 to 1.0 seconds.
        /// </summary>
        public NumericUpDownDouble()
        {
            InitializeComponent();

            // Bindings in the control's own XAML that name no source resolve against the control's
            // own properties.
            DataContext = this;
            // The limits must be set before Value. While both limits are still 0.0, the clamp
            // would turn Value = 1.0 into 0.0.
            Maximum = 1.0;
            Minimum = 0.6;
            Value = 1.0;
            // The hook is attached after the initial Value is set, so construction does not raise
            // ValueChanged. Any later change to ValueProperty does raise it, whether through the
            // setter or through a binding.
            DependencyPropertyDescriptor
                .FromProperty(NumericUpDownDouble.ValueProperty, typeof(NumericUpDownDouble))
                .AddValueChanged(this, (sender, args) => ValueChanged?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// The guard stops stepping at Maximum. Rounding keeps the sums exact to one place. For
        /// example, 0.9 + 0.1 rounds to 1.0, which then equals Maximum and blocks the next click.
        /// </summary>
        private void IncreaseValue(object sender, RoutedEventArgs e)
        {
            if (Value < Maximum)
            {
                Value = Math.Round(Value + Step, 1);
            }
        }

        /// <summary>
        /// Mirrors IncreaseValue: 0.7 − 0.1 rounds to 0.6, which equals Minimum and blocks further
        /// decreases.
        /// </summary>
        private void DecreaseValue(object sender, RoutedEventArgs e)
        {
            if (Value > Minimum)
            {
                Value = Math.Round(Value - Step, 1);
            }
        }
    }
}
