/*
 * Collects a bug report from the user and uploads it. The checked radio button picks a report
 * category, shows advice for it and, for most categories, reveals a description box that must hold
 * at least 100 characters. The send button builds a temporary folder holding the caller's
 * full-screen image, a render of the owner window, a copy of log.txt, system information and the
 * user's text. It zips that folder and posts the zip as multipart/form-data together with the
 * identifiers given to the constructor. The server's JSON reply decides which status text and
 * image are written into the owner MainWindow, and a failed upload opens Explorer on the folder
 * holding the zip so the user can send it by hand.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Ixnetix
{
    /// <summary>
    /// Логика взаимодействия для FormSendReport.xaml
    /// </summary>
    public partial class FormSendReport : Window
    {
        /// <summary>
        /// Text of the checked radio button, set in RadioButton_Checked and written as the first
        /// line of additional_info.txt; Window_Loaded checks a category at once, so it is filled
        /// before the send button can be pressed.
        /// </summary>
        string currentReport = "";
        private MARKETPLACE_MODE _mode;
        private string pvz_id;
        private string login;
        private string user_pvz_id;
        /// <summary>
        /// Full-screen image supplied by the caller; it is only saved, as allScreen.png, when the
        /// report is sent.
        /// </summary>
        System.Drawing.Bitmap screen;


        /// <summary>
        /// Only stores the arguments; nothing is captured or uploaded until the send button is
        /// pressed. Owner must be set before then, because GetScreenMainWindow and the send handler
        /// both read it.
        /// </summary>
        public FormSendReport(MARKETPLACE_MODE mode, string inpvz_id, string inlogin, string inuser_pvz_id, System.Drawing.Bitmap inscreen)
        {
            InitializeComponent();
            _mode = mode;
            pvz_id = inpvz_id;
            login = inlogin;
            user_pvz_id = inuser_pvz_id;
            screen = inscreen;
        }




        /// <summary>
        /// Renders the owner window at 96 DPI into a bitmap sized from its Width and Height cut to
        /// whole numbers, so one device-independent unit becomes one pixel. The bitmap is written
        /// as MainWindow.png into the given folder, and FileMode.Create overwrites any file of that
        /// name.
        /// </summary>
        public void  GetScreenMainWindow(string path)
        {
            // установка высоты, ширины, качества фотографии
            var bitmap = new RenderTargetBitmap((int)Owner.Width, (int)Owner.Height, 96, 96, PixelFormats.Pbgra32);





            // рендерим изображение
            bitmap.Render(Owner);
            string file_path = Path.Combine(path, "MainWindow.png");
            using (FileStream stream = new FileStream(file_path, FileMode.Create, FileAccess.Write))
            {
                // задаем выходной кодек для изображения
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                // добавляем изображение в поток
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // сохраняем в файл
                encoder.Save(stream);
            }
        }


        /// <summary>
        /// Opens the support page through the shell's default handler; any exception is swallowed,
        /// so the callers go on to close the dialog either way.
        /// </summary>
        void openBotTechicalSupport()
        {
            
            try
            {
                System.Diagnostics.Process.Start("https://support.example/contacts");
            }
            catch (Exception)
            {
                //nothinc to do
            }
        }

        /// <summary>
        /// Runs the report in a fixed order: length check, temp folder, five files gathered into a
        /// staging folder, zip, staging folder deleted, upload, then status shown on the owner
        /// window. Each preparation step has its own try/catch that shows the exception message and
        /// closes the dialog, so no later step runs on a half-built folder.
        /// </summary>
        private void button_send_Click(object sender, RoutedEventArgs e)
        {
            var mw = Owner as MainWindow;

            // Same 100-character minimum that TextBox_TextChanged counts down. For example, with
            // 73 characters typed the message says 27 remain, and the dialog stays open for more
            // input.
            if(textBox_additionalInformation.Text.Length < 100)
            {
                System.Windows.Forms.MessageBox.Show("Заполните поле дополнительное описание ошибки/уточнение (минимум 100 символов).\n" +
                    "Осталось заполнить " + (100-textBox_additionalInformation.Text.Length) + " символов.\n" +
                    "\n" +
                    "Чем подробнее описана ошибка, тем легче будет разобраться в её причине.", "Внимание");
                return;
            }


            String tempPath = Path.GetTempPath(); //"C:\temp"
            String tempDirectory = "";
            // Tries up to 1000 fresh GUIDs as subfolder names of the user's temp folder and stops
            // at the first one that does not exist yet.
            for (int rnd_num_try = 0; rnd_num_try < 1000; rnd_num_try++)
            {
                string rnd_string = Guid.NewGuid().ToString();
                tempDirectory = Path.Combine(tempPath, rnd_string);//"C:\temp\тфывыфавыфавыфа"
                if (Directory.Exists(tempDirectory) == false)
                {
                    //мы нашли уникальное имя
                    break;
                }          
            }

            // Staging folder for the files that go into the zip; it lives inside the GUID folder.
            string tempDirArchive = tempDirectory + Path.DirectorySeparatorChar + "tempDirArchive";
            try
            {


                
                if (Directory.Exists(tempDirectory) == false)
                {
                    Directory.CreateDirectory(tempDirectory);
                }
                // If the staging folder already exists, it is deleted with its contents and
                // recreated, so the zip holds only files from this report.
                if (Directory.Exists(tempDirArchive) == false)
                {
                    Directory.CreateDirectory(tempDirArchive);
                }
                else
                {
                    Directory.Delete(tempDirArchive, true);
                    Directory.CreateDirectory(tempDirArchive);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Во время создания/очистки каталогов произошло исключение: " + ex.Message);
                Close();
                return;
            }
            

            try
            {
                // The caller's full-screen image goes in as allScreen.png and the owner window's
                // render as MainWindow.png; either save failing aborts the report.
                screen.Save(tempDirArchive + Path.DirectorySeparatorChar + "allScreen.png");
                this.GetScreenMainWindow(tempDirArchive);
            }
            catch(Exception ex)
            {
                System.Windows.MessageBox.Show("Во время получения скриншота экрана произошло исключение: " + ex.Message);
                Close();
                return;
            }

            try
            {

                // The relative name log.txt is resolved against the process's current directory.
                // If the file is missing or locked, the copy throws and the dialog closes without
                // sending anything.
                System.IO.File.Copy("log.txt", tempDirArchive + Path.DirectorySeparatorChar + "log.txt");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Во время копирования файла логов log.txt произошло исключение: " + ex.Message);
                Close();
                return;
            }

            try
            {
                // System information from SysInformation.GetSystemInformation, followed by the
                // marketplace mode name; AppendAllText creates the file because the staging folder
                // starts out empty.
                System.IO.File.AppendAllText(tempDirArchive + Path.DirectorySeparatorChar + "sysinfo.txt", SysInformation.GetSystemInformation()+"Mode: "+_mode.ToString());
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Во время создания файла с обезличенной информацией о системе sysinfo.txt произошло исключение: " + ex.Message);

                Close();
                return;
            }

            try
            {
                // The chosen category text, a newline, then the user's description.
                System.IO.File.AppendAllText(tempDirArchive + Path.DirectorySeparatorChar + "additional_info.txt", currentReport + "\n" + textBox_additionalInformation.Text);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Во время создания файла с дополнительной информацией additional_info.txt произошло исключение: " + ex.Message);
                Close();
                return;
            }


            // Archive.zip is written one level up, in the GUID folder, so it is not part of the
            // folder being compressed.
            string zipPath = tempDirectory + Path.DirectorySeparatorChar + "Archive.zip";
            try
            {
                System.IO.Compression.ZipFile.CreateFromDirectory(tempDirArchive, zipPath);
            }
            catch (Exception ex)
            {                
                System.Windows.MessageBox.Show("Во время создания архива " + zipPath + "произошло исключение: " + ex.Message);
                DialogResult = true;
                Close();
                return;
            }


            //delete tempDirArchive
            try
            {
               // The staging folder is removed once it has been zipped. A failure here is ignored,
               // because the zip already holds everything the upload needs.
               Directory.Delete(tempDirArchive, true);
            }
            catch(Exception)
            {

            }

            string uploadUrl = "https://203.0.113.10/upload_report.php";
            string fileFormKey = "files";
            string fileName = Path.GetFileName(zipPath);
            string fileContentType = "application/zip";

            // Form fields sent ahead of the file part. date_send is the current UTC time written
            // as year-month-day, a literal T, hours:minutes:seconds, a dot with milliseconds, and
            // a literal Z.
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("pvz_id", pvz_id);
            nvc.Add("login", login);
            var currentDateInTimeZone = DateTime.UtcNow;
            string isoDateInTimeZone = currentDateInTimeZone.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            nvc.Add("date_send", isoDateInTimeZone);
            nvc.Add("user_pvz_id", user_pvz_id);

            try
            {
                using (var wc = new WebClient())
                {
                    // The boundary is a fixed run of dashes plus the current tick count in
                    // hexadecimal. The same string opens every part and, followed by two dashes,
                    // closes the body.
                    string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                    wc.Headers.Add("Content-Type", "multipart/form-data; boundary=" + boundary);

                    // Each text field becomes a part: boundary line, Content-Disposition header
                    // naming the key, blank line, then the value. AppendLine ends lines with
                    // Environment.NewLine, which is CRLF on Windows.
                    var sb = new StringBuilder();
                    foreach (string key in nvc.Keys)
                    {
                        sb.AppendLine("--" + boundary);
                        sb.AppendLine(string.Format("Content-Disposition: form-data; name=\"{0}\"", key));
                        sb.AppendLine();
                        sb.AppendLine(nvc[key]);
                    }

                    // Header of the single file part, named files, with filename Archive.zip and
                    // type application/zip; the raw zip bytes follow straight after its blank
                    // line.
                    sb.AppendLine("--" + boundary);
                    sb.AppendLine(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", fileFormKey, fileName));
                    sb.AppendLine("Content-Type: " + fileContentType);
                    sb.AppendLine();

                    // Only the headers are UTF-8 encoded and the zip bytes are copied in
                    // unchanged. The body is built as a byte array because turning binary data
                    // into text would corrupt it.
                    byte[] formData = Encoding.UTF8.GetBytes(sb.ToString());
                    byte[] fileData = System.IO.File.ReadAllBytes(zipPath);

                    // Объединяем форматированные данные с данными файла
                    byte[] combinedData = new byte[formData.Length + fileData.Length];
                    Buffer.BlockCopy(formData, 0, combinedData, 0, formData.Length);
                    Buffer.BlockCopy(fileData, 0, combinedData, formData.Length, fileData.Length);

                    // Завершаем формат multipart/form-data
                    string endBoundary = "\r\n--" + boundary + "--\r\n";
                    byte[] endBoundaryBytes = Encoding.UTF8.GetBytes(endBoundary);

                    byte[] finalData = new byte[combinedData.Length + endBoundaryBytes.Length];
                    Buffer.BlockCopy(combinedData, 0, finalData, 0, combinedData.Length);
                    Buffer.BlockCopy(endBoundaryBytes, 0, finalData, combinedData.Length, endBoundaryBytes.Length);


                    // Отправка POST-запроса

                    byte[] retBytes = wc.UploadData(uploadUrl, "POST", finalData);
                    // UploadData has already sent the body synchronously on the UI thread. A
                    // non-success HTTP status raises the WebException handled below, so only
                    // replies the server accepted are decoded here.
                    string resuil = Encoding.UTF8.GetString(retBytes);
                    // A body that is not a JSON object is answered like a reply without "error" or
                    // "complete".
                    JObject retMessage;
                    try { retMessage = JObject.Parse(resuil); } catch (JsonReaderException) { retMessage = new JObject(); }

                    // Three outcomes. An error key shows the server's message, opens Explorer on
                    // the zip folder and then the support page. A complete key shows its value as
                    // the request number. Any other reply, including a body that did not parse, is
                    // logged.
                    if (retMessage.ContainsKey("error"))
                    {
                        mw.textBlock_sendStatus.Text = "Данные об ошибке отправить не удалось, будет открыта папка с архивом, который вы можете самостоятельно отправить в бот техподдержки Моей-ячейки или на email указанные на сайте.\n " + retMessage["error"].ToString();
                        mw.textBlock_sendStatusDescription.Text = "Ошибка";
                        mw.image_sendStatus.Source = (DrawingImage)mw.Resources["notWork"];


                        try
                        {
                            // Explorer opens the GUID folder that holds Archive.zip, because the
                            // upload did not go through.
                            System.Diagnostics.Process.Start("explorer.exe", Path.GetDirectoryName(zipPath));
                        }
                        catch (Exception ex)
                        {
                            System.Windows.MessageBox.Show("Во время запуска проводника для открытия папки " + Path.GetDirectoryName(zipPath) + "произошло исключение: " + ex.Message);
                            DialogResult = true;
                            Close();
                            return;
                        }
                        openBotTechicalSupport();
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        if (retMessage.ContainsKey("complete"))
                        {

                            mw.textBlock_sendStatus.Text = "Данные об ошибке отправлены\nВаш номер заявки:";

                            // The value of complete is shown on the owner window as the request
                            // number the user is asked to quote to support.
                            string numberQuery = retMessage["complete"].ToString();

                            mw.textBlock_sendStatusDescription.Text = "Сейчас откроется бот техподдержки, нажмите кнопки Меню->Написать в техподдержку, после создания напишите номер заявки и описание проблемы.";

                            mw.textBlock_sendQueryNumber.Text = numberQuery ?? "";

                            mw.image_sendStatus.Source = (DrawingImage)mw.Resources["work"];
                            mw.Log("Отправлен отчет об ошибке ");

                            DialogResult = true;
                            openBotTechicalSupport();
                            Close();
                        }
                        else
                        {
                            // The raw reply body is logged, and the owner window shows the failure
                            // image.
                            mw.Log("sendAnalizeDataToServer Json error " + resuil);

                            mw.textBlock_sendStatus.Text = "Данные об ошибке отправлены";
                            mw.image_sendStatus.Source = (DrawingImage)mw.Resources["notWork"];

                            DialogResult = true;
                            Close();
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                // For an HTTP error, the status code and response body go to the console; for a
                // connection-level failure, only the message does. Either way, the owner window
                // shows the failure status and Explorer is opened on the zip folder.
                var httpResponse = wex.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    Console.WriteLine("HTTP Status Code: " + (int)httpResponse.StatusCode);
                    using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        Console.WriteLine("Server Response: " + reader.ReadToEnd());
                    }
                }
                else
                {
                    Console.WriteLine("WebException without HttpWebResponse: " + wex.Message);
                }


                mw.textBlock_sendStatus.Text = "Данные об ошибке отправить не удалось, будет открыта папка с архивом, который вы можете самостоятельно отправить в чат Моей-ячейки или на email указанные на сайте.";
                mw.textBlock_sendStatusDescription.Text = "Неизвестная ошибка";
                mw.image_sendStatus.Source = (DrawingImage)mw.Resources["notWork"];

                try
                {
                    System.Diagnostics.Process.Start("explorer.exe", Path.GetDirectoryName(zipPath));
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Во время запуска проводника для открытия папки " + Path.GetDirectoryName(zipPath) + "произошло исключение: " + ex.Message);
                    DialogResult = true;
                    Close();
                    return;
                }
            }

            DialogResult = true;
            Close();
            return;
        }

        /// <summary>
        /// Updates two counters: characters left before MaxLength, and characters still needed to
        /// reach the 100 that the send button requires. For example, if MaxLength were 1000 with 40
        /// typed, it shows 960 left and asks for 60 more; from 100 typed on, it shows the prompt to
        /// press send. The event args are never read, which lets Window_Loaded call it with null.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            textBlock_countSymbol.Text = "(осталось " + (textBox_additionalInformation.MaxLength - textBox_additionalInformation.Text.Length)+" символов):";

            int needRemainSymbol = 100 - textBox_additionalInformation.Text.Length;
            if(needRemainSymbol <= 0)
            {
                textBlock_countSymbolNeed.Text = "Нажмите кнопку 'Отправить отчет об ошибке' для отправки.";
                return;
            }
            else
            {
                textBlock_countSymbolNeed.Text = "Заполните минимум " + needRemainSymbol+ " символов для отправки";
            }
            return;
        }

        /// <summary>
        /// Shared handler for all category radio buttons. It shows the description block and send
        /// button, records the button's text as the category, then sets advice for the checked
        /// button. The recognition and scan categories share the same two advice texts, chosen by
        /// whether the mode is the desktop marketplace mode. The print category hides the
        /// description block and send button again, so no report can be sent for it.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Made visible again on every check, so switching away from the print category brings
            // the description form back.
            textBlock_description.Visibility = Visibility.Visible;
            textBlock_countSymbol.Visibility = Visibility.Visible;
            border_textBoxDescription.Visibility = Visibility.Visible;
            stackPanel_buttonSendReport.Visibility = Visibility.Visible;

            var radioButtonChecked = sender as RadioButton;

            // The button's Content text becomes currentReport, which ends up as the first line of
            // additional_info.txt.
            this.currentReport = radioButtonChecked.Content.ToString();

            if (radioButtonChecked == radioButton_errorOcr)
            {
                if(_mode == MARKETPLACE_MODE.WILDBERRIES_DESKTOP)
                {
                    textBlock_recomendation.Text = "Для корректной работы в WB_PVZ необходимо произвести корректировку, нажав одноименную кнопку на панели настройки программы. Так же необходимо, чтобы WB_PVZ был открыт на весь экран вашего компьютера и чтобы в процессе работы номер ячейки был виден полностью и не был задвинут за пределы экрана, не закрыт другими окнами. ";
                }
                else
                {
                    textBlock_recomendation.Text = "Для уверенного распознавания без ошибок необходимо, чтобы в процессе работы номер ячейки был виден полностью и не был задвинут за пределы экрана, не закрыт другими окнами.\n" +
                                                    "Так же если случается программа не верно определяет номер ячейки с экрана возможно стоит или уменьшить или увеличить масштаб изображения (ctrl+колесико мышки) при работе в веб версиях маркетплейсов.\n" +
                                                    "Нет одной настройки для всех, т.к у всех разные компьютеры, разрешение монитора и принтеры. Но мы стараемся упростить настройку и работу программы. ";
                }
               
            }
            if (radioButtonChecked == radioButton_errorScan)
            {
                if (_mode == MARKETPLACE_MODE.WILDBERRIES_DESKTOP)
                {
                    textBlock_recomendation.Text = "Для корректной работы в WB_PVZ необходимо произвести корректировку, нажав одноименную кнопку на панели настройки программы. Так же необходимо, чтобы WB_PVZ был открыт на весь экран вашего компьютера и чтобы в процессе работы номер ячейки был виден полностью и не был задвинут за пределы экрана, не закрыт другими окнами. ";
                }
                else
                {
                    textBlock_recomendation.Text = "Для уверенного распознавания без ошибок необходимо, чтобы в процессе работы номер ячейки был виден полностью и не был задвинут за пределы экрана, не закрыт другими окнами.\n" +
                                                    "Так же если случается программа не верно определяет номер ячейки с экрана возможно стоит или уменьшить или увеличить масштаб изображения (ctrl+колесико мышки) при работе в веб версиях маркетплейсов.\n" +
                                                    "Нет одной настройки для всех, т.к у всех разные компьютеры, разрешение монитора и принтеры. Но мы стараемся упростить настройку и работу программы. ";
                }
            }
            if (radioButtonChecked == radioButton_errorNetwork)
            {
                textBlock_recomendation.Text = "Если у вас происходят частые ошибки, возвращаемые с сервера или программа не может подключиться к серверу, проверьте настройки сетевого соединения и работоспособность интернета.";
            }
            if (radioButtonChecked == radioButton_errorPrint)
            {
                textBlock_recomendation.Text = "В случае, если программа при печати и/или нажатии кнопки \"распечатать последнюю распознанную ячейку\" зависает - проверьте работоспособность принтера. При настройке драйвера принтера на прямую печать, программа ожидает окончания печати от принтера. Это стандартное поведение в системе Windows, поэтому проверьте питание принтера, его подключение к компьютеру. Попробуйте распечатать что-либо из другой программы (к примеру блокнота).";

                // Hidden rather than Collapsed, so the layout keeps the space these elements take.
                textBlock_description.Visibility = Visibility.Hidden;
                textBlock_countSymbol.Visibility = Visibility.Hidden;
                border_textBoxDescription.Visibility = Visibility.Hidden;
                stackPanel_buttonSendReport.Visibility = Visibility.Hidden;
            }
            if (radioButtonChecked == radioButton_errorOther)
            {
                textBlock_recomendation.Text = "Если ваша ошибка не имеет категории, то для решения и воспроизведения проблемы нам необходимо как можно более подробное и четкое описание ошибки. Укажите все шаги, которые приводят к возникновению ошибки, а также все действия, которые вы уже предпринимали для ее устранения. Если возможно, предоставьте скриншоты или видео, демонстрирующие проблему. Это поможет нам лучше понять суть проблемы и быстрее найти решение. Вы также можете предоставить ссылку на видео, если оно загружено на какой-либо видеохостинг, например, YouTube. Ваше сотрудничество значительно ускорит процесс выявления и устранения ошибки.";

            }
          
        }

        /// <summary>
        /// Checking the recognition category raises RadioButton_Checked, so the window opens with a
        /// category, its advice text and a visible description block already set.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            radioButton_errorOcr.IsChecked = true;


            //сработает обработчик текста и правильно выставит начальное значение длины для текстового поля
            TextBox_TextChanged(textBox_additionalInformation, null);
        }
    }
}
