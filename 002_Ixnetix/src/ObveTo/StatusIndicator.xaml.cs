/*
 * Shows an on/off status dot, where the IsActive dependency property drives a fill brush, a glow
 * element's visibility and a tooltip. Every change to IsActive goes through the static change
 * callback, which refreshes all three on that instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObveTo
{
    /// <summary>
    /// Логика взаимодействия для StatusIndicator.xaml
    /// </summary>
    public partial class StatusIndicator : UserControl
    {
        public StatusIndicator()
        {
            InitializeComponent();
            // The change callback runs only when IsActive's value changes, so the default false
            // never triggers it; these calls give the brush and tooltip their off-state values at
            // construction, while glow visibility is not set here.
            UpdateBrush();
            UpdateTooltip();
        }

        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(
                "IsActive",
                typeof(bool),
                typeof(StatusIndicator),
                new PropertyMetadata(false, OnIsActiveChanged));

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        /// <summary>
        /// The callback is static and shared by all instances, so it casts the sender back to this
        /// control before refreshing its brush, glow and tooltip.
        /// </summary>
        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var indicator = d as StatusIndicator;
            if (indicator != null)
            {
                indicator.UpdateBrush();
                indicator.UpdateGlowVisibility();
                indicator.UpdateTooltip();
            }
        }

        private void UpdateTooltip()
        {
            this.ToolTip = IsActive ? "Онлайн" : "Оффлайн";
        }

        private void UpdateBrush()
        {
            // Gray is only the registered default of IndicatorBrush; the constructor replaces it
            // with LimeGreen or IndianRed as a local value.
            IndicatorBrush = IsActive ? Brushes.LimeGreen : Brushes.IndianRed;
        }

        private void UpdateGlowVisibility()
        {
            Glow.Visibility = IsActive ? Visibility.Visible : Visibility.Collapsed;
        }
        // Кисть, которой будет заливаться ядро
        public static readonly DependencyProperty IndicatorBrushProperty =
            DependencyProperty.Register(
                "IndicatorBrush",
                typeof(Brush),
                typeof(StatusIndicator),
                new PropertyMetadata(Brushes.Gray));

        public Brush IndicatorBrush
        {
            get { return (Brush)GetValue(IndicatorBrushProperty); }
            set { SetValue(IndicatorBrushProperty, value); }
        }
    }
}
