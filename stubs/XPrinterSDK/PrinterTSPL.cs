// Stand-in for the label printer vendor's USB SDK. It talks to no device: OpenPort always fails, so
// MyCellPro falls back to its common printer path, and the other members answer as for a port that
// was never opened. Only the members that MyCellPro calls are here.
using System;
using System.Drawing;

namespace XPrinterSDK
{
    public static class PrinterTSPL
    {
        /// <summary>
        /// Error code of every member: there is no printer behind the handle.
        /// </summary>
        const int ERROR_NOT_OPENED = -1;

        public static int PrinterCreator(ref IntPtr printer, string model)
        {
            printer = IntPtr.Zero;
            return ERROR_NOT_OPENED;
        }

        /// <summary>
        /// 0 would mean opened. The stand-in never opens a port.
        /// </summary>
        public static int OpenPort(IntPtr printer, string setting)
        {
            return ERROR_NOT_OPENED;
        }

        /// <summary>
        /// (ok, text, code): a port that was never opened has no status.
        /// </summary>
        public static (bool, string, int) GetStatusCortege(IntPtr printer)
        {
            return (false, "Порт принтера не открыт.", ERROR_NOT_OPENED);
        }

        public static int PrintBitmap(IntPtr printer, Bitmap bitmap, int width, int height, int rotation, int offsetX, int offsetY, int speed, int density, int offsetLabelHeight, int gap)
        {
            return ERROR_NOT_OPENED;
        }

        public static int ClosePort(IntPtr printer)
        {
            return ERROR_NOT_OPENED;
        }
    }
}
