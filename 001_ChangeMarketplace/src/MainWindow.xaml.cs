/*
 * A startup window that lets the user pick which marketplace the host application works with, then
 * starts that application and leaves. The list items are built when the window loads, and the
 * saved mode is parsed into the mode field. Every change goes through updateMarketplaceChange,
 * which redraws the list and writes the mode string back to the settings. Both confirming and
 * closing with Yes set NeedShowWindowChangeMarketPlace to false and start the executable.
 * Answering No on close keeps the window open.
 */
using Ixnetix;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ChangeMarketplace
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced with the filled collection in Window_Loaded; until then it is empty, so
        /// clearMarketplaceListView and GetItemFromMode have nothing to scan.
        /// </summary>
        private ObservableCollection<ListItem> listMarketplace = new ObservableCollection<ListItem>();
        /// <summary>
        /// The selected mode, which the settings store as its enum name: for example OZON is saved
        /// as "OZON" and parsed back by Enum.Parse on load.
        /// </summary>
        MARKETPLACE_MODE mode;
        public MainWindow()
        {
            InitializeComponent();
            Version verInfo = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            Title = $"Моя ячейка. Выбор маркетплейса {verInfo.Major}.{verInfo.Minor}";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Opacity 1 here is temporary, because updateMarketplaceImage below dims every item
            // except the one matching the saved mode.
            listMarketplace = new ObservableCollection<ListItem>
            {
                new ListItem { Text = "Wildberries NPOS", Image = (DrawingImage)Resources["WBNPOS"], mode = MARKETPLACE_MODE.WILDBERRIES_NPOS, Opacity = 1 },
                new ListItem { Text = "Wildberries NPOS+", Image = (DrawingImage)Resources["WBNPOS"], mode = MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS, Opacity = 1 },
                new ListItem { Text = "Wildberries NPOS+ (offline)", Image = (DrawingImage)Resources["WBNPOS"], mode = MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS_OFFLINE, Opacity = 1 },
                new ListItem { Text = "WB_PVZ", Image = (DrawingImage)Resources["WBDesktop"], mode = MARKETPLACE_MODE.WILDBERRIES_DESKTOP, Opacity = 1 },
                new ListItem { Text = "OZON", Image = (DrawingImage)Resources["OZON"], mode = MARKETPLACE_MODE.OZON, Opacity = 1 },
                new ListItem { Text = "Yandex market", Image = (DrawingImage)Resources["YM"], mode = MARKETPLACE_MODE.YANDEX, Opacity = 1 },
                new ListItem { Text = "Yandex market Partner", Image = (DrawingImage)Resources["YM"], mode = MARKETPLACE_MODE.YANDEX_PARTNER, Opacity = 1 }
            };
            listView_marketplace.ItemsSource = listMarketplace;
            // Enum.Parse throws if the stored string is not an exact member name, so the settings
            // must hold a value written by updateMarketplaceChange or an equivalent name.
            mode = (MARKETPLACE_MODE)Enum.Parse(typeof(MARKETPLACE_MODE), SettingsService.Instance.Current.Mode);

            updateMarketplaceImage();
        }

        private void listView_marketplace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The hit test finds the deepest visual under the pointer, such as the image or text
            // inside a row, rather than the row itself.
            HitTestResult hitTestResult = VisualTreeHelper.HitTest(listView_marketplace, e.GetPosition(listView_marketplace));
            if (hitTestResult != null)
            {
                DependencyObject originalSource = hitTestResult.VisualHit;
                // Walks up the visual tree until a ListViewItem is reached; a click on empty list
                // space reaches the root and yields null, so nothing changes.
                while (originalSource != null && !(originalSource is ListViewItem))
                    originalSource = VisualTreeHelper.GetParent(originalSource);

                if (originalSource is ListViewItem item)
                {
                    // The row's DataContext is the ListItem bound from listMarketplace, which
                    // carries the mode to select.
                    if (item.DataContext is ListItem listItem)
                    {
                        updateMarketplaceChange(listItem.mode);
                    }
                }
            }
        }
        /// <summary>
        /// The visuals are updated before saving, so the new choice is shown even if the settings
        /// write fails.
        /// </summary>
        private void updateMarketplaceChange(MARKETPLACE_MODE mode_change)
        {
            mode = mode_change;
            updateMarketplaceImage();
            SettingsService.Instance.Current.Mode = mode.ToString();
            SettingsService.Instance.Save();
        }

        /// <summary>
        /// Resets every item to its plain image at 0.4 opacity, so only the one item re-highlighted
        /// afterwards stands out.
        /// </summary>
        private void clearMarketplaceListView()
        {
            foreach (var item in listMarketplace)
            {
                switch (item.mode)
                {
                    case MARKETPLACE_MODE.WILDBERRIES_NPOS:
                        item.Image = (DrawingImage)Resources["WBNPOS"];
                        break;
                    case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS:
                    // Both NPOS+ modes share the plain NPOS image.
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
        /// Returns the first item with the given mode, or null if none matches.
        /// </summary>
        private ListItem GetItemFromMode(MARKETPLACE_MODE mode)
        {
            foreach (var item in listMarketplace)
            {
                if (item.mode == mode)
                    return item;
            }
            return null;
        }
        /// <summary>
        /// For example, with mode OZON every item is first dimmed, then the OZON item gets
        /// "OZON_ok" at opacity 1. A mode with no case here leaves every item dimmed.
        /// </summary>
        private void updateMarketplaceImage()
        {
            clearMarketplaceListView();
            switch (mode)
            {
                case MARKETPLACE_MODE.WILDBERRIES_NPOS:
                    var item_npos = GetItemFromMode(mode);
                    item_npos.Image = (DrawingImage)Resources["WBNPOS_ok"];
                    item_npos.Opacity = 1;
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS:
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS_OFFLINE:
                    var item_npos_plus = GetItemFromMode(mode);
                    item_npos_plus.Image = (DrawingImage)Resources["WBNPOS_ok"];
                    item_npos_plus.Opacity = 1;
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
                    var item_wb = GetItemFromMode(mode);
                    item_wb.Image = (DrawingImage)Resources["WBDesktop_ok"];
                    item_wb.Opacity = 1;
                    break;
                case MARKETPLACE_MODE.OZON:
                    var item_ozon = GetItemFromMode(mode);
                    item_ozon.Image = (DrawingImage)Resources["OZON_ok"];
                    item_ozon.Opacity = 1;
                    break;
                case MARKETPLACE_MODE.YANDEX:
                    var item_ym = GetItemFromMode(mode);
                    item_ym.Image = (DrawingImage)Resources["YM_ok"];
                    item_ym.Opacity = 1;
                    break;
                case MARKETPLACE_MODE.YANDEX_PARTNER:
                    var item_ym_p = GetItemFromMode(mode);
                    item_ym_p.Image = (DrawingImage)Resources["YM_ok"];
                    item_ym_p.Opacity = 1;
                    break;
            }
            // ListItem has no change notification, so the view only picks up the new Image and
            // Opacity values after an explicit refresh.
            listView_marketplace.Items.Refresh();
        }


        /// <summary>
        /// Starts the process without waiting for it. A start failure is shown in a message box and
        /// swallowed, so the caller continues either way.
        /// </summary>
        private static void StartDetachedProcess(string fileName, string arguments)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.FileName = fileName;
            startInfo.Arguments = arguments;
            startInfo.UseShellExecute = false;
            // The working directory comes from the path given; callers here pass a bare file name.
            startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(fileName);

            var process = new System.Diagnostics.Process();
            process.StartInfo = startInfo;
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка во время запуска файла. Exception:  " + ex.Message);
            }

        }

        /// <summary>
        /// Confirming saves the flag, launches the executable and ends this process at once with
        /// exit code 0. The mode itself was already saved when the item was clicked.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Чтобы изменить маркетплейс, вам нужно будет переустановить программу. Вы правильно выбрали маркетплейс с которым будете работать?", "Предупреждение", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                SettingsService.Instance.Current.NeedShowWindowChangeMarketPlace = false;
                SettingsService.Instance.Save();
                StartDetachedProcess("MyCellPro.exe", "");
                // Environment.Exit ends the process directly instead of closing the window
                // normally.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Closing without choosing still clears the flag and launches the executable, so the
        /// window is not shown again. The mode stays whatever was last saved.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Чтобы изменить маркетплейс, вам нужно будет переустановить программу. Вы точно хотите выйти без выбора?", "Предупреждение", MessageBoxButton.YesNo);
            if(result == MessageBoxResult.Yes)
            {
                SettingsService.Instance.Current.NeedShowWindowChangeMarketPlace = false;
                SettingsService.Instance.Save();
                StartDetachedProcess("MyCellPro.exe", "");
            }
            else
            {
                // Cancelling the close keeps the window open so the user can still choose.
                e.Cancel = true;
            }
        }
    }
    /// <summary>
    /// A plain row model for the list. It raises no property change events, which is why
    /// updateMarketplaceImage refreshes the items.
    /// </summary>
    public class ListItem
    {
        public string Text { get; set; }
        public DrawingImage Image { get; set; }
        public MARKETPLACE_MODE mode { get; set; }
        public double Opacity { get; set; }
    }
}
