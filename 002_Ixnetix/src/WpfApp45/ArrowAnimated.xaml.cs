/*
 * Draws a red downward arrow on a canvas and bounces it up and down forever. The shape and its
 * animation are rebuilt from the canvas's current size each time UpdateArrowAndAnimation runs, so
 * a resize keeps the arrow scaled to the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace WpfApp45
{
    public partial class ArrowAnimated : UserControl
    {
        private Polygon arrow;
        private Storyboard storyboard;

        public ArrowAnimated()
        {
            InitializeComponent();

            arrow = new Polygon()
            {
                Fill = Brushes.Red
            };
            // No layout has happened yet at this point, so the canvas size is 0 and the update
            // returns early. The arrow gets its points on a later call, such as from the
            // size-changed handler.
            canvas.Children.Add(arrow);

            UpdateArrowAndAnimation();
        }

        private void ArrowAnimatedSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateArrowAndAnimation();
        }

        public void UpdateArrowAndAnimation()
        {
            double w = canvas.ActualWidth;
            // The arrow uses half the canvas height. For example, a 100x200 canvas gives h 100,
            // headHeight 50, tailWidth 30, tailHeight 40 and headTip 10, so the tip sits at y 60.
            double h = canvas.ActualHeight / 2;
            if (w == 0 || h == 0) return;

            double headWidth = w;           // голова на всю ширину области
            double headHeight = h * 0.5;
            double tailWidth = headWidth * 0.3;
            double tailHeight = headHeight * 0.8;
            double headTip = headHeight - tailHeight;

            arrow.Points = new PointCollection
            {
                new Point(w / 2 - tailWidth / 2, 0),
                new Point(w / 2 + tailWidth / 2, 0),
                new Point(w / 2 + tailWidth / 2, tailHeight),
                new Point(w / 2 + headWidth / 2, tailHeight),
                new Point(w / 2, headHeight + headTip),
                new Point(w / 2 - headWidth / 2, tailHeight),
                new Point(w / 2 - tailWidth / 2, tailHeight)
            };

            Canvas.SetLeft(arrow, 0);
            Canvas.SetTop(arrow, 0);

            // Reusing one storyboard and clearing it keeps earlier animations from stacking on the
            // same property after each resize.
            if (storyboard != null)
            {
                storyboard.Stop();
                storyboard.Children.Clear();
            }
            else
            {
                storyboard = new Storyboard();
            }

            // One leg lasts 0.9 s, so a full down-and-back cycle takes 1.8 s. For a 200-high
            // canvas the drop is (200 - 50 - 10) / 2.3, about 60.9.
            var anim = new DoubleAnimation
            {
                From = 0,
                To = (canvas.ActualHeight - headHeight - headTip)/2.3,
                Duration = TimeSpan.FromSeconds(0.9), // скорость движения стрелки
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            Storyboard.SetTarget(anim, arrow);
            Storyboard.SetTargetProperty(anim, new PropertyPath("(Canvas.Top)"));
            storyboard.Children.Add(anim);

            storyboard.Begin();
        }
    }
}
