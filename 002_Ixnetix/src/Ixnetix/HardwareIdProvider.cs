using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Ixnetix
{
    /// <summary>
    /// Makes the settings key from this machine's hardware, so the saved settings open only here.
    /// </summary>
    class HardwareIdProvider
    {
        /// <summary>
        /// SHA-256 (32 bytes) of the processor ID, the board serial number and the BIOS serial
        /// number read through WMI. The same machine gives the same key on every run. An empty array
        /// means WMI failed or returned none of the three.
        /// </summary>
        public static byte[] GetEncryptionKey()
        {
            try
            {
                string ids = GetWmiValue("Win32_Processor", "ProcessorId") + "|"
                           + GetWmiValue("Win32_BaseBoard", "SerialNumber") + "|"
                           + GetWmiValue("Win32_BIOS", "SerialNumber");
                if (ids == "||")
                    return new byte[0];

                using (SHA256 sha = SHA256.Create())
                {
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(ids));
                }
            }
            catch
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// The value of the first instance, trimmed, or "" when there is none.
        /// </summary>
        static string GetWmiValue(string wmiClass, string property)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    return obj[property]?.ToString().Trim() ?? "";
                }
            }
            return "";
        }
    }
}
