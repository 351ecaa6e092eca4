/*
 * A notification window that shows a title and a message, offers either a single OK button or a
 * Yes/No pair, and can play a sound when it opens. Each button handler stores its choice in the
 * public result field and then closes the window, so callers read result after the window has
 * closed. A link handler opens a login page in the default browser.
 */
using System.Diagnostics;
using System.Windows;

namespace Ixnetix
{
    public partial class MessageBoxNotification: Window
    {
        /// <summary>
        /// Stays Cancel when the window closes any other way than through the three buttons, for
        /// example through the title-bar close.
        /// </summary>
        public MessageBoxResult result = MessageBoxResult.Cancel;

        public MessageBoxNotification(string title, string text, MessageBoxButton button = MessageBoxButton.OK, 
            MusicPlayer.SoundAssociation sound = MusicPlayer.SoundAssociation.notSound)
        {
            InitializeComponent();

            ToolClass.Log("MessageBoxNotification " + title + " " + text);

            textbox_title.Text = title;
            textbox_message.Text = text;
            // Only YesNo hides OK. Every other MessageBoxButton value, including OKCancel and
            // YesNoCancel, falls back to a lone OK button.
            switch (button)
            {
                case MessageBoxButton.OK:
                    {
                        button_ok.Visibility = Visibility.Visible;
                        break;
                    }
                case MessageBoxButton.YesNo:
                    {
                        button_ok.Visibility = Visibility.Collapsed;
                        button_Yes.Visibility = Visibility.Visible;
                        button_No.Visibility = Visibility.Visible;
                        break;
                    }
                default:
                    button_ok.Visibility = Visibility.Visible;
                    break;
            }

            // notSound means silence. Any other value goes to the shared player, which checks the
            // mute setting itself.
            if (sound != MusicPlayer.SoundAssociation.notSound)
            {
                MusicPlayer.Instance.PlaySound(sound);
            }
        }

        private void button_ok_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.OK;
            Close();
        }

        private void label_linkCabinet_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell choose the default browser. A failure is written only
            // to the console, not to the log.
            try
            {
                // Открываем ссылку в браузере
                Process.Start(new ProcessStartInfo("https://cabinet.example/login") { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Ошибка при открытии страницы: " + ex.Message);
            }
        }

        private void button_Yes_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.Yes;
            Close();
        }

        private void button_No_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.No;
            Close();
        }
    }
}
