/*
 * WPF window that pins itself to the primary screen's top-right corner and appends each logged
 * text as a new line.
 */
using System.Windows;

namespace Ixnetix
{
    public partial class WindowLog : Window
    {
        public WindowLog()
        {
            InitializeComponent();

            double screenW = SystemParameters.PrimaryScreenWidth;
            double winW = Width;

            // Width comes from XAML, so InitializeComponent must run first; a 1920-wide screen and
            // a 400-wide window give Left 1520.
            Left = screenW - winW;
            Top = 0;
        }

        public void log (string text)
        {
            // Copies the whole existing text on every call, so each append costs more as the log
            // grows.
            textLog.Text = textLog.Text + text + "\n";
        }
    }
}
