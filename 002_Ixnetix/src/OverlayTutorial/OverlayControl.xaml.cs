/*
 * Highlights one element for a tutorial step by dimming the window around it with four fade grids,
 * and shows a separate message window beside the host window. The target is raised to z-index 50
 * and disabled while highlighted, and its old z-index is saved so that reset can restore it.
 * PositionOverlay always calls reset first, so only one element is ever highlighted at a time.
 * Next and Prev clicks are not handled here; they go out through the message window's own
 * delegates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OverlayTutorial
{
  /// <summary>
  /// Логика взаимодействия для OverlayControl.xaml
  /// </summary>
  public partial class OverlayControl
  {
    /// <summary>
    /// One message window is created per control and reused; reset hides it, and it is shown again
    /// for each step.
    /// </summary>
    public OverlayTutorialMessage overlayMessageWindow = new OverlayTutorialMessage();
    public delegate void nextStepDelegate();
    public nextStepDelegate nextStep;
    public nextStepDelegate prevStep;

    /// <summary>
    /// Holds the highlighted element's original z-index between PositionOverlay and reset.
    /// </summary>
    private int _zindex;

    UIElement currentElement;

    public OverlayControl()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Undoes a highlight and hides the overlay, the message window and both step buttons. Zero
    /// margins and NaN sizes return the fade grids to the sizes their layout gives them. The
    /// element is re-enabled with true rather than its earlier IsEnabled value.
    /// </summary>
    public void reset ()
    {
      if (currentElement != null)
      {
        Panel.SetZIndex(currentElement, _zindex);
        _zindex = 0;
        currentElement.IsEnabled = true;
        currentElement = null;
      }

      grid_bottomFade.Margin = new Thickness(0, 0, 0, 0);
      grid_rightFade.Margin = new Thickness(0, 0, 0, 0);
      grid_leftFade.Margin = new Thickness(0, 0, 0, 0);
      grid_topFade.Margin = new Thickness(0, 0, 0, 0);

      grid_topFade.Height = double.NaN;
      grid_leftFade.Width = double.NaN;
      grid_rightFade.Width = double.NaN;

      Visibility = Visibility.Hidden;
      overlayMessageWindow.button_next.Visibility = Visibility.Collapsed;
      overlayMessageWindow.button_prev.Visibility = Visibility.Collapsed;
      overlayMessageWindow.Hide();
    }

    /// <summary>
    /// устанавливает и позиционирует окно
    /// </summary>
    /// <param name="targetElement">элемент над которым будет затемнение</param>
    /// <param name="text">текст окна</param>
    /// <param name="needNextButton">показать кнопку далее</param>
    /// <param name="needPrevButton">показать кнопку назад</param>
    public void PositionOverlay(UIElement targetElement, string text, bool needNextButton = true, bool needPrevButton = true, bool needSkip=false)
    {
      reset();

      overlayMessageWindow.textBox_message.Text = text;

      // A skip step only stores the text: the overlay and message window stay hidden with no
      // buttons.
      if (needSkip)
      {
        return;
      }

      // With no target, the dimming is shown at its reset sizes and the message window is shown
      // with it.
      if (targetElement == null)
      {
        reset();

        this.Visibility = Visibility.Visible;

        if (needNextButton)
        {
          overlayMessageWindow.button_next.Visibility = Visibility.Visible;
        }

        if (needPrevButton)
        {
          overlayMessageWindow.button_prev.Visibility = Visibility.Visible;
        }

        overlayMessageWindow.Show();

        return;
      }

      currentElement = targetElement;
      _zindex = Panel.GetZIndex(currentElement);
      // 50 lifts the element above the fade grids, so it stays visible through the dimming.
      Panel.SetZIndex(currentElement, 50);
      currentElement.IsEnabled = false;

      Window window = Window.GetWindow(currentElement);

      if (window != null)
      {
        // The position is measured relative to the window's top left, so the fade sizes below
        // share that origin.
        var elementLocation = currentElement.TransformToAncestor(window).Transform(new Point(0, 0));

        double elementHeight = 0;
        double elementWidth = 0;

        // A UIElement that is not a FrameworkElement has no ActualWidth or ActualHeight here, so
        // the hole has zero size.
        if (currentElement is FrameworkElement fe)
        {
          elementHeight = fe.ActualHeight;
          elementWidth = fe.ActualWidth;
        }

        // Example: an 80×30 element at (100, 40) in a 600-wide window gives a left fade 100 wide
        // and a right fade starting at 180; top and bottom fades span 100 to 418 from the right,
        // with the top 40 high and the bottom starting at 70.
        grid_leftFade.Width = elementLocation.X;

        grid_rightFade.Margin = new Thickness(elementLocation.X + elementWidth, 0, 0, 0);
        grid_topFade.Margin = new Thickness(
          elementLocation.X,
          0,
          window.ActualWidth - (elementLocation.X + elementWidth)-2,
          0);

        grid_topFade.Height = elementLocation.Y;
        grid_bottomFade.Margin = new Thickness(
          elementLocation.X,
          elementLocation.Y + elementHeight,
          window.ActualWidth - (elementLocation.X + elementWidth)-2,
          0);

        this.Visibility = Visibility.Visible;

        if (needNextButton)
        {
          overlayMessageWindow.button_next.Visibility = Visibility.Visible;
        }

        if (needPrevButton)
        {
          overlayMessageWindow.button_prev.Visibility = Visibility.Visible;
        }

        overlayMessageWindow.Show();

        return;
      }
      
      // Reached when the element is in no window; currentElement is already set, so the next reset
      // still restores it.
      MessageBox.Show(string.Format("Ошибка в OverlayControl - в указанном объекте ({0}) отсутствует Window, невозможно корректно определить размеры.", currentElement));
    }


    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // Ties the message window to the host window once this control has loaded and can find it.
      overlayMessageWindow.SetAttachedWindow(Window.GetWindow(this));
    }
  }
}
