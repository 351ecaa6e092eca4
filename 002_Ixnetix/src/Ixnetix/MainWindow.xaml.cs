/*
 * Builds and runs the main window of a label-printing helper. The constructor creates the app data
 * and screenshot folders and sets up five Tesseract OCR engines limited to digits, one with a few
 * extra characters. It also fills the label-size, barcode-type, font-size and hotkey lists, then
 * starts a keyboard hook, the tutorial overlay, a settings listener, a print message queue and a
 * local HTTP/TCP server. Hotkey commands reach the UI through queueCommandHook, which a 300 ms
 * DispatcherTimer drains on the UI thread. A second timer asks the server for the point's label
 * balance, and an app-domain handler logs, uploads and shows unhandled exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Ixnetix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Notification.Wpf;
using Tesseract;
using ToolsUIAutomation;

namespace Ixnetix
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private List<System.Drawing.Color> usedColors = new List<System.Drawing.Color>();
        private Random random = new Random();

        /// <summary>
        /// Sentinel value paired with NetworkErrorDescription, the user-facing text for a lost
        /// connection.
        /// </summary>
        private readonly int NetworkError = -1;
        private readonly string NetworkErrorDescription = "Возникли проблемы с подключением к интернету. Пожалуйста, проверьте ваше соединение.";

        FolderWatcher.FolderWatchControlStruct _controlFolderWatcher = new FolderWatcher.FolderWatchControlStruct();

        /// <summary>
        /// Filled in by the constructor with the Screenshots folder under the local application
        /// data directory.
        /// </summary>
        private string pathToScreenShot = "";
        private int countScreenPass = 3;

        /// <summary>
        /// Holds "0.0" only until the constructor replaces it with Major.Minor of the executing
        /// assembly. It is later sent in version queries, error uploads and the local server's
        /// identifier.
        /// </summary>
        private string currentVersion = "0.0";

        #region ////AutoFindPVZForm

        SlotDetector slotDetectorNewWBfind = new SlotDetector();

        UIAutomationPvzHelperElementData lastCellsData = new UIAutomationPvzHelperElementData();

        #endregion

        /// <summary>
        /// These four maps are built once in the constructor from every WPF Key. They translate
        /// between keys, their names and virtual-key codes, so hotkeys can be stored as numbers in
        /// settings and shown as names in the combo boxes.
        /// </summary>
        Dictionary<Key, int> keyToInt = new Dictionary<Key, int>();
        Dictionary<int, Key> intToKey = new Dictionary<int, Key>();

        Dictionary<int, string> intToString = new Dictionary<int, string>();
        Dictionary<string, int> stringToInt = new Dictionary<string, int>();

        // ************* Методы перемещения окна
        void MainWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch (Exception)
            {

            }
        }


        private string siteNameForDownloadVersion = "";

        private string lastShtrihString = "";

        /// <summary>
        /// Initial hotkey codes for start, reprint-last and stop. The settings listener overwrites
        /// them whenever ButtonStart, ButtonPrintLast or ButtonStop change.
        /// </summary>
        int buttonStart = 116;
        int buttonPrintLast = 117;
        int buttonStop = 119;

        /// <summary>
        /// Initial and maximum count of 1, so at most one caller holds it at a time.
        /// </summary>
        SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        // InformCell

        PageMarketplace.PageWBNPOS pageWBNPOS = new PageMarketplace.PageWBNPOS();
        PageMarketplace.PageWB_PVZ pageWB_PVZ = new PageMarketplace.PageWB_PVZ();
        PageMarketplace.PageOZON pageOzon = new PageMarketplace.PageOZON();
        PageMarketplace.PageYM pageYM = new PageMarketplace.PageYM();
        PageMarketplace.PageYMPartner pageYMPartner = new PageMarketplace.PageYMPartner();

        /// <summary>
        /// Keyed by screen point, so each point can hold only one color.
        /// </summary>
        Dictionary<System.Drawing.Point, System.Drawing.Color> mapWBPVZProduct = new Dictionary<System.Drawing.Point, System.Drawing.Color>();


        DispatcherTimer timerHookCommand = new DispatcherTimer();

        /// <summary>
        /// FIFO of ENUM_COMMAND values stored as ints. TimerHookCommand_Tick casts each one back to
        /// ENUM_COMMAND, so the numbers must match the enum order: 0 is OnOff and 1 is PrintLast.
        /// </summary>
        public Queue<int> queueCommandHook = new Queue<int>();

        enum ENUM_COMMAND
        {
            OnOff,
            PrintLast
        }

        DispatcherTimer timerUpdateEtiketka = new DispatcherTimer();

        DispatcherTimer timerObveToMessage = new DispatcherTimer();

        /// <summary>
        /// A value of -1 means no print time has been recorded yet.
        /// </summary>
        long timeLastPrint = -1;

        public Dictionary<string, string> dataSafe = new Dictionary<string, string>();

        public ObservableCollection<PVZInformation> observableCollectionPVZInformation { get; set; } = new ObservableCollection<PVZInformation>();

        Notification.Wpf.NotificationManager notificationManager = new Notification.Wpf.NotificationManager();


        /// <summary>
        /// Lock object meant to serialize packet handling between the HTTP and TCP paths.
        /// </summary>
        private readonly object _syncHTTPandTCPonPacket = new object();

        private readonly ServerPrintTools.MessageProcessingQueue _queue = new ServerPrintTools.MessageProcessingQueue();

        #region //// Debug AutoFindPVZ   ////

        List<Bitmap> listDebugBitmap = new List<Bitmap>();
        Bitmap screenshot_debugAutoFind = new Bitmap(10, 10);
        
        #endregion
        #region //// InformCell ////

        /// <summary>
        /// Default caption font size used in the inform-cell pages.
        /// </summary>
        public int fontSize = 12;

        /// <summary>
        /// Starting mode. A valid --marketplace argument in the constructor replaces it.
        /// </summary>
        public MARKETPLACE_MODE mode = MARKETPLACE_MODE.WILDBERRIES_NPOS;

        #endregion

        /// <summary>
        /// Default text for the label preview. The FontSizeCaption settings handler passes it to
        /// previewImage.
        /// </summary>
        public string textTicketLast = "56";

        bool WBRepeatNumberPrint = true;

        /// <summary>
        /// A value of -1 marks the desktop correction as not yet set. finishTutorial checks for it
        /// and then calls updateMarketplaceChange.
        /// </summary>
        public int WBDesktopCorrection = -1;

        public string testTextShtrih = "";

        private ObservableCollection<ListItem> listMarketplace = new ObservableCollection<ListItem>();

        public MainWindow()
        {
            // Logging starts before InitializeComponent, so the version, MAC and start lines are
            // written even if the XAML fails to load.
            ToolClass.ClearLogFileIfOldOneDay();
            Log("Start MyCellPro");
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            currentVersion = $"{version.Major}.{version.Minor}";
            Log($"version MyCellPro {version.Major}.{version.Minor}");
            Log($"MAC: {GetMacAddress()}");
            try
            {
                // If the XAML fails to load, the process exits with code 1 after showing the
                // exception and its inner message. Nothing below runs on a half-built window.
                InitializeComponent();
                DataContext = this;
            }
            catch (Exception ex)
            {
                string innerException = "";
                if (ex.InnerException != null)
                {
                    innerException = ex.InnerException.Message;
                }
                System.Windows.Forms.MessageBox.Show("При включении программы возникло исключение: " + ex.ToString() + " " + innerException);
                Environment.Exit(1);
                return;
            }


            // Reading Instance here creates the MusicPlayer singleton early, before any playback
            // is needed.
            MusicPlayer player = MusicPlayer.Instance;

            // OS version 6.1 is Windows 7. There TLS 1.2 is forced for ServicePointManager
            // connections, because older default protocols may be refused by the server.
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            Random rnd = new Random();
            int timeoutBaseInSec = 30;
            // Next(0, 7) returns 0 to 6, so the balance timer fires every 30 to 36 seconds. This
            // spreads out requests from many running copies.
            int rndWait = rnd.Next(0, 7);
            timerUpdateEtiketka.Interval = TimeSpan.FromSeconds(timeoutBaseInSec + rndWait);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            version = Assembly.GetExecutingAssembly().GetName().Version;
            // Shows the minor version as exactly two digits. For Minor 5 the text is "5" padded to
            // "50", giving "1.50" with Major 1. For Minor 123 it is cut to "12".
            string vName = version.Minor.ToString().Length >= 2 ? version.Minor.ToString().Substring(0, 2) : version.Minor.ToString().PadRight(2, '0');
            textBox_title.Text = $"Моя ячейка Pro {(version.Major).ToString() + "." + vName}";
            siteNameForDownloadVersion = "https://updates.example/src_pro/version.txt";
            Log($"Command line arguments {string.Join(" ", Environment.GetCommandLineArgs())}");
            // The test update channel is chosen only when the single argument is exactly
            // --testUpdate. Any extra argument keeps the normal address.
            if (Environment.GetCommandLineArgs().Length == 2 && Environment.GetCommandLineArgs()[1] == "--testUpdate")
            {
                flagTestUpdate = true;
                siteNameForDownloadVersion = "https://updates.example/src_pro_test/version.txt";
            }

            string programDataPath = "MyCellPro";
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), programDataPath);
            // CreateDirectory does nothing if the folder already exists, so this is safe on every
            // start.
            Directory.CreateDirectory(appDataPath);

            pathToScreenShot = appDataPath + @"\Screenshots";
            Directory.CreateDirectory(pathToScreenShot);

            // Only the handler is attached here. TimerUpdateEtiketka_Tick stops the timer at entry
            // and restarts it in finally.
            timerUpdateEtiketka.Tick += TimerUpdateEtiketka_Tick;
 

            // Every 300 ms the UI thread takes all pending hook commands. A keystroke therefore
            // acts within roughly that delay.
            timerHookCommand.Interval = TimeSpan.FromMilliseconds(300);
            timerHookCommand.Tick += TimerHookCommand_Tick;
            timerHookCommand.Start();

            // Начать сообщение 
            timerObveToMessage.Interval = TimeSpan.FromHours(4);
            // Fires every 4 hours and calls ObveToNotification, which has an empty body.
            timerObveToMessage.Tick += TimerObveToMessage_Tick;
            timerObveToMessage.Start();

            MouseLeftButtonDown += MainWindow_MouseLeftButtonDown;

            numericCorrectGorisontal_shtrih.ValueChanged += NumericCorrectGorisontal_shtrih_ValueChanged;
            numericCorrectVertical_shtrih.ValueChanged += NumericCorrectVertical_shtrih_ValueChanged;
            numericCorrectMarginLeftRight_shtrih.ValueChanged += NumericCorrectMarginLeftRight_shtrih_ValueChanged;

            numericUpDownDouble_timeoutAuto.ValueChanged += NumericUpDownDouble_timeoutAuto_ValueChanged;

            Log("Initialize Tesseract");

            // If any engine fails to load from tessdata, the process exits. The configuration
            // lines below therefore never run on a null engine.
            try
            {
                ocrengine = new TesseractEngine("tessdata\\", "eng_best", EngineMode.Default);
                ocrengine_word = new TesseractEngine("tessdata\\", "eng", EngineMode.Default);
                ocrengine_OZON = new TesseractEngine("tessdata\\", "rus", EngineMode.Default);
                ocrengine_symbol = new TesseractEngine("tessdata\\", "eng_best", EngineMode.Default);
                ocrengine_symbol_single = new TesseractEngine("tessdata\\", "eng_best", EngineMode.Default);
            }
            catch (Exception ex)
            {
                Log("EXIT: Отсутствуют или повреждены файлы программы. При инициализации библиотек произошло исключение : " + ex.ToString());
                System.Windows.Forms.MessageBox.Show("Отсутствуют или повреждены файлы программы. При инициализации библиотек произошло исключение : " + ex.ToString());
                Environment.Exit(1);
            }

            Log("Initialize Tesseract Complete");

            // Each engine gets its own segmentation mode: whole line, single word or single
            // character. A character whitelist limits results to those symbols. Turning off
            // adaptive learning keeps results from drifting between recognitions.
            ocrengine.DefaultPageSegMode = Tesseract.PageSegMode.SingleLine;
            ocrengine.SetVariable("tessedit_char_whitelist", "0123456789");
            ocrengine.SetVariable("classify_enable_learning", "0");
            ocrengine.SetVariable("classify_enable_adaptive_matcher", "0");

            ocrengine_word.DefaultPageSegMode = Tesseract.PageSegMode.SingleWord;
            ocrengine_word.SetVariable("tessedit_char_whitelist", "0123456789");
            ocrengine_word.SetVariable("classify_enable_learning", "0");
            ocrengine_word.SetVariable("classify_enable_adaptive_matcher", "0");

            ocrengine_OZON.DefaultPageSegMode = Tesseract.PageSegMode.SingleLine;
            ocrengine_OZON.SetVariable("tessedit_char_whitelist", "0123456789-Дропф");
            ocrengine_OZON.SetVariable("classify_enable_learning", "0");
            ocrengine_OZON.SetVariable("classify_enable_adaptive_matcher", "0");

            ocrengine_symbol.DefaultPageSegMode = Tesseract.PageSegMode.SingleWord;
            ocrengine_symbol.SetVariable("tessedit_char_whitelist", "0123456789");
            ocrengine_symbol.SetVariable("classify_enable_learning", "0");
            ocrengine_symbol.SetVariable("classify_enable_adaptive_matcher", "0");

            ocrengine_symbol_single.DefaultPageSegMode = Tesseract.PageSegMode.SingleChar;
            ocrengine_symbol_single.SetVariable("tessedit_char_whitelist", "0123456789");
            ocrengine_symbol_single.SetVariable("classify_enable_learning", "0");
            ocrengine_symbol_single.SetVariable("classify_enable_adaptive_matcher", "0");

            // Stores this window in the shared point reference. The settings listener later calls
            // updateCountAdditionalSettings through it.
            point = this;

            // Добавим размеры этикеток.
            comboBox_size.Items.Add("30 x 20");
            // The list order here is the order of choices the user sees.
            comboBox_size.Items.Add("30 x 30");
            comboBox_size.Items.Add("30 x 40");
            comboBox_size.Items.Add("40 x 30");
            comboBox_size.Items.Add("40 x 40");
            comboBox_size.Items.Add("43 x 25");
            comboBox_size.Items.Add("58 x 30");
            comboBox_size.Items.Add("58 x 40");
            comboBox_size.Items.Add("58 x 60");
            comboBox_size.Items.Add("60 x 60");
            comboBox_size.Items.Add("80 x 80");
            comboBox_size.Items.Add("75 x 120");

            comboBox_typeShtrih.Items.Add("Штрихкод");
            comboBox_typeShtrih.Items.Add("Qr-код");

            // Offers font sizes 1 through 98. The loop stops before 99.
            for (int i = 1; i < 99; i++)
            {
                comboBox_fontSizeShtrih.Items.Add(i.ToString());
            }
            // Keys

            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                // Key has aliases that share one value, and different keys can give the same
                // virtual-key code. The ContainsKey checks keep the first entry and ignore later
                // ones instead of overwriting.
                int vkCode = KeyInterop.VirtualKeyFromKey(key);

                if (!keyToInt.ContainsKey(key))
                {
                    keyToInt[key] = vkCode;
                    stringToInt[key.ToString()] = vkCode;
                }

                if (!intToKey.ContainsKey(vkCode))
                {
                    intToKey[vkCode] = key;
                    intToString[vkCode] = key.ToString();
                }
            }

            // These lists limit which keys the user can choose for start, reprint and stop.
            combobox_KeyStartChange.Items.Add(Key.F4.ToString());
            combobox_KeyStartChange.Items.Add(Key.F5.ToString());

            combobox_KeyRepeatPrintChange.Items.Add(Key.F6.ToString());
            combobox_KeyRepeatPrintChange.Items.Add(Key.F9.ToString());
            combobox_KeyRepeatPrintChange.Items.Add(Key.Enter.ToString());
            combobox_KeyRepeatPrintChange.Items.Add(Key.Space.ToString());


            combobox_KeyStopAutomatic.Items.Add(Key.F8.ToString());
            combobox_KeyStopAutomatic.Items.Add(Key.F10.ToString());
            combobox_KeyStopAutomatic.Items.Add(Key.F11.ToString());


            Log("Start hook");
            // The hook is started only after the key maps and combo boxes are filled.
            startHook();
            Log("Start hook Complete");

            // The service is built on the overlay control. Both completion events are attached
            // before createFirstStepTutorial adds the steps.
            _tutorialService = new OverlayTutorial.TutorialService(overlayControl);
            Log("Tutorial complete");
            _tutorialService.TutorialCompleted += finishTutorial;
            _tutorialService.ForcedTutorialCompleted += finishTutorialForced;

            Log("First complete");
            
            // Первый этап обучения, когда еще открыться не смогли.
            createFirstStepTutorial();

            

            Log("Settings complete");

            // Every change arrives through Dispatcher.Invoke, so fields and controls are touched
            // only on the UI thread. updateCountAdditionalSettings runs after every property
            // change, whichever branch matched.
            SettingsService.Instance.Current.PropertyChanged += (sender, e) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (e.PropertyName == "WBRepeatNumberPrint")
                    {
                        this.WBRepeatNumberPrint = SettingsService.Instance.Current.WBRepeatNumberPrint;
                    }


                    if (e.PropertyName == "WBMinimalValue")
                    {
                        ChangeWBMinimal(sender, e);
                    }

                    if (e.PropertyName == "Interval")
                    {
                        this.interval = SettingsService.Instance.Current.Interval;
                    }

                    if (e.PropertyName == "ButtonStart")
                    {
                        this.buttonStart = SettingsService.Instance.Current.ButtonStart;
                    }

                    if (e.PropertyName == "ButtonPrintLast")
                    {
                        this.buttonPrintLast = SettingsService.Instance.Current.ButtonPrintLast;
                    }

                    if (e.PropertyName == "ButtonStop")
                    {
                        this.buttonStop = SettingsService.Instance.Current.ButtonStop;
                    }

                    if (e.PropertyName == "FontSizeCaption")
                    {
                        // The preview is queued rather than run inline. The handler returns first,
                        // and the redraw happens on a later dispatcher pass.
                        this.Dispatcher.InvokeAsync(() =>
                        {
                            previewImage(this.textTicketLast);
                        });
                    }

                    if (e.PropertyName == "IsCheckPrintWBMinimalValue")
                    {
                        if (SettingsService.Instance.Current.IsCheckPrintWBMinimalValue)
                        {
                            // The label shows the current WBMinimalValue at the moment the check
                            // is turned on.
                            textBox_settingsPrint_porog.Text = string.Format("Мин. Порог вкл: {0}", SettingsService.Instance.Current.WBMinimalValue);
                            textBox_settingsPrint_porog.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            textBox_settingsPrint_porog.Visibility = Visibility.Collapsed;
                        }
                    }

                    if (e.PropertyName == "IsCheckPrintOzonAfterDefice")
                    {
                        // The dash label is shown only when the setting is on and the mode is
                        // OZON. In every other mode it is hidden whatever the setting says.
                        if (mode == MARKETPLACE_MODE.OZON)
                        {
                            if (SettingsService.Instance.Current.IsCheckPrintOzonAfterDefice)
                            {
                                textBox_settingsPrint_defis.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                textBox_settingsPrint_defis.Visibility = Visibility.Collapsed;
                            }
                        }
                        else
                        {
                            textBox_settingsPrint_defis.Visibility = Visibility.Collapsed;
                        }
                    }

                    point.updateCountAdditionalSettings();
                }));

            };

            Log("Settings Load complete");
            
            // Several modes share one page instance, so the three NPOS variants share one page and
            // both YANDEX modes share one page. State kept on a page carries over when switching
            // between those modes.
            dictionaryInformPage = new Dictionary<MARKETPLACE_MODE, System.Windows.Controls.Page>()
            {
                {MARKETPLACE_MODE.WILDBERRIES_DESKTOP,pageWB_PVZ },
                {MARKETPLACE_MODE.WILDBERRIES_NPOS,pageWBNPOS },
                {MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS,pageWBNPOS },
                {MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS_OFFLINE,pageWBNPOS },
                {MARKETPLACE_MODE.OZON,pageOzon },
                {MARKETPLACE_MODE.YANDEX,pageYM },
                {MARKETPLACE_MODE.YANDEX_PARTNER,pageYM }
            };



            try
            {
                var args = ToolsCommon.ParserArgs.getArgsDictionaryOld();
                string keyMarketplace = "--marketplace";
                if (args.ContainsKey(keyMarketplace))
                {
                    // The value is upper-cased before Enum.Parse, so "ozon" works. An unknown name
                    // throws and is logged below; mode then stays at its default and
                    // needIgnoreSettingsMarketplace stays unset.
                    this.mode = (MARKETPLACE_MODE)Enum.Parse(typeof(MARKETPLACE_MODE), args[keyMarketplace].ToUpper());
                    needIgnoreSettingsMarketplace = true;
                }
            }
            catch (Exception ex)
            {
                Log($"Constructor ParserArgs exception {ex.ToString()}");
            }

            try
            {
                // The handler is attached before Start, so no message that arrives right after
                // start is lost. A failure here ends the process, because printing cannot work
                // without the queue.
                _queue.MessageReceived += OnPacket;
                _queue.Start();
            }
            catch (Exception ex)
            {
                Log($"Constructor query print exception {ex.ToString()}");
                System.Windows.Forms.MessageBox.Show("Ошибка при инициализации очереди печати. При инициализации очереди печати произошло исключение : " + ex.ToString());
                Environment.Exit(1);
            }

            // The local server on port 9165 starts on the thread pool so the constructor does not
            // wait. If it fails, the user gets a notification and the program keeps running
            // without it.
            Task.Run(async () =>
            {
                try
                {
                    serverHttpTcpLocal = new ServerPrintTools.LocalTcpHttpServer(9165, OnPacketExtension, "my_cell_pro/" + currentVersion);
                    await serverHttpTcpLocal.Start();
                }
                catch (Exception ex)
                {
                    Log($"serverPrint exception: {ex.ToString()}");
                    ShowNotification("Уведомление \"Моя ячейка\"", ex.ToString(), NotificationType.Information, true);
                }
            });

            Log("Complete construct");

        }
        void ObveToNotification()
        {
        }

        private void TimerObveToMessage_Tick(object sender, EventArgs e)
        {

            ObveToNotification();

        }

        /// <summary>
        /// Rebuilds the pre-login tutorial from scratch: a greeting, then one step each for login,
        /// password, the remember switch and the login button. A final empty step has needSkipStep
        /// set.
        /// </summary>
        void createFirstStepTutorial()
        {
            _tutorialService.ClearStep();

            _tutorialService.AddStep(new OverlayTutorial.TutorialStep()
            {
                Description = "Приветствуем вас в приложении\nМоя ячейка\n\nДля начала пройдем небольшой курс ознакомления, чтобы понимать как работать с программой!",
                needNextButton = true
            });

            _tutorialService.AddStep(new OverlayTutorial.TutorialStep()
            {
                Description = "Это поле ввода логина сотрудника. Будьте внимательны, логин именно сотрудника, а не вашего аккаунта на сайте. Создать сотрудников и установить им пароли и логины, вы можете в личном кабинете на сайте.",
                TargetElement = textBox_login,
                needNextButton = true,
                needPrevButton = true
            });

            _tutorialService.AddStep(new OverlayTutorial.TutorialStep()
            {
                Description = "Это поле ввода пароля сотрудника. ",
                TargetElement = textBox_password,
                needNextButton = true,
                needPrevButton = true
            });

            _tutorialService.AddStep(new OverlayTutorial.TutorialStep()
            {
                Description = "Это переключатель, позволяющий запомнить логин/пароль, чтобы не вводить их каждый раз после перезапуска программы. ",
                TargetElement = checkBox_remember,
                needNextButton = true,
                needPrevButton = true
            });

            _tutorialService.AddStep(new OverlayTutorial.TutorialStep()
            {
                Description = "Это кнопка входа в приложении. Проверьте правильность ввода логина/пароля сотрудника и нажмите на неё, чтобы войти в программу и продолжить обучение.",
                TargetElement = button_login,
                needPrevButton = true,
                needNextButton = true
            });

            _tutorialService.AddStep(new OverlayTutorial.TutorialStep()
            {
                Description = "",
                needSkipStep = true
            });
        }
        /// <summary>
        /// On a forced finish, the pre-login steps are restored for the next run. The settings
        /// button is enabled again, and the tutorial is marked as done.
        /// </summary>
        void finishTutorialForced()
        {
            _tutorialService.ClearStep();
            createFirstStepTutorial();
            button_settings.IsEnabled = true;
            SettingsService.Instance.Current.Tutorial = true;
        }

        /// <summary>
        /// When the tutorial ends normally and the desktop mode still has no correction value (-1),
        /// updateMarketplaceChange runs the mode setup again.
        /// </summary>
        void finishTutorial()
        {
            _tutorialService.ClearStep();

            SettingsService.Instance.Current.Tutorial = true;

            if (mode == MARKETPLACE_MODE.WILDBERRIES_DESKTOP && WBDesktopCorrection == -1)
            {
                updateMarketplaceChange(mode);
            }

        }

        /// <summary>
        /// Runs on the UI thread through the DispatcherTimer. It takes commands until the queue is
        /// empty. An int with no matching case is removed and ignored. If a command throws, the
        /// exception is logged, and the rest wait for the next tick.
        /// </summary>
        void TimerHookCommand_Tick(object sender, EventArgs e)
        {
            try
            {

                while (true)
                {
                    if (queueCommandHook.Count == 0)
                    {
                        return;
                    }

                    ENUM_COMMAND command = (ENUM_COMMAND)queueCommandHook.Dequeue();

                    switch (command)
                    {
                        case ENUM_COMMAND.OnOff:
                            OnOff();
                            break;
                        case ENUM_COMMAND.PrintLast:
                            printLast();
                            break;
                    }

                }


            }
            catch (Exception ex)
            {
                Log("TimerHookCommand_Tick " + traceException(ex));
            }
        }

        /// <summary>
        /// Handles exceptions that reach the app domain. The handler acts only when the object is
        /// an Exception, and it does not stop the process from ending.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                // Логирование исключения
                Log($"Произошло необработанное исключение:\n\n{ex.Message}");
                // Uploads the full exception text as a file named with the current version. The
                // fields sent are the point id, login, user point id, and a UTC timestamp in ISO
                // format with milliseconds. Only after that is the message box shown.
                Log(traceException(ex));

                // Настройка параметров для отправки запроса
                var parameters = new System.Collections.Specialized.NameValueCollection
                {
                    { "pvz_id", SettingsService.Instance.Current.PvzId },
                    { "login", SettingsService.Instance.Current.Login },
                    { "date_send", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") },
                    { "user_pvz_id", SettingsService.Instance.Current.UserPvzId },
                };

                // Отправка исключения
                UploadTextAsFile(
                    "https://203.0.113.10/load.php",
                    ex.ToString() ?? "",
                    "files",
                    "exception_pro_" + currentVersion + ".txt",
                    parameters);

                // Показать окно с информацией об ошибке
                System.Windows.MessageBox.Show($"Произошло необработанное исключение:\n\n{ex.ToString()}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Convert.ToInt32 rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4. The preview is
        /// redrawn before the value is saved to settings.
        /// </summary>
        private void NumericCorrectMarginLeftRight_shtrih_ValueChanged(Object sender, EventArgs e)
        {
            leftRightOtstupBarCode = Convert.ToInt32(numericCorrectMarginLeftRight_shtrih.Value);
            regenerateBarCodePreview();
            SettingsService.Instance.Current.LeftRightOtstupBarCode = leftRightOtstupBarCode;
        }

        /// <summary>
        /// The timer is stopped at entry and restarted in finally, so a slow request never overlaps
        /// the next tick. Every failure is logged and the loop continues.
        /// </summary>
        async void TimerUpdateEtiketka_Tick(object sender, EventArgs e)
        {
            timerUpdateEtiketka.Stop();

            try
            {
                // Before login nothing is sent, and the tick only reschedules itself.
                if (flagLoginSuccefull)
                {
                    AppVersionQuery<string> json = new AppVersionQuery<string>(currentVersion);
                    string jsonString = JsonConvert.SerializeObject(json);

                    // The tuple holds the body, the network error text and a third value, which
                    // stopAndExitFromUnauth gets to handle an unauthorized reply.
                    var response = await SendRequestBasicAuthorize("GET", $"user-pvz/pvz/list/{SettingsService.Instance.Current.PvzId}", "", jsonString);
                    string responseString = response.Item1;
                    string networkError = response.Item2;
                    stopAndExitFromUnauth(response.Item3, "", responseString);

                    // A network failure is logged without throwing, so the label data shown to the
                    // user stays unchanged.
                    if (networkError.Length > 0)
                    {
                        Log($"timerUpdateEtiketka error : {networkError}");
                    }
                    else
                    {
                        // An empty body or a JSON object with an "error" key is turned into an
                        // exception. The catch block below logs it together with the login.
                        if (responseString.Length == 0)
                        {
                            throw new Exception($"Incorrent server empty answer: {responseString}");
                        }
                        Log(responseString);

                        JObject ob5 = JObject.Parse(responseString);

                        if (ob5.ContainsKey("error"))
                        {
                            throw new Exception($"Error: {ob5["error"]} Body response: {responseString}");
                        }

                        // Это проверка на этикетки. (когда подключено соединение легкое)
                        if (flagIsOffline)
                        {
                            if (SettingsService.Instance.Current.LabelPrinted > 0)
                            {
                                await resendLabel(SettingsService.Instance.Current.LabelPrinted);
                            }
                        }
                        else
                        {
                            var person = new PVZInformation(ob5);
                            SettingsService.Instance.Current.FirmCaptionUnlock = person.HasUnlockFirmwareCaption;

                            SettingsService.Instance.Current.HasViewLabelCounter = person.HasViewLabelCounter;

                            if (SettingsService.Instance.Current.HasViewLabelCounter)
                            {
                                textBlock_printedEtiketka.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                textBlock_printedEtiketka.Visibility = Visibility.Collapsed;
                            }

                            // Int64.Parse throws if the server sends a balance that is not a whole
                            // number. The available count then stays as it was, and the failure is
                            // logged.
                            SettingsService.Instance.Current.LabelAvailable = Int64.Parse(person.AvailableLabel);
                            updateLabelAvailable();
                        }
                    }


                }

            }
            catch (Exception ex)
            {
                Log($"TimerUpdateEtiketka_Tick incomplete {SettingsService.Instance.Current.Login} AdditionalData {ex.ToString()}");
                Log(traceException(ex));
            }
            finally
            {
                Log($"TimerUpdateEtiketka_Tick complete");
                timerUpdateEtiketka.Start();
            }
        }
    }
}
