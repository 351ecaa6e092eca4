/*
 * Turns print packets into labels and sends them to a label printer, and also handles login,
 * Basic-authenticated HTTP requests and shutdown for the main window. Both packet handlers reject
 * work until flagLoginSuccefull is set. OnPacket builds a bitmap from either an image or text,
 * probes for a USB printer on first use, and then prints through either the printer SDK handle or
 * CommonPrinter. The printerMode and printer fields hold state that carries from one packet to the
 * next; a failure resets them to NONE so the next packet probes again. RequestLogin sends its call
 * through SendRequestBasicAuthorize and fills the PVZ collection on the dispatcher. Window_Closing
 * cancels the first close, saves settings, resends pending labels, waits for the worker thread and
 * then ends the process.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Notification.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using ZXing;
using ZXing.Common;
using static CommonPrinter.CommonPrinter;

namespace Ixnetix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// NONE means the printer has not been probed yet, or was reset after a failure; XPRINTER
        /// means the SDK handle in printer is open; COMMON means opening the USB port failed and
        /// CommonPrinter.PrintTSPL is used instead.
        /// </summary>
        private enum PRINTER_MODE { NONE, COMMON, XPRINTER };

        /// <summary>
        /// Handles packets that carry text only: it previews p.Text and prints it through print,
        /// and ignores the image, signature and background fields that OnPacket uses. It also does
        /// not take _syncHTTPandTCPonPacket.
        /// </summary>
        private async void OnPacketExtension(ServerPrintTools.MessagePacket p)
        {
            if (flagLoginSuccefull == false)
            {
                ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка.\nАвторизируйтесь в программе для корректной работы расширения.", NotificationType.Information, true);
                return;
            }
            try
            {
                // Both calls run on the window's dispatcher, in order. Awaiting InvokeAsync brings
                // any exception they throw back into the catch below.
                await Dispatcher.InvokeAsync(() =>
                {
                    previewImage(p.Text);
                    print(p.Text, true, false, p.PrintUnderline);
                });
            }
            catch (Exception ex)
            {
                Log("onPacket Исключение при получении пакета от расширения: " + ex.ToString() + " " + p.ToString());
                ShowNotification("Уведомление \"Моя ячейка\"", "Исключение при получении пакета от расширения: " + ex.ToString(), NotificationType.Information, true);
                return;
            }
        }
        /// <summary>
        /// Prints a single packet. The method is async void but contains no await, so its whole
        /// body runs synchronously inside the lock. Concurrent callers therefore print one at a
        /// time and always see a consistent printerMode and printer handle.
        /// </summary>
        private async void OnPacket(ServerPrintTools.MessagePacket p)
        {
            if (flagLoginSuccefull == false)
            {
                ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка.\nАвторизируйтесь в программе для корректной работы расширения.", NotificationType.Information, true);
                return;
            }
            lock (_syncHTTPandTCPonPacket)
            {
                // Disposed in finally, once either printer path is done with it.
                Bitmap bitmap = null;
                try
                {
                    // Scales the stored offsets for both printer paths. For example, a horizontal
                    // offset of 3 becomes 3 * 8 = 24.
                    int multiPrinter = 8;
                    // create image
                    // An image takes precedence, so Text is ignored whenever Base64Image is
                    // non-empty. A null Base64Image or Text throws here and is reported by the
                    // outer catch.
                    if (p.Base64Image.Length > 0)
                    {
                        bitmap = ServerPrintTools.MessagePacket.Base64ToBitmap(p.Base64Image);
                    }
                    else if (p.Text.Length > 0)
                    {
                        // Text is used only when there is no image. The signature, its font and
                        // date option, and the background id all affect the generated bitmap.
                        bitmap = generateBitmapFromText(p.Text, p.PrintUnderline, p.Signature, p.SignaturePrintDateTimeInsteadText, p.SignatureFont, p.BackgroundId);
                    }
                    else
                    {
                        // Neither field has data, so nothing is printed. The finally block still
                        // runs with bitmap null, which is why it uses ?.
                        Log("Ошибка.\nВ API запросе отсутствуют данные для печати.");
                        ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка.\nВ API запросе отсутствуют данные для печати.", NotificationType.Information, true);
                        return;
                    }
                    // check printer
                    if (printerMode == PRINTER_MODE.NONE && printer == IntPtr.Zero)
                    {
                        XPrinterSDK.PrinterTSPL.PrinterCreator(ref printer, "");
                        string connectStr = "USB,";
                        int openResult = XPrinterSDK.PrinterTSPL.OpenPort(printer, connectStr);
                        if (openResult == 0)
                        {
                            Log(" OnPacket: Server printer Open port success!");
                            printerMode = PRINTER_MODE.XPRINTER;
                        }
                        else
                        {
                            Log(" OnPacket: Server printer Open port fail, please check!");
                            printer = IntPtr.Zero;
                            printerMode = PRINTER_MODE.COMMON;
                        }
                    }
                    // print
                    var rotation = (SettingsService.Instance.Current.Raw180Degree) ? 1 : 0;
                    switch (printerMode)
                    {
                        // This case is reached only when the mode is NONE but printer is non-zero.
                        // When the probe runs, it always sets XPRINTER or COMMON.
                        case PRINTER_MODE.NONE:
                            Log($"OnPacket Внутренняя ошибка -  PRINTER_MODE.NONE printerMode: {printerMode}, messagePacket: {p.ToString()}");
                            ShowNotification("Уведомление \"Моя ячейка\"", "Внутренняя ошибка OnPacket, перезапустите программу, отправьте отчет об ошибке и напишите в техподдержку.", NotificationType.Information, false);
                            return;
                        case PRINTER_MODE.COMMON:
                            try
                            {
                                // Width and Height use integer division by 10, so 585 becomes 58.
                                // Speed, intensity and label-height offset come straight from
                                // settings.
                                CommonPrinter.CommonPrinter.PrintTSPL(SettingsService.Instance.Current.Width / 10, SettingsService.Instance.Current.Height / 10, bitmap, 2, rotation, SettingsService.Instance.Current.PrinterIntensive, SettingsService.Instance.Current.PrinterSpeed, SettingsService.Instance.Current.PrinterOffsetHorizontal * multiPrinter, SettingsService.Instance.Current.PrinterOffsetVertical * multiPrinter, SettingsService.Instance.Current.PrinterOffsetLabelHeight);
                            }
                            catch (Exception ex)
                            {
                                Log($"case PRINTER_MODE.COMMON Исключение при печати на принтере: " + ex.ToString());
                                ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка: " + ex.Message + "\n\n" + ex.ToString(), NotificationType.Information, true);
                                // The handle is already zero on the COMMON path. Resetting the
                                // mode alone makes the next packet probe for the USB printer
                                // again.
                                printerMode = PRINTER_MODE.NONE;
                                return;
                            }
                            return;
                        case PRINTER_MODE.XPRINTER:
                            try
                            {
                                // Item1 tells whether a status was obtained, and Item2 is the text
                                // shown on failure. An Item3 of 0 is the only value that leads to
                                // printing.
                                var result = XPrinterSDK.PrinterTSPL.GetStatusCortege(printer);
                                if (result.Item1 == true)
                                {
                                    switch (result.Item3)
                                    {
                                        case 0:
                                            XPrinterSDK.PrinterTSPL.PrintBitmap(printer, bitmap, SettingsService.Instance.Current.Width / 10, SettingsService.Instance.Current.Height / 10, rotation, SettingsService.Instance.Current.PrinterOffsetHorizontal * multiPrinter, SettingsService.Instance.Current.PrinterOffsetVertical * multiPrinter, SettingsService.Instance.Current.PrinterSpeed, SettingsService.Instance.Current.PrinterIntensive, SettingsService.Instance.Current.PrinterOffsetLabelHeight, SettingsService.Instance.Current.PrinterGap);
                                            break;
                                        // A non-zero status skips only this packet. The port stays
                                        // open and the mode is kept, so the next packet checks the
                                        // status again.
                                        default:
                                            Log("Ошибка принтера: " + result.Item2);
                                            ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка: " + result.Item2, NotificationType.Information, true);
                                            break;
                                    }
                                }
                                else
                                {
                                    Log("Проверьте подключение принтера и его индикацию.\nОшибка: " + result.Item2);
                                    ShowNotification("Уведомление \"Моя ячейка\"", "Проверьте подключение принтера и его индикацию.\nОшибка: " + result.Item2, NotificationType.Information, true);
                                    // When no status can be read, the port is closed and both
                                    // fields are reset. The next packet then creates and opens a
                                    // new handle.
                                    XPrinterSDK.PrinterTSPL.ClosePort(printer);
                                    printer = IntPtr.Zero;
                                    printerMode = PRINTER_MODE.NONE;
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log($"case PRINTER_MODE.XPRINTER Исключение при печати на принтере: " + ex.ToString());
                                ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка: " + ex.ToString(), NotificationType.Information, true);
                                // ClosePort has its own try so that an error while closing cannot
                                // skip resetting the handle and the mode.
                                try
                                {
                                    XPrinterSDK.PrinterTSPL.ClosePort(printer);
                                }
                                catch { }
                                printer = IntPtr.Zero;
                                printerMode = PRINTER_MODE.NONE;
                                return;
                            }
                            return;
                    }
                }
                catch (Exception ex)
                {
                    // This catch covers bitmap decoding or generation, the probe, and null packet
                    // fields. The printer state is left as it was.
                    Log("onPacket Исключение при получении пакета: " + ex.ToString());
                    ShowNotification("Уведомление \"Моя ячейка\"", "Исключение при получении пакета: " + ex.ToString(), NotificationType.Information, true);
                }
                finally
                {
                    bitmap?.Dispose();
                }
                return;
            }
        }

        /// <summary>
        /// Only in OZON mode: sets the stop key to F10, saves it, then selects the combobox item
        /// whose text matches intToString[buttonStop] and updates the button caption. Enum.Parse
        /// throws if Mode is not a valid enum name.
        /// </summary>
        private void FirstRunAction()
        {
            if ((MARKETPLACE_MODE)Enum.Parse(typeof(MARKETPLACE_MODE), SettingsService.Instance.Current.Mode) == MARKETPLACE_MODE.OZON)
            {
                buttonStop = VK_F10;
                SettingsService.Instance.Current.ButtonStop = VK_F10;
                SettingsService.Instance.Save();
                // выбор выбираемой в комбобоксе буквы или цифры
                foreach (var item in combobox_KeyStopAutomatic.Items)
                    if (item.ToString() == intToString[buttonStop])
                    {
                        combobox_KeyStopAutomatic.SelectedItem = item;
                        button_stopAutoFind.Text = "Остановить автоматическую работу программы - " + item.ToString();
                        break;
                    }
            }
        }

        /// <summary>
        /// Counts the enabled extra settings, from 0 to 5. WBRepeatNumberPrint counts only in
        /// WILDBERRIES_DESKTOP or OZON, and IsCheckPrintOzonAfterDefice counts only in OZON. For
        /// example, with all five flags set, OZON gives 5 and WILDBERRIES_NPOS gives 3.
        /// </summary>
        private int getAdditionalSettingsCount()
        {
            int result = 0;
            if ((mode == MARKETPLACE_MODE.WILDBERRIES_DESKTOP || mode == MARKETPLACE_MODE.OZON) && SettingsService.Instance.Current.WBRepeatNumberPrint)
            {
                ++result;
            }
            if (SettingsService.Instance.Current.NoPrintWhileAutoScan)
            {
                ++result;
            }
            if (SettingsService.Instance.Current.IsChangeSign)
            {
                ++result;
            }
            if (SettingsService.Instance.Current.IsCheckPrintWBMinimalValue)
            {
                ++result;
            }
            if (mode == MARKETPLACE_MODE.OZON && SettingsService.Instance.Current.IsCheckPrintOzonAfterDefice)
            {
                ++result;
            }
            return result;
        }

        /// <summary>
        /// Returns success, error text and HTTP status code. The checks run in this order: code -1,
        /// a transport message, an empty body, unparsable JSON, and an "error" key. Any exception
        /// returns code 0. A response that has neither "error" nor "list_pvz" still counts as
        /// success, and the PVZ list is left unchanged.
        /// </summary>
        private async Task<(bool, string, int)> RequestLogin()
        {
            JObject json;
            Log("Login action " + SettingsService.Instance.Current.Login);
            try
            {
                // app_version is sent as a query parameter, because GET requests turn the JSON
                // fields into the URL query.
                var requestJsonData = JsonConvert.SerializeObject(new { app_version = currentVersion });
                var resultData = await SendRequestBasicAuthorize("GET", "user-pvz/pvz/list", "", requestJsonData);
                var resultString = resultData.Item1;
                Log(resultString);
                // A code of -1 is mapped to NetworkErrorDescription before the transport message
                // is checked.
                if (resultData.Item3 == -1)
                {
                    return (false, NetworkErrorDescription, resultData.Item3);
                }
                if (resultData.Item2.Length > 0)
                {
                    return (false, resultData.Item2, resultData.Item3);
                }
                if (resultString.Length == 0)
                {
                    return (false, NetworkErrorDescription, resultData.Item3);
                }
                try
                {
                    json = JObject.Parse(resultString);
                }
                catch (JsonReaderException)
                {
                    return (false, NetworkErrorDescription, resultData.Item3);
                }
                Log("Parse json complete " + json.ToString());
                if (json.ContainsKey("error"))
                {
                    // On a server "error", the raw body is returned as the message, not a parsed
                    // field.
                    return (false, resultString, resultData.Item3);
                }
                else if (json.ContainsKey("list_pvz"))
                {
                    // If user_pvz_id is absent, the indexer yields null, ToString throws, and the
                    // outer catch reports failure with code 0.
                    SettingsService.Instance.Current.UserPvzId = json["user_pvz_id"].ToString();
                    // The collection is cleared and refilled on the dispatcher and awaited, so the
                    // list is complete before success is returned.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        observableCollectionPVZInformation.Clear();
                        foreach (var jp in json["list_pvz"])
                        {
                            // Entries that carry a deleted_at token are skipped. Every other entry
                            // becomes a PVZInformation built from its JObject.
                            if (jp["deleted_at"] != null) continue;
                            PVZInformation pvzInformation = new PVZInformation(jp as JObject);
                            observableCollectionPVZInformation.Add(pvzInformation);
                        }
                    });
                }
                Log("Login complete " + SettingsService.Instance.Current.Login);
                return (true, "", resultData.Item3);
            }
            catch (Exception ex)
            {
                Log("Login incomplete " + SettingsService.Instance.Current.Login + " AdditionalData " + ex.ToString());
                return (false, "Исключение: " + ex.ToString(), 0);
            }
        }

        // MyCell - API Authirization
        private async Task<(string responseMessage, string message, int code)> SendRequestBasicAuthorize(string method, string endpoint, string bearerToken, string jsonData = null)
        {
            // A new HttpClient is created on each call and sends stored credentials as Basic auth.
            // Non-success HTTP statuses return their body and code with an empty message. An
            // HttpRequestException returns NetworkError as the code, and any other exception
            // returns 0.
            try
            {
                LogAndDebug("RequestBasicAuthorize " + method + " " + endpoint + " " + SettingsService.Instance.Current.Login + " json " + jsonData);
                using (HttpClient client = new HttpClient())
                {
                    string url = "https://service.example/api/" + endpoint;
                    var settings = SettingsService.Instance.Current;
                    var username = settings.Login;
                    var password = settings.Password;
                    // With an empty stored password, nothing is sent: stopAndExitFromUnauth is
                    // called with 401 and the process exits.
                    if (password.Length == 0)
                    {
                        stopAndExitFromUnauth(401, "Обнаружена критическая ошибка, перезапустите программу, отправьте отчет об ошибке (кнопка отправить отчет об ошибке доступна на главном экране приложения) после авторизации и напишите в техподдержку с указанием номера заявки.", "");
                        System.Environment.Exit(0);
                    }
                    // Builds the Basic credentials as "login:password" in UTF-8 and then Base64.
                    // For example, "a:b" becomes "YTpi".
                    var authByteArray = Encoding.UTF8.GetBytes($"{username}:{password}");
                    var authBase64 = Convert.ToBase64String(authByteArray);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authBase64);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("MyCell/" + currentVersion);

                    HttpRequestMessage request;
                    // The method string is compared case-sensitively. "get" would fall to the last
                    // branch and be sent without a query string.
                    if (method == "POST")
                    {
                        request = new HttpRequestMessage(new HttpMethod(method), url);
                        // Add content for POST request
                        if (jsonData != null)
                        {
                            request.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
                        }
                    }
                    else if (method == "GET")
                    {
                        var url_parameters = url;
                        // Parse JSON string into dictionary for query parameters
                        if (jsonData != null)
                        {
                            // Turns the top-level JSON properties into the query string. Null
                            // values are dropped, and keys and values are escaped. For example,
                            // {"app_version":"1.2"} becomes ...?app_version=1.2. Invalid JSON
                            // throws and returns code 0.
                            var parameters = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);

                            // Convert dictionary into query string
                            if (parameters != null && parameters.Count > 0)
                            {
                                string queryString = string.Join("&",
                                    parameters.Where(kvp => kvp.Value != null)
                                             .Select(kvp => $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value.ToString())}"));

                                if (!string.IsNullOrEmpty(queryString))
                                {
                                    // The query is joined with & when the endpoint already
                                    // contains a ?, and with ? otherwise.
                                    url_parameters = url_parameters + (url.Contains("?") ? "&" : "?") + queryString;
                                }
                            }
                        }

                        request = new HttpRequestMessage(new HttpMethod(method), url_parameters);
                    }
                    else
                    {
                        // For other methods like PUT, PATCH, DELETE
                        request = new HttpRequestMessage(new HttpMethod(method), url);
                    }

                    // Send the request
                    HttpResponseMessage response = await client.SendAsync(request);

                    // Read the response content
                    string responseString = await response.Content.ReadAsStringAsync();
                    Log("RequestAuthorize " + method + " " + endpoint + " Complete");
                    // The status code is returned as its number, for example 401 for Unauthorized.
                    return (responseString, "", Convert.ToInt32(response.StatusCode));
                }
            }
            catch (HttpRequestException httpEx)
            {
                Log("RequestBasicAuthorize " + method + " " + endpoint + " Http Exception " + httpEx.ToString());
                return ("", "RequestBasicAuthorize " + method + " " + endpoint + " Http Exception " + httpEx.ToString(), NetworkError);
            }
            catch (Exception ex)
            {
                Log("RequestBasicAuthorize " + method + " " + endpoint + " Other Exception " + ex.ToString());
                return ("", "RequestBasicAuthorize " + method + " " + endpoint + " Exception " + ex.ToString(), 0);
            }
        }
        /// <summary>
        /// Returns the address of the first interface that is up, not loopback, has a non-empty
        /// physical address and has no "virtual" in its description in any letter case. The result
        /// is hex digits without separators, or "" if no interface matches. Which interface comes
        /// first depends on the system's enumeration order.
        /// </summary>
        private string GetMacAddress()
        {
            string macAddress = "";

            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up &&
                    !ni.Description.ToLower().Contains("virtual") &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    ni.GetPhysicalAddress().ToString() != "")
                {
                    macAddress = ni.GetPhysicalAddress().ToString();
                    break;
                }
            }

            return macAddress;
        }

        /// <summary>
        /// Событие срабатывает перед началом закрытия окна, отменяя закрытие окна и запуская обработку закрытия программы.
        /// </summary>
        /// <remarks>
        /// Событие проверяет статус закрытия и сохраняет текущие настройки в памяти
        /// После сохранения запускается обработка последней не напечатанной этикетки
        /// После обработки закрывается программа
        /// </remarks>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            Log($"Window_Closing begin _isClosing {_isClosing} _isClosingFlagRunUpdater {_isClosingFlagRunUpdater} ");
            // Closing calls after the first return at once and do not repeat the shutdown steps.
            if (_isClosing) return;

            _isClosing = true;
            // The close is cancelled so that the awaited steps below can run. The window is never
            // closed directly; Environment.Exit ends the process instead.
            e.Cancel = true;
            SettingsService.Instance.Save();
            this.IsEnabled = false;
            this.Effect = new BlurEffect { Radius = 5 };
            try
            {
                // The wait window is owned by this window. If it fails to show, the error is only
                // logged and shutdown continues.
                var window = new Ixnetix.WindowWaitClosing();
                window.Owner = this;
                window.Show();
            }
            catch (Exception ex)
            {
                Log("Window_Closing ShowWindow exception " + ex.ToString());
            }
            long labelPrinted = SettingsService.Instance.Current.LabelPrinted;
            Log($"Window_Closing count printed {labelPrinted}");
            // Pending labels are resent only after a successful login. resendLabel can change
            // LabelPrinted, so it is read again and saved.
            if (flagLoginSuccefull && labelPrinted > 0)
            {
                await resendLabel(labelPrinted);
                labelPrinted = SettingsService.Instance.Current.LabelPrinted;
                SettingsService.Instance.Save();
            }
            Log($"Window_Closing {labelPrinted}");
            Log("MyCellPro close manually");
            if (_isClosingFlagRunUpdater)
            {
                // The updater runs before the worker thread is stopped.
                update();
            }
            try
            {
                // Signals the worker thread to stop and polls every 10 ms until it ends. If
                // workerThread is null, the exception is swallowed and exit goes ahead.
                _flagStoppedThread = true;
                while (workerThread.IsAlive)
                {
                    await Task.Delay(10);
                }
            }
            catch { }
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Обновляет текст с минимальным порогом напечатанных этикеток
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChangeWBMinimal(object sender, EventArgs e)
        {
            // Refreshes the threshold caption from the current WBMinimalValue.
            textBox_settingsPrint_porog.Text = $"Мин. Порог вкл: {SettingsService.Instance.Current.WBMinimalValue}";
        }

        /// <summary>
        /// Folds marketplace variants into one name each: all NPOS variants become WILDBERRIES_NPOS
        /// and YANDEX_PARTNER becomes YANDEX. A value that matches no case keeps the
        /// WILDBERRIES_DESKTOP default.
        /// </summary>
        private string getUnifiedMarketplaceMode(MARKETPLACE_MODE inMode)
        {
            var returnedUnifiedMode = MARKETPLACE_MODE.WILDBERRIES_DESKTOP.ToString();
            switch (inMode)
            {
                case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
                    returnedUnifiedMode = MARKETPLACE_MODE.WILDBERRIES_DESKTOP.ToString();
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_NPOS:
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS:
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS_OFFLINE:
                    returnedUnifiedMode = MARKETPLACE_MODE.WILDBERRIES_NPOS.ToString();
                    break;
                case MARKETPLACE_MODE.OZON:
                    returnedUnifiedMode = MARKETPLACE_MODE.OZON.ToString();
                    break;
                case MARKETPLACE_MODE.YANDEX:
                case MARKETPLACE_MODE.YANDEX_PARTNER:
                    returnedUnifiedMode = MARKETPLACE_MODE.YANDEX.ToString();
                    break;
            }
            return returnedUnifiedMode;
        }
    }
}
