/*
 * Edits four printer settings on the shared SettingsService instance: each numeric control's
 * change handler writes its value into Current and calls Save at once. The WindowLoaded flag keeps
 * those handlers from writing back while the code itself fills the controls, first in
 * Window_Loaded and again after a reset.
 */
using System;
using System.Windows;
using Ixnetix;

namespace ObveTo
{
    /// <summary>
    /// Логика взаимодействия для WindowAdvancedSettings.xaml
    /// </summary>
    public partial class WindowAdvancedSettings : Window
    {
        private bool WindowLoaded = false;

        public WindowAdvancedSettings()
        {
            InitializeComponent();
        }

        private void numericUpDown_offsetHeight_ValueChanged(object sender, EventArgs e)
        {
            // Assigning Value in code also raises this event, so the guard skips writes until the
            // controls hold the stored settings.
            if (!WindowLoaded) return;
            SettingsService.Instance.Current.PrinterOffsetLabelHeight = numericUpDown_offsetHeight.Value;
            SettingsService.Instance.Save();
        }

        private void numericUpDown_gap_ValueChanged(object sender, EventArgs e)
        {
            if (!WindowLoaded) return;
            SettingsService.Instance.Current.PrinterGap = numericUpDown_gap.Value;
            SettingsService.Instance.Save();
        }
        private void numericUpDown_intensivy_ValueChanged(object sender, EventArgs e)
        {
            if (!WindowLoaded) return;
            SettingsService.Instance.Current.PrinterIntensive = numericUpDown_intensivy.Value;
            SettingsService.Instance.Save();
        }

        private void numericUpDown_speed_ValueChanged(object sender, EventArgs e)
        {
            if (!WindowLoaded) return;
            SettingsService.Instance.Current.PrinterSpeed = numericUpDown_speed.Value;
            SettingsService.Instance.Save();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            numericUpDown_gap.Value = SettingsService.Instance.Current.PrinterGap;
            numericUpDown_speed.Value = SettingsService.Instance.Current.PrinterSpeed;
            numericUpDown_offsetHeight.Value = SettingsService.Instance.Current.PrinterOffsetLabelHeight;
            numericUpDown_intensivy.Value = SettingsService.Instance.Current.PrinterIntensive;
            // Set only after all four controls are filled; setting it earlier would save each
            // value back as it is loaded.
            WindowLoaded = true;
        }

        private void button_resetAdvancedSettings_Click(object sender, RoutedEventArgs e)
        {
            // Restores the defaults (offset 0, gap 2, intensity 8, speed 15) and saves them with a
            // single call.
            SettingsService.Instance.Current.PrinterOffsetLabelHeight = 0;
            SettingsService.Instance.Current.PrinterGap = 2;
            SettingsService.Instance.Current.PrinterIntensive = 8;
            SettingsService.Instance.Current.PrinterSpeed = 15;

            SettingsService.Instance.Save();

            // Clearing the flag stops the four control updates below from each calling Save again
            // with values already stored.
            WindowLoaded = false;

            numericUpDown_gap.Value = SettingsService.Instance.Current.PrinterGap;
            numericUpDown_speed.Value = SettingsService.Instance.Current.PrinterSpeed;
            numericUpDown_offsetHeight.Value = SettingsService.Instance.Current.PrinterOffsetLabelHeight;
            numericUpDown_intensivy.Value = SettingsService.Instance.Current.PrinterIntensive;

            // Turns saving back on so later user edits in the controls are written and persisted.
            WindowLoaded = true;
        }
    }
}
