/*
 * Handles the main window's barcode and numeric printing, toggling of the settings page, tutorial
 * steps, and the accounting that charges each printed label against a balance held on a server.
 * The barcode print path calls labelDecrement, which lets one caller in at a time through
 * semaphoreSlim and counts the label locally. Once 100 labels are pending, it reports them to the
 * server through label_registry. Network failures switch to offline mode, where
 * checkLabelPrintedLinitAndData enforces the balance and a three-day limit, and resendLabel
 * reports the backlog when a ping succeeds again. Counters are kept in
 * SettingsService.Instance.Current (LabelAvailable, LabelPrinted, GuidIdempotent) and shown by
 * three update methods guarded by a mutex. Barcode tickets are drawn into bitmaps and queued on
 * _queue as base64, and a small AES helper stores dictionaries in encrypted files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Reflection;
using PixelFormat = System.Windows.Media.PixelFormat;
using System.Net.Sockets;
using ServerPrintTools;
using OverlayTutorial;


namespace Ixnetix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Prints the typed text as a barcode in these steps: validate the input, make sure a
        /// barcode bitmap exists, check the printer, charge one label, draw the barcode onto a
        /// ticket-sized 203 dpi bitmap, and enqueue it. Because the handler is async void, its
        /// three catch blocks log and report errors here instead of letting them reach the
        /// dispatcher.
        /// </summary>
        private async void button_printShtrih_Click(object sender, RoutedEventArgs e)
        {
            // The click is ignored until a login has succeeded. stopAndExitFromUnauth and the
            // three-day offline limit are the places in this file that clear the flag.
            if (!flagLoginSuccefull)
                return;
            string textToLog = "";
            try
            {
                // Empty text is rejected before any label is charged, and focus goes back to the
                // text box.
                if (textBox_shtrihData.Text.Length == 0)
                {
                    new MessageBoxNotification("Информация", "Отсутствуют данные для кодирования", System.Windows.MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound) { Owner = this }.ShowDialog();
                    textBox_shtrihData.Focus();
                    return;
                }

                // When point has no barcode bitmap yet, a 300x300 barcode is generated from the
                // text and the preview is refreshed, so printing works without a separate generate
                // step.
                if (point.barcodeBitmap == null)
                {
                    prepareSize();
                    barcodeBitmap = GenerateCode128Barcode(textBox_shtrihData.Text, 300, 300, "");
                    previewBarCode();
                }

                prepareSize();


                // The availability check is skipped for the printer named printerNameObveToServer
                // and when FlagPrinterCheck is off. It runs before labelDecrement, so an
                // unavailable printer returns here without charging a label.
                if (SettingsService.Instance.Current.Printer != printerNameObveToServer && SettingsService.Instance.Current.FlagPrinterCheck && !PrinterChecker.Program.CheckPrinterName(SettingsService.Instance.Current.Printer))
                {
                    ShowNotification("Уведомление \"Моя ячейка\"", "Выбранный вами принтер недоступен или работает в автономном режиме.\nПроверьте правильность выбора принтера, его подключение (кабель USB), питание, перезагрузите, запустите средство устранения неполадок в панели 'Принтеры и сканеры' для данного принтера.\nВы можете на своё усмотрение отключить проверку в дополнительных настройках печати, однако при недоступности принтера программа будет зависать до подключения принтера.", Notification.Wpf.NotificationType.Information);
                    return;
                }

                // Charges one label. A false result (permanent block, empty balance, server
                // refusal, or offline limit) ends the print before anything is drawn. Counters
                // have already changed when this returns true, so an exception further down still
                // leaves the label counted.
                if (!await labelDecrement(1))
                {
                    return;
                }

                // Assigned only after the label is charged, so a failure before this point is
                // logged with empty text.
                textToLog = textBox_shtrihData.Text;
                int widthMm = point.widthTicket;
                int heightMm = point.heightTicket;
                // Fixed printer resolution. Pixel size is millimetres * 203 / 25.4, rounded up: a
                // 75 x 120 mm ticket gives ceil(599.4) = 600 by ceil(960.05) = 961 pixels.
                int dpi = 203;

                int widthInPixels = (int)Math.Ceiling(widthMm * dpi / 25.4f);
                int heightInPixels = (int)Math.Ceiling(heightMm * dpi / 25.4f);

                Bitmap printImage = new Bitmap(widthInPixels, heightInPixels);

                // Giving the bitmap the same DPI makes the Millimeter page unit below map one unit
                // to dpi / 25.4 pixels. Every later position and size passed to DrawImage is
                // therefore in millimetres.
                printImage.SetResolution(dpi, dpi);


                Graphics gfx = Graphics.FromImage(printImage);
                gfx.PageUnit = GraphicsUnit.Millimeter;
                gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                int actualWidth = barcodeBitmap.Width;
                int actualHeight = barcodeBitmap.Height;


                // The special layout applies only to a 75 x 120 ticket, with the first barcode
                // type selected, in these two modes. Every other combination falls through to the
                // generic fit below.
                if (mode == MARKETPLACE_MODE.YANDEX || mode == MARKETPLACE_MODE.YANDEX_PARTNER)
                {

                    if (widthTicket == 75 && heightTicket == 120 && point.comboBox_typeShtrih.SelectedIndex == 0)
                    {
                        ProcessBitmap(point.barcodeBitmap, widthTicket - 2, heightTicket - 2, true);
                        // A larger 720x450 barcode is generated for this layout instead of reusing
                        // the preview bitmap, then rotated.
                        Bitmap printWBBitmap = GenerateCode128Barcode(textBox_shtrihData.Text, 720, 450, "");
                        // The using block disposes the bitmap first returned by
                        // GenerateCode128Barcode after RotateBitmap has run. printWBBitmap then
                        // holds RotateBitmap's result.
                        using (Bitmap unrotated = printWBBitmap) printWBBitmap = RotateBitmap(unrotated);

                        int leftOtstup = 15;
                        // Draws 15 mm in from the left and top margins. The width is the ticket
                        // width minus 30 mm, and the height is the ticket height minus 30 mm minus
                        // leftRightOtstupBarCode. For a 75 x 120 ticket with a 4 mm offset, that
                        // is 45 x 86 mm.
                        gfx.DrawImage(printWBBitmap, leftMarginBarCode + leftOtstup, topMarginBarCode + 15, widthTicket - (leftOtstup * 2), heightTicket - 30 - leftRightOtstupBarCode);
                        // The ticket is converted to a base64 string before the graphics and
                        // bitmaps are disposed, so the queue holds the encoded image rather than
                        // the bitmap object.
                        _queue.Enqueue(new MessagePacket { Base64Image = MessagePacket.BitmapToBase64(printImage) });
                        gfx.Dispose(); printImage.Dispose(); printWBBitmap.Dispose();
                        return;
                    }
                }


                // Fits the barcode into a box equal to the ticket minus leftRightOtstupBarCode in
                // each dimension. Example: a 300x300 bitmap on a 58 x 40 ticket with a 4 mm offset
                // gives a 54 x 36 box. The ratio 1.0 is not above 54/36 = 1.5, so the else branch
                // runs.
                double currentRatio = (double)actualWidth / actualHeight;
                int maxWidth = widthTicket - leftRightOtstupBarCode;
                int maxHeight = heightTicket - leftRightOtstupBarCode;
                int destWidth;
                int destHeight;
                // A barcode relatively wider than the box fills the box width, and its height
                // shrinks by the ratio. The cast truncates, so 54 / 1.7 gives 31, not 31.8.
                if (currentRatio > (double)maxWidth / maxHeight)
                {
                    destWidth = maxWidth;
                    destHeight = (int)(maxWidth / currentRatio);
                }
                else
                {
                    // Type index 1 keeps the aspect ratio by fitting the height: the example above
                    // gives 36 x 36. Any other type is stretched to the box width less 2 mm at
                    // full box height, giving 52 x 36 in the example.
                    if (point.comboBox_typeShtrih.SelectedIndex == 1)
                    {
                        destWidth = (int)(maxHeight * currentRatio);
                        destHeight = maxHeight;
                    }
                    else
                    {
                        destWidth = maxWidth - 2;
                        destHeight = maxHeight;
                    }
                }
                // Both type branches draw the same way: centred across widthTicket, shifted by
                // leftMarginBarCode, with the top at topMarginBarCode. The centring offset uses
                // integer division, so the example gives (58 - 36) / 2 = 11 mm for type 1 and (58
                // - 52) / 2 = 3 mm for the stretched case.
                if (point.comboBox_typeShtrih.SelectedIndex == 0)
                {
                    gfx.DrawImage(point.barcodeBitmap, point.leftMarginBarCode + (widthTicket - destWidth) / 2, point.topMarginBarCode, destWidth, destHeight);
                }
                else
                {
                    gfx.DrawImage(point.barcodeBitmap, point.leftMarginBarCode + (widthTicket - destWidth) / 2, point.topMarginBarCode, destWidth, destHeight);
                }


                // As in the special layout, the image is encoded, queued, and then the drawing
                // objects are disposed. Only the base64 string leaves this method.
                var messagePacket = new MessagePacket();
                messagePacket.Base64Image = MessagePacket.BitmapToBase64(printImage);
                _queue.Enqueue(messagePacket);
                gfx.Dispose(); printImage.Dispose();
            }
            catch (Tools.ExceptionProcessed exc)
            {
                // Tools.ExceptionProcessed is logged with the text and printer name and reported
                // as a print error using the exception's message.
                Log("PrintShtrih " + textToLog + "  " + SettingsService.Instance.Current.Printer + " exception: " + exc.ToString());
                ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка печати '" + textToLog + "': " + exc.Message, Notification.Wpf.NotificationType.Information);
            }
            catch (IOException ex) when (ex.InnerException is SocketException socketEx && socketEx.SocketErrorCode == SocketError.ConnectionReset)
            {
                // Reached only through the filter: an IOException whose inner SocketException has
                // ConnectionReset, meaning the print server dropped the connection. The notice
                // asks the user to check that the server program is running.
                Log("PrintShtrih  IOException Удаленный хост принудительно закрыл соединение " + textToLog + "  " + SettingsService.Instance.Current.Printer + " exception: " + ex.ToString());
                ShowNotification("Уведомление \"Моя ячейка\"", "Сервер печати принудительно закрыл соединение. Проверьте, запущен ли ObveTo.", Notification.Wpf.NotificationType.Information);
            }
            catch (Exception exc)
            {
                // Any other exception is logged and then shown in a blocking message box with its
                // full text, including the stack trace.
                Log("Ошибка во время печати QR/Штрихкода: " + exc.ToString() + ", текст: " + textToLog + "," );
                MessageBox.Show("Ошибка во время печати QR/Штрихкода: " + exc.ToString());
            }
        }

        /// <summary>
        /// Stores the chosen font size, persists it to settings, and regenerates the barcode when
        /// there is text, by calling the generate button's handler directly with a synthetic Click
        /// event. Convert.ToInt32 throws if the selected item's text is not an integer.
        /// </summary>
        private void comboBox_fontSizeShtrih_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            fontSize = Convert.ToInt32((sender as ComboBox).SelectedItem.ToString());
            if (textBox_shtrihData.Text.Length > 0)
            {
                button_generateShtrih_Click(button_generateShtrih, new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
            SettingsService.Instance.Current.FontSize = fontSize;

        }
        /// <summary>
        /// Prints every cell number from first to last inclusive. Non-numeric input in either box
        /// shows a message and aborts, and a descending range is rejected. Example: 5 to 7 calls
        /// print for 5, 6 and 7, each followed by a 200 ms wait.
        /// </summary>
        private async void button_printManyNumeric_Click(object sender, RoutedEventArgs e)
        {
            int first = 0, last = 0;
            try
            {
                first = Convert.ToInt32(textBox_numberBegin.Text);
                last = Convert.ToInt32(textBox_numberEnd.Text);
            }
            catch
            {
                new MessageBoxNotification("Информация", "В поля последовательность можно вводить только числовые значения", System.Windows.MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound) { Owner = this }.ShowDialog();
                return;
            }

            if (first > last)
            {
                new MessageBoxNotification("Информация", "Последовательность ячеек должна быть указана в порядке возрастания.", System.Windows.MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound) { Owner = this }.ShowDialog();
                return;
            }

            // A single-number range calls print once and skips the loop and its delay.
            if (last == first)
            {
                print(
                        first.ToString(),
                        false,
                        true,
                        checkBox_needUnderlineNumeration.IsChecked == true);
            }
            else
            {
                for (int i = first; i <= last; i++)
                {
                    print(
                        i.ToString(),
                        false,
                        true,
                        checkBox_needUnderlineNumeration.IsChecked == true);
                    // The awaited delay spaces consecutive print calls while keeping the UI thread
                    // free between them. It does not wait for the printing started by the previous
                    // call.
                    await Task.Delay(200);
                }

            }
        }

        /// <summary>
        /// Prints the raw contents of textBox_numberData with the same flags as the range handler,
        /// but without its numeric checks, so any text is passed to print.
        /// </summary>
        private void button_printOneNumeric_Click(object sender, RoutedEventArgs e)
        {
            print(
                textBox_numberData.Text,
                false,
                true,
                checkBox_needUnderlineNumeration.IsChecked == true);
        }


        /// <summary>
        /// Toggles the settings page. Hiding it restores the "Настройки" caption and the settings
        /// icon, and showing it sets "Главная" and the up-arrow icon. TryFindResource returns null
        /// for a missing key instead of throwing, and the icon is then left unchanged.
        /// </summary>
        private void button_settings_CheckAndUpdateStateTextImage()
        {
            if (grid_settingsPage.Visibility == Visibility.Visible)
            {
                grid_settingsPage.Visibility = Visibility.Collapsed;
                button_settingsTextBlock.Text = "Настройки";
                object resource = TryFindResource("settings");
                if (resource != null)
                {
                    button_settingsImage.Source = (ImageSource)resource;
                }

                grid_settingsPage.UpdateLayout();
            }
            else
            {
                grid_settingsPage.Visibility = Visibility.Visible;
                button_settingsTextBlock.Text = "Главная";
                object resource = TryFindResource("DrawingImage_upButtonSettingsArrow");
                if (resource != null)
                {
                    button_settingsImage.Source = (ImageSource)resource;
                }
                grid_settingsPage.UpdateLayout();

            }
        }

        /// <summary>
        /// After the page toggle, advances the tutorial. From stage MAIN it moves to SETTINGS and
        /// calls nextStep. From AFTER_SETTINGS it builds the main-panel walkthrough and starts it.
        /// In both cases the settings button is disabled.
        /// </summary>
        private void button_settings_Click(object sender, RoutedEventArgs e)
        {
            button_settings_CheckAndUpdateStateTextImage();
            if (_tutorialService.inProcessTutorial&& currentStageTutoial== TUTORIAL_STAGE.MAIN)
            {
                button_settings.IsEnabled = false;
                currentStageTutoial = TUTORIAL_STAGE.SETTINGS;
                _tutorialService.nextStep();
            }
            if (_tutorialService.inProcessTutorial && currentStageTutoial == TUTORIAL_STAGE.AFTER_SETTINGS)
            {
                // Clears earlier steps so the six steps added below replace the sequence instead
                // of extending it. The last step has no target element and calls
                // tutorialStepSettingsBegin when completed.
                _tutorialService.ClearStep();
                _tutorialService.AddStep(new TutorialStep
                {
                    Description = "Это панель основных возможностей программы",
                    needNextButton = true,
                    TargetElement = border_Work
                });
                _tutorialService.AddStep(new TutorialStep
                {
                    Description = "Данная кнопка позволяет вам отправить отчет об ошибке, вызывая окно с выбором типа отчета, а так же содержит полезные советы по устранению типичных неисправностей",
                    needNextButton = true,
                    TargetElement = button_sendAnaliticData
                });
                _tutorialService.AddStep(new TutorialStep
                {
                    Description = "На этом холсте вы сможете увидеть примерное отображение печати с учетом смещений, а так же увидеть последний распознанный номер",
                    needNextButton = true,
                    TargetElement = border_previewPrintAuto
                });
                _tutorialService.AddStep(new TutorialStep
                {
                    Description = "А эта кнопка позволяет включить автоматическое распознавание номеров ячеек. При включенном же состоянии на её месте будет кнопка остановки автоматического распознавания. Настоятельно рекомендуется при окончании/перерыве приёмки останавливать автоматическое распознавание, чтобы не было ложных срабатываний и излишней траты этикеток.",
                    needNextButton = true,
                    TargetElement = button_Start
                });
                _tutorialService.AddStep(new TutorialStep
                {
                    Description = "Данная же кнопка отвечает за печать последнего распознанного числа. Это необходимо, если у вас два раза подряд попадается один и тот же номер ячейки или возникла необходимость. Для повторной печати достаточно её нажать. Из-за ограничений условий маркетплейсов программа не может определить, был ли это новый номер или остался старый, поэтому реализован такой функционал.",
                    needNextButton = true,
                    TargetElement = button_printLast
                });
                _tutorialService.AddStep(new TutorialStep
                {
                    Description = "Обучение завершено!\nБлагодарим вас за интерес к программе и хотим пожелать вам успехов и процветания.",
                    needNextButton = true,
                    TargetElement = null,
                    OnStepCompleted = tutorialStepSettingsBegin
                });
                button_settings.IsEnabled = false;
                _tutorialService.StartTutorial();
            }
        }


        /// <summary>
        /// Reads the search interval rounded to one decimal, warns when it is above 2 or equals
        /// 0.6, and saves it. Rounding makes the exact comparison work: 0.64 rounds to the same
        /// double as the literal 0.6 and triggers the warning.
        /// </summary>
        private void NumericUpDownDouble_timeoutAuto_ValueChanged(object sender, EventArgs e)
        {
            interval = Math.Round(Convert.ToDouble(numericUpDownDouble_timeoutAuto.Value), 1);
            if (interval > 2)
            {
                ShowNotification("Уведомление \"Моя ячейка\"", "Установка частоты поиска - дольше уже вечность.", Notification.Wpf.NotificationType.Information);
            }
            if (interval == 0.6)
            {
                ShowNotification("Уведомление \"Моя ячейка\"", "Установка частоты поиска - не рекомендуется значение меньше 0.8, возможно зависание программы на слабых компьютерах.", Notification.Wpf.NotificationType.Information);
            }
            SettingsService.Instance.Current.Interval = interval;
        }

        /// <summary>
        /// Opens the error-report dialog, but refuses while automatic recognition (flagRun) is on.
        /// getScreenHiding(true) is called before the dialog is built. The dialog receives mode,
        /// the stored PvzId, Login and UserPvzId, and this.screenshot. A true dialog result reveals
        /// the panel confirming the report was sent.
        /// </summary>
        private void button_sendAnaliticData_Click(object sender, RoutedEventArgs e)
        {
            if (flagRun)
            {
                ShowNotification("Уведомление \"Моя ячейка\"", "Для отправки данных об ошибке необходимо сначала отключить автоматическое распознавание ячеек", Notification.Wpf.NotificationType.Information);
                return;
            }
            getScreenHiding(true);
            FormSendReport formSendReport = new FormSendReport(mode, SettingsService.Instance.Current.PvzId, SettingsService.Instance.Current.Login,
                SettingsService.Instance.Current.UserPvzId, this.screenshot);
            formSendReport.Owner = this;
            if (formSendReport.ShowDialog().Value)
            {
                grid_messageSend.Visibility = Visibility.Visible;
            }
        }




        /// <summary>
        /// Hides the error panel that showErrorAndLinkToCabinet makes visible.
        /// </summary>
        private void button_MessageBoxClose_Click(object sender, RoutedEventArgs e)
        {
            this.grid_messageError.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the confirmation panel revealed after a report dialog returns true.
        /// </summary>
        private void button_MessageSendClose_Click(object sender, RoutedEventArgs e)
        {
            this.grid_messageSend.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the in-window error panel. The heading has the current local time on its first
        /// line and the title on the second, the description is shown below, and both are written
        /// to the log.
        /// </summary>
        private void showErrorAndLinkToCabinet(string title, string descript)
        {
            this.textBox_error.Text = DateTime.Now.ToString() + "\n" + title;
            this.textBox_errorDescript.Text = descript;
            this.grid_messageError.Visibility = Visibility.Visible;

            Log("Окно с сообщением " + title + " : " + descript);
        }
        /// <summary>
        /// Returns the current time in Unix seconds. DateTime.UtcNow has Kind Utc, so the
        /// DateTimeOffset has a zero offset and the seconds are not shifted by the local time zone.
        /// labelDecrement uses this to record when an offline period starts.
        /// </summary>
        private long getUtc()
        {
            DateTime currentDate = DateTime.UtcNow;
            DateTimeOffset utcTimeOffset = new DateTimeOffset(currentDate);

            return utcTimeOffset.ToUnixTimeSeconds();
        }
        /// <summary>
        /// Returns true only when an ICMP echo to the fixed host is answered within 1000 ms. Any
        /// exception from Send, such as a name that cannot be resolved, also yields false. The call
        /// blocks its thread for up to the timeout, and labelDecrement calls it while holding
        /// semaphoreSlim.
        /// </summary>
        private bool testInternet()
        {



            string pingurl = "connectivity-check.example";

            using (Ping ping = new Ping())
            {
                try
                {
                    // Отправка ICMP-запроса на указанный хост и ожидание ответа в течение 1 секунды
                    PingReply reply = ping.Send(pingurl, 1000);

                    // Проверка статуса ответа
                    if (reply.Status == IPStatus.Success)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }

            }
        }
        /// <summary>
        /// Reports labels counted while offline to the label-registry endpoint. On success it sets
        /// LabelPrinted to 0, takes available_label from the response as the new balance, replaces
        /// GuidIdempotent, saves, and clears the offline flag and the offline start time. The key
        /// is replaced only after a success, so repeated attempts for the same backlog send the
        /// same idempotent_key.
        /// </summary>
        private async Task resendLabel(long countPrinted)
        {
            try
            {
                ToolClass.LogInfo("NETWORK", string.Format("Resend-label {0}, pvz-id {1}", countPrinted, SettingsService.Instance.Current.PvzId));
                Log(string.Format("Resend-label {0}, pvz-id {1}", countPrinted, SettingsService.Instance.Current.PvzId));
                // Zero pending labels means there is nothing to report, and no request is made.
                if (countPrinted != 0)
                {
                    DateTime utcDate = DateTime.UtcNow;
                    // ISO 8601 UTC timestamp with milliseconds and a literal Z suffix.
                    string formattedDate = utcDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    // Mode is stored as a string and parsed back to MARKETPLACE_MODE. Enum.Parse
                    // throws on an unknown name, and that exception reaches the outer catch, which
                    // only logs it.
                    var data = JsonConvert.SerializeObject(new { pvz_id = SettingsService.Instance.Current.PvzId, label_printed = countPrinted, label_date = formattedDate, version = currentVersion, idempotent_key = SettingsService.Instance.Current.GuidIdempotent, application = "my_cell_pro", application_type = getUnifiedMarketplaceMode((MARKETPLACE_MODE)Enum.Parse(typeof(MARKETPLACE_MODE), SettingsService.Instance.Current.Mode)) });
                    try
                    {
                        var res = await SendRequestBasicAuthorize("POST", "label-registry", "", data);
                        ToolClass.LogInfo("NETWORK", string.Format("Resend-label result {0}, HTTP {1}", res.message, res.code), res.responseMessage ?? "");
                        string responseText = res.responseMessage;
                        string errorMessage = res.message;
                        // An HTTP 401 terminates the process here, before the body is examined.
                        stopAndExitFromUnauth(res.code, "", responseText);
                        // A transport error message returns early and leaves LabelPrinted and the
                        // key unchanged, so the same backlog is sent on a later attempt.
                        if (errorMessage.Length > 0)
                        {
                            Log("Resend-label Ошибка при передаче данных серверу: " + errorMessage);
                            return;
                        }
                        // JObject.Parse throws on a body that is not JSON. The inner catch then
                        // logs the exception and shows a notification, and the counters stay as
                        // they were.
                        JObject json = JObject.Parse(responseText);
                        if (json.ContainsKey("error"))
                        {
                            Log("Resend-label Json error " + responseText);
                            return;
                        }
                        else
                        {
                            SettingsService.Instance.Current.LabelPrinted = 0;
                            SettingsService.Instance.Current.LabelAvailable = long.Parse(json["available_label"].ToString());
                            SettingsService.Instance.Current.GuidIdempotent = Guid.NewGuid();
                            SettingsService.Instance.Save();
                            updateLabelAvailable();
                            flagIsOffline = false;
                            UpdateOnlineIndicator();
                            // TimeLastPrint 0 in settings and timeLastPrint -1 in memory together
                            // mean no offline period is running. labelDecrement records a new
                            // start at the next offline print.
                            SettingsService.Instance.Current.TimeLastPrint = 0;
                            timeLastPrint = (-1);
                        }
                    }
                    catch (Exception exc)
                    {
                        Log("Resend-label Ошибка при передаче данных серверу, приложение будет закрыто. Exception: " + exc.ToString());
                        ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка при передаче данных серверу, приложение будет закрыто. Exception: " + exc.ToString(), Notification.Wpf.NotificationType.Information);

                    }
                }
                else
                {
                    Log(string.Format("Resend-label not need {0}, pvz-id {1}", countPrinted, SettingsService.Instance.Current.PvzId));
                }
            }
            catch (Exception exc)
            {
                Log("Resend-label exception: " + exc.ToString());
            }
        }

        /// <summary>
        /// Handles an HTTP 401 from a request by logging the user out. It clears the login and run
        /// flags and SomeoneList, turns off remember-me, replaces the saved password with a fixed
        /// placeholder, saves, shows either the given message or a default one, and exits the
        /// process with code 0. Any other code returns immediately.
        /// </summary>
        private void stopAndExitFromUnauth(int code, string message = "", string additionalJsonResponse = "")
        {
            if (code == 401)
            {
                Log(additionalJsonResponse ?? "");
                flagLoginSuccefull = false;
                flagRun = false;
                SettingsService.Instance.Current.ClearSomeoneList();
                SettingsService.Instance.Current.CheckBoxRemember = false;
                SettingsService.Instance.Current.Password = "EmptyPasswordIncorrectFrom401EditOrBlock";
                SettingsService.Instance.Save();
                if (message == "")
                {
                    new MessageBoxNotification("Ошибка", "Ошибка авторизации, неверный логин или пароль сотрудника, возможно сотрудник был заблокирован/изменен. Для дальнейшей работы войдите заново с актуальными данными.", System.Windows.MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound) { Owner = this }.ShowDialog();
                }
                else
                {
                    new MessageBoxNotification("Ошибка", message, System.Windows.MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound) { Owner = this }.ShowDialog();
                }
                System.Environment.Exit(0);
            }
        }
        /// <summary>
        /// Sends the full pending count and classifies the outcome for labelDecrement.
        /// NETWORK_ERROR means the transport reported NetworkError. ERROR covers an empty or
        /// unparsable body, or a JSON error object whose error.message becomes the info. EXCEPTION
        /// covers anything thrown. OK comes after the balance is stored. Every result except the
        /// JSON-error one carries the stopwatch's elapsed milliseconds.
        /// </summary>
        private async Task<ResultFunction> label_registry(long countPrinted)
        {
            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();

            timer.Start();
            try
            {
                DateTime utcDate = DateTime.UtcNow;
                string formattedDate = utcDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                var data = JsonConvert.SerializeObject(new { pvz_id = SettingsService.Instance.Current.PvzId, label_printed = countPrinted, label_date = formattedDate, version = currentVersion, idempotent_key = SettingsService.Instance.Current.GuidIdempotent, application = "my_cell_pro", application_type = getUnifiedMarketplaceMode((MARKETPLACE_MODE)Enum.Parse(typeof(MARKETPLACE_MODE), SettingsService.Instance.Current.Mode)) });
                var resp = await SendRequestBasicAuthorize("POST", "label-registry", "", data);
                string responseText = resp.responseMessage;

                // A 401 ends the process before any classification.
                stopAndExitFromUnauth(resp.code, "", responseText);
                if (resp.code == NetworkError)
                {
                    return new ResultFunction(RESULT_NET.NETWORK_ERROR, NetworkErrorDescription, timer.ElapsedMilliseconds);
                }
                if (responseText.Length == 0)
                {
                    return new ResultFunction(RESULT_NET.ERROR, NetworkErrorDescription, timer.ElapsedMilliseconds);
                }
                JObject json;
                try
                {
                    json = JObject.Parse(responseText);
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                    return new ResultFunction(RESULT_NET.ERROR, NetworkErrorDescription, timer.ElapsedMilliseconds);
                }

                if (json.ContainsKey("error"))
                {
                    Log("label_registry Json error " + responseText);
                    // Reading error.message throws if the error object lacks a message field, and
                    // the outer catch then turns that into an EXCEPTION result.
                    return new ResultFunction(RESULT_NET.ERROR, json["error"]["message"].ToString());

                }
                else
                {
                    // Same success handling as resendLabel, except that the offline flag and the
                    // offline start time are left unchanged.
                    SettingsService.Instance.Current.LabelPrinted = 0;
                    SettingsService.Instance.Current.LabelAvailable = long.Parse(json["available_label"].ToString());
                    SettingsService.Instance.Current.GuidIdempotent = Guid.NewGuid();
                    SettingsService.Instance.Save();
                    updateLabelAvailable();

                    return new ResultFunction(RESULT_NET.OK, "", timer.ElapsedMilliseconds);
                }
            }
            catch (Exception exc)
            {
                return new ResultFunction(RESULT_NET.EXCEPTION, exc.ToString(), timer.ElapsedMilliseconds);
            }
        }
        /// <summary>
        /// Shows the session print counter label_printedCount. Here and in the two methods below,
        /// the mutex serialises the updates, and Dispatcher.Invoke runs the text change on the UI
        /// thread, so these methods can be called from any thread. The mutex is released in finally
        /// even when Invoke throws.
        /// </summary>
        private void updateLabelPrinted()
        {
            mutex.WaitOne();
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    this.textBlock_printedEtiketka.Text = string.Format("Распечатано: {0}", label_printedCount);
                }));
            }
            catch (Exception exc)
            {
                Log(string.Format("Произошла ошибка во время работы программы (обновление этикеток). Label value: {0} Exception: {1}", label_printedCount, exc.ToString()));
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Displays the remaining balance as LabelAvailable minus LabelPrinted. For example, 500
        /// available and 37 pending shows "Этикеток: 463". Exceptions are logged, not rethrown.
        /// </summary>
        private void updatePrinted()
        {
            mutex.WaitOne();
            try
            {
                long label_printed = SettingsService.Instance.Current.LabelPrinted;
                long label_available = SettingsService.Instance.Current.LabelAvailable;
                long label_viewed = label_available - label_printed;
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    this.textBlock_etiketka.Text = string.Format("Этикеток: {0}", label_viewed);
                }));
            }
            catch (Exception exc)
            {
                Log("updatePrinted Произошла ошибка во время работы программы (обновление этикеток).  Exception: " + exc.ToString());
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Shows the same remaining-balance text as updatePrinted. Its shown callers reset
        /// LabelPrinted to 0 first, so the text then equals the new LabelAvailable.
        /// </summary>
        private void updateLabelAvailable()
        {

            mutex.WaitOne();
            try
            {
                long label_available = SettingsService.Instance.Current.LabelAvailable;
                long label_printed = SettingsService.Instance.Current.LabelPrinted;
                long label_viewed = label_available - label_printed;
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    this.textBlock_etiketka.Text = string.Format("Этикеток: {0}", label_viewed);
                }));
            }
            catch (Exception exc)
            {
                Log(string.Format("updateLabelAvailable Произошла ошибка во время работы программы (обновление этикеток). Label value: available - {0} printed - {1} Exception: {2}", SettingsService.Instance.Current.LabelAvailable, SettingsService.Instance.Current.LabelPrinted, exc.ToString()));
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Decides, once labelDecrement has counted a label in offline mode, whether printing may
        /// continue. Two limits apply: the first SomeoneList entry being more than three days old,
        /// and a balance that has gone negative. When either is hit, it takes back one count,
        /// saves, shows a message, and terminates the process. Otherwise it refreshes both
        /// displays, stores the offline start time, and returns true.
        /// </summary>
        private bool checkLabelPrintedLinitAndData()
        {
            if (SettingsService.Instance.Current.SomeoneList.Count > 0)
            {
                // Calculate the difference in days between the current time and the Somoeont's timestamp
                TimeSpan timeDifference = System.DateTime.Now - SettingsService.Instance.Current.SomeoneList[0].Timestamp;

                // Check if the time difference is greater than 3 days
                if (timeDifference.TotalDays > 3)
                {
                    Log(string.Format("labelDecrement offline time off. SomeontTimestamp {0}, current time {1}, diff {2}", SettingsService.Instance.Current.SomeoneList[0].Timestamp, DateTime.Now, timeDifference.TotalDays));
                    SettingsService.Instance.Current.ClearSomeoneList();
                    // Takes back the label the caller just counted unless the count is already 0,
                    // so the saved total covers only labels allowed to print.
                    if (SettingsService.Instance.Current.LabelPrinted != 0)
                    {
                        SettingsService.Instance.Current.LabelPrinted = SettingsService.Instance.Current.LabelPrinted - 1;
                    }
                    SettingsService.Instance.Save();
                    // If recognition is running, OnOff switches it off and both flags are cleared
                    // before the blocking message and the exit.
                    if (flagRun)
                    {
                        OnOff();
                        flagRun = false;
                        flagLoginSuccefull = false;
                    }
                    new MessageBoxNotification("Ошибка", "Сервер недоступен, время автономной работы превысило 3 дня, автономная работа более недоступна. Для дальнейшей работы восстановите интернет соединение и войдите заново.", System.Windows.MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound) { Owner = this }.ShowDialog();
                    System.Environment.Exit(0);
                    return false;
                }
            }
            // Example: 100 available and 101 pending gives -1, so the 101st offline label is
            // refused. 100 pending gives 0 and is still allowed, so offline printing can use the
            // balance exactly.
            if (SettingsService.Instance.Current.LabelAvailable - SettingsService.Instance.Current.LabelPrinted < 0)
            {
                if (flagRun)
                {
                    OnOff();
                }
                SettingsService.Instance.Current.ClearSomeoneList();
                if (SettingsService.Instance.Current.LabelPrinted != 0)
                {
                    SettingsService.Instance.Current.LabelPrinted = SettingsService.Instance.Current.LabelPrinted - 1;
                }
                SettingsService.Instance.Save();
                new MessageBoxNotification("Ошибка", "Вы потратили все доступные этикетки в оффлайн режиме, программа будет закрыта.", System.Windows.MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound) { Owner = this }.ShowDialog();
                ShowNotification("Уведомление \"Моя ячейка\"", "Вы потратили все доступные этикетки в оффлайн режиме, программа будет закрыта.", Notification.Wpf.NotificationType.Information);
                System.Environment.Exit(0);
                this.Close();
                return false;
            }
            updatePrinted();
            updateLabelPrinted();
            // Copies the offline start time recorded by labelDecrement into settings so the next
            // Save stores it with the counters.
            SettingsService.Instance.Current.TimeLastPrint = timeLastPrint;
            return true;

        }
        /// <summary>
        /// Charges countPrinted labels and returns whether printing may proceed. semaphoreSlim
        /// admits one caller at a time, so the read-add-write of LabelPrinted and the request that
        /// may follow cannot interleave between two prints. The finally block releases the
        /// semaphore on every return path.
        /// </summary>
        private async Task<bool> labelDecrement(int countPrinted)
        {
            try
            {
                await semaphoreSlim.WaitAsync(); // Асинхронное ожидание семафора
                // permanentBlock refuses the print before any counter changes.
                if (permanentBlock)
                {
                    return false;
                }

                // While offline, each print first probes connectivity. On success, the offline
                // flag is cleared and the backlog is reported through resendLabel before the
                // balance is read, so the check below uses the balance resendLabel stored when the
                // report succeeded.
                if (flagIsOffline)
                {
                    if (testInternet())
                    {

                        flagIsOffline = false;
                        UpdateOnlineIndicator();

                        long label_printed1 = SettingsService.Instance.Current.LabelPrinted;
                        await resendLabel(label_printed1);
                    }
                }


                long label_available = SettingsService.Instance.Current.LabelAvailable;
                long label_printed = SettingsService.Instance.Current.LabelPrinted;
                long label_count = label_available - label_printed;
                if (!flagIsOffline)
                {
                    // An empty or negative balance stops printing here only if the ping also
                    // succeeds. Recognition is switched off first if it is running.
                    if (label_count <= 0 && testInternet())
                    {
                        if (flagRun)
                        {
                            OnOff();
                        }
                        ShowNotification("Уведомление \"Моя ячейка\"", "Недостаточно этикеток для печати. Пополните баланс ПВЗ для продолжения работы в личном кабинете", Notification.Wpf.NotificationType.Information);
                        return false;
                    }

                    // The label is counted before any request, and the whole pending total, not
                    // just countPrinted, is what gets reported to the server.
                    long label_printed_new = SettingsService.Instance.Current.LabelPrinted + countPrinted;
                    SettingsService.Instance.Current.LabelPrinted = label_printed_new;

                    // Below 100 pending labels the count stays local, and the method returns true
                    // without a request. Example: LabelPrinted 98 plus 1 gives 99, so no request
                    // is made. 99 plus 1 gives 100, which is sent to label_registry and, on OK,
                    // resets LabelPrinted to 0.
                    if (label_printed_new < 100)
                    {
                        label_printedCount += countPrinted;
                        updatePrinted();
                        updateLabelPrinted();
                        return true;
                    }

                    ResultFunction labelCountResult = await label_registry(label_printed_new);
                    if ((int)labelCountResult.result == (int)RESULT_NET.OK)
                    {
                        // On OK, label_registry has already saved the new balance and refreshed
                        // the remaining-labels text.
                        label_printedCount += 1;
                        return true;
                    }
                    else if (labelCountResult.result == RESULT_NET.ERROR)
                    {
                        // A server-side refusal shows the server's message and takes back one
                        // counted label unless the count is already 0.
                        ShowNotification("Уведомление \"Моя ячейка\"", string.Format("Ошибка: {0}", labelCountResult.info), Notification.Wpf.NotificationType.Information, false);
                        if (SettingsService.Instance.Current.LabelPrinted != 0)
                        {
                            SettingsService.Instance.Current.LabelPrinted = SettingsService.Instance.Current.LabelPrinted - 1;
                        }
                        return false;
                    }
                    else if (labelCountResult.result == RESULT_NET.EXCEPTION || labelCountResult.result == RESULT_NET.NETWORK_ERROR)
                    {
                        // A transport failure or an exception switches to offline mode. The label
                        // stays counted, and the offline limits decide whether it may print.
                        flagIsOffline = true;
                        UpdateOnlineIndicator();
                        return checkLabelPrintedLinitAndData();
                    }
                    else
                    {
                        // Any other result value is treated as success, and both displays are
                        // refreshed.
                        label_printedCount += 1;
                        updatePrinted();
                        updateLabelPrinted();
                        return true;
                    }
                }
                else
                {
                    // -1 means no offline period is active, so the first offline print records its
                    // start as Unix seconds. Later offline prints keep that start.
                    if (timeLastPrint == -1)
                    {
                        timeLastPrint = getUtc();
                    }
                    // Offline, the label is only counted locally, and
                    // checkLabelPrintedLinitAndData decides, which may end the process.
                    long label_printed_new = SettingsService.Instance.Current.LabelPrinted + countPrinted;
                    SettingsService.Instance.Current.LabelPrinted = label_printed_new;
                    return checkLabelPrintedLinitAndData();

                }
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns true when the UTC calendar date of utcTime is at least one day before today's
        /// UTC date. Only dates are compared, so 23:59 UTC on one day already counts as the next
        /// day at 00:01 UTC, two minutes later. A time in the future gives negative days and false.
        /// The assembly's file and informational versions are written to the console first and do
        /// not affect the result.
        /// </summary>
        private bool IsNextDay(long utcTime)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();



            var versionInfo = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false) as AssemblyFileVersionAttribute[];
            var informationalVersionInfo = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false) as AssemblyInformationalVersionAttribute[];
            if (versionInfo != null && versionInfo.Length > 0)
            {
                Console.WriteLine("File Version: " + versionInfo[0].Version);
            }

            if (informationalVersionInfo != null && informationalVersionInfo.Length > 0)
            {
                Console.WriteLine("Informational Version: " + informationalVersionInfo[0].InformationalVersion);
            }
            // Преобразование Unix-времени в DateTime
            DateTime inputDate = DateTimeOffset.FromUnixTimeSeconds(utcTime).UtcDateTime.Date;

            // Получение текущей даты
            DateTime currentDate = DateTime.UtcNow.Date;

            // Проверка, будет ли входная дата на следующий день или позже
            TimeSpan timeDifference = currentDate - inputDate;
            if (timeDifference.Days >= 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Converts utcTime to local time and compares its date with today's local date. Unlike
        /// IsNextDay, the answer follows the machine's time zone rather than UTC.
        /// </summary>
        private bool IsCurrentDay(long utcTime)
        {
            // Преобразование Unix-времени в DateTime
            DateTime inputDate = DateTimeOffset.FromUnixTimeSeconds(utcTime).UtcDateTime;

            // Получение текущей даты
            DateTime currentDate = DateTime.Now.Date;


            // Проверка, является ли входная дата сегодняшним днем
            DateTime localTime = inputDate.ToLocalTime();
            if (localTime.Date == currentDate)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Serialises the dictionary to JSON, encrypts it with EncryptStringToBytes_Aes under
        /// EncryptionKey, and overwrites filePath. Errors are printed to the console and swallowed,
        /// so the caller cannot tell that a save failed.
        /// </summary>
        public void EncryptAndSaveDictionary(Dictionary<string, string> dictionary, string filePath)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(dictionary);
                byte[] encryptedBytes = EncryptStringToBytes_Aes(jsonString, EncryptionKey);

                System.IO.File.WriteAllBytes(filePath, encryptedBytes);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.ToString());
            }
        }

        /// <summary>
        /// Reads filePath, decrypts it with DecryptStringFromBytes_Aes under EncryptionKey, and
        /// deserialises the JSON. A missing file, a decryption error, or malformed JSON is printed
        /// to the console and yields an empty dictionary. Decrypted text that is the JSON literal
        /// null makes DeserializeObject return null instead.
        /// </summary>
        public Dictionary<string, string> DecryptDictionaryFromFile(string filePath)
        {
            Dictionary<string, string> decryptedDictionary = new Dictionary<string, string>();
            try
            {
                byte[] encryptedBytes = System.IO.File.ReadAllBytes(filePath);

                string decryptedString = DecryptStringFromBytes_Aes(encryptedBytes, EncryptionKey);

                decryptedDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(decryptedString);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.ToString());
            }

            return decryptedDictionary;
        }
        /// <summary>
        /// Encrypts with the algorithm settings Aes.Create supplies, using the UTF-8 bytes of Key
        /// as the key. Those bytes must number 16, 24 or 32, otherwise setting aesAlg.Key throws
        /// and the caller's catch handles it.
        /// </summary>
        private byte[] EncryptStringToBytes_Aes(string plainText, string Key)
        {

            // Создаем AES контроллер с заданным ключом
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(Key);
                aesAlg.IV = new byte[16];

                // Создаем шифратор
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);


                // Создаем поток для записи данных
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the StreamWriter flushes it and closes the CryptoStream, which
                        // writes the final padded block. That is why the bytes are read only after
                        // this using block ends. MemoryStream.ToArray still works after the stream
                        // has been closed.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            // Записываем данные в поток шифратора
                            swEncrypt.Write(plainText);
                        }
                        return msEncrypt.ToArray();
                    }
                }
            }
        }

    }
}
