/*
 * Shows a settings panel docked to the right edge of the MainWindow it is given, and moves values
 * between its controls and SettingsService.Instance.Current. reloadSettings fills the controls
 * from the settings and shows or hides the marketplace-specific options according to point.mode.
 * While it does so it clears flagIsLoadedAndApplyEvents, so the change handlers it triggers return
 * without writing back. After that, the checkboxes, the font-size control, the radio buttons and
 * the minimal-value box write the user's changes into the current settings, and only the reset
 * button calls Save. Window_Closing clears point.windowSettings and drops the LocationChanged
 * subscription made in the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ixnetix
{
    /// <summary>
    /// Interaction logic for WindowSettings.xaml
    /// </summary>
    public partial class WindowSettings : Window
    {
        /// <summary>
        /// The owning main window: its position and size place this window, its mode picks which
        /// options are shown, and its windowSettings field is cleared when this window closes.
        /// </summary>
        MainWindow point;
        /// <summary>
        /// False while reloadSettings or the reset button fill controls from settings, and every
        /// handler that checks it then returns at once, so programmatic updates are not written
        /// back. It starts false and first becomes true at the end of reloadSettings, which runs on
        /// Window_Loaded.
        /// </summary>
        private bool flagIsLoadedAndApplyEvents = false;
        public WindowSettings(MainWindow point)
        {
            InitializeComponent();
            this.point = point;
            // Docks this window against the main window's right edge: with the main window at Left
            // 100 and Width 800, this one opens at Left 900 with the same Top and Height.
            Left = point.Left + point.Width;
            Top = point.Top;
            Height = point.Height;
            // Only moves are followed, until Window_Closing; Height is copied once here.
            point.LocationChanged += Point_LocationChanged;
        }
        /// <summary>
        /// Keeps the docking when the main window moves; a change of its width alone does not raise
        /// LocationChanged, so it is not followed.
        /// </summary>
        private void Point_LocationChanged(object sender, EventArgs e)
        {
            Left = point.Left + point.Width;
            Top = point.Top;
        }

     
        /// <summary>
        /// Checked and Unchecked share one body: both read IsChecked after the change and store it,
        /// so either event writes the current state. The other checkbox pairs below follow the same
        /// pattern.
        /// </summary>
        private void checkbox_OZONPrintDefice_Checked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.IsCheckPrintOzonAfterDefice = v;
        }

        private void checkbox_OZONPrintDefice_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.IsCheckPrintOzonAfterDefice = v;
        }

        /// <summary>
        /// Filters typing into the minimal-value box. Ctrl+V is handled here instead of by the
        /// TextBox: clipboard text that int.Parse accepts, such as " 42 ", replaces the whole box
        /// as "42", and anything else, including a number too large for int, replaces it with "0".
        /// </summary>
        private void textBox_WBMinimalValue_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            int keyValue = (int)e.Key;
            if(e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                // Only text on the clipboard is taken; Ctrl+V with no text falls through to the
                // key filter below.
                if(e.Key == Key.V && Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    try
                    {
                        int v = int.Parse(text);
                        (sender as TextBox).Text = v.ToString();
                    }
                    catch
                    {
                        (sender as TextBox).Text = 0.ToString();
                    }
                    // Marking the event handled stops the TextBox's own paste, which would insert
                    // the raw clipboard text.
                    e.Handled = true;
                }
            }

            // The listed key codes and Ctrl+C reach the TextBox; any other key is swallowed, and
            // text that is not an int is first reset to "0". Shift turns the top-row digits into
            // symbols, so those pass only without it.
            if (keyValue >= 74 && keyValue <= 83 || (keyValue >= 34 && keyValue <= 43 && !e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift)) || keyValue == 32 || keyValue == 2 || (keyValue >= 23 && keyValue <= 26) || ((e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) && e.Key == Key.C))
            {

            }
            else
            {
                try
                {
                    // The parse result is ignored; the call only detects text that is not an int
                    // so that it can be reset.
                    int.Parse((sender as TextBox).Text);
                }
                catch
                {
                    (sender as TextBox).Text = "0";
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// An emptied box becomes "0"; that assignment raises TextChanged again, which then stops
        /// because the text is no longer empty.
        /// </summary>
        private void textBox_WBMinimalValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            if(textBox_WBMinimalValue.Text=="")
                (sender as TextBox).Text = "0";
        }

        private void checkbox_WBMinimalValue_Checked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.IsCheckPrintWBMinimalValue = v;
        }

        private void checkbox_WBMinimalValue_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.IsCheckPrintWBMinimalValue = v;
        }

        /// <summary>
        /// Clears the main window's reference before closing; Window_Closing, raised by Close,
        /// clears it again and unsubscribes.
        /// </summary>
        private void button_close_Click(object sender, RoutedEventArgs e)
        {
            point.windowSettings = null;
            Close();
        }

        /// <summary>
        /// Refills the controls from SettingsService.Instance.Current. The flag is cleared first
        /// because setting IsChecked, Value and Text raises the change handlers, which would
        /// otherwise write the same values back or, for the IsCheckNewAutomationUI handler, call
        /// reloadSettings again.
        /// </summary>
        void reloadSettings()
        {
            flagIsLoadedAndApplyEvents = false;
            // The mode-specific controls are collapsed first so that only those the switch shows
            // again stay visible; YANDEX, YANDEX_PARTNER and any other mode show none of them.
            textbox_AdditionalSettings.Visibility = Visibility.Collapsed;
            checkbox_OZONPrintDefice.Visibility = Visibility.Collapsed;
            checkbox_OZONRecomendation.Visibility = Visibility.Collapsed;
            checkbox_WBRepeatNumberPrint.Visibility = Visibility.Collapsed;
            checkbox_IsCheckNewAutomationUI.Visibility = Visibility.Collapsed;

            switch (point.mode)
            {
                case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
                    textbox_AdditionalSettings.Visibility = Visibility.Visible;
                    checkbox_WBRepeatNumberPrint.Visibility = Visibility.Visible;
                    checkbox_IsCheckNewAutomationUI.Visibility = Visibility.Visible;
                    break;
                case MARKETPLACE_MODE.OZON:
                    checkbox_OZONRecomendation.Visibility = Visibility.Visible;
                    textbox_AdditionalSettings.Visibility = Visibility.Visible;
                    checkbox_OZONPrintDefice.Visibility = Visibility.Visible;
                    checkbox_WBRepeatNumberPrint.Visibility = Visibility.Visible;
                    break;
                case MARKETPLACE_MODE.YANDEX:
                    break;
                case MARKETPLACE_MODE.YANDEX_PARTNER:
                    break;
            }
            checkbox_OZONPrintDefice.IsChecked = SettingsService.Instance.Current.IsCheckPrintOzonAfterDefice;
            checkbox_OZONRecomendation.IsChecked = SettingsService.Instance.Current.IsCheckPrintOzonRecomendation;
            checkbox_IsCheckNewAutomationUI.IsChecked = SettingsService.Instance.Current.IsCheckNewOcrUIAutomationWatch;
            checkbox_WBMinimalValue.IsChecked = SettingsService.Instance.Current.IsCheckPrintWBMinimalValue;
            checkbox_WBRepeatNumberPrint.IsChecked = SettingsService.Instance.Current.WBRepeatNumberPrint;
            checkbox_NoPrintWhileAutoScan.IsChecked = SettingsService.Instance.Current.NoPrintWhileAutoScan;
            checkBox_soundOnOff.IsChecked = SettingsService.Instance.Current.OffSound;
            checkbox_printCheck.IsChecked = SettingsService.Instance.Current.FlagPrinterCheck;
            checkbox_printUnderline.IsChecked = SettingsService.Instance.Current.FlagPrintUnderline;

            numericUpDown_fontSizeCaption.Value = SettingsService.Instance.Current.FontSizeCaption;
            // The design options are usable only when FirmCaptionUnlock is true; the status box
            // then reads unlocked on green, otherwise locked on red.
            if (SettingsService.Instance.Current.FirmCaptionUnlock == true)
            {
                checkbox_printDate.IsEnabled = true;
                checkbox_printDate.IsChecked = SettingsService.Instance.Current.FirmCaptionPrintDate;
                textbox_addSettingsIsActive.Text = "Разблокировано";
                textbox_addSettingsIsActive.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 255, 200));
                // Enabling comes before SetRadioButtonChecked because that method skips a disabled
                // button.
                SetRadioButtonsEnabled(true);
                SetRadioButtonChecked(SettingsService.Instance.Current.Fon);
                numericUpDown_fontSizeCaption.IsEnabled = true;
            }
            else
            {
                // Selects RadioButton_0 before the buttons are disabled, for the same reason; if
                // an earlier reload already disabled them, this call changes nothing. The stored
                // Fon value is not read in this branch.
                SetRadioButtonChecked(0);
                textbox_addSettingsIsActive.Text = "Заблокировано";
                textbox_addSettingsIsActive.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 200, 200));
                SetRadioButtonsEnabled(false);
                checkbox_printDate.IsEnabled = false;
                numericUpDown_fontSizeCaption.IsEnabled = false;
            }
            // Writing Text raises TextChanged while the flag is still false, so that handler
            // returns without acting.
            textBox_WBMinimalValue.Text = SettingsService.Instance.Current.WBMinimalValue.ToString();
            // From here on, user changes are written to the settings.
            flagIsLoadedAndApplyEvents = true;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            reloadSettings();
        }

        /// <summary>
        /// Stores the box's number when focus leaves, without the flag check. Text that
        /// Convert.ToInt32 rejects, such as a value above int.MaxValue, leaves WBMinimalValue
        /// unchanged and shows the text together with the exception.
        /// </summary>
        private void textBox_WBMinimalValue_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                SettingsService.Instance.Current.WBMinimalValue = Convert.ToInt32(textBox_WBMinimalValue.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Возникла ошибка при записи минимального значения. Значение поля " + textBox_WBMinimalValue.Text + ".\nException: " + ex.ToString());
            }
        }

        private void checkbox_WBRepeatNumberPrint_Checked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.WBRepeatNumberPrint = v;
        }

        private void checkbox_WBRepeatNumberPrint_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.WBRepeatNumberPrint = v;
        }

        private void checkbox_NoPrintWhileAutoScan_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.NoPrintWhileAutoScan = v;
        }

        private void checkbox_NoPrintWhileAutoScan_Checked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.NoPrintWhileAutoScan = v;
        }

        /// <summary>
        /// Checked means sound is off, so a sound already playing is stopped at once; unchecking
        /// does not start any sound.
        /// </summary>
        private void checkBox_soundOnOff_Checked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.OffSound = v;
            MusicPlayer.Instance.StopSound();
        }

        private void checkBox_soundOnOff_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.OffSound = v;
        }

        private void checkbox_printDate_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.FirmCaptionPrintDate = v;
        }

        private void checkbox_printDate_Checked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.FirmCaptionPrintDate = v;
        }


        /// <summary>
        /// Stores the selected background number, taken from the button's name. Unlike the checkbox
        /// handlers it has no flag check, so when it is raised for a button checked by
        /// reloadSettings through SetRadioButtonChecked, it also writes Fon.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                string radioButtonName = radioButton.Name;
                int radioButtonNumber = GetRadioButtonIndex(radioButtonName);

                SettingsService.Instance.Current.Fon = radioButtonNumber;
            }
        }

        /// <summary>
        /// Parses the number after the "RadioButton_" prefix: "RadioButton_7" gives 7, while a name
        /// without the prefix or with a non-numeric tail, such as "RadioButton_x", gives 0.
        /// </summary>
        private int GetRadioButtonIndex(string radioButtonName)
        {
            if (radioButtonName.StartsWith("RadioButton_") &&
                int.TryParse(radioButtonName.Substring("RadioButton_".Length), out int index))
            {
                return index;
            }
            return 0;
        }
        /// <summary>
        /// Looks the button up by its XAML name; a number with no matching RadioButton, or a
        /// disabled button, leaves the selection as it is.
        /// </summary>
        public void SetRadioButtonChecked(int number)
        {
            string radioButtonName = $"RadioButton_{number}";
            if (FindName(radioButtonName) is RadioButton radioButton)
            {
                if (radioButton.IsEnabled)
                {
                    radioButton.IsChecked = true;
                }
            }
        }
        public void SetRadioButtonsEnabled(bool isEnabled)
        {
            // Covers the names RadioButton_0 through RadioButton_11; a name that finds no
            // RadioButton is skipped.
            for (int i = 0; i <= 11; i++)
            {
                string radioButtonName = $"RadioButton_{i}";
                if (FindName(radioButtonName) is RadioButton radioButton)
                {
                    radioButton.IsEnabled = isEnabled;
                }
            }
        }
        /// <summary>
        /// Same parsing as GetRadioButtonIndex with the "Image_" prefix; an unmatched name yields
        /// 0.
        /// </summary>
        private int GetImageIndex(string imageName)
        {
            if (imageName.StartsWith("Image_") &&
                int.TryParse(imageName.Substring("Image_".Length), out int index))
            {
                return index;
            }
            return 0;
        }
        /// <summary>
        /// Clicking a preview picture selects the radio button with the same number, so "Image_3"
        /// selects RadioButton_3; while the options are locked the buttons are disabled and the
        /// click changes nothing.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            int numberImage = GetImageIndex((sender as Image).Name);
            SetRadioButtonChecked(numberImage);
        }

        private void checkbox_printCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.FlagPrinterCheck = v;
        }

        private void checkbox_printCheck_Checked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.FlagPrinterCheck = v;
        }

        /// <summary>
        /// Runs on every close, including the one from button_close_Click. Removing the handler
        /// stops the main window's LocationChanged event from reaching this closed window and
        /// keeping it referenced.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            point.windowSettings = null;
            point.LocationChanged -= Point_LocationChanged;
        }

        private void checkbox_printUnderline_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.FlagPrintUnderline = v;
        }

        private void checkbox_printUnderline_Checked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.FlagPrintUnderline = v;
        }

        private void checkbox_OZONRecomendation_Checked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.IsCheckPrintOzonRecomendation = v;
        }

        private void checkbox_OZONRecomendation_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.IsCheckPrintOzonRecomendation = v;
        }

        /// <summary>
        /// Writes default values, saves them and refills the form. The flag is cleared first;
        /// reloadSettings clears it again and sets it back at its end.
        /// </summary>
        private void button_resetSettings_Click(object sender, RoutedEventArgs e)
        {
            flagIsLoadedAndApplyEvents = false;
            SettingsService.Instance.Current.FlagPrinterCheck = true;
            SettingsService.Instance.Current.IsCheckNewOcrUIAutomationWatch = false;
            SettingsService.Instance.Current.IsCheckPrintOzonRecomendation = false;
            SettingsService.Instance.Current.FlagPrintUnderline = true;
            SettingsService.Instance.Current.FlagPrinterCheck = true;
            SettingsService.Instance.Current.Fon = 0;
            SettingsService.Instance.Current.FirmCaptionPrintDate = false;
            SettingsService.Instance.Current.OffSound = false;
            SettingsService.Instance.Current.NoPrintWhileAutoScan = false;
            SettingsService.Instance.Current.WBRepeatNumberPrint = false;
            SettingsService.Instance.Current.WBMinimalValue = 200;
            SettingsService.Instance.Current.IsCheckPrintWBMinimalValue = false;
            SettingsService.Instance.Current.IsCheckPrintOzonAfterDefice = false;
            // This later assignment is the one that holds, so WBRepeatNumberPrint is true after a
            // reset.
            SettingsService.Instance.Current.WBRepeatNumberPrint = true;
            SettingsService.Instance.Current.FontSizeCaption = 6;
            // The only Save call in this window; the other handlers only change
            // SettingsService.Instance.Current.
            SettingsService.Instance.Save();
            // Reloading shows the defaults; with FirmCaptionUnlock true it also checks
            // RadioButton_0, which matches Fon 0.
            reloadSettings();
        }

        /// <summary>
        /// The value is read from the control rather than from the event arguments.
        /// </summary>
        private void numericUpDown_fontSizeCaption_ValueChanged(object sender, EventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            int v = numericUpDown_fontSizeCaption.Value;
            SettingsService.Instance.Current.FontSizeCaption = v;
        }

        /// <summary>
        /// After storing the choice, the whole form is reloaded from settings; reloadSettings keeps
        /// the flag off while it refills, so the handlers it triggers do not write back.
        /// </summary>
        private void checkbox_IsCheckNewAutomationUI_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!flagIsLoadedAndApplyEvents)
                return;
            bool v = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.IsCheckNewOcrUIAutomationWatch = v;
            reloadSettings();
        }
    }
}
