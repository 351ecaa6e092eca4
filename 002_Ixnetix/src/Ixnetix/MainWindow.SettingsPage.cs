/*
 * Settings-page half of the main window: it turns clicks, key presses and selection changes into
 * values in SettingsService.Instance.Current and redraws the parts of the UI that depend on them.
 * Choosing a marketplace runs through listView_marketplace_MouseLeftButtonUp,
 * updateMarketplaceChange and updateMarketplaceImage, which share the mode and WBDesktopCorrection
 * state. Most handlers do nothing until FormLoaded is true, and calibration and marketplace
 * changes are refused while flagRun is set. The barcode preview is rebuilt whenever its data or
 * type changes, and a few helpers cover AES decryption, building a multipart request body and
 * modal message boxes.
 */
using Ixnetix.Tools;
using static Ixnetix.MusicPlayer;
using Notification.Wpf;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ixnetix
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Decrypts an AES buffer into a string, using the UTF-8 bytes of Key as the key and a new
        /// 16-byte IV. Aes.Create uses CBC with PKCS7 padding by default, so a wrong key or damaged
        /// data usually fails with a CryptographicException while the final block is read.
        /// </summary>
        private string DecryptStringFromBytes_Aes(byte[] cipherText, string Key)
        {
            // Объявление строки для хранения расшифрованного текста.
            string plaintext = null;

            // Создание объекта Aes 
            // с указанным ключом и вектором инициализации.
            using (Aes aesAlg = Aes.Create())
            {
                // The UTF-8 encoding of Key must be 16, 24 or 32 bytes long, or the Key setter
                // throws. For example, 32 Latin characters give AES-256, and 16 Cyrillic
                // characters also give 32 bytes, because each one takes two bytes.
                aesAlg.Key = Encoding.UTF8.GetBytes(Key);
                aesAlg.IV = new byte[16];

                // Создание декриптора для выполнения преобразования потока.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Создание потоков, используемых для расшифровки.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    // Read mode decrypts lazily as the reader pulls bytes, so the whole plaintext
                    // is produced by ReadToEnd below.
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // StreamReader decodes the decrypted bytes as UTF-8 by default and detects
                        // a byte-order mark if one is present.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {

                            // Прочитать расшифрованные байты из расшифровывающего потока 
                            // и поместить их в строку.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }

            }

            return plaintext;
        }

        /// <summary>
        /// Settings window opened by button_settingsPrint_Click. It is null whenever that handler
        /// has closed it or has not opened it yet.
        /// </summary>
        public WindowSettings windowSettings;

        /// <summary>
        /// Stays false while the window first applies its controls, so handlers that check it do
        /// not write those startup values back into the settings.
        /// </summary>
        private bool FormLoaded = false;

        /// <summary>
        /// Bitmap passed to the calibration routines by button_calibrationWBDesktop_Click.
        /// </summary>
        private System.Drawing.Bitmap screenshot;

        /// <summary>
        /// True while automatic work is running. While it is set, calibration and marketplace
        /// switching are refused.
        /// </summary>
        private bool flagRun = false;

        /// <summary>
        /// Static reference to a MainWindow. Handlers here use it to reach comboBox_typeShtrih and
        /// as the owner of the calibration help dialog.
        /// </summary>
        public static MainWindow point;

        /// <summary>
        /// Returns true as soon as any UTF-16 code unit is above 127. For example, "Abc-1" gives
        /// false and "Ab?" with a Cyrillic letter gives true; an empty string gives false.
        /// </summary>
        private bool HasNonAsciiCharacters(string input)
        {
            foreach (char c in input)
            {
                if (c > 127)
                {
                    return true;
                }
            }
            return false;
        }

        private void textBox_shtrihData_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (FormLoaded)
            {
                TextBox textBox = sender as TextBox;
                string textChange = textBox.Text;
                // An emptied field only gets focus back and does not regenerate the preview. The
                // clearing done below re-enters this handler with empty text and lands here.
                if (textBox != null && textBox == textBox_shtrihData && textChange.Length == 0)
                {
                    textBox_shtrihData.Focus();
                }
                else if (point.comboBox_typeShtrih.SelectedIndex == 0 && HasNonAsciiCharacters(textChange))
                {
                    // Barcode type index 0 is treated as the ASCII-only barcode, so non-ASCII
                    // input is rejected with a modal message and then wiped.
                    MessageBoxNotification messageBoxNotification = new MessageBoxNotification("Информация", "Штрих код не поддерживает иные символы кроме ASII (английские буквы, цифры, символы). Используйте QR код.", MessageBoxButton.OK, SoundAssociation.notSound);
                    messageBoxNotification.Owner = this;
                    messageBoxNotification.ShowDialog();
                    textBox.Text = "";
                }
                else
                {
                    // When the "one value" option is on, the caption text box mirrors the data
                    // before the preview is rebuilt, so the preview uses both current values.
                    if (SettingsService.Instance.Current.FlagCheckBoxShtrihOneValueTextAndGenerate)
                    {
                        textBox_shtrihDataText.Text = textBox_shtrihData.Text;
                    }
                    regenerateBarCodePreview();
                }

            }
        }

        private void comboBox_typeShtrih_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Runs even before FormLoaded and does not call Save. It only updates the in-memory
            // setting and the preview.
            int selectedId = (sender as ComboBox).SelectedIndex;
            SettingsService.Instance.Current.ComboBoxTypeShtrih = selectedId;
            regenerateBarCodePreview();

        }

        /// <summary>
        /// Can be called from any thread. InvokeAsync queues the work on the window's dispatcher
        /// and returns before the notification appears, and the two log lines mark when the queued
        /// work starts and finishes.
        /// </summary>
        private void ShowNotification(string title = "Уведомление \"Моя ячейка\"", string message = "", NotificationType type = NotificationType.Information, bool needSound = true)
        {
            Dispatcher.InvokeAsync(new Action(() =>
            {
                Log($"ShowNotification {title} {message} {type}");
                notificationManager.Show(new NotificationContent { Title = title, Message = message, Type = type }, "", null, null, null, true, true);
                if (needSound)
                {
                    System.Media.SystemSounds.Asterisk.Play();
                }
                Log($"ShowNotification {title} {message} {type} complete");
            }));

        }

        private void textBox_password_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in the password box acts as a click on the login button.
                button_login_Click(sender, new RoutedEventArgs());
            }
        }

        private void button_calibrationWBDesktop_Click(object sender, RoutedEventArgs e)
        {
            // Calibration is refused while automatic work runs. The user gets a modal explanation
            // and nothing else happens.
            if (flagRun)
            {
                MessageBoxNotification messageBoxNotification = new MessageBoxNotification("Информация ", "Калибровка во время включённой автоматической работы программы невозможна. Закройте это окно, перейдите на главную страницу и выключите автоматическую работу, нажав на кнопку 'Остановить автоматическую работу программы' или по горячей клавише F8. И нажмите кнопку 'Калибровка' снова.", MessageBoxButton.OK, SoundAssociation.notSound);
                messageBoxNotification.Owner = this;
                messageBoxNotification.ShowDialog();
                return;
            }
            getScreenHiding(false);
            // Only the desktop and OZON modes have a calibration path. For any other mode,
            // getScreenHiding is the only work this click does.
            switch (mode)
            {
                case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
                    // With the UI Automation option on, the desktop mode uses
                    // calibrationWBDesktopNewUIAutomation instead of the screenshot routine, after
                    // a notification that calibration is not needed.
                    if (SettingsService.Instance.Current.IsCheckNewOcrUIAutomationWatch)
                    {
                        ShowNotification(type: NotificationType.Information, message: "При включенном ускоренном режиме для WB PVZ калибровка не требуется.");
                        calibrationWBDesktopNewUIAutomation();
                    }
                    else
                    {
                        calibrationWBDesktop(screenshot, true);
                    }
                    break;
                case MARKETPLACE_MODE.OZON:
                    calibrationOzon(screenshot, true);
                    break;
            }
        }



        /// <summary>
        /// Resets every marketplace entry to its plain image and 40% opacity and hides the
        /// calibration button. updateMarketplaceImage then highlights only the current mode on top
        /// of this state.
        /// </summary>
        private void clearMarketplaceListView()
        {
            button_calibrationWBDesktop.Visibility = Visibility.Collapsed;

            foreach (ListItem item in listMarketplace)
            {
                switch (item.mode)
                {
                    case MARKETPLACE_MODE.WILDBERRIES_NPOS:
                        item.Image = (DrawingImage)Resources["WBNPOS"];
                        break;
                    case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS:
                    // The offline variant shares the plain image of the other NPOS modes.
                    case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS_OFFLINE:
                        item.Image = (DrawingImage)Resources["WBNPOS"];
                        break;
                    case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
                        item.Image = (DrawingImage)Resources["WBDesktop"];
                        break;
                    case MARKETPLACE_MODE.OZON:
                        item.Image = (DrawingImage)Resources["OZON"];
                        break;
                    case MARKETPLACE_MODE.YANDEX:
                        item.Image = (DrawingImage)Resources["YM"];
                        break;
                    case MARKETPLACE_MODE.YANDEX_PARTNER:
                        item.Image = (DrawingImage)Resources["YM"];
                        break;
                }
                item.Opacity = 0.4;
            }
            listView_marketplace.ItemsSource = listMarketplace;
        }

        /// <summary>
        /// Linear search for the first list entry with the given mode. It returns null when no
        /// entry matches.
        /// </summary>
        private ListItem GetItemFromMode(MARKETPLACE_MODE mode)
        {
            foreach (ListItem item in listMarketplace)
            {
                if (item.mode == mode)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Redraws the marketplace list for the current mode. The selected entry gets its "_ok"
        /// image and full opacity, the title image is updated, and the buttons are toggled, so the
        /// list must contain an entry for every mode used here.
        /// </summary>
        private void updateMarketplaceImage()
        {
            Log("UpdateMarketplaceImage Begin");
            clearMarketplaceListView();

            // The test button is shown by default, and the desktop and OZON cases below swap it
            // for the calibration button.
            button_testAutoFind.Visibility = Visibility.Visible;

            switch (mode)
            {
                case MARKETPLACE_MODE.WILDBERRIES_NPOS:
                    ListItem itemWBNpos = GetItemFromMode(mode);
                    itemWBNpos.Image = (DrawingImage)Resources["WBNPOS_ok"];

                    image_title.Source = (DrawingImage)Resources["WBNPOS"];
                    itemWBNpos.Opacity = 1;
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS:
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS_OFFLINE:
                    // GetItemFromMode uses the actual mode, so the offline variant highlights its
                    // own entry while sharing this branch's images.
                    ListItem itemWBNposPlus = GetItemFromMode(mode);
                    itemWBNposPlus.Image = (DrawingImage)Resources["WBNPOS_ok"];
                    image_title.Source = (DrawingImage)Resources["WBNPOS"];
                    itemWBNposPlus.Opacity = 1;
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
                    ListItem itemDesktop = GetItemFromMode(mode);
                    itemDesktop.Image = (DrawingImage)Resources["WBDesktop_ok"];
                    image_title.Source = (DrawingImage)Resources["WBDesktop"];
                    itemDesktop.Opacity = 1;

                    button_calibrationWBDesktop.Visibility = Visibility.Visible;
                    button_testAutoFind.Visibility = Visibility.Collapsed;
                    break;
                case MARKETPLACE_MODE.OZON:
                    ListItem itemOzon = GetItemFromMode(mode);
                    itemOzon.Image = (DrawingImage)Resources["OZON_ok"];

                    image_title.Source = (DrawingImage)Resources["OZON"];
                    itemOzon.Opacity = 1;

                    button_calibrationWBDesktop.Visibility = Visibility.Visible;
                    button_testAutoFind.Visibility = Visibility.Collapsed;
                    break;
                case MARKETPLACE_MODE.YANDEX:
                    ListItem itemYM = GetItemFromMode(mode);
                    itemYM.Image = (DrawingImage)Resources["YM_ok"];
                    image_title.Source = (DrawingImage)Resources["YM"];
                    itemYM.Opacity = 1;
                    break;
                case MARKETPLACE_MODE.YANDEX_PARTNER:
                    ListItem itemYMPartner = GetItemFromMode(mode);
                    itemYMPartner.Image = (DrawingImage)Resources["YM_ok"];
                    image_title.Source = (DrawingImage)Resources["YM"];
                    itemYMPartner.Opacity = 1;
                    break;
            }
            // Refresh redraws the list so that the Image and Opacity values changed above are
            // shown.
            listView_marketplace.Items.Refresh();
            Log("UpdateMarketplaceImage Complete");
        }

        /// <summary>
        /// Switches to a new marketplace mode. WBDesktopCorrection is reset to -1 unless the
        /// previous mode was the desktop mode, so a desktop calibration value survives only a
        /// reselection of the desktop mode.
        /// </summary>
        private void updateMarketplaceChange(MARKETPLACE_MODE mode_change)
        {

            if (mode != MARKETPLACE_MODE.WILDBERRIES_DESKTOP)
            {
                WBDesktopCorrection = -1;
            }
            // The old mode is checked above before it is overwritten here.
            mode = mode_change;

            updateMarketplaceImage();

            if (FormLoaded)
            {
                // After load, choosing the desktop mode without a calibration value (-1) shows the
                // calibration button, the help text and the settings view. For example, switching
                // from OZON to the desktop mode always shows them, because the reset above has
                // just set -1.
                if (WBDesktopCorrection == -1)
                {
                    if (mode == MARKETPLACE_MODE.WILDBERRIES_DESKTOP)
                    {
                        button_calibrationWBDesktop.Visibility = Visibility.Visible;
                        button_helpCalibration_Click(this, new RoutedEventArgs());
                        button_settings_Click(this, new RoutedEventArgs());
                    }
                }
            }
        }

        private void listView_marketplace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Hit-tests at the click point and then walks up the visual tree to the enclosing
            // ListViewItem. A click on empty list space or on the scrollbar finds none and is
            // ignored.
            HitTestResult hitTestResult = VisualTreeHelper.HitTest(listView_marketplace, e.GetPosition(listView_marketplace));
            if (hitTestResult != null)
            {
                DependencyObject clickedVisual = hitTestResult.VisualHit;

                while (clickedVisual != null && !(clickedVisual is ListViewItem))
                {
                    clickedVisual = VisualTreeHelper.GetParent(clickedVisual);
                }

                if (clickedVisual is ListViewItem clickedListViewItem)
                {

                    if (clickedListViewItem.DataContext is ListItem item)
                    {
                        // The mode cannot change while automatic work runs.
                        if (flagRun) { return; }
                        Log($"Select marketplace {item.mode}");
                        updateMarketplaceChange(item.mode);
                    }
                }
            }
        }
        /// <summary>
        /// Set just before the window closes for an update, so the flag is already true when the
        /// window's closing events run.
        /// </summary>
        private bool _isClosingFlagRunUpdater;
        private void button_update_Click(object sender, RoutedEventArgs e)
        {
            _isClosingFlagRunUpdater = true;
            this.Close();
        }

        private void button_yandexTestLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the link with the shell's default handler. Any failure is shown to the
                // user as a modal message with the exception text.
                Process.Start("https://rutube.ru/video/private/<VIDEO_ID>/?p=<ACCESS_KEY>");
            }
            catch (Exception ex)
            {
                MessageBoxNotification messageBoxNotification = new MessageBoxNotification("Информация", "Ошибка во время перехода на мастер настройки. Exception: " + ex.ToString(), MessageBoxButton.OK, SoundAssociation.notSound);
                messageBoxNotification.Owner = this;
                messageBoxNotification.ShowDialog();
                return;
            }
        }

        /// <summary>
        /// Lets a numeric field accept only digits and editing keys. Ctrl+V is replaced with a
        /// parse of the clipboard text, and Ctrl+C is let through.
        /// </summary>
        private void textBox_WBMinimalValue_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            int key = (int)e.Key;

            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.V && Clipboard.ContainsText())
                {
                    string textFromClipboard = Clipboard.GetText();
                    try
                    {
                        // int.Parse allows surrounding spaces and a sign, so " 42 " pastes as "42"
                        // and "-5" as "-5". Text such as "4a" fails and leaves the field
                        // unchanged, and the paste is marked handled either way.
                        int intFromClipboard = int.Parse(textFromClipboard);
                        (sender as TextBox).Text = intFromClipboard.ToString();
                    }
                    catch
                    {

                    }
                    e.Handled = true;
                }
            }
            // These ranges are WPF Key enum values: NumPad0-NumPad9, D0-D9, Delete, Back and
            // Left/Up/Right/Down. These keys keep their default handling, and every other key
            // except Ctrl+C is blocked.
            if ((key >= 74 && key <= 83) ||  //цифры расширенные
               (key >= 34 && key <= 43) || //цифры
               (key == 32) || //delete
               (key == 2) || //backspace
               (key >= 23 && key <= 26)) //стрелочки 
            {
            }
            else if ((e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) && e.Key == Key.C)
            {
            }
            else
            {
                // block anything else
                e.Handled = true;
            }
        }


        /// <summary>
        /// Toggles the settings window: it closes and forgets an open one, or creates and shows a
        /// new modeless one.
        /// </summary>
        private void button_settingsPrint_Click(object sender, RoutedEventArgs e)
        {
            if (windowSettings != null)
            {
                windowSettings.Close();
                windowSettings = null;
            }
            else
            {
                windowSettings = new WindowSettings(this);
                windowSettings.Show();
            }

        }
        /// <summary>
        /// Builds a multipart/form-data body with one part named "file", sent as image.png. With
        /// boundary "abc", it is CRLF "--abc" CRLF, the part headers and a blank line, the PNG
        /// bytes, and then CRLF "--abc--" CRLF. The request's Content-Type must name the same
        /// boundary.
        /// </summary>
        private static byte[] CreateMultipartFormData(byte[] fileData, string boundary)
        {
            using (var ms = new MemoryStream())
            {
                byte[] boundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                ms.Write(boundaryBytes, 0, boundaryBytes.Length);

                string formDataTemplate = "Content-Disposition: form-data; name=\"file\"; filename=\"image.png\"\r\nContent-Type: image/png\r\n\r\n";
                byte[] formItemBytes = Encoding.UTF8.GetBytes(formDataTemplate);
                ms.Write(formItemBytes, 0, formItemBytes.Length);

                ms.Write(fileData, 0, fileData.Length);
                ms.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes the UTF-8 bytes of text to the stream at its current position.
        /// </summary>
        private void WriteToStream(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }


        #region ChangeHotButtons

        private void button_changeStartHotButton_Click(object sender, RoutedEventArgs e)
        {
        }
        private void combobox_KeyStartChange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.FormLoaded)
            {
                return;
            }
            // The combo box text is used as a lookup key in stringToInt, so each entry's text must
            // be a key there. The stored value is the mapped integer, and the text is shown on the
            // start button.
            string key = (sender as ComboBox).SelectedItem.ToString();
            SettingsService.Instance.Current.ButtonStart = stringToInt[key];
            button_startAutoFind.Text = "Включить автоматическую работу программы - " + key;
        }

        private void combobox_KeyRepeatPrintChange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.FormLoaded)
            {
                return;
            }
            string key = (sender as ComboBox).SelectedItem.ToString();
            // Same lookup as for the start key, but for the "print last recognized number" hotkey
            // and its label.
            SettingsService.Instance.Current.ButtonPrintLast = stringToInt[key];
            textBlock_printLast.Text = "Печать последнего распознанного номера - " + key;
        }

        #endregion



        #region Settings

        private void checkBox_needUnderlineNumeration_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.FormLoaded)
            {
                return;
            }
            // Used for both Checked and Unchecked, so the stored flag follows the box in both
            // directions. It is not saved here.
            bool isChecked = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.FlagCheckBoxPrintUnderLineInDirectPrint = isChecked;
        }


        #endregion

        private void button_obveTo_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkObveToSite();
        }

        private void button_helpCalibration_Click(object sender, RoutedEventArgs e)
        {
            // Modes without a case, such as the offline NPOS mode, leave the text empty and still
            // show the dialog.
            string calibrationInstruction = "";
            switch (mode)
            {
                case MARKETPLACE_MODE.WILDBERRIES_NPOS:
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS:
                case MARKETPLACE_MODE.YANDEX:
                case MARKETPLACE_MODE.YANDEX_PARTNER:
                    calibrationInstruction = "Для корректной работы необходимо произвести калибровку масштаба вашего браузера, выполнив следующие действия:\n\n• развернуть браузер на весь экран\n• отсканировать один товар на приемку\n• проверить, что номер ячейки полностью виден на экране и ничем не закрыт\n• Установить масштаб браузера на 75% (в chrome нажать на три точки, в открывшемся меню найти пункт масштаб с кнопками +/-)\n• Не закрывая и не сворачивая браузер, переключиться на окно 'Моей ячейки'\n• нажать кнопку 'Тест автопоиска' на странице настроек.\n• В случае ошибочного распознавания, увеличить масштаб браузера, снова нажать кнопку 'Тест автопоиска'.\n• При успешному распознавании калибровка завершена.\n\n Повторную калибровку нужно производить либо при изменении масштаба браузера оператором, либо при смене разрешения экрана/монитора.\nКастомные расширения, дополнения, цветовые схемы браузера, выносные панели и иные визуальные элементы в цветовой гамме номера ячейки/поля для номера ячейки, не относящиеся к маркетплейсу, могут сбивать алгоритмы распознавания.\nПри переключении на другие страницы (выдача/брак/сторонние сайты) необходимо отключать автоматическое распознавание кнопкой или горячими клавишами";
                    break;
                case MARKETPLACE_MODE.OZON:
                    calibrationInstruction = "Для корректной работы необходимо произвести калибровку масштаба вашего браузера, выполнив следующие действия:\n\n• развернуть браузер на весь экран\n• отсканировать один товар на приемку\n• проверить, что номер ячейки полностью виден на экране и ничем не закрыт\n• Установить масштаб браузера на 75% (в chrome нажать на три точки, в открывшемся меню найти пункт масштаб с кнопками +/-)\n• Не закрывая и не сворачивая браузер, переключиться на окно 'Моей ячейки'\n• нажать кнопку 'Калибровка' на странице настроек.\n• В случае ошибочного распознавания, увеличить масштаб браузера, снова нажать кнопку 'Калибровка'.\n• При успешному распознавании калибровка завершена.\n\n Повторную калибровку нужно производить либо при изменении масштаба браузера оператором, либо при смене разрешения экрана/монитора.\nКастомные расширения, дополнения, цветовые схемы браузера, выносные панели и иные визуальные элементы в цветовой гамме номера ячейки/поля для номера ячейки, не относящиеся к маркетплейсу, могут сбивать алгоритмы распознавания.\nПри переключении на другие страницы (сторонние сайты) необходимо отключать автоматическое распознавание кнопкой или горячими клавишами";
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
                    calibrationInstruction = "Для корректной работы необходимо произвести калибровку на странице настроек программы, выполнив следующие действия:\n\n• развернуть WB_PVZ на весь экран\n• отсканировать один товар на приемку\n• проверить, что номер ячейки полностью виден на экране и ничем не закрыт\n• Если есть рекламные блоки в WB_PVZ, закрыть их\n• Не закрывая и не сворачивая WB_PVZ, переключиться на окно 'Моей ячейки'\n• нажать кнопку 'Калибровка' на странице настроек.\n\nЭто необходимо для предотвращения печати ошибочных символов во время анимации WB_PVZ. Работа программы возможна и без калибровки, но при появлении ошибок лучше её произвести";
                    break;
            }
            MessageBoxNotification messageBoxNotification = new MessageBoxNotification("Инструкция по калибровке", calibrationInstruction, MessageBoxButton.OK, SoundAssociation.notSound);
            // The dialog is owned by the static point window rather than by this, so it stays over
            // that window even when it is opened from updateMarketplaceChange.
            messageBoxNotification.Owner = point;
            messageBoxNotification.ShowDialog();
        }

        private void button_instruction_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellDocumentAndInstruction();
        }

        private void comboBox_shtrihOneTextAndCode_Checked(object sender, RoutedEventArgs e)
        {
            // Unlike most toggles here, this one saves at once. When turned on, it copies the
            // current data into the caption right away.
            if (!FormLoaded) { return; }
            bool value = (sender as CheckBox).IsChecked.Value;
            SettingsService.Instance.Current.FlagCheckBoxShtrihOneValueTextAndGenerate = value;
            SettingsService.Instance.Save();
            if (value)
            {
                textBox_shtrihDataText.Text = textBox_shtrihData.Text;
            }
        }

        #region MarketplaceUpdate
        private void button_updateLoginScreen_Click(object sender, RoutedEventArgs e)
        {
            checkUpdateAndUpdateQuestion();
        }
        #endregion



        #region Links
        /// <summary>
        /// Link handlers only forward to ToolsLink. Several labels and images share the same target
        /// method.
        /// </summary>
        private void ImageMax_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ToolsLink.linkMyCellMaxBot();
        }


        private void ImageTelegram_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ToolsLink.linkMyCellTelegramBot();
        }

        private void label_LinkToMAXBotMyCell_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellMaxBot();
        }


        private void label_LinkToMaxCanalMyCell_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellMaxCanal();
        }
        private void label_LinkToTGCanalMyCell_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellTelegramCanal();
        }

        private void label_LinkToTGCanalObveTo_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkObveToTelegramCanal();
        }

        private void label_linkTGCanalSupport_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellTelegramBot();
        }

        private void label_linkToSite_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellLoginPageSite();
        }

        private void label_LinkToTGBotObveTo_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkObveToTelegramBot();
        }

        private void label_LinkToSiteObveTo_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellObveToPageSite();
        }

        private void label_LinkToTGBotMyCell_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellTelegramBot();
        }

        private void label_LinkToSiteMyCell_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellSite();
        }

        private void label_linkCabinet_Click(object sender, RoutedEventArgs e)
        {
            ToolsLink.linkMyCellLoginPageSite();
        }


        #endregion

        private void combobox_mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stores the printer mode index on every change, including during load, without
            // saving.
            SettingsService.Instance.Current.PrinterMode = combobox_mode.SelectedIndex;
        }


        private void numericUpDown_offsetVertical_ValueChanged(object sender, EventArgs e)
        {
            // Each change of either offset is saved at once, so a run of spinner clicks writes the
            // settings once per step.
            SettingsService.Instance.Current.PrinterOffsetVertical = numericUpDown_offsetVertical.Value;
            SettingsService.Instance.Save();
        }

        private void numericUpDown_offsetHorizontal_ValueChanged(object sender, EventArgs e)
        {
            SettingsService.Instance.Current.PrinterOffsetHorizontal = numericUpDown_offsetHorizontal.Value;
            SettingsService.Instance.Save();
        }

        private void checkBox_raw180Degree_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool. Convert.ToBoolean turns an indeterminate (null) state
            // into false.
            SettingsService.Instance.Current.Raw180Degree = System.Convert.ToBoolean(checkBox_raw180Degree.IsChecked);
        }

        private void button_showAdvancedPrinterSettings_Click(object sender, RoutedEventArgs e)
        {
            // Opens the advanced printer settings as a modal dialog owned by this window.
            new ObveTo.WindowAdvancedSettings() { Owner = this }.ShowDialog();
        }

        private void combobox_KeyStopAutomatic_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.FormLoaded)
            {
                return;
            }
            // Same lookup as the other hotkey combos, storing the stop key and showing it on the
            // stop button.
            string key = (sender as ComboBox).SelectedItem.ToString();
            SettingsService.Instance.Current.ButtonStop = stringToInt[key];
            button_stopAutoFind.Text = "Остановить автоматическую работу программы - " + key;
        }
    }
}
