/*
 * Loads saved settings into the main window's controls and fields, checks for and launches
 * application updates, switches automatic recognition on and off, and supplies font-fitting, OCR
 * and print-filter helpers used elsewhere in the window. readConfig copies values from
 * SettingsService.Instance.Current into fields and controls and writes some corrected values back.
 * The two update checks download a version string, compare it with the assembly version and close
 * the window with _isClosingFlagRunUpdater set when they differ. update() writes the embedded
 * Updater to a temporary .exe and starts it detached. The ResizeFont variants each search for the
 * largest font size whose measured text fits a box, using different fonts, units and search
 * strategies.
 */
using static Ixnetix.MusicPlayer;
using Notification.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Tesseract;
using Ixnetix.Properties;
using Ixnetix.Tools;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using FontStyle = System.Drawing.FontStyle;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace Ixnetix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
    /// <summary>
    /// Runs in two independent try blocks, so a failure while loading values still lets the
    /// helper-executable check and the additional-settings badge run. Any exception inside the
    /// first block stops every setting after the failing line from being applied, and only a
    /// message box reports it.
    /// </summary>
    private void readConfig()
    {
      try
      {
        Log("Read config");

        // Имя принтера TLP сервера не должно меняться
        SettingsService.Instance.Current.Printer = MainWindow.printerNameObveToServer;

        // Linear search for the saved size string among the combo box items. If nothing matches,
        // index ends equal to Items.Count and the second item (index 1) is selected instead, so an
        // unknown or empty saved size never leaves the box unselected.
        string size = SettingsService.Instance.Current.Size;
        int index = 0;
        foreach (object obj in this.comboBox_size.Items)
        {
          if (obj.ToString() == size)
            break;
          ++index;
        }
        if (index >= this.comboBox_size.Items.Count)
          this.comboBox_size.SelectedIndex = 1;
        else
          this.comboBox_size.SelectedIndex = index;
        this.textBlock_sizeEtiketka.Text = this.comboBox_size.SelectedItem.ToString();
        try
        {
          // The interval is rounded to one decimal and then clamped to 0.6–1.0 seconds, with the
          // corrected value written back to the settings. For example 0.64 rounds to 0.6 and is
          // accepted, while 0.4 is reported and replaced by 0.6. The inner catch falls back to 1.0
          // when reading the value throws.
          double interval = SettingsService.Instance.Current.Interval;
          interval = Math.Round(interval, 1);
          if (interval < 0.6)
          {
            System.Windows.Forms.MessageBox.Show("Ошибка при чтении настроек: Интервал таймера меньше минимального, установлен по умолчанию на 0.6 секунд.\n");
            interval = 0.6;
            SettingsService.Instance.Current.Interval = interval;
          }
          if (interval > 1.0)
          {
            System.Windows.Forms.MessageBox.Show("Ошибка при чтении настроек: Интервал таймера выше максимального, установлен по умолчанию на 1 секунду.\n");
            interval = 1.0;
            SettingsService.Instance.Current.Interval = interval;
          }
          this.numericUpDownDouble_timeoutAuto.Value = interval;
        }
        catch
        {
          System.Windows.Forms.MessageBox.Show("Ошибка при чтении настроек: Интервал таймера не распознан, принят по умолчанию за 1 секунду.");
          this.numericUpDownDouble_timeoutAuto.Value = 1.0;
          SettingsService.Instance.Current.Interval = 1.0;
        }
        this.leftMarginBarCode = SettingsService.Instance.Current.LeftMarginBarCode;
        this.topMarginBarCode = SettingsService.Instance.Current.TopMarginBarCode;
        this.fontSize = SettingsService.Instance.Current.FontSize;
        this.leftRightOtstupBarCode = SettingsService.Instance.Current.LeftRightOtstupBarCode;
        this.buttonStart = SettingsService.Instance.Current.ButtonStart;
        // Each of the three key loops looks up the stored key code through intToString and selects
        // the first item whose text equals it, also updating the caption that shows the key. If no
        // item matches, the selection and caption keep their previous values. If the lookup itself
        // throws, the outer catch ends the loading of all remaining settings.
        foreach (object obj in this.combobox_KeyStartChange.Items)
        {
          if (obj.ToString() == this.intToString[this.buttonStart])
          {
            this.combobox_KeyStartChange.SelectedItem = obj;
            this.button_startAutoFind.Text = $"Включить автоматическую работу программы - {obj}";
            break;
          }
        }
        this.buttonPrintLast = SettingsService.Instance.Current.ButtonPrintLast;
        foreach (object obj in this.combobox_KeyRepeatPrintChange.Items)
        {
          if (obj.ToString() == this.intToString[this.buttonPrintLast])
          {
            this.combobox_KeyRepeatPrintChange.SelectedItem = obj;
            this.textBlock_printLast.Text = "Печать последнего распознанного номера - " + obj.ToString();
            break;
          }
        }
        this.buttonStop = SettingsService.Instance.Current.ButtonStop;
        foreach (object obj in this.combobox_KeyStopAutomatic.Items)
        {
          if (obj.ToString() == this.intToString[this.buttonStop])
          {
            this.combobox_KeyStopAutomatic.SelectedItem = obj;
            this.button_stopAutoFind.Text = "Остановить автоматическую работу программы - " + obj.ToString();
            break;
          }
        }
        this.WBRepeatNumberPrint = SettingsService.Instance.Current.WBRepeatNumberPrint;
        this.WBDesktopCorrection = SettingsService.Instance.Current.WBDesktopCorrection;
        this.checkBox_remember.IsChecked = new bool?(SettingsService.Instance.Current.CheckBoxRemember);
        this.isChangeSign = SettingsService.Instance.Current.IsChangeSign;
        this.textBox_login.Text = SettingsService.Instance.Current.Login;
        // The password is restored only when the remember flag is set, while the login is always
        // restored.
        if (SettingsService.Instance.Current.CheckBoxRemember)
          this.textBox_password.Password = SettingsService.Instance.Current.Password;
        // When needIgnoreSettingsMarketplace is set, mode keeps its current value instead of being
        // parsed from the settings. Enum.Parse throws on an unknown name, which ends the first
        // block. The page for the chosen mode is then taken from dictionaryInformPage.
        if (!this.needIgnoreSettingsMarketplace)
          this.mode = (MARKETPLACE_MODE) Enum.Parse(typeof (MARKETPLACE_MODE), SettingsService.Instance.Current.Mode);
        this.frame_marketplacePage.Content = this.dictionaryInformPage[this.mode];
        this.comboBox_typeShtrih.SelectedIndex = SettingsService.Instance.Current.ComboBoxTypeShtrih;
        this.comboBox_shtrihOneTextAndCode.IsChecked = new bool?(SettingsService.Instance.Current.FlagCheckBoxShtrihOneValueTextAndGenerate);
        this.checkBox_raw180Degree.IsChecked = new bool?(SettingsService.Instance.Current.Raw180Degree);
        this.numericUpDown_offsetVertical.Value = SettingsService.Instance.Current.PrinterOffsetVertical;
        this.numericUpDown_offsetHorizontal.Value = SettingsService.Instance.Current.PrinterOffsetHorizontal;
        this.combobox_mode.SelectedIndex = SettingsService.Instance.Current.PrinterMode;
        this.numericCorrectGorisontal_shtrih.Value = this.leftMarginBarCode;
        this.numericCorrectVertical_shtrih.Value = this.topMarginBarCode;
        this.numericCorrectMarginLeftRight_shtrih.Value = this.leftRightOtstupBarCode;
        // The combo index is fontSize minus one, so font size 1 selects item 0 and 12 selects item
        // 11. Zero or negative sizes fall back to item 0.
        if (this.fontSize > 0)
          this.comboBox_fontSizeShtrih.SelectedIndex = this.fontSize - 1;
        else
          this.comboBox_fontSizeShtrih.SelectedIndex = 0;
      }
      catch (Exception ex)
      {
        MessageBox.Show("Произошла ошибка при чтении настроек " + ex.ToString());
      }
      try
      {
        // If the settings ask for the marketplace-change window and its executable is present,
        // that executable is started detached and the whole process exits at once with code 0, so
        // nothing after this point in startup runs. Otherwise a leftover copy of the executable is
        // deleted, and a failed delete is ignored.
        if (SettingsService.Instance.Current.NeedShowWindowChangeMarketPlace && System.IO.File.Exists("ChangeMarketplace.exe"))
        {
          Log("Need change marketplace start");
          this.StartDetachedProcess("ChangeMarketplace.exe", "");
          Environment.Exit(0);
        }
        else if (System.IO.File.Exists("ChangeMarketplace.exe"))
        {
          try
          {
            System.IO.File.Delete("ChangeMarketplace.exe");
          }
          catch
          {
          }
        }
        this.updateCountAdditionalSettings();
        Log("Read config Complete");
      }
      catch (Exception ex)
      {
        MessageBox.Show("Произошла ошибка при обновлении настроек " + ex.ToString());
      }
    }

    /// <summary>
    /// Shows the badge on the print-settings button only when getAdditionalSettingsCount returns a
    /// positive number, and writes that number into it. When the badge is shown it takes the
    /// window's own Visibility value.
    /// </summary>
    public void updateCountAdditionalSettings()
    {
      int additionalSettingsCount = this.getAdditionalSettingsCount();
      if (additionalSettingsCount > 0)
      {
        this.border_button_settingsPrint.Visibility = this.Visibility;
        this.textBlock_border_button_settingsPrint.Text = additionalSettingsCount.ToString();
      }
      else
        this.border_button_settingsPrint.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Copies an embedded resource of the executing assembly to fileName. The target file is opened
    /// with FileMode.Create before the null check, so it is created or truncated even when the
    /// resource name is not found, and in that case it is left empty.
    /// </summary>
    public void SaveResource(string resourceName, string fileName)
    {
      using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
      {
        using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
        {
          if (manifestResourceStream == null)
            return;
          manifestResourceStream.CopyTo(fileStream);
        }
      }
    }

    /// <summary>
    /// Sends a HEAD request and returns true only for status 200. Any exception, including the
    /// WebException that GetResponse throws for error status codes, is swallowed and gives false.
    /// </summary>
    private bool IsFileAvailable(string fileUrl)
    {
      try
      {
        HttpWebRequest request = (HttpWebRequest) WebRequest.Create(fileUrl);
        request.Method = "HEAD";
        using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
        {
          if (response.StatusCode == HttpStatusCode.OK)
            return true;
        }
      }
      catch (Exception ex)
      {
      }
      return false;
    }

    /// <summary>
    /// Запуск процесса отвязанного от родительского, что бы после выхода родителя он продолжил жить
    /// </summary>
    /// <param name="fileName">Имя запускаемого файла</param>
    /// <param name="arguments">Аргументы запуска</param>
    private void StartDetachedProcess(string fileName, string arguments)
    {
      // UseShellExecute is false, so fileName is started directly as an executable and not through
      // a shell file association. A start failure is only shown in a message box, and the caller
      // continues as if the start had succeeded.
      ProcessStartInfo startInfo = new ProcessStartInfo
      {
        FileName = fileName,
        Arguments = arguments,
        CreateNoWindow = false,
        UseShellExecute = false
      };
      Process process = new Process();
      process.StartInfo = startInfo;
      try
      {
        process.Start();
      }
      catch (Exception ex)
      {
        MessageBox.Show("Ошибка запуска апдейтера " + ex.ToString());
      }
    }

    // Метод для скачивания файла и чтения как строку
    private async Task<string> DownloadFileAsString(string fileUrl)
    {
      // A new HttpClient is created for each call and sends a User-Agent containing
      // currentVersion. Any failure, including a non-success status raised by
      // EnsureSuccessStatusCode, returns an empty string, which both update checks treat as the
      // server being unreachable.
      try
      {
        using (HttpClient client = new HttpClient())
        {
          client.DefaultRequestHeaders.UserAgent.ParseAdd($@"MyCell/{currentVersion}");
          HttpResponseMessage response = await client.GetAsync(fileUrl);
          response.EnsureSuccessStatusCode();
          return await response.Content.ReadAsStringAsync();
        }
      }
      catch
      {
        return "";
      }
    }
    /// <summary>
    /// Silent update check run as async void, so exceptions after the first await are not seen by
    /// the caller. The downloaded text must be exactly two integers separated by a dot, e.g. "3.7".
    /// It is compared with the assembly's Major and Minor values, and any difference, newer or
    /// older, triggers the update.
    /// </summary>
    private async void checkUpdateAndUpdate()
    {
      Log("Check update and update. ");

      string updateVersion = await DownloadFileAsString(siteNameForDownloadVersion);

      Version thisVersion = Assembly.GetExecutingAssembly().GetName().Version;

      Log($"checkUpdateAndUpdate Current version: {thisVersion.Major}.{thisVersion.Minor} Site version: {updateVersion}");

      if (updateVersion.Length == 0)
      {
        Log("Check update and update. Failed. Site unavailable");
        return;
      }

      try
      {
        // int.Parse tolerates surrounding whitespace, so a trailing newline in "3.7\n" still
        // parses. "3.7.1" gives three parts and is only logged, and a non-numeric part throws
        // FormatException, which the catch below logs.
        int[] updateVersionInt = updateVersion.Split('.').Select(int.Parse).ToArray();
        if (updateVersionInt.Length != 2)
        {
          Log($"Check update and update incorrect version file {updateVersion}");
          return;
        }
        if (updateVersionInt[0] != thisVersion.Major || updateVersionInt[1] != thisVersion.Minor)
        {
          // The flag is set before Close() so that it is already true when the window's closing
          // logic runs. The final log line below is still written after Close().
          _isClosingFlagRunUpdater = true;

          Close();
        }
      }
      catch (Exception e)
      {
        Log("Check update exception - " + e.ToString());
      }
      Log("Check update - update not need");
    }

    /// <summary>
    /// Same comparison as checkUpdateAndUpdate, but started by the user, so it reports the outcome
    /// in modal dialogs owned by this window. Those dialogs cover an unreachable server and an
    /// up-to-date version. A malformed version string is only logged, with no dialog.
    /// </summary>
    private async void checkUpdateAndUpdateQuestion()
    {
      Log("checkUpdateAndUpdateQuestion update and update");

      string updateVersion = await DownloadFileAsString(siteNameForDownloadVersion);

      Version thisVersion = Assembly.GetExecutingAssembly().GetName().Version;
      if (updateVersion.Length == 0)
      {
        Log("checkUpdateAndUpdateQuestion Site unavailable");

        new MessageBoxNotification("Ошибка соединения с сервером обновлений.",
          $@"Соединение с сервером не установлено. Возможные причины:
- отсутствует подключение к интернету;
- доступ к сети ограничен настройками безопасности;
- антивирусное программное обеспечение или брандмауэр блокируют приложение.

Рекомендуется проверить параметры сети и добавить приложение в список доверенных. После этого повторите попытку.",
                  MessageBoxButton.OK, SoundAssociation.sound15)
        {
          Owner = this,
        }.ShowDialog();

        return;
      }

      try
      {
        int[] updateVersionInt = updateVersion.Split('.').Select(int.Parse).ToArray();

        if (updateVersionInt.Length != 2)
        {
          Log($"checkUpdateAndUpdateQuestion update and update incorrect version file {updateVersion}");

          return;
        }
        if (updateVersionInt[0] != thisVersion.Major || updateVersionInt[1] != thisVersion.Minor)
        {
          _isClosingFlagRunUpdater = true;

          Close();
        }
        else
        {
          new MessageBoxNotification("Проверка обновлений завершена.",
                $@"Текущая версия приложения является актуальной.",
                MessageBoxButton.OK, SoundAssociation.sound15)
          {
            Owner = this,
          }.ShowDialog();
        }
      }
      catch (Exception e)
      {
        Log("checkUpdateAndUpdateQuestion update exception - " + e.ToString());
      }

      Log("checkUpdateAndUpdateQuestion update - update not need");
    }

    /// <summary>
    /// Extracts Properties.Resources.Updater to a unique temporary .exe path and starts it
    /// detached. The working directory is passed in quotes so that paths with spaces arrive as one
    /// argument. When flagTestUpdate is set, --testUpdate is appended as a second argument.
    /// </summary>
    private void update()
    {
      Log("Update begin");
      string tempFileName;
      string updaterPath;
      // GetTempFileName creates a .tmp file each time. Only the name with an .exe extension is
      // used, the .tmp file is deleted, and the loop repeats until no file with that name exists.
      do
      {
        tempFileName = Path.GetTempFileName();
        updaterPath = Path.ChangeExtension(tempFileName, ".exe");
        System.IO.File.Delete(tempFileName);
      }
      while (System.IO.File.Exists(updaterPath));
      // Create followed by Close leaves an empty file at updaterPath, which WriteAllBytes then
      // overwrites with the updater's bytes.
      System.IO.File.Create(updaterPath).Close();
      System.IO.File.WriteAllBytes(updaterPath, Properties.Resources.Updater);

      if (!flagTestUpdate)
      {
        StartDetachedProcess(updaterPath, "\"" + Directory.GetCurrentDirectory() + "\"");
        Log("Update standard");
      }
      else
      {
        StartDetachedProcess(updaterPath, "\"" + Directory.GetCurrentDirectory() + "\" --testUpdate");
        Log("Update test update");
      }
      Log("Update end (run Updater)");
    }

    /// <summary>
    /// Reads the label size from the selected item, which is expected in the form "W x H". For
    /// example "58 x 40" gives widthTicket 58 and heightTicket 40. A string without the " x "
    /// separator falls back to 30 x 30. A non-numeric part makes int.Parse throw, and this method
    /// does not catch it.
    /// </summary>
    private void prepareSize()
    {
      string[] strArray = this.comboBox_size.SelectedItem.ToString().Split(new string[1]
      {
        " x "
      }, StringSplitOptions.RemoveEmptyEntries);
      if (strArray.Length < 2)
      {
        this.widthTicket = 30;
        this.heightTicket = 30;
      }
      else
      {
        this.widthTicket = int.Parse(strArray[0]);
        this.heightTicket = int.Parse(strArray[1]);
      }
    }

    /// <summary>
    /// Toggles automatic recognition. Nothing happens unless login succeeded, PvzId and Login in
    /// the settings are non-empty, and permanentBlock is false. Each toggle flips flagRun, swaps
    /// the start and stop buttons, status texts and status image, and shows a notification. The
    /// system sound plays only after an actual toggle.
    /// </summary>
    private void OnOff()
    {
      if (!this.flagLoginSuccefull || SettingsService.Instance.Current.PvzId.Length == 0 || SettingsService.Instance.Current.Login.Length == 0)
      {
        Log("OnOff login unsuccefull or pvz_id  or username empty cancelled");
      }
      else if (this.permanentBlock)
      {
        Log("OnOff permanent block cancelled");
      }
      else
      {
        if (this.flagRun)
        {
          Log("OnOff stop");

          this.flagRun = false;
          this.textBox_statusWork.Visibility = Visibility.Collapsed;
          this.textBox_statusDescript.Visibility = Visibility.Collapsed;
          this.textBox_statusNotWork.Visibility = Visibility.Visible;
          this.image_Work.Source = (DrawingImage) this.Resources["notWork"];
          this.button_Start.Visibility = Visibility.Visible;
          this.button_Stop.Visibility = Visibility.Collapsed;
          this.ShowNotification("Уведомление \"Моя ячейка\"", "Автоматическое распознавание остановлено.", NotificationType.Information);
        }
        else
        {
          Log("OnOff start");

          // In the two modes checked here, a 75 x 120 label size (from prepareSize) refuses to
          // start recognition. The early return skips both the toggle and the sound.
          if (this.mode == MARKETPLACE_MODE.YANDEX || this.mode == MARKETPLACE_MODE.YANDEX_PARTNER)
          {
            if (this.widthTicket == 75 && this.heightTicket == 120)
            {
              Log("Автоматическое распознавание при данном размере этикетки отключено.");
              this.ShowNotification("Уведомление \"Моя ячейка\"", "Автоматическое распознавание при данном размере этикетки отключено.", NotificationType.Information);
              return;
            }
          }
          // The desktop mode calls getScreenHiding(false) before starting. Resetting
          // slotDetectorNewWBfind may throw, but a failure is only logged as a warning and does
          // not block the start.
          if (this.mode == MARKETPLACE_MODE.WILDBERRIES_DESKTOP)
            this.getScreenHiding(false);
          try
          {
            this.slotDetectorNewWBfind.Reset();
          }
          catch (Exception ex)
          {
            ToolClass.LogWarning("OnOff start", "Exception slotDetectorNewWBfind.Reset();", ex.ToString() ?? "");
          }
          this.flagRun = true;
          this.textBox_statusWork.Visibility = Visibility.Visible;
          this.textBox_statusDescript.Visibility = Visibility.Visible;
          this.textBox_statusNotWork.Visibility = Visibility.Collapsed;
          this.image_Work.Source = (DrawingImage) this.Resources["work"];
          this.button_Start.Visibility = Visibility.Collapsed;
          this.button_Stop.Visibility = Visibility.Visible;
          this.ShowNotification("Уведомление \"Моя ячейка\"", "Автоматическое распознавание запущено.", NotificationType.Information);
        }
        SystemSounds.Asterisk.Play();
      }
    }

    /// <summary>
    /// Reprints textTicketLast when login succeeded and both that text and PvzId are non-empty,
    /// otherwise it does nothing silently. The same 75 x 120 size rule as OnOff blocks it in the
    /// two modes checked. The underline argument comes from FlagPrintUnderline in the settings.
    /// </summary>
    private void printLast()
    {
      if (this.flagLoginSuccefull && this.textTicketLast.Length > 0 && SettingsService.Instance.Current.PvzId.Length > 0)
      {
        if (this.mode == MARKETPLACE_MODE.YANDEX || this.mode == MARKETPLACE_MODE.YANDEX_PARTNER)
        {
          if (this.widthTicket == 75 && this.heightTicket == 120)
          {
            Log("Печать последнего номера при данном размере этикетки отключена.");
            this.ShowNotification("Уведомление \"Моя ячейка\"", "Печать последнего номера при данном размере этикетки отключена.", NotificationType.Information);
            return;
          }
        }
        Log("Print last " + this.textTicketLast);
        this.print(this.textTicketLast, true, false, SettingsService.Instance.Current.FlagPrintUnderline);
      }
    }

    /// <summary>
    /// Shows the configured printer name and logs the names of all installed printers. Any
    /// exception, such as a failure to enumerate printers, is swallowed.
    /// </summary>
    private void getPrinterList()
    {
      try
      {
        PrinterSettings.StringCollection installedPrinters = PrinterSettings.InstalledPrinters;

        int num = 0;
        this.textBlock_printer.Text = SettingsService.Instance.Current.Printer;

        string[] strArray = new string[installedPrinters.Count];
        installedPrinters.CopyTo(strArray, 0);

        Log($"getPrinterList {string.Join(", ", strArray)} current index {num}, current name {SettingsService.Instance.Current.Printer}");
      }
      catch (Exception ex)
      {
      }
    }

    /// <summary>
    /// Starts at 150 and steps down one size at a time until the Arial text measured by
    /// MeasureString fits both maxWidth and maxHeight, in the graphics' units. If it never fits,
    /// emSize reaches 0, the Font constructor throws, and the catch logs the error, shows a
    /// notification and returns 16.
    /// </summary>
    private int ResizeFont(ref Graphics graphics, int maxWidth, int maxHeight, string text)
    {
      try
      {
        int emSize = 150;
        Font font = new Font("Arial", emSize);
        SizeF sizeF = graphics.MeasureString(text, font);
        while ((double) sizeF.Width > (double) maxWidth || (double) sizeF.Height > (double) maxHeight)
        {
          --emSize;
          font.Dispose();
          font = new Font("Arial", emSize);
          sizeF = graphics.MeasureString(text, font);
        }
        font.Dispose();
        return emSize;
      }
      catch (Exception ex)
      {
        this.Log("Exception on ResizeFont: " + ex.ToString());
        this.ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка в функции ResizeFont, рекомендуем обратиться в техподдержку. Подробности об ошибке указаны в файле лога. Размер шрифта принят за 16.", NotificationType.Information);
        return 16;
      }
    }

    private int ResizeFont2(ref Graphics graphics, int maxWidth, int maxHeight, string text)
    {
      // The limits arrive in millimetres and are converted to dots at 203 dots per inch (25.4 mm
      // per inch). For example 30 mm gives 30 × 203 / 25.4 ≈ 239.76, rounded to 240.
      maxWidth = (int)Math.Round(maxWidth * 203.0 / 25.4);
      maxHeight = (int)Math.Round(maxHeight * 203.0 / 25.4);

      // Используем строгое форматирование строки
      StringFormat strictFormat = (StringFormat)StringFormat.GenericTypographic.Clone();
      strictFormat.FormatFlags |= StringFormatFlags.NoWrap;
      strictFormat.Trimming = StringTrimming.None;

      // Binary search over pixel font sizes 1–150. It relies on the measured size growing with the
      // font size. When the loop ends, max is the largest size that fitted. If even size 1 does
      // not fit, max ends at 0 and Math.Max returns 1.
      int min = 1;
      int max = 150; // Максимально проверяем до 150
      while (min <= max)
      {
        int mid = (min + max) / 2;
        using (Font font = new Font("Arial", mid, GraphicsUnit.Pixel))
        {
          // The huge layout box together with NoWrap keeps the text on one line, so the measured
          // width is the full single-line width and not a wrapped one.
          SizeF size = graphics.MeasureString(text, font, new SizeF(100000, 100000), strictFormat);

          if (size.Width <= maxWidth && size.Height <= maxHeight)
          {
            min = mid + 1; // Пытаемся увеличить размер
          }
          else
          {
            max = mid - 1; // Уменьшаем размер
          }
        }
      }

      return Math.Max(max, 1); // Возвращаем максимально возможный размер
    }
    /// <summary>
    /// Returns the bounding box of the glyph outlines added to a GraphicsPath, i.e. the extent of
    /// the drawn shapes rather than the padded layout box that MeasureString reports. The graphics
    /// parameter is not used. The font's size in points is passed as the path's em size.
    /// </summary>
    private SizeF MeasureRealText(Graphics graphics , string text, Font font)
    {
      using (var path = new System.Drawing.Drawing2D.GraphicsPath())
      {
        path.AddString(
            text,
            font.FontFamily,
            (int)font.Style,
            font.SizeInPoints,
            new PointF(0, 0),
            StringFormat.GenericTypographic);

        RectangleF bounds = path.GetBounds();
        return new SizeF(bounds.Width, bounds.Height);
      }
    }

    /// <summary>
    /// Same step-down search as ResizeFont, but with bold underlined Consolas. It has the same
    /// fallback of 16 when the loop runs down to size 0 and the Font constructor throws.
    /// </summary>
    private int ResizeFont3(ref Graphics graphics, int maxWidth, int maxHeight, string text)
    {
      try
      {
        int emSize = 150;
        Font font = new Font("Consolas", emSize, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline);
        SizeF sizeF = graphics.MeasureString(text, font);
        while ((double) sizeF.Width > (double) maxWidth || (double) sizeF.Height > (double) maxHeight)
        {
          --emSize;
          font.Dispose();
          font = new Font("Consolas", emSize, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline);
          sizeF = graphics.MeasureString(text, font);
        }
        font.Dispose();

        return emSize;
      }
      catch (Exception ex)
      {
        this.Log("Exception on ResizeFont: " + ex.ToString());
        this.ShowNotification("Уведомление \"Моя ячейка\"", "Ошибка в функции ResizeFont, рекомендуем обратиться в техподдержку. Подробности об ошибке указаны в файле лога. Размер шрифта принят за 16.", NotificationType.Information);
        return 16;
      }
    }

    /// <summary>
    /// Checks width only, stepping down from 150 in points with bold and optional underline.
    /// Consolas is used when isSymbol is true, otherwise Arial. Sizes 150 down to 2 are tried, and
    /// 1 is returned without measuring when none of them fits.
    /// </summary>
    private int ResizeFont4(Graphics graphics, int maxWidth, string text, bool isSymbol, bool underline)
    {
      int emSize = 150;

      // Определение имени шрифта и его стиля
      string fontName = isSymbol ? "Consolas" : "Arial";
      FontStyle fontStyle = System.Drawing.FontStyle.Bold;
      if (underline)
      {
        fontStyle |= System.Drawing.FontStyle.Underline;
      }

      StringFormat format = new StringFormat();

      // Итеративное уменьшение размера шрифта, пока текст не впишется по заданной ширине
      while (emSize > 1)
      {
        Font font = new Font(fontName, emSize, fontStyle, GraphicsUnit.Point);
        SizeF textSize = graphics.MeasureString(text, font, PointF.Empty, format);
        font.Dispose();

        if (textSize.Width <= maxWidth)
        {
          return emSize; // Размер подходит, возвращаем текущий размер
        }

        emSize--; // Уменьшаем размер шрифта и пробуем снова
      }

      return 1; // Возвращаем минимальный размер шрифта
    }

    /// <summary>
    /// Like ResizeFont4, but the text is measured inside a box as wide as maxWidth, so it may wrap
    /// onto several lines, and the resulting height must also fit maxHeight.
    /// </summary>
    private int ResizeFont5(Graphics graphics, int maxWidth, int maxHeight, string text, bool isSymbol, bool underline)
    {
      int emSize = 150;

      string fontName = isSymbol ? "Consolas" : "Arial";
      FontStyle fontStyle = System.Drawing.FontStyle.Bold;
      if (underline)
      {
        fontStyle |= System.Drawing.FontStyle.Underline;
      }

      // Настройка StringFormat для центрирования и выравнивания текста
      StringFormat format = new StringFormat
      {
        Alignment = StringAlignment.Center,
        LineAlignment = StringAlignment.Center,
        FormatFlags = StringFormatFlags.NoClip
      };

      while (emSize > 1)
      {
        Font font = new Font(fontName, emSize, fontStyle, GraphicsUnit.Point);
        SizeF textSize = graphics.MeasureString(text, font, new SizeF(maxWidth, 100000), format);
        font.Dispose();

        // Проверка как по ширине, так и по высоте
        if (textSize.Width <= maxWidth && textSize.Height <= maxHeight)
        {
          return emSize;
        }

        emSize--;
      }

      return 1;
    }

    /// <summary>
    /// Binary-search version of ResizeFont5, with the same wrapping measurement and the same two
    /// limits, so it needs about eight measurements instead of up to 149. bestSize stays 1 if no
    /// size fits. Any exception is logged and gives 16.
    /// </summary>
    private int ResizeFont6(Graphics graphics, int maxWidth, int maxHeight, string text, bool isSymbol, bool underline)
    {
      try
      {
        // Используем бинарный поиск для более эффективного определения максимального размера шрифта
        int minSize = 1;
        int maxSize = 150;
        int bestSize = 1;

        // Определение имени шрифта и его стиля
        string fontName = isSymbol ? "Consolas" : "Arial";
        FontStyle fontStyle = System.Drawing.FontStyle.Bold;
        if (underline)
        {
          fontStyle |= System.Drawing.FontStyle.Underline;
        }

        // Настройка StringFormat для центрирования и выравнивания текста
        using (StringFormat format = new StringFormat())
        {
          format.Alignment = StringAlignment.Center;
          format.LineAlignment = StringAlignment.Center;
          format.FormatFlags = StringFormatFlags.NoClip;

          // Бинарный поиск наибольшего размера шрифта, при котором текст ещё вписывается
          while (minSize <= maxSize)
          {
            int midSize = (minSize + maxSize) / 2;
            using (Font font = new Font(fontName, midSize, fontStyle, GraphicsUnit.Point))
            {
              SizeF textSize = graphics.MeasureString(text, font, new SizeF(maxWidth, 100000), format);

              // Проверка как по ширине, так и по высоте
              if (textSize.Width <= maxWidth && textSize.Height <= maxHeight)
              {
                // Текст вписывается, попробуем увеличить размер
                bestSize = midSize;  // Запоминаем лучший размер
                minSize = midSize + 1;  // Пробуем больший размер
              }
              else
              {
                // Текст не вписывается, уменьшаем размер
                maxSize = midSize - 1;
              }
            }
          }
        }

        return bestSize;  // Возвращаем найденный наибольший размер
      }
      catch (Exception ex)
      {
        Log($"Exception on ResizeFont6: {ex}");
        // Возвращаем запасное значение, если что-то пошло не так
        return 16;
      }
    }

    /// <summary>
    /// The five OCR wrappers differ only in the engine field they call: ocrengine, ocrengine_word,
    /// ocrengine_symbol, ocrengine_symbol_single or ocrengine_OZON. Each returns the page text with
    /// whitespace trimmed. On an exception each shows a message box and returns an empty string, so
    /// callers cannot tell an error apart from an image with no text.
    /// </summary>
    private string ocr(Bitmap img)
    {
      try
      {
        using (Tesseract.Page page = ocrengine.Process(img))
          return page.GetText().Trim();
      }
      catch (Exception ex)
      {
        System.Windows.Forms.MessageBox.Show("Ошибка при распознавании символов: " + ex.ToString());
      }
      return "";
    }

    private string ocrLast(Bitmap img)
    {
      try
      {
        using (Tesseract.Page page = ocrengine_word.Process(img))
          return page.GetText().Trim();
      }
      catch (Exception ex)
      {
        System.Windows.Forms.MessageBox.Show("Ошибка при распознавании символов: " + ex.ToString());
      }
      return "";
    }

    private string ocrSingleSymbol(Bitmap img)
    {
      try
      {
        using (Tesseract.Page page = ocrengine_symbol.Process(img))
          return page.GetText().Trim();
      }
      catch (Exception ex)
      {
        System.Windows.Forms.MessageBox.Show("Ошибка при распознавании символов: " + ex.ToString());
      }
      return "";
    }

    private string ocrSingleSymbol_char(Bitmap img)
    {
      try
      {
        using (Tesseract.Page page = ocrengine_symbol_single.Process(img))
          return page.GetText().Trim();
      }
      catch (Exception ex)
      {
        System.Windows.Forms.MessageBox.Show("Ошибка при распознавании символов: " + ex.ToString());
      }
      return "";
    }

    private string ocrOzon(Bitmap img)
    {
      try
      {
        using (Tesseract.Page page = ocrengine_OZON.Process(img))
          return page.GetText().Trim();
      }
      catch (Exception ex)
      {
        System.Windows.Forms.MessageBox.Show("Ошибка при распознавании символов: " + ex.ToString());
      }
      return "";
    }

    /// <summary>
    /// Returns a new 1 x 1 bitmap each time and does not capture anything from the screen.
    /// </summary>
    private Bitmap getRegion()
    {
      return new Bitmap(1, 1);
    }

    /// <summary>
    /// Метод клонирует объект Bitmap, чтобы его можно было безопасно редактировать
    /// </summary>
    /// <param name="source">Объект Bitmap, который нужно клонировать</param>
    /// <returns>Клонированный объект Bitmap</returns>
    private Bitmap CloneBitmap(Bitmap source)
    {
      // The Bitmap copy constructor draws the source into a new bitmap, so the result has its own
      // pixel buffer and does not keep the source's file or stream open.
      return new Bitmap(source);
    }

    /// <summary>
    /// Decides whether a recognized number should be printed. It returns false for empty text, for
    /// "0", and, when IsCheckPrintWBMinimalValue is on, for numbers at or below WBMinimalValue.
    /// Otherwise it posts a preview of the text to the UI thread and returns true unless
    /// NoPrintWhileAutoScan is set. For example, with a minimum of 10, text "7" in one of the four
    /// first-group modes becomes empty and returns false with no preview.
    /// </summary>
    private bool checkNeedPrintFromFlagAndConditionAndUpdatePreview(String text)
    {
      try
      {
        if (text != "" && text != "0" && SettingsService.Instance.Current.IsCheckPrintWBMinimalValue)
        {
          switch (this.mode)
          {
            case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
            case MARKETPLACE_MODE.WILDBERRIES_NPOS:
            case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS:
            case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS_OFFLINE:
              int result;
              if (int.TryParse(text, out result) && result <= SettingsService.Instance.Current.WBMinimalValue)
              {
                text = "";
                break;
              }
              break;
            // In this mode the minimum check is skipped when the text contains either of the two
            // letters tested. Otherwise only the part before the first hyphen is compared, so
            // "12-3" is checked as 12. Text that does not parse as an integer is never blanked by
            // the minimum rule.
            case MARKETPLACE_MODE.OZON:
              if (!text.Contains("Д") && !text.Contains("о"))
              {
                string s = text;
                if (text.Contains("-"))
                {
                  int length = text.IndexOf("-");
                  s = text.Substring(0, length);
                }
                int result1;
                if (int.TryParse(s, out result1) && result1 <= SettingsService.Instance.Current.WBMinimalValue)
                {
                  text = "";
                  break;
                }
                break;
              }
              break;
            case MARKETPLACE_MODE.YANDEX:
            case MARKETPLACE_MODE.YANDEX_PARTNER:
              int result2;
              if (int.TryParse(text, out result2) && result2 <= SettingsService.Instance.Current.WBMinimalValue)
              {
                text = "";
                break;
              }
              break;
          }
        }
        if (text == "" || text == "0")
          return false;
      }
      catch (Exception ex)
      {
        // If the filtering above throws, the exception is only logged and execution continues to
        // the preview and print decision with the text as it was at that point.
        this.Log("Exception on thread find [MinimalPrintValue]: " + ex.ToString() + " ");
      }
      try
      {
        // The lambda captures the variable text, which is already final at this point. InvokeAsync
        // queues the preview without waiting for it, so the method can return before the preview
        // is drawn.
        Action action = () => this.previewImage(text);
        this.Dispatcher.InvokeAsync(action);
      }
      catch (Exception ex)
      {
        this.Log("Exception on thread find [Preview]: " + ex.ToString());
      }
      // When NoPrintWhileAutoScan is set, the preview is still shown, but the caller is told not
      // to print.
      if (SettingsService.Instance.Current.NoPrintWhileAutoScan)
        return false;
      return true;
    }
  }
}
