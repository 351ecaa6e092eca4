/*
 * Win32 probes of device state. One checks whether a COM port can be opened exclusively; the other
 * reads a printer's online state from the print spooler. Both call the P/Invoke declarations here
 * directly and release each handle or buffer they obtain before returning, through using or
 * finally blocks. The enums and the PRINTER_INFO_2 struct give typed access to the spooler's
 * status and attribute bits.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal static class Native
{
    #region P/Invoke

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv")]
    public static extern bool ClosePrinter(IntPtr hPrinter);

    #endregion

    #region Probing functions

    /// <summary>
    /// Пытается получить эксклюзивный доступ к COM-порту. 
    /// Если это возможно — порт свободен. Если Access Denied — занят.
    /// </summary>
    public static (bool free, bool busy) TryProbeComPort(string comPort)
    {
        // нормализуем \\.\COMx
        string dev = comPort.StartsWith(@"\\.\") ? comPort : @"\\.\" + comPort;

        // The \\.\ device-namespace prefix is required for ports above COM9 and harmless for the
        // others; for example, "COM3" becomes \\.\COM3. Share mode 0 requests exclusive access, so
        // success means no other process holds the port. The using block closes the handle at
        // once, so the probe does not keep the port.
        using (var h = CreateFileW(
            dev,
            GENERIC_READ | GENERIC_WRITE,
            0,                // эксклюзивно
            IntPtr.Zero,
            OPEN_EXISTING,
            0,
            IntPtr.Zero))
        {
            if (h != null && !h.IsInvalid)
            {
                return (true, false); // свободен
            }

            // The error must be read straight after CreateFileW, before another call can overwrite
            // the thread's last error. Any other code, such as file-not-found for a missing port,
            // gives (false, false).
            int err = Marshal.GetLastWin32Error();
            if (err == ERROR_ACCESS_DENIED || err == 32 /*SHARING_VIOLATION*/)
                return (false, true); // занят
            return (false, false);    // неизвестно (например, порта нет)
        }
    }

    /// <summary>
    /// Возвращает состояние онлайн по Print Spooler: true/false/null (если не удалось).
    /// Дополнительно дает статус/атрибуты (для логов).
    /// </summary>
    public static (bool? online, PrinterStatus status, PrinterAttributes attributes) TryGetSpoolerOnline(string printerName)
    {
        // On failure, status and attributes come back as 0, which carries no meaning; only a null
        // online value tells the caller that the query failed.
        if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
            return (null, 0, 0);

        try
        {
            // необходимый размер
            GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out int cbNeeded);
            // The first GetPrinter call, made with no buffer, is expected to fail and only report
            // the needed size. That size exceeds PRINTER_INFO_2 because the spooler stores the
            // strings the struct points to in the same buffer.
            if (cbNeeded <= 0) return (null, 0, 0);

            IntPtr p = Marshal.AllocHGlobal(cbNeeded);
            try
            {
                if (!GetPrinter(hPrinter, 2, p, cbNeeded, out _))
                    return (null, 0, 0);

                // Only the fixed part of the struct is copied out. Its pointer fields point into p
                // and become invalid once p is freed, which is why only Status and Attributes
                // leave this method.
                var info = Marshal.PtrToStructure<PRINTER_INFO_2>(p);
                // Online requires both bits to be clear. For example, Status 0x80 (OFFLINE) alone,
                // or Attributes 0x400 (WORK_OFFLINE) alone, gives false. Other status bits, such
                // as PAPER_OUT, do not affect the result.
                bool online = !((PrinterStatus)info.Status).HasFlag(PrinterStatus.OFFLINE)
                              && !((PrinterAttributes)info.Attributes).HasFlag(PrinterAttributes.WORK_OFFLINE);

                return (online, (PrinterStatus)info.Status, (PrinterAttributes)info.Attributes);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }
        finally
        {
            ClosePrinter(hPrinter);
        }
    }

    #endregion

    #region Constants / Structs

    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint OPEN_EXISTING = 3;
    const int ERROR_ACCESS_DENIED = 5;

    /// <summary>
    /// Of these attribute bits, only WORK_OFFLINE is tested; the others only make the returned
    /// value readable.
    /// </summary>
    [Flags]
    public enum PrinterAttributes : uint
    {
        DIRECT = 0x00000002,
        DEFAULT = 0x00000004,
        SHARED = 0x00000008,
        HIDDEN = 0x00000020,
        RAW_ONLY = 0x00001000,
        WORK_OFFLINE = 0x00000400
    }

    [Flags]
    public enum PrinterStatus : uint
    {
        PAUSED = 0x00000001,
        ERROR = 0x00000002,
        PENDING_DELETION = 0x00000004,
        PAPER_JAM = 0x00000008,
        PAPER_OUT = 0x00000010,
        MANUAL_FEED = 0x00000020,
        PAPER_PROBLEM = 0x00000040,
        OFFLINE = 0x00000080,
        IO_ACTIVE = 0x00000100,
        BUSY = 0x00000200,
        PRINTING = 0x00000400,
        OUTPUT_BIN_FULL = 0x00000800,
        NOT_AVAILABLE = 0x00001000,
        WAITING = 0x00002000,
        PROCESSING = 0x00004000,
        INITIALIZING = 0x00008000,
        WARMING_UP = 0x00010000,
        TONER_LOW = 0x00020000,
        NO_TONER = 0x00040000,
        PAGE_PUNT = 0x00080000,
        USER_INTERVENTION = 0x00100000,
        OUT_OF_MEMORY = 0x00200000,
        DOOR_OPEN = 0x00400000,
        SERVER_UNKNOWN = 0x00800000,
        POWER_SAVE = 0x01000000
    }

    /// <summary>
    /// PRINTER_INFO_2 — нужен минимум полей: Status и Attributes.
    /// Раскладка соответствует Win32 API (см. WinSpool.h).
    /// </summary>
    public struct PRINTER_INFO_2
    {
        /// <summary>
        /// Marshal.PtrToStructure uses the default sequential layout, so field order and types must
        /// match the native structure exactly. The IntPtr fields keep the offsets right on both
        /// 32-bit and 64-bit.
        /// </summary>
        public IntPtr pServerName;
        public IntPtr pPrinterName;
        public IntPtr pShareName;
        public IntPtr pPortName;
        public IntPtr pDriverName;
        public IntPtr pComment;
        public IntPtr pLocation;
        public IntPtr pDevMode;      // LPDEVMODE
        public IntPtr pSepFile;
        public IntPtr pPrintProcessor;
        public IntPtr pDatatype;
        public IntPtr pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    #endregion
}
