using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CommonPrinter
{
    /// <summary>
    /// Prints a label on any TSPL label printer by writing the job straight to its USB printer
    /// interface, with no driver or vendor SDK. OnPacket uses it when the vendor SDK opens no port.
    /// </summary>
    public static class CommonPrinter
    {
        const uint GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_READ_WRITE = 0x00000003;
        const uint OPEN_EXISTING = 3;

        /// <summary>
        /// Sizes and the gap are in millimetres, offsets in dots. rotation 1 turns the label by 180
        /// degrees (DIRECTION 1). The job goes to the first present USB printer interface. With
        /// none present, or when it cannot be opened, this throws and the caller reports it.
        /// </summary>
        public static void PrintTSPL(int widthMm, int heightMm, Bitmap bitmap, int gapMm, int rotation, int density, int speed, int offsetX, int offsetY, int offsetLabelHeight)
        {
            var device = SetupApi.EnumeratePresentUsbPrintInterfaces().FirstOrDefault();
            if (device.DevicePath == null)
                throw new InvalidOperationException("USB-принтер не найден. Проверьте подключение принтера.");

            byte[] job = BuildJob(widthMm, heightMm, bitmap, gapMm, rotation, density, speed, offsetX, offsetY, offsetLabelHeight);

            using (var handle = Native.CreateFileW(device.DevicePath, GENERIC_WRITE, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось открыть USB-принтер " + device.DevicePath);

                using (var stream = new FileStream(handle, FileAccess.Write))
                {
                    stream.Write(job, 0, job.Length);
                }
            }
        }

        static byte[] BuildJob(int widthMm, int heightMm, Bitmap bitmap, int gapMm, int rotation, int density, int speed, int offsetX, int offsetY, int offsetLabelHeight)
        {
            int widthBytes = (bitmap.Width + 7) / 8;
            // TSPL bitmaps print the 0 bits, so the rows start white (all ones) and dark pixels clear
            // their bit. Bits run from the most significant one, left to right.
            byte[] data = Enumerable.Repeat((byte)0xFF, widthBytes * bitmap.Height).ToArray();
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    if (c.A >= 128 && c.R + c.G + c.B < 3 * 128)
                    {
                        data[y * widthBytes + x / 8] &= (byte)~(0x80 >> (x % 8));
                    }
                }
            }

            var ms = new MemoryStream();
            Write(ms, $"SIZE {widthMm} mm,{heightMm} mm\r\n" +
                      $"GAP {gapMm} mm,0 mm\r\n" +
                      $"DIRECTION {rotation}\r\n" +
                      $"DENSITY {density}\r\n" +
                      $"SPEED {speed}\r\n" +
                      $"REFERENCE {offsetX},{offsetY}\r\n" +
                      $"OFFSET {offsetLabelHeight} mm\r\n" +
                      "CLS\r\n" +
                      $"BITMAP 0,0,{widthBytes},{bitmap.Height},0,");
            ms.Write(data, 0, data.Length);
            Write(ms, "\r\nPRINT 1\r\n");
            return ms.ToArray();
        }

        static void Write(MemoryStream ms, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            ms.Write(bytes, 0, bytes.Length);
        }
    }
}
