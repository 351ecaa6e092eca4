/*
 * Waits for one key press, stores it in pressedKey and closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Input;

namespace Ixnetix
{
  /// <summary>
  /// Логика взаимодействия для DialogKeyChange.xaml
  /// </summary>
  public partial class DialogKeyChange
  {
    /// <summary>
    /// Stays Key.A if the dialog closes without any key press.
    /// </summary>
    public Key pressedKey = Key.A;

    public DialogKeyChange()
    {
      InitializeComponent();
    }

    void TextBlock_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      pressedKey = e.Key;

      DialogResult = true;

      Close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
    }
  }
}
