/*
 * Shows a tutorial message in a separate window kept next to the right edge of an attached window,
 * and passes its Next, Prev and close-tutorial clicks on through delegates. Closing the window is
 * always cancelled, so the same instance can be hidden and shown again. SetAttachedWindow must be
 * called before it is placed; OverlayControl does this when it loads.
 */
using System.Windows;

namespace OverlayTutorial
{
  /// <summary>
  /// Логика взаимодействия для OverlayTutorialMessage.xaml
  /// </summary>
  public partial class OverlayTutorialMessage
  {
    public delegate void nextStepDelegate();

    public nextStepDelegate nextStep;
    public nextStepDelegate prevStep;
    public nextStepDelegate forcedStopTutorial;

    Window attachedWindow;

    public OverlayTutorialMessage()
    {
      InitializeComponent();
      // Alpha 0 makes this background brush fully transparent.
      this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 35, 35, 35));
    }

    /// <summary>
    /// Handlers are removed from any earlier window first, so events from that window no longer
    /// move this one. Setting Owner keeps this window above its owner.
    /// </summary>
    public void SetAttachedWindow (Window window)
    {
      if (attachedWindow != null)
      {
        attachedWindow.LocationChanged -= AttachWindowLocationChanged;
        attachedWindow.Activated -= AttachWindowLocationActivated;
        attachedWindow = null;
      }
      
      attachedWindow = window;
      this.Owner = attachedWindow;
      attachedWindow.Activated += AttachWindowLocationActivated;
      attachedWindow.LocationChanged += AttachWindowLocationChanged;
      this.Top = attachedWindow.Top;
      // Left is the host's left plus its width, so this window sits against the host's right edge.
      this.Left = attachedWindow.Left + attachedWindow.Width;
    }

    private void AttachWindowLocationChanged(object sender, System.EventArgs e)
    {
      this.Top = attachedWindow.Top;
      this.Left = attachedWindow.Left + attachedWindow.Width;
    }

    private void AttachWindowLocationActivated(object sender, System.EventArgs e)
    {

    }

    private void button_next_Click(object sender, RoutedEventArgs e)
    {
      nextStep?.Invoke();
    }

    private void button_prev_Click(object sender, RoutedEventArgs e)
    {
      prevStep?.Invoke();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // Cancelling makes Close do nothing; the window is hidden instead.
      e.Cancel = true;
    }

    private void label_closeTutorial_Click(object sender, RoutedEventArgs e)
    {
      forcedStopTutorial?.Invoke();
    }
  }
}
