// Stand-in for the Notification.Wpf toast library, which is not served. It has only the members
// that MyCellPro calls: the title and message are shown in a small topmost window at the corner of
// the screen that closes itself after a few seconds or on a click.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Notification.Wpf
{
    public enum NotificationType
    {
        Information,
        Success
    }

    public class NotificationContent
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public NotificationType Type { get; set; }
    }

    public class NotificationManager
    {
        /// <summary>
        /// Must be called on the UI thread. The window closes after expirationTime (5 s when null),
        /// or on a click when closeOnClick is set. areaName and showCloseButton are accepted and
        /// not used: there is only the screen corner, and a click already closes the window.
        /// </summary>
        public void Show(NotificationContent content, string areaName, TimeSpan? expirationTime, Action onClick, Action onClose, bool closeOnClick, bool showCloseButton)
        {
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = content.Title, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(new TextBlock { Text = content.Message, TextWrapping = TextWrapping.Wrap });

            var window = new Window
            {
                Content = panel,
                Width = 360,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true
            };
            var timer = new DispatcherTimer { Interval = expirationTime ?? TimeSpan.FromSeconds(5) };
            timer.Tick += (sender, args) => window.Close();
            window.Loaded += (sender, args) =>
            {
                // The height is known only after layout, so the window is moved to the bottom
                // right corner of the work area here.
                Rect area = SystemParameters.WorkArea;
                window.Left = area.Right - window.ActualWidth - 10;
                window.Top = area.Bottom - window.ActualHeight - 10;
            };
            window.MouseLeftButtonUp += (sender, args) =>
            {
                onClick?.Invoke();
                if (closeOnClick)
                {
                    window.Close();
                }
            };
            window.Closed += (sender, args) =>
            {
                timer.Stop();
                onClose?.Invoke();
            };
            window.Show();
            timer.Start();
        }
    }
}
