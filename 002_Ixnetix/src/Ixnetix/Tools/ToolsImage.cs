/*
 * Rasterizes a DrawingImage into a BitmapImage. The drawing is rendered onto a 96-DPI Pbgra32
 * target sized to its bounds, encoded as PNG into memory and loaded back.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ixnetix.Tools
{
    internal class ToolsImage
    {
        public static BitmapImage ConvertDrawingToBitmapImage(DrawingImage drawingImage)
        {
            // Bounds are truncated to whole pixels, so a drawing 10.7 units wide yields 10 pixels.
            var renderBitmap = new RenderTargetBitmap(
                (int)drawingImage.Drawing.Bounds.Width,
                (int)drawingImage.Drawing.Bounds.Height,
                96, 96,
                PixelFormats.Pbgra32
            );

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawDrawing(drawingImage.Drawing);
            }
            renderBitmap.Render(visual);

            var stream = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
            encoder.Save(stream);

            var bitmapImage = new BitmapImage();
            // The encoder leaves the position at the end of the stream; rewinding lets the
            // BitmapImage read the PNG from its first byte.
            stream.Seek(0, SeekOrigin.Begin);
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();

            return bitmapImage;
        }
    }
}
