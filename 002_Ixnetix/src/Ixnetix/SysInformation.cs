/*
 * Builds a multi-line text report with the Windows product name and version, the primary screen
 * size, each processor name and the total installed RAM, read from the registry and WMI. Any
 * exception inside the report replaces the whole result with a single "Exception: ..." line,
 * dropping the lines already built.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Management;
using System.Text;

namespace Ixnetix
{
    class SysInformation
    {
        // Функция для получения информации о системе
        public static string GetSystemInformation()
        {
            try
            {
                StringBuilder info = new StringBuilder();

                // Версия операционной системы
                string osVersion = GetOSName();
                // The revision follows the name after a space, e.g. "Windows 11 Pro (Build 22631)
                // 23H2".
                string osRevision = GetUpdateRevision();
                info.AppendLine("Windows Version: " + osVersion + " " + osRevision);

                // Разрешение экрана
                Rectangle screenBounds = Screen.PrimaryScreen.Bounds;
                // Only the primary screen is reported, as its pixel bounds from WinForms.
                info.AppendLine($"Screen Size: {screenBounds.Width}x{screenBounds.Height}");

                // Информация о процессоре
                using (ManagementObjectSearcher cpuSearcher = new ManagementObjectSearcher("select Name from Win32_Processor"))
                using (ManagementObjectCollection cpus = cpuSearcher.Get())
                foreach (ManagementObject obj in cpus)
                {
                    // Writes one line per processor object, so a two-socket machine gives two
                    // "Processor Name" lines. Each object is disposed after use.
                    using (obj) info.AppendLine($"Processor Name: {obj["Name"]}");
                }

                // Информация о RAM
                ulong totalRAM = 0;
                using (ManagementObjectSearcher ramSearcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                using (ManagementObjectCollection modules = ramSearcher.Get())
                foreach (ManagementObject obj in modules)
                {
                    // WMI returns Capacity as a boxed UInt64, which the ulong cast unboxes; the
                    // capacities of all modules are summed.
                    using (obj) totalRAM += (ulong)obj["Capacity"];
                }
                // Integer division turns bytes into MiB: two 8 GiB modules, 17179869184 bytes in
                // total, give 16384 MB.
                info.AppendLine($"Total RAM: {totalRAM / (1024 * 1024)} MB");

                return info.ToString();
            }
            catch (Exception ex)
            {
                return "Exception: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns ProductName, adding the build for Windows 10 or 11; "Windows 10 Pro" at build
        /// 22631 becomes "Windows 11 Pro (Build 22631)". Registry exceptions are not caught here
        /// and reach the report's catch.
        /// </summary>
        private static string GetOSName()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key != null)
                {
                    string productName = key.GetValue("ProductName") as string;
                    string currentBuildNumber = key.GetValue("CurrentBuild") as string;

                    // Both values must be present as strings; otherwise the fallback text is
                    // returned.
                    if (productName != null && currentBuildNumber != null)
                    {
                        // Windows 11 keeps "Windows 10" in ProductName; its builds start at 22000.
                        if (productName.Contains("Windows 10") && int.TryParse(currentBuildNumber, out int build) && build >= 22000)
                            productName = productName.Replace("Windows 10", "Windows 11");
                        // Для Windows 10/11 можно добавить версию сборки
                        if (productName.Contains("Windows 10") || productName.Contains("Windows 11"))
                        {
                            return productName + " (Build " + currentBuildNumber + ")";
                        }
                        else
                        {
                            // Other products, such as Windows 8.1, are returned without a build
                            // number.
                            return productName;
                        }
                    }
                }
            }
            return "Unknown Windows Version";
        }
        /// <summary>
        /// Prefers DisplayVersion, then ReleaseId. Every failure, including an exception, ends in
        /// the fallback text.
        /// </summary>
        private static string GetUpdateRevision()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        string releaseId = key.GetValue("ReleaseId") as string;
                        string displayVersion = key.GetValue("DisplayVersion") as string;

                        if (!string.IsNullOrEmpty(displayVersion))
                        {
                            return displayVersion;
                        }
                        if (!string.IsNullOrEmpty(releaseId))
                        {
                            return releaseId;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return "Unknown Revision";
        }
    }
}
