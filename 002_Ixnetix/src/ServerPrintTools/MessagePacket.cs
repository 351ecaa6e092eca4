using System;
using System.Drawing;
using System.IO;

namespace ServerPrintTools
{
    /// <summary>
    /// Wire format shared by the HTTP endpoint and the TCP client, serialized with Newtonsoft.Json.
    /// The HTTP endpoint rejects a packet that sets both Text and Base64Image.
    /// </summary>
    public class MessagePacket
    {
        /// <summary>
        /// Defaults to "" rather than null so length checks work when the field is absent from the
        /// JSON.
        /// </summary>
        public string Text { get; set; } = "";
        /// <summary>
        /// Подчеркнуть текст
        /// </summary>
        public bool PrintUnderline { get; set; } = true;
        /// <summary>
        /// Текст подписи
        /// </summary>
        public string Signature { get; set; } = "";
        /// <summary>
        /// Размер шрифта подписи, по умолчанию 10
        /// </summary>
        public int SignatureFont { get; set; } = 10;
        public int TextFont { get; set; } = 0;
        /// <summary>
        /// Вместо текста будет выведиться текущий дата - время
        /// </summary>
        public bool SignaturePrintDateTimeInsteadText { get; set; }
        public string Base64Image { get; set; } = "";
        public int BackgroundId { get; set; } = 0;


        // Конвертация Bitmap -> Base64
        public static string BitmapToBase64(Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                // PNG is lossless, so Base64ToBitmap gets back the same pixels.
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // Конвертация Base64 -> Bitmap
        public static Bitmap Base64ToBitmap(string base64String)
        {
            // Throws FormatException on a string that is not valid Base64.
            byte[] imageBytes = Convert.FromBase64String(base64String);
            // The bitmap reads its stream for its whole life, so the stream is left open; a
            // MemoryStream holds no handle and goes with the bitmap.
            // Важно: прямое создание Bitmap из потока, а не через Image.FromStream
            return new Bitmap(new MemoryStream(imageBytes));
        }

    }
}
