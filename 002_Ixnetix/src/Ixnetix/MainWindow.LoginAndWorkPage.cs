/*
 * Runs the login page and the work page that follows it in the main window, plus the startup work
 * of the window. button_login_Click checks the input, sends the stored credentials through
 * RequestLogin, and on success copies the first PVZ entry into SettingsService, resends pending
 * labels under semaphoreSlim, starts the folder watcher in the background and switches to the work
 * page. If the server answers with a code other than 200 or 401, a remembered matching credential
 * under three days old lets the user in offline. Window_Loaded runs a second-instance check, fills
 * the marketplace list, reads the config, plays a start sound, starts the recognition thread and
 * then checks for updates. The remaining handlers switch tabs, toggle recognition through OnOff,
 * run a one-off recognition test on a screenshot taken with the window hidden, and rebuild the
 * label and barcode previews.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;




using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Threading;

using System.Windows.Threading;
using System.ComponentModel;
using System.Security.AccessControl;
using OverlayTutorial;

namespace Ixnetix
{   
    public partial class MainWindow : Window
    {

        /// <summary>
        /// The handler is async void, so a second click during the awaited RequestLogin would run
        /// it again; loginInProcess together with the disabled button blocks that. The finally
        /// block at the end clears the flag, re-enables the button and hides the loading grid on
        /// every exit, including the early returns for validation.
        /// </summary>
        private async void button_login_Click(object sender, RoutedEventArgs e)
        {
            if (loginInProcess)
            {
                return;
            }
            loginInProcess = true;
            button_login.IsEnabled = false;
            try
            {
                // An empty login or password stops the handler before any request is sent. The
                // finally block still runs, so the button becomes usable again straight after the
                // dialog closes.
                if (textBox_login.Text.Length == 0)
                {
                    new MessageBoxNotification("Ошибка", "Введите логин сотрудника", MessageBoxButton.OK, MusicPlayer.SoundAssociation.sound15)
                    {
                        Owner = this
                    }.ShowDialog();
                    return;
                }
                if (textBox_password.Password.Length == 0)
                {
                    new MessageBoxNotification("Ошибка", "Введите пароль сотрудника", MessageBoxButton.OK, MusicPlayer.SoundAssociation.sound15)
                    {
                        Owner = this
                    }.ShowDialog();
                    return;
                }
                grid_loadingLogin.Visibility = Visibility.Visible;
                image_loading.Visibility = Visibility.Visible;
                string username = textBox_login.Text;
                string password = textBox_password.Password;

                // The credentials are written into the current settings before the request. The
                // remember branch below reads Login and Password back from these settings, not
                // from the text boxes.
                SettingsService.Instance.Current.Login = username;
                SettingsService.Instance.Current.Password = password;

                // resultLogin is a tuple: Item1 is the accept flag, Item2 is the server's
                // description text and Item3 is the HTTP status code. The status code is checked
                // first, and flagLogin only matters when the code is 200.
                var resultLogin = await RequestLogin();
                bool flagLogin = resultLogin.Item1;
                string descriptionServer = resultLogin.Item2;

                if (resultLogin.Item3 != 200)
                { 
                    // A 401 gets the same wrong-credentials dialog as a 200 with flagLogin false.
                    // It never tries the offline fallback below.
                    if (resultLogin.Item3 == 401)
                    {
                        var messageBox = new MessageBoxNotification("Введен неверный логин или пароль", "Для входа в программу используются логин/пароль сотрудника\n( не логин/пароль для сайта ).\nПроверьте правильность ввода данных или уточните их в личном кабинете", MessageBoxButton.OK, MusicPlayer.SoundAssociation.sound4)
                        {
                            Owner = this
                        };
                        messageBox.ShowDialog();
                        return;
                    }
                    else
                    {
                        // This is the offline fallback for any other non-200 code. The first
                        // remembered entry whose login and password both match exactly decides the
                        // outcome, and later entries are not looked at.
                        if (SettingsService.Instance.Current.SomeoneList.Count > 0)
                        {
                            foreach (var somebody in SettingsService.Instance.Current.SomeoneList)
                            {
                                if (somebody.Password == password && somebody.Login == username)
                                {
                                    TimeSpan ts = DateTime.Now - somebody.Timestamp;
                                    // The entry must be less than three whole days old. For
                                    // example, an entry saved 2.5 days ago passes, and one saved
                                    // exactly 3.0 days ago fails and leads to the relogin
                                    // notification.
                                    if (ts.TotalDays < 3)
                                    {
                                        // An offline login also needs labels left on the stored
                                        // balance. For example, LabelAvailable 10 and LabelPrinted
                                        // 10 gives 0, which clears the remembered data and asks
                                        // for an online login.
                                        if (SettingsService.Instance.Current.LabelAvailable - SettingsService.Instance.Current.LabelPrinted <= 0)
                                        {
                                            clearSomeoneAndShowNotificationForRelogin();
                                            return;
                                        }
                                        // The offline path leaves the PVZ data and the remember
                                        // list untouched and works from whatever the settings
                                        // already hold. It only marks the session offline so that
                                        // UpdateOnlineIndicator shows the indicator as inactive.
                                        Task.Run(() => {
                                            CheckUserAndRunFolderWatcher();
                                        });
                                        toWorkPage();
                                        timerUpdateEtiketka.Start();
                                        button_settings.Visibility = Visibility.Visible;
                                        flagLoginSuccefull = true;
                                        updateLabelAvailable();
                                        flagIsOffline = true;
                                        UpdateOnlineIndicator();
                                        Log("button_login_click Repeat login where not connect for server user " + somebody.Login + " time " + somebody.Timestamp.ToString() + " ");
                                        return;
                                    }
                                    // A matching entry that is too old is cleared rather than
                                    // reused, so the user has to log in online again.
                                    clearSomeoneAndShowNotificationForRelogin();
                                    return;
                                }
                            }
                        }
                        // No remembered entry matched, so the server's own description is shown,
                        // or an empty text when it is null.
                        new MessageBoxNotification("Ошибка cервера", descriptionServer ?? "", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound)
                        {
                            Owner = this
                        }.ShowDialog();
                        return;
                    }
                }

                if (!flagLogin)
                {
                    var messageBox = new MessageBoxNotification("Введен неверный логин или пароль", "Для входа в программу используются логин/пароль сотрудника\n( не логин/пароль для сайта ).\nПроверьте правильность ввода данных или уточните их в личном кабинете", MessageBoxButton.OK, MusicPlayer.SoundAssociation.sound4)
                    {
                        Owner = this
                    };
                    messageBox.ShowDialog();
                    return;
                }

                // The login is refused when the PVZ collection is empty. Nothing from this attempt
                // is saved to settings here, apart from Login and Password written above.
                if (observableCollectionPVZInformation.Count == 0)
                {
                    var messageBox = new MessageBoxNotification("Отсутствуют привязанные ПВЗ", "Привяжите ПВЗ к сотруднику в личном кабинете", MessageBoxButton.OK, MusicPlayer.SoundAssociation.sound15)
                    {
                        Owner = this
                    };
                    messageBox.ShowDialog();
                    return;
                }

                // This test is always true here, because the empty case has already returned. Only
                // the first PVZ entry is used, and any further entries are ignored.
                if (observableCollectionPVZInformation.Count >= 1) 
                {
                    string pvzId = observableCollectionPVZInformation[0].Id ;
                    // AvailableLabel goes through ToString and Int64.Parse. A value whose text is
                    // not an integer throws here, which skips the rest of the login, and the
                    // finally block still restores the UI.
                    SettingsService.Instance.Current.LabelAvailable = Int64.Parse(observableCollectionPVZInformation[0].AvailableLabel.ToString());
                    updateLabelAvailable();

                    SettingsService.Instance.Current.PvzId = pvzId;
                    SettingsService.Instance.Current.FirmCaptionUnlock = observableCollectionPVZInformation[0].HasUnlockFirmwareCaption;
                    SettingsService.Instance.Current.HasViewLabelCounter = observableCollectionPVZInformation[0].HasViewLabelCounter;
                    // HasViewLabelCounter decides whether the printed-label counter is shown, and
                    // the setting is stored so that other code can read it.
                    if (SettingsService.Instance.Current.HasViewLabelCounter)
                    {
                        textBlock_printedEtiketka.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        textBlock_printedEtiketka.Visibility = Visibility.Hidden;
                    }
                    if (observableCollectionPVZInformation[0].HasUnlockFirmwareCaption)
                    {
                        SettingsService.Instance.Current.FirmCaption = observableCollectionPVZInformation[0].Label_inscription;
                    }
                    // The remember list is emptied on every successful online login. When the
                    // checkbox is ticked, the current credentials are added back with the current
                    // time as Timestamp, which restarts the three-day window checked in the
                    // offline branch.
                    SettingsService.Instance.Current.ClearSomeoneList();

                    if ((bool)checkBox_remember.IsChecked)
                    {
                        SettingsService.Instance.Current.CheckBoxRemember = true;
                        AppSettings.SaveLoginData data = new AppSettings.SaveLoginData();
                        data.Login = SettingsService.Instance.Current.Login;
                        data.Password = SettingsService.Instance.Current.Password;
                        data.Timestamp = DateTime.Now;
                        SettingsService.Instance.Current.AddSomeone(data);
                        SettingsService.Instance.Save();
                    }
                    else
                    {
                        SettingsService.Instance.Current.CheckBoxRemember = false;
                        SettingsService.Instance.Save();
                    }

                    // Labels counted as printed are resent after login. The wait on semaphoreSlim
                    // makes this run one at a time with other code that takes the same semaphore,
                    // and the release in finally frees it even if resendLabel throws.
                    if (SettingsService.Instance.Current.LabelPrinted > 0)
                    {                  
                        var labelCountForReprint = SettingsService.Instance.Current.LabelPrinted;
                        try
                        {
                            await semaphoreSlim.WaitAsync();
                            await resendLabel(labelCountForReprint);
                        }
                        finally
                        {
                            semaphoreSlim.Release();
                        }
                    }                    
                    // The folder watcher check runs on the thread pool and is not awaited, so the
                    // page switch below does not wait for it.
                    Task.Run(() => {
                        CheckUserAndRunFolderWatcher();
                    });


                    flagLoginSuccefull = true;


                    toWorkPage();
                    // updateMarketplaceChange runs only when no tutorial is in progress, the mode
                    // is WILDBERRIES_NPOS and WBDesktopCorrection still holds -1.
                    if (!this._tutorialService.inProcessTutorial && mode == MARKETPLACE_MODE.WILDBERRIES_NPOS && WBDesktopCorrection == -1)
                    {
                        updateMarketplaceChange(mode);
                    }
                    timerUpdateEtiketka.Start();
                    button_settings.Visibility = Visibility.Visible;
                    // afterLoginSoloPvzTutorial returns at once unless a tutorial is already in
                    // progress, so a normal login only reaches the work page.
                    afterLoginSoloPvzTutorial();
                }
            } finally
            {
                loginInProcess = false;
                button_login.IsEnabled = true;
                grid_loadingLogin.Visibility = Visibility.Hidden;
                image_loading.Visibility= Visibility.Hidden;
            }
        }

        /// <summary>
        /// The indicator is set through Dispatcher.Invoke, so the method can be called from a
        /// non-UI thread. Active means online, which is the inverse of flagIsOffline.
        /// </summary>
        private void UpdateOnlineIndicator()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.indicator_StatusOnline.IsActive = !flagIsOffline;
            });
        }

        /// <summary>
        /// Builds the 13-step tour of the work page and the settings panel and starts it. The
        /// settings button stays disabled until the fourth step completes and
        /// tutorialStepSettingsBegin enables it, so the user cannot open settings before the tour
        /// asks them to. The fifth and last steps have no target and no next button, and their text
        /// asks the user to press a title-bar button. The step on button_update calls
        /// tutorialStepSettingsComplete, which moves currentStageTutoial to AFTER_SETTINGS.
        /// </summary>
        private void afterLoginSoloPvzTutorial()
        {
            if (!this._tutorialService.inProcessTutorial)
            {
                return;
            }
            button_settings.IsEnabled = false;
            this.currentStageTutoial = TUTORIAL_STAGE.MAIN;
            this._tutorialService.ClearStep();
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Тут показывается количество доступных для печати этикеток. Оно индивидуально для каждого ПВЗ, вы можете пополнить баланс ПВЗ в личном кабинете на сайте. Будьте внимательны - после пополнения этикетки попадают на общий баланс аккаунта и вам необходимо распределить общий баланс по каждому ПВЗ.",
                needNextButton = true,
                TargetElement = textBlock_etiketka
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Тут показывается количество распечатанных за запуск программы этикеток. После перезапуска программы это число сбрасывается. Видимость этого поля настраивается в личном кабинете на сайте индивидуально для каждого ПВЗ.",
                needNextButton = true,
                TargetElement = textBlock_printedEtiketka
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Тут показывается выбранный для печати принтер. Изменить его можно на панели настроек.",
                needNextButton = true,
                TargetElement = textBlock_printer
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Тут показывается выбранный размер этикетки для печати. Данный размер должен совпадать с размером этикеток, заправленных в принтер.",
                needNextButton = true,
                TargetElement = textBlock_sizeEtiketka,
                OnStepCompleted = tutorialStepSettingsBegin
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "На заголовке окна расположена кнопка вызова панели настроек с надписью 'Настройки'. Нажмите на неё для продолжения обучения"
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Выпадающий список, позволяющий выбрать размер этикеток для печати. Будьте внимательны - размер этикеток должен совпадать с размерами заправленных в принтер этикеток.",
                needNextButton = true,
                TargetElement = comboBox_size
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Переключатели, позволяющие выбрать горячую клавишу для старта автоматического распознавания",
                needNextButton = true,
                TargetElement = stackPanel_switchStart
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Переключатели, позволяющие выбрать горячую клавишу для повторной печати этикеток. Из-за особенностей работы, печать одинаковых повторяющихся номеров невозможна. Для повторной печати предыдущего распознанного номера необходимо нажать быструю клавишу или кнопку повторной печати.",
                needNextButton = true,
                TargetElement = stackPanel_switchRepeatPrint
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Счетчик, позволяющий либо ускорить, либо замедлить частоту распознавания. Установка высокой частоты (чем ниже значение, тем выше частота) на слабых компьютерах может приводить к зависаниями и некорректной работе программы.",
                needNextButton = true,
                TargetElement = numericUpDownDouble_timeoutAuto
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Дополнительная информация о работе с маркетплейсом",
                needNextButton = true,
                TargetElement = frame_marketplacePage
            });
            // Only one of the two recognition buttons gets a step, chosen by whether
            // button_testAutoFind is visible at the moment the list is built.
            if (button_testAutoFind.Visibility == Visibility.Visible)
            {
                this._tutorialService.AddStep(new TutorialStep
                {
                    Description = "Кнопка для тестового распознавания номера ячейки. Позволяет убедиться в работоспособности программы. При успешном распознавании, будет выведено диалоговое окно с распознанным номером ячейки",
                    needNextButton = true,
                    TargetElement = button_testAutoFind
                });
            }
            else
            {
                this._tutorialService.AddStep(new TutorialStep
                {
                    Description = "Кнопка для калибровки и распознавания номера ячейки. Позволяет провести калибровку и убедиться в работоспособности программы. При успешном распознавании, будет выведено диалоговое окно с распознанным номером ячейки",
                    needNextButton = true,
                    TargetElement = button_calibrationWBDesktop
                });
            }
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Кнопка для принудительного обновления программы. Программа имеет встроенную систему обновления, однако в случаях проблем с сетью или иных исключительных случаях вы можете запустить обновление самостоятельно.",
                needNextButton = true,
                TargetElement = button_update,
                OnStepCompleted = tutorialStepSettingsComplete
            });
            this._tutorialService.AddStep(new TutorialStep
            {
                Description = "Для продолжения обучения нажмите кнопку 'Главная' на заголовке окна для продолжения обучения."
            });
            // The login page has just been swapped for the work page. Forcing a layout pass here
            // gives the target elements their current sizes and positions before the tutorial
            // starts pointing at them.
            grid_workPage.UpdateLayout();
            grid_TabWidget.UpdateLayout();
            this._tutorialService.StartTutorial();
        }

        private void tutorialStepSettingsBegin()
        {
            button_settings.IsEnabled = true;
        }

        private void tutorialStepSettingsComplete()
        {
            button_settings.IsEnabled = true;
            currentStageTutoial = TUTORIAL_STAGE.AFTER_SETTINGS;
        }

        /// <summary>
        /// Swaps the login grid for the work grid. It then schedules a one-shot sound after 7
        /// seconds, and the mode is checked when the timer fires, not when it is scheduled.
        /// </summary>
        private void toWorkPage()
        {            
            grid_loginPage.Visibility = Visibility.Hidden;
            grid_workPage.Visibility = Visibility.Visible;
            grid_workPage.UpdateLayout();
            border_Work.Visibility = Visibility.Visible;
            StartOneTimeTimer(TimeSpan.FromSeconds(7), () =>
            {
                if (mode == MARKETPLACE_MODE.WILDBERRIES_NPOS)
                {
                    MusicPlayer.Instance.PlaySound(MusicPlayer.SoundAssociation.sound21);
                }
            });            
        }

        /// <summary>
        /// DispatcherTimer ticks on the dispatcher thread, so the action may touch UI elements. The
        /// timer stops itself in its first Tick, which makes the action run exactly once, and a
        /// null action is skipped.
        /// </summary>
        private void StartOneTimeTimer(TimeSpan interval, Action action)
        {
            DispatcherTimer timer = new DispatcherTimer() { Interval = interval };
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                timer = null; // Удаляем таймер из памяти

                action?.Invoke();
            };
            timer.Start();
        }

        /// <summary>
        /// Despite the handler's name, this starts the introductory tutorial from its first step.
        /// If a tutorial is already running, it shows a notice and starts nothing.
        /// </summary>
        private void label_forgetPassword_Click(object sender, RoutedEventArgs e)
        {
            if (_tutorialService.inProcessTutorial)
            {
               var messageBox = new MessageBoxNotification("Информация", "Обучение уже в процессе", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound)
                {
                    Owner = this
                };
                messageBox.ShowDialog();
                return;
            }
            createFirstStepTutorial();
            _tutorialService.StartTutorial();

        }

        /// <summary>
        /// The close button calls the closing handler directly with a fresh CancelEventArgs instead
        /// of calling Close. The Cancel value is not read afterwards.
        /// </summary>
        private void button_close_Click(object sender, RoutedEventArgs e)
        {
            Window_Closing(sender, new CancelEventArgs());
        }

        private void button_minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Puts all three tab buttons back to the transparent background and the inactive
        /// foreground. Each tab handler calls this first, then highlights its own button and shows
        /// only its own grid.
        /// </summary>
        private void clearTabBackground()
        {
            button_tabAuto.Background = new SolidColorBrush(Colors.Transparent);
            button_tabAuto.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#667085"));

            button_tabShtrih.Background = new SolidColorBrush(Colors.Transparent);
            button_tabShtrih.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#667085"));

            button_tabNumeric.Background = new SolidColorBrush(Colors.Transparent);
            button_tabNumeric.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#667085"));
        }

        private void button_tabNumeric_Click(object sender, RoutedEventArgs e)
        {
            clearTabBackground();
            button_tabNumeric.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9F5FF"));
            button_tabNumeric.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6941C6"));
            grid_tabAuto.Visibility = Visibility.Hidden;
            grid_tabNumeric.Visibility = Visibility.Visible;
            grid_tabPrinterShtrih.Visibility = Visibility.Hidden;
        }

        private void button_tabShtrih_Click(object sender, RoutedEventArgs e)
        {
            clearTabBackground();
            button_tabShtrih.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9F5FF"));
            button_tabShtrih.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6941C6"));
            grid_tabAuto.Visibility = Visibility.Hidden;
            grid_tabNumeric.Visibility = Visibility.Hidden;
            grid_tabPrinterShtrih.Visibility = Visibility.Visible;
        }

        private void button_tabAuto_Click(object sender, RoutedEventArgs e)
        {
            clearTabBackground();
            button_tabAuto.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9F5FF"));
            button_tabAuto.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6941C6"));
            grid_tabAuto.Visibility = Visibility.Visible;
            grid_tabPrinterShtrih.Visibility = Visibility.Hidden;
            grid_tabNumeric.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The printer comparison runs only on the first Start click of the session.
        /// FlagFirstObveToNotification is set whether or not ObveToNotification was called, so
        /// later clicks skip the check.
        /// </summary>
        private void button_Start_Click(object sender, RoutedEventArgs e)
        {
            if (!FlagFirstObveToNotification)
            {
                if (SettingsService.Instance.Current.Printer != printerNameObveToServer)
                {
                    ObveToNotification();
                }
                FlagFirstObveToNotification = true;
            }
            // OnOff toggles the running state, so Start calls it only when recognition is stopped,
            // and Stop only when it is running. Without these guards, a second click on Start
            // would switch recognition off.
            if (!flagRun)
            {
                OnOff();
            }
        }

        private void button_Stop_Click(object sender, RoutedEventArgs e)
        {
            if (flagRun)
            {
                OnOff();
            }
        }

        private void button_printLast_Click(object sender, RoutedEventArgs e)
        {
            printLast();
        }



        /// <summary>
        /// Each startup stage has its own try/catch, so a failure in one stage is reported and the
        /// later stages still run. The order matters: readConfig sets mode, which the size list and
        /// the start sound depend on.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Log("Loaded ");

            try
            {
                bool cteated;
                MutexSecurity mutexSecurity = new MutexSecurity();
                // The mutex gets full control for the World SID and a name in the Global
                // namespace, so instances started by other users or sessions see the same mutex.
                mutexSecurity.AddAccessRule(
                    new MutexAccessRule(
                        new SecurityIdentifier(
                            WellKnownSidType.WorldSid,
                            null),
                        MutexRights.FullControl,
                        AccessControlType.Allow));

                // The mutex is created as initially owned. cteated is false when another process
                // already holds the name, which triggers the second-instance prompt.
                mutexSingleApp = new Mutex(
                    true,
                    @"Global\SingleInstanceApp_mycell_pro",
                    out cteated,
                    mutexSecurity);

                string[] arguments = Environment.GetCommandLineArgs();

                if (!cteated)
                {
                    MessageBoxResult result = System.Windows.MessageBox.Show("Программа уже запущена.\nЗапуск второй копии может привести к повторной печати или проблемам с настройками.\n\nВы действительно хотите запустить ещё одну копию?",
                                                  "Внимание",
                                                  MessageBoxButton.OKCancel,
                                                  MessageBoxImage.Warning);

                    // Any answer other than OK ends the process through Environment.Exit(0), so
                    // none of the later startup stages run.
                    if (result != MessageBoxResult.OK)
                    {
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Window_Loaded mutexSecurity " + ex.ToString());
                System.Windows.MessageBox.Show("Ошибка во время загрузки окна. Exception: " + ex.ToString());
            }

            try
            {
                // Each of the seven entries pairs a display text and a resource image with its
                // MARKETPLACE_MODE value. A missing resource or a failed DrawingImage cast throws
                // and is caught below, leaving the list unbound.
                this.listMarketplace = new ObservableCollection<ListItem>()
                {
                    new ListItem() { Text="Wildberries NPOS", Image = (DrawingImage)this.Resources["WBNPOS"],  mode = MARKETPLACE_MODE.WILDBERRIES_NPOS, Opacity = 1.0 },
                    new ListItem() { Text="Wildberries NPOS+", Image = (DrawingImage)this.Resources["WBNPOS"],  mode = MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS, Opacity = 1.0 },
                    new ListItem() { Text="Wildberries NPOS+ (offline)", Image = (DrawingImage)this.Resources["WBNPOS"],  mode = MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS_OFFLINE, Opacity = 1.0 },
                    new ListItem() { Text="WB_PVZ", Image = (DrawingImage)this.Resources["WBDesktop"],  mode = MARKETPLACE_MODE.WILDBERRIES_DESKTOP, Opacity = 1.0 },
                    new ListItem() { Text="OZON", Image = (DrawingImage)this.Resources["OZON"], mode = MARKETPLACE_MODE.OZON, Opacity = 1.0 },
                    new ListItem() { Text="Yandex market", Image = (DrawingImage)this.Resources["YM"], mode = MARKETPLACE_MODE.YANDEX, Opacity = 1.0 },
                    new ListItem() { Text="Yandex market Partner", Image = (DrawingImage)this.Resources["YM"], mode = MARKETPLACE_MODE.YANDEX_PARTNER, Opacity = 1.0 },

                };
                this.listView_marketplace.ItemsSource = this.listMarketplace;
                
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("При инициализации маркетплейсов возникла ошибка " + ex.ToString());
            }

            try
            {
                readConfig();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("При чтении настроек возникла ошибка, отправьте отчет об ошибке разработчикам или напишите в чат техподдержки.\nException:" + ex.ToString());
            }

            try
            {
                // The 75 x 120 size stays in the combo box only for the two modes that allow it.
                // This check depends on mode having been loaded by readConfig just above.
                if (this.mode != MARKETPLACE_MODE.YANDEX && this.mode != MARKETPLACE_MODE.YANDEX_PARTNER)
                {
                    comboBox_size.Items.Remove("75 x 120");
                }
                previewImage("56");


                getPrinterList();
                checkBox_needUnderlineNumeration.IsChecked = SettingsService.Instance.Current.FlagCheckBoxPrintUnderLineInDirectPrint;

                // FormLoaded is also set in finally, so it ends up true even if a step in this
                // block throws. comboBox_size_SelectionChanged copies the barcode text only while
                // it is still false.
                FormLoaded = true;


                updateMarketplaceImage();

                // The flag is captured before FirstRunAction runs, so the decision to start the
                // tutorial uses the value read from the config.
                bool tutorialDone = SettingsService.Instance.Current.Tutorial;
                if (!SettingsService.Instance.Current.Tutorial)
                {
                    FirstRunAction();
                }

                if (!tutorialDone)
                {
                    _tutorialService.StartTutorial();
                }

                // The first start on a calendar day plays one of two greeting sounds, and later
                // starts that day play a random repeat sound. The cast maps 0 or 1 to enum values
                // 20 or 21, so it relies on those numeric values in SoundAssociation.
                if (SettingsService.Instance.Current.LastTimeRunNew.Date != DateTime.Today)
                {
                    // Генерируем случайное число 0 или 1
                    Random rand = new Random();
                    int randomValue = rand.Next(0, 2); // 0 или 1

                    // Преобразуем в SoundAssociation
                    MusicPlayer.SoundAssociation soundToPlay = (MusicPlayer.SoundAssociation)(20 + randomValue); // 20 + 0 = 20, 20 + 1 = 21

                    MusicPlayer.Instance.PlaySound(soundToPlay);
                    SettingsService.Instance.Current.LastTimeRunNew = DateTime.Today;
                }
                else
                {
                   MusicPlayer.Instance.PlayRandomStartRepeat();
                }
            }
            catch (Exception ex)
            {
                // If anything in this block throws, the day is still marked as seen, so the
                // greeting is not attempted again on the next start that day.
                SettingsService.Instance.Current.LastTimeRunNew = DateTime.Today;
                Log("При инициализации возникла ошибка, отправьте отчет об ошибке разработчикам или напишите в чат техподдержки.\nException:" + ex.ToString());
                System.Windows.MessageBox.Show("При инициализации возникла ошибка, отправьте отчет об ошибке разработчикам или напишите в чат техподдержки.\nException:" + ex.ToString());
            }
            finally
            {
                FormLoaded = true;
            }
            try
            {
                // The recognition loop gets its own named thread. SetApartmentState must be called
                // before Start, because a thread's apartment state cannot be changed once it is
                // running.
                workerThread = new Thread(autoFindRegion);
                workerThread.SetApartmentState(ApartmentState.STA);
                workerThread.Name = "EvveTix.AutoFindThread";
                Log("Start thread");
                workerThread.Start();
                Log("Loaded complete");
                // An error text left by the settings loader is shown once, and it is cleared first
                // so that it does not appear again.
                if (SettingsService.Instance.error != "")
                {
                    var settingsError = SettingsService.Instance.error;
                    SettingsService.Instance.error = "";
                    System.Windows.MessageBox.Show(settingsError);
                }

            } catch (Exception ex)
            {

                System.Windows.MessageBox.Show("Критическая ошибка инициализации потоков, работа программы может быть нарушена. Отправьте отчет об ошибке разработчикам или напишите в чат техподдержки.\nException:" + ex.ToString());
            }
            checkUpdateAndUpdate();
        }

        /// <summary>
        /// Hides this window and the settings window, waits, takes the screenshot and shows both
        /// windows again. With autotest true, autoTest(false) runs first and takes its own
        /// screenshot through a nested call of this method, before the screenshot here. The 300 ms
        /// sleep blocks the calling thread.
        /// </summary>
        private void getScreenHiding(bool autotest = false)
        {
            Hide(); /* Скрываем, чтобы не мешать автопоиску */
            if (windowSettings != null)
            {
                windowSettings.Hide(); /* Убираем со сцены настройки */
            }
            if (autotest)
            {
                autoTest(false);
            }
            Thread.Sleep(300); /* Ждём, пока скрытое окно уйдёт с экрана (анимация скрытия, перерисовка) */
            getScreen();
            Show(); /* Показываем после снятия скриншота */
            if (windowSettings != null)
            {
                windowSettings.Show(); /* Показать настрройки обратно */
            }
        }

        /// <summary>
        /// A one-off recognition run on a fresh screenshot that does not depend on a region found
        /// earlier. needDebugPrint is true only for the length of the run and is reset on both
        /// exits. interactive chooses dialogs for the user or log lines for the results.
        /// </summary>
        private void autoTest(bool interactive)
        {//автотест без учета уже найденного региона
            needDebugPrint = true;
            getScreenHiding();
            Log(String.Format("autoTest interactive: {0}", interactive));
            // A zero-width screenshot means there is nothing to read, so the run stops before any
            // OCR.
            if (screenshot.Width == 0)
            {
                if (interactive)
                {
                    System.Windows.Forms.MessageBox.Show("Входное изображение имеет нулевую ширину. Возможно проблема внутренних алгоритмов, обратитесь к разработчику.", "Информация");
                }
                else
                {
                    Log("autoTest Входное изображение имеет нулевую ширину. Возможно проблема внутренних алгоритмов, обратитесь к разработчику.");
                }
                needDebugPrint = false;
                return;
            }
            try
            {
                string ticket_Number = ocrFromScreenshot();
                // Both an empty string and "0" count as no cell number found. Only any other
                // result updates textTicketLast and the preview.
                if (ticket_Number == "" || ticket_Number == "0") //ошибка сравнения
                {
                    /* Проверяем на то, что найдено поле с текстом */
                    if (interactive)
                    {
                        var messageBox = new MessageBoxNotification("Информация", "Поле с кодом не обнаружено", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound)
                        {
                            Owner = this
                        };
                        messageBox.ShowDialog();
                    }
                    else
                    {
                        Log("autoTest Поле с кодом не обнаружено");
                    }
                }
                else
                {
                    /* Это уже распознанное значение */
                    textTicketLast = ticket_Number;
                    previewImage(ticket_Number);
                    if (interactive)
                    {
                        var messageBox = new MessageBoxNotification("Информация", "Обнаружен номер ячейки " + textTicketLast, MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound)
                        {
                            Owner = this
                        };
                        messageBox.ShowDialog();
                    }
                    else
                    {
                        Log("autoTest Обнаружен номер ячейки " + textTicketLast);
                    }
                }
            }
            catch (Exception error)
            {
                if (interactive)
                {
                    System.Windows.Forms.MessageBox.Show(traceException(error));
                }
                else
                {
                    Log("autoTest " + traceException(error));
                }
            }
            needDebugPrint = false;

        }


        /// <summary>
        /// Reads the cell number off screenshot for the current mode; "" or "0" when none is found.
        /// </summary>
        private string ocrFromScreenshot()
        {
            string ticket_Number = "";
            // Each mode passes its own colour string to its reader. The two NPOS_PLUS modes share
            // one reader, and so do the two YANDEX modes. A mode not listed here leaves the result
            // as "", which callers treat as not found.
            switch (this.mode)
            {
                case MARKETPLACE_MODE.WILDBERRIES_NPOS:
                    ticket_Number = ocrFromBitmapWildberriesNPOS(ref screenshot, "#000000");
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS:
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS_OFFLINE:
                    ticket_Number = ocrFromBitmapWildberriesNPOSPlus(ref screenshot, "#8f46db");
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
                    ticket_Number = ocrFromBitmapWildberriesDesktop(ref screenshot, "#EFF1F4");
                    break;
                case MARKETPLACE_MODE.OZON:
                    ticket_Number = ocrFromBitmapOzon(ref screenshot, "#CDDCE0");
                    break;
                case MARKETPLACE_MODE.YANDEX:
                case MARKETPLACE_MODE.YANDEX_PARTNER:
                    ticket_Number = ocrFromBitmapYMPartner(ref screenshot, "#73AD35", false);
                    break;
            }
            return ticket_Number;
        }

        /// <summary>
        /// The test is refused while automatic recognition is running; the user has to stop it
        /// first.
        /// </summary>
        private void button_testAutoFind_Click_1(object sender, RoutedEventArgs e)
        {
            if (this.flagRun)
            {
                ShowNotification("Уведомление \"Моя ячейка\"", "Для теста необходимо сначала отключить автоматическое распознавание ячеек", Notification.Wpf.NotificationType.Success, true);
                return;

            }
            autoTest(true);

        }

        /// <summary>
        /// prepareSize must run before the Width and Height lines, because they are computed from
        /// the widthTicket and heightTicket values it sets. Both stored values are the ticket
        /// fields multiplied by 10.
        /// </summary>
        private void comboBox_size_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = (sender as ComboBox).SelectedItem;
            SettingsService.Instance.Current.Size = item.ToString();
            textBlock_sizeEtiketka.Text = item.ToString();
            prepareSize();
            /* Кидаем ширину и высоту в мм. */
            SettingsService.Instance.Current.Width = widthTicket * 10;
            SettingsService.Instance.Current.Height = heightTicket * 10;
            if (this.mode == MARKETPLACE_MODE.YANDEX || this.mode == MARKETPLACE_MODE.YANDEX_PARTNER)
            {
                // In the two modes that allow it, when prepareSize yields 75 by 120 while
                // recognition is running, OnOff switches recognition off and the user is notified.
                // If recognition is already stopped, nothing happens.
                if (widthTicket == 75 && heightTicket == 120)
                {
                    if (flagRun)
                    {
                        OnOff();
                        Log("Автоматическое распознавание при данном размере этикетки отключено.");
                        ShowNotification("Уведомление \"Моя ячейка\"", "Автоматическое распознавание при данном размере этикетки отключено.", Notification.Wpf.NotificationType.Success, true);
                    }
                }
            }

            previewImage(textTicketLast);
            // The caption text is copied from the barcode data only before FormLoaded is set, that
            // is, while the saved size is restored at startup, and only when the one-value setting
            // is on.
            if (!FormLoaded && SettingsService.Instance.Current.FlagCheckBoxShtrihOneValueTextAndGenerate)
            {
                textBox_shtrihDataText.Text = textBox_shtrihData.Text;
            }
            regenerateBarCodePreview();

        }

        /// <summary>
        /// The chosen printer name is stored in settings, and button_Start_Click later compares
        /// that stored name with printerNameObveToServer.
        /// </summary>
        private void comboBox_printer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string item = (sender as ComboBox).SelectedItem.ToString();
            textBlock_printer.Text = item;
            SettingsService.Instance.Current.Printer = item;


        }

        /// <summary>
        /// The warning appears for the first barcode type when the data has 14 or more characters,
        /// outside the two modes that keep 75 x 120. For example, 14 characters shows the dialog
        /// and 13 does not. The dialog is modal, and the barcode is still generated after it is
        /// closed.
        /// </summary>
        private void regenerateBarCodePreview()
        {
            if (point.comboBox_typeShtrih.SelectedIndex == 0 && textBox_shtrihData.Text.Length >= 14 && this.mode != MARKETPLACE_MODE.YANDEX && this.mode != MARKETPLACE_MODE.YANDEX_PARTNER)
            {
                var messageBox = new MessageBoxNotification("Информация", "При таком количестве символов в ШК  после печати он может быть не читабельным для сканеров, рекомендуем использовать генератор QR", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound)
                {
                    Owner = this
                };
                messageBox.ShowDialog();
            }
            // The sizes are prepared before the bitmap is built. The barcode is always generated
            // at 300 by 300 from the data and caption boxes and then shown through previewBarCode.
            prepareSize();
            /*  НС, устанавливать однозначно при генерации штрихкода - Размер штрихкода такой же как размер итоговой печатаемой этикетки*/
            barcodeBitmap = GenerateCode128Barcode(textBox_shtrihData.Text, 300, 300, textBox_shtrihDataText.Text);
            previewBarCode();
        }

        private void button_generateShtrih_Click(object sender, RoutedEventArgs e)
        {
            // Empty barcode data only moves focus to the input box, and the preview is left as it
            // was.
            if (textBox_shtrihData.Text.Length == 0)
            {
                textBox_shtrihData.Focus();
                return;
            }
            /* Отсюда извлекаем уже высоту и ширину */
            regenerateBarCodePreview();
        }

    }
}
