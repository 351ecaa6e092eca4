/*
 * An integer spinner control. Value, Minimum and Maximum are dependency properties that bind
 * two-way by default, the Value setter clamps into the current range, and the increase and
 * decrease handlers step Value by one inside it. A change in the stored Value raises the
 * ValueChanged event through the property's change callback. The constructor sets the control as
 * its own DataContext, so bindings with no explicit source inside it resolve against these
 * properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Ixnetix
{
    /// <summary>
    /// Interaction logic for NumericUpDown.xaml
    /// </summary>
    public partial class NumericUpDown : UserControl
    {
        /// <summary>
        /// WPF calls the change callback only when the stored value really changes, so ValueChanged
        /// does not fire when a set leaves Value unchanged.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                name: "Value",
                propertyType: typeof(int),
                ownerType: typeof(NumericUpDown),
                typeMetadata: new FrameworkPropertyMetadata(
                    defaultValue: 0,
                    flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    // A static callback, so no table outside the control holds on to it.
                    propertyChangedCallback: (d, e) => ((NumericUpDown)d).ValueChanged?.Invoke(d, EventArgs.Empty)));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(
                name: "Maximum",
                propertyType: typeof(int),
                ownerType: typeof(NumericUpDown),
                typeMetadata: new FrameworkPropertyMetadata(
                    defaultValue: 0,
                    flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(
                name: "Minimum",
                propertyType: typeof(int),
                ownerType: typeof(NumericUpDown),
                typeMetadata: new FrameworkPropertyMetadata(
                    defaultValue: 0,
                    flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public event EventHandler ValueChanged;

        public int Maximum
        {
            get => (int)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public int Minimum
        {
            get => (int)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>
        /// The setter clamps into Minimum..Maximum: with the range -100..100, setting 150 stores
        /// 100 and setting -150 stores -100.
        /// </summary>
        public int Value
        {
            get => (int)GetValue(ValueProperty);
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
        /// Value is set while Minimum and Maximum still hold their default of 0, so 0 passes the
        /// clamp unchanged; the range -100..100 is applied afterwards.
        /// </summary>
        public NumericUpDown()
        {
            InitializeComponent();

            DataContext = this;
            Value = 0;
            Minimum = -100;
            Maximum = 100;
        }

        /// <summary>
        /// The bounds check comes before the increment, so pressing at the maximum leaves Value as
        /// it is and raises no ValueChanged; DecreaseValue does the same at the minimum.
        /// </summary>
        private void IncreaseValue(object sender, RoutedEventArgs e)
        {
            if (Value < Maximum)
            {
                Value++;
            }
        }

        private void DecreaseValue(object sender, RoutedEventArgs e)
        {
            if (Value > Minimum)
            {
                Value--;
            }
        }
    }
}
