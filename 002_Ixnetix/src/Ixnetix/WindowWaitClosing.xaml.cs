using System.Windows;

namespace Ixnetix
{
    /// <summary>
    /// Shown by Window_Closing over the main window while it reports the printed labels and waits
    /// for its threads. It is never closed: the process exits under it.
    /// </summary>
    public partial class WindowWaitClosing : Window
    {
        public WindowWaitClosing()
        {
            InitializeComponent();
        }
    }
}
