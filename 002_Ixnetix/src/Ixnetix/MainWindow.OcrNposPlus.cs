/*
 * Pulls a small number, up to five digits, out of a screenshot and builds captioned barcode
 * images, using a set of GDI+ pixel helpers. The OCR path works in steps. It picks a dark-text or
 * light-text mode from AnalyzeBitmap. It locates glyph boxes with getRangeNew, crops and recolours
 * each box into a binary image, reads each one with ocrSingleSymbol, and joins the digits by place
 * value. The recolouring helpers walk every pixel with GetPixel/SetPixel and match colours channel
 * by channel within a tolerance. The unsafe scanners lock the bitmap as 24bpp and read bytes in B,
 * G, R order row by row, advancing by Stride. The barcode path renders CODE_128 or QR_CODE with
 * ZXing, and the same point.comboBox_typeShtrih selection also decides how addTextToBottom scales
 * the image.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Documents;
using System.Drawing;
using System.Windows.Media;
using System.Drawing.Drawing2D;
using System.Windows.Controls;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using System.Collections.Generic;
using Newtonsoft.Json;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Window = System.Windows.Window;
using Ixnetix;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ZXing;
using System.Drawing.Imaging;
using ZXing.Common;
using System.Linq;
using System.Drawing.Printing;
using Newtonsoft.Json.Linq;
using System.Management;
using System.Windows.Forms;
using static Ixnetix.MusicPlayer;
namespace Ixnetix
{
    public partial class MainWindow : Window
    {
        #region ocr АРТИКУЛЬ Логип
        /// <summary>
        /// Returns the recognised number as a decimal string, or "" when no mode can be chosen or
        /// no glyph box survives filtering. When boxes exist but no digit parses, the result is
        /// "0". The bitmap is passed by ref but only read and cloned, and the color argument is
        /// used only in the first mode.
        /// </summary>
        public string ocrFromBitmapWildberriesNPOSPlus(ref System.Drawing.Bitmap bitmap, string color = "#8f46db")
        {
            LogIfDebugPrint($"ocrFromBitmapWildberriesNPOSPlus screen width {bitmap.Width} height {bitmap.Height}");

            // The two scores come back for a dark reference and a light reference colour. Their
            // comparison alone selects which branch runs.
            var resultAnalyze = AnalyzeBitmap(bitmap, "#2C2F33", "#f7f8f9");
            double countRepeatBlack = resultAnalyze.proximity1;
            double countRepeatWhite = resultAnalyze.proximity2;

            // A tie gives no basis for choosing a text polarity, so nothing is read.
            if (countRepeatBlack == countRepeatWhite)
            {
                return "";
            }
            else if (countRepeatBlack < countRepeatWhite)
            {
                // Searches only the central window, 20%–80% of the width and 30%–70% of the
                // height, for runs of the requested colour.
                List<RangeStruct> fastRanges = getRangeNew(bitmap, ColorTranslator.FromHtml(color), false, fixedBetweenValue: 7, minXPercent: 0.2, maxXPercent: 0.8, minYPercent: 0.3, maxYPercent: 0.7, threshold: 5);

                List<RangeStruct> rangesCollection = new List<RangeStruct>();
                // Drops specks. A box must exceed 10 pixels on both axes, so a 12×8 fragment is
                // discarded.
                foreach (RangeStruct range in fastRanges) if (range.x.length() > 10 && range.y.length() > 10) rangesCollection.Add(range);
                fastRanges.Clear();
                fastRanges = rangesCollection;
                LogIfDebugPrint($"ocrFromBitmapWildberriesNPOSPlus get range complete, count {fastRanges.Count}");

                if (fastRanges.Count == 0)
                {
                    LogIfDebugPrint("ocrFromBitmapWildberriesNPOSPlus not range");
                    return "";
                }

                if (fastRanges[0].x.length() == 0 || fastRanges[0].y.length() == 0)
                {
                    LogIfDebugPrint($"ocrFromBitmapWildberriesNPOSPlus null range");
                    return "";
                }

                // Keeps at most the first five boxes, which also bounds the digit count and keeps
                // the combined result within int range for single-digit codes.
                if (fastRanges.Count > 5) fastRanges = fastRanges.GetRange(0, 5);

                List<int> indRanges = new List<int>();

                int countRange = fastRanges.Count;
                // Each entry is the horizontal gap from the end of one box to the start of the
                // next. For boxes at x 10–20, 25–35 and 40–50 the gaps are 5 and 5.
                for (int i = 1; i < fastRanges.Count; i++)
                {
                    indRanges.Add(fastRanges[i].x.StartIndex - fastRanges[i - 1].x.EndIndex);
                }

                // Gap trimming runs only with four or five boxes. It cuts the list after the box
                // that precedes the widest gap. For gaps 5, 5, 30, 5 the maximum is at index 2, so
                // countRange becomes 3 and the two boxes after the wide gap are removed.
                if (indRanges.Count > 2)
                {

                    int maxValue = indRanges.Max();
                    int maxIndex = indRanges.IndexOf(maxValue);
                    if (fastRanges.Count > 3) countRange = maxIndex + 1;

                    fastRanges.RemoveRange(countRange, fastRanges.Count - countRange);
                }

                List<int> codes = new List<int>();
                for (int i = 0; i < fastRanges.Count; i++)
                {
                    // Calls expand(1) on both axes of every remaining box before cropping. The
                    // light-text branch has no such step.
                    fastRanges[i].x.expand(1);
                    fastRanges[i].y.expand(1);
                }
                int widthExamp = 0;

                foreach (RangeStruct rangeStruct in fastRanges)
                {
                    // Pads the crop by 4 pixels per side where it fits. If length() returns 11 for
                    // a box starting at x 100, the crop starts at 96 and is 19 wide. A box at x 3
                    // keeps its start, because 3−4 is not positive.
                    int padding = 4;
                    int xStart = rangeStruct.x.StartIndex;
                    if (xStart - padding > 0) xStart -= padding;
                    int width = rangeStruct.x.length();
                    if (width + (padding * 2) <= bitmap.Width) width += padding * 2;
                    else if ((xStart + width) > bitmap.Width) width = bitmap.Width - xStart;


                    // Clones the padded box as a separate bitmap so each glyph can be recoloured
                    // and disposed independently of the screenshot.
                    System.Drawing.Bitmap fastBitmap = bitmap.Clone(new System.Drawing.Rectangle(xStart, rangeStruct.y.StartIndex, width, rangeStruct.y.length()),
bitmap.PixelFormat);

                    // Re-scans the crop for coloured row runs over its whole area. The length of
                    // the first run serves as a size fingerprint for the glyph.
                    List<Range> colorRows = getListRangeYColorNew(ref fastBitmap, ColorTranslator.FromHtml(color), maxXPercent: 1, minXPercent: 0, maxYPercent: 1, minYPercent: 0, fixedBetweenValue: 5);
                    if (colorRows.Count() == 0)
                    {
                        fastBitmap.Dispose(); continue;
                    }
                    else
                    {
                        // The first readable glyph sets the reference size. Any later glyph whose
                        // first run differs by more than 3 ends the whole loop, not just that
                        // glyph, so only the digits read so far are combined.
                        if (widthExamp == 0) widthExamp = colorRows[0].length();
                        else if (Math.Abs(widthExamp - colorRows[0].length()) > 3)
                        {
                            fastBitmap.Dispose();
                            break;
                        }

                    }
                    // replaceColorImage matches against its replacement colour, white here.
                    // Near-white pixels, within 7 per channel, stay white and everything else
                    // turns black. The using block disposes the raw crop once the recoloured copy
                    // exists.
                    using (Bitmap cropped = fastBitmap) fastBitmap = replaceColorImage(cropped, "#000000", "#FFFFFF", 7);
                    // getBitmapWhiteField is given the recoloured glyph with the value 10 before
                    // it is read.
                    fastBitmap = getBitmapWhiteField(ref fastBitmap, 10);
                    string s = "";
                    try
                    {
                        // Int32.Parse throws on empty or non-numeric OCR output. The catch logs it
                        // and moves to the next box, and finally disposes the glyph bitmap even on
                        // the continue paths.
                        s = ocrSingleSymbol(fastBitmap);
                        int value = Int32.Parse(s);
                        codes.Add(value);
                        continue;
                    }
                    catch (Exception Exc)
                    {
                        LogIfDebugPrint("ocrFromBitmapWildberriesNPOSPlus parse int exception " + s + " Exception: " + Exc.ToString());
                        continue;
                    }
                    finally { fastBitmap.Dispose(); }

                }

                // Combines codes right to left with place values 1, 10, 100… For [4, 0, 7] this
                // gives 407. Leading zeros vanish, so [0, 5] gives "5". A multi-digit code is
                // weighted as a whole, so [12, 3] gives 123.
                int mul = 1;
                int result = 0;
                for (int i = codes.Count - 1; i >= 0; i--)
                {
                    result += codes[i] * mul;
                    mul *= 10;
                }

                // The log reads box 0 after the loop. The list is non-empty here, because the
                // empty case returned earlier.
                LogIfDebugPrint($"ocrFromBitmapWildberriesNPOSPlus width {fastRanges[0].x.length()} height {fastRanges[0].y.length()}");
                return result.ToString();
            }
            else
            {
                // In this mode the glyph colour is fixed to a near-white value, overriding the
                // color argument.
                color = "#f9fafb";

                List<RangeStruct> fastRanges = getRangeNew(bitmap, ColorTranslator.FromHtml(color), false, fixedBetweenValue: 7, minXPercent: 0.2, maxXPercent: 0.8, minYPercent: 0.3, maxYPercent: 0.7, threshold: 5);
                List<RangeStruct> rangesCollection = new List<RangeStruct>();
                // The height minimum is relaxed to more than 5 here, while the width must still
                // exceed 10.
                foreach (RangeStruct range in fastRanges) if (range.x.length() > 10 && range.y.length() > 5)/*проверка на сколы*/ rangesCollection.Add(range);
                fastRanges.Clear();
                fastRanges = rangesCollection;
                LogIfDebugPrint($"ocrFromBitmapWildberriesNPOSPlus get range complete, count {fastRanges.Count}");

                if (fastRanges.Count == 0)
                {
                    LogIfDebugPrint("ocrFromBitmapWildberriesNPOSPlus not range");
                    return "";
                }

                if (fastRanges[0].x.length() == 0 || fastRanges[0].y.length() == 0)
                {
                    LogIfDebugPrint($"ocrFromBitmapWildberriesNPOSPlus null range");
                    return "";
                }

                // Same five-box cap, but this branch has no gap-based trimming and no expand(1)
                // step.
                if (fastRanges.Count > 5) fastRanges = fastRanges.GetRange(0, 5);

                List<int> codes = new List<int>();
                int widthExamp = 0;

                foreach (RangeStruct rangeStruct in fastRanges)
                {


                    // Same 4-pixel padding and width clamping as in the first mode.
                    int padding = 4;
                    int xStart = rangeStruct.x.StartIndex;
                    if (xStart - padding > 0) xStart -= padding;
                    int width = rangeStruct.x.length();
                    if (width + (padding * 2) <= bitmap.Width) width += padding * 2;
                    else if ((xStart + width) > bitmap.Width) width = bitmap.Width - xStart;

                    System.Drawing.Bitmap fastBitmap = bitmap.Clone(new System.Drawing.Rectangle(xStart, rangeStruct.y.StartIndex, width, rangeStruct.y.length()),
bitmap.PixelFormat);

                    // Same size-fingerprint check as the dark-text branch. A glyph whose first run
                    // differs from the first glyph's by more than 3 stops reading.
                    List<Range> colorRows = getListRangeYColorNew(ref fastBitmap, ColorTranslator.FromHtml(color), maxXPercent: 1, minXPercent: 0, maxYPercent: 1, minYPercent: 0, fixedBetweenValue: 5);
                    if (colorRows.Count() == 0)
                    {
                        fastBitmap.Dispose();continue;
                    }
                    else
                    {
                        if (widthExamp == 0) widthExamp = colorRows[0].length();
                        else
                        {
                            if (Math.Abs(widthExamp - colorRows[0].length()) > 3)
                            {
                                fastBitmap.Dispose();
                                break;
                            }
                        }
                    }

                    // replaceColorImageTarget paints pixels near the light glyph colour black and
                    // everything else white, producing dark-on-white input for ocrSingleSymbol.
                    using (Bitmap cropped = fastBitmap) fastBitmap = replaceColorImageTarget(cropped, color, "#000000", 7);
                    fastBitmap = getBitmapWhiteField(ref fastBitmap, 10);
                    string s = "";
                    try
                    {
                        s = ocrSingleSymbol(fastBitmap);
                        int value = Int32.Parse(s);
                        codes.Add(value);
                        continue;
                    }
                    catch (Exception Exc)
                    {
                        LogIfDebugPrint("ocrFromBitmapWildberriesNPOSPlus parse int exception "+ s + " Exception: " + Exc.ToString());
                        continue;
                    }
                    finally { fastBitmap.Dispose(); }

                }
                // Same place-value combination. With no parsed digits the loop does nothing and
                // "0" is returned.
                int mul = 1;
                int result = 0;
                for (int i = codes.Count - 1; i >= 0; i--)
                {
                    result += codes[i] * mul;
                    mul *= 10;
                }
                LogIfDebugPrint($"ocrFromBitmapWildberriesNPOSPlus width {fastRanges[0].x.length()} height {fastRanges[0].y.length()}");
                return result.ToString();
            }
        }

        /// <summary>
        /// Reduces a size to its lowest terms. For 1920×1080 the GCD is 120, giving "16:9".
        /// </summary>
        static string CalculateAspectRatio(int width, int height)
        {
            int gcd = GCD(width, height);
            int xRatio = width / gcd;
            int yRatio = height / gcd;

            return $"{xRatio}:{yRatio}";
        }

        /// <summary>
        /// Euclid's algorithm by remainders. For (1920, 1080) it steps through (1080, 840), (840,
        /// 240), (240, 120), (120, 0) and returns 120. GCD(a, 0) returns a.
        /// </summary>
        static int GCD(int a, int b)
        {
            while (b != 0)
            {
                int temp = b;
                b = a % b;
                a = temp;
            }
            return a;
        }
        /// <summary>
        /// Produces a new bitmap of the same size. The original is only read.
        /// </summary>
        System.Drawing.Bitmap InvertImage(System.Drawing.Bitmap original)
        {
            System.Drawing.Bitmap invertedBitmap = new System.Drawing.Bitmap(original.Width, original.Height);

            for (int i = 0; i < original.Width; i++)
            {
                for (int j = 0; j < original.Height; j++)
                {
                    System.Drawing.Color color = original.GetPixel(i, j);
                    // Each channel becomes 255 minus its value. The three-argument FromArgb makes
                    // every output pixel fully opaque, whatever the source alpha was.
                    System.Drawing.Color invertedColor = System.Drawing.Color.FromArgb(255 - color.R, 255 - color.G, 255 - color.B);
                    invertedBitmap.SetPixel(i, j, invertedColor);
                }
            }

            return invertedBitmap;
        }

        /// <summary>
        /// Returns a two-tone image. Pixels within fixedBetweenValue of replaceColorString on all
        /// three channels are painted colorString, and all others are painted black.
        /// </summary>
        System.Drawing.Bitmap replaceColor(System.Drawing.Bitmap original, string colorString, string replaceColorString, int fixedBetweenValue = 7)
        {
            System.Drawing.Bitmap replaceBitmap = new System.Drawing.Bitmap(original.Width, original.Height);
            var replace = System.Drawing.ColorTranslator.FromHtml(colorString);
            var temp = System.Drawing.ColorTranslator.FromHtml(replaceColorString);
            int width = original.Width;
            int height = original.Height;
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    System.Drawing.Color color = original.GetPixel(i, j);
                    // The tolerance is strict (<), so with the default 7 a channel difference of 6
                    // still matches and 7 does not.
                    if ((Math.Abs(color.R - temp.R) < fixedBetweenValue) && Math.Abs(temp.B - color.B) < fixedBetweenValue && Math.Abs(temp.G - color.G) < fixedBetweenValue) replaceBitmap.SetPixel(i, j, replace);
                    else replaceBitmap.SetPixel(i, j, System.Drawing.Color.Black);
                }
            }
            return replaceBitmap;
        }

        /// <summary>
        /// Returns a two-tone image. Pixels near targetColorString are painted replacedColorString,
        /// and all others are painted white. The OCR light-text mode relies on this to turn light
        /// glyphs into black on white.
        /// </summary>
        System.Drawing.Bitmap replaceColorImageTarget(System.Drawing.Bitmap original, string targetColorString, string replacedColorString, int fixedBetweenValue = 7)
        {
            System.Drawing.Bitmap replaceBitmap = new System.Drawing.Bitmap(original.Width, original.Height);
            var targetColor = System.Drawing.ColorTranslator.FromHtml(targetColorString);
            var replacedColor = System.Drawing.ColorTranslator.FromHtml(replacedColorString);
            int width = original.Width;
            int height = original.Height;
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    System.Drawing.Color color = original.GetPixel(i, j);
                    if ((Math.Abs(color.R - targetColor.R) < fixedBetweenValue) && Math.Abs(targetColor.B - color.B) < fixedBetweenValue && Math.Abs(targetColor.G - color.G) < fixedBetweenValue) replaceBitmap.SetPixel(i, j, replacedColor);//R (< | >) G (< | >) B
                    else
                    {
                        replaceBitmap.SetPixel(i, j, System.Drawing.Color.White);
                    }
                }
            }
            return replaceBitmap;
        }

        /// <summary>
        /// Returns a two-tone image in which replaceColorString is both the colour matched and the
        /// colour painted. Near matches become that colour and everything else becomes black, so
        /// with white a light glyph on any background turns white on black.
        /// </summary>
        System.Drawing.Bitmap replaceColorImage(System.Drawing.Bitmap original, string colorString, string replaceColorString, int fixedBetweenValue = 7)
        {
            System.Drawing.Bitmap replaceBitmap = new System.Drawing.Bitmap(original.Width, original.Height);
            var replaceColor = System.Drawing.ColorTranslator.FromHtml(replaceColorString);
            int width = original.Width;
            int height = original.Height;
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    System.Drawing.Color color = original.GetPixel(i, j);
                    if ((Math.Abs(color.R - replaceColor.R) < fixedBetweenValue) && Math.Abs(replaceColor.B - color.B) < fixedBetweenValue && Math.Abs(replaceColor.G - color.G) < fixedBetweenValue) replaceBitmap.SetPixel(i, j, replaceColor);//R (< | >) G (< | >) B
                    else replaceBitmap.SetPixel(i, j, System.Drawing.Color.Black);
                }
            }
            return replaceBitmap;
        }

        /// <summary>
        /// Unlike the two-tone helpers, non-matching pixels are copied unchanged. Only colours near
        /// colorString are swapped for replaceColorString.
        /// </summary>
        System.Drawing.Bitmap replaceColorImageV2(System.Drawing.Bitmap original, string colorString, string replaceColorString, int fixedBetweenValue = 7)
        {
            System.Drawing.Bitmap replaceBitmap = new System.Drawing.Bitmap(original.Width, original.Height);
            var colorTarget = System.Drawing.ColorTranslator.FromHtml(colorString);
            var replaceColorTarget = System.Drawing.ColorTranslator.FromHtml(replaceColorString);
            int width = original.Width;
            int height = original.Height;
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    System.Drawing.Color color = original.GetPixel(i, j);
                    if ((Math.Abs(color.R - colorTarget.R) < fixedBetweenValue) && Math.Abs(colorTarget.B - color.B) < fixedBetweenValue && Math.Abs(colorTarget.G - color.G) < fixedBetweenValue) replaceBitmap.SetPixel(i, j, replaceColorTarget);//R (< | >) G (< | >) B
                    else replaceBitmap.SetPixel(i, j, color);
                }
            }
            return replaceBitmap;
        }

        /// <summary>
        /// Keeps pixels near colorString in that exact colour and converts every other pixel to
        /// greyscale using the weights 0.299/0.587/0.114.
        /// </summary>
        private System.Drawing.Bitmap replaceColorImageNegativeToBlack(System.Drawing.Bitmap original, string colorString, int fixedBetweenValue = 7)
        {
            System.Drawing.Bitmap replaceBitmap = new System.Drawing.Bitmap(original.Width, original.Height);
            var color = System.Drawing.ColorTranslator.FromHtml(colorString);

            int width = original.Width;
            int height = original.Height;
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    System.Drawing.Color tempColor = original.GetPixel(i, j);
                    // A non-matching pixel of (200, 100, 50) has luminance 59.8 + 58.7 + 5.7,
                    // which truncates to 124, so it becomes (124, 124, 124). Only pixels whose
                    // luminance reaches 255 are never set and keep the new bitmap's initial value.
                    if ((Math.Abs(tempColor.R - color.R) < fixedBetweenValue) && Math.Abs(color.B - tempColor.B) < fixedBetweenValue && Math.Abs(color.G - tempColor.G) < fixedBetweenValue) replaceBitmap.SetPixel(i, j, color);//R (< | >) G (< | >) B
                    else
                    {
                        // Вычисляем яркость пикселя
                        int luminance = (int)(0.299 * tempColor.R + 0.587 * tempColor.G + 0.114 * tempColor.B);
                        // Если яркость меньше 255, устанавливаем пиксель в оттенок серого
                        if (luminance < 255)
                        {
                            // The source alpha is carried over, so translucent pixels stay
                            // translucent in grey.
                            System.Drawing.Color newColor = System.Drawing.Color.FromArgb(tempColor.A, luminance, luminance, luminance);
                            replaceBitmap.SetPixel(i, j, newColor);
                        }
                    }
                }
            }

            return replaceBitmap;
        }

        /// <summary>
        /// Builds a larger white canvas with the text centred in a strip at the top and the image
        /// placed below it. Font, brush and format are disposed before returning, and the caller
        /// owns the new bitmap.
        /// </summary>
        System.Drawing.Bitmap addTextToTop(System.Drawing.Bitmap existingImage, string text, int fontSize)
        {
            System.Drawing.Font fontExample = new System.Drawing.Font("Arial", fontSize);
            System.Drawing.Brush brushExample = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            System.Drawing.StringFormat stringFormatExample = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center
            };
            System.Drawing.SizeF textBlockSize;
            using (System.Drawing.Graphics measure = System.Drawing.Graphics.FromImage(existingImage))
                textBlockSize = measure.MeasureString(text, fontExample);
            // Both dimensions grow by the measured text height, and the strip height equals that
            // measured height.
            int graphicsWidth = existingImage.Width + (int)textBlockSize.Height;
            int graphicsHeight = existingImage.Height + (int)textBlockSize.Height;
            System.Drawing.Bitmap newBitmap = new System.Drawing.Bitmap(graphicsWidth, graphicsHeight);

            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(newBitmap))
            {
                using (System.Drawing.Brush brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    graphics.FillRectangle(brush, 0, 0, newBitmap.Width, newBitmap.Height);
                // Centres the image horizontally. It sits directly under the text strip at y equal
                // to the text height.
                int start = newBitmap.Width / 2 - existingImage.Width / 2;
                graphics.DrawImage(existingImage, new System.Drawing.Point(start, (int)textBlockSize.Height));
                graphics.DrawString(text, fontExample, brushExample, new System.Drawing.RectangleF(0, 0, newBitmap.Width, (int)textBlockSize.Height), stringFormatExample);
            }
            fontExample.Dispose(); brushExample.Dispose(); stringFormatExample.Dispose();
            return newBitmap;

        }

        /// <summary>
        /// Returns a new bitmap with the text in a strip along the bottom and the image scaled into
        /// the space above it. The input bitmap is only read.
        /// </summary>
        System.Drawing.Bitmap addTextToBottom(System.Drawing.Bitmap existingImage, string text, int fontSize)
        {
            System.Drawing.Font fontExample = new System.Drawing.Font("Arial", fontSize);
            System.Drawing.Brush brushExample = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            System.Drawing.StringFormat stringFormatExample = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center
            };
            System.Drawing.SizeF textBlockSize;
            using (System.Drawing.Graphics measure = System.Drawing.Graphics.FromImage(existingImage))
                textBlockSize = measure.MeasureString(text, fontExample);
            // The canvas is at least as wide as the image, and 5 pixels wider than the text when
            // the text is wider.
            var widthNewImage = existingImage.Width;
            if ((int)textBlockSize.Width > widthNewImage) widthNewImage = (int)textBlockSize.Width + 5;
            var heightNewImage = existingImage.Height;
            if ((int)textBlockSize.Height > widthNewImage) heightNewImage = (int)textBlockSize.Height;
            System.Drawing.Bitmap newBitmap = new System.Drawing.Bitmap(widthNewImage, heightNewImage);

            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(newBitmap))
            {
                using (System.Drawing.Brush brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    graphics.FillRectangle(brush, 0, 0, newBitmap.Width, newBitmap.Height);
                int start = newBitmap.Width / 2 - existingImage.Width / 2;
                // Fits the image into the area above the text strip while preserving its
                // proportions. For a 300×300 image with a 20-pixel-high text line, the area is
                // 300×280. The ratio 1 is not greater than 300/280, so the image becomes 280×280.
                double originalAspectRatio = (double)existingImage.Width / (double)existingImage.Height;
                int canvasWidth = widthNewImage;
                int canvasHeight = heightNewImage - (int)textBlockSize.Height;

                // Вычисляем новый размер для сохранения пропорций
                int newWidth, newHeight;
                if (originalAspectRatio > (double)canvasWidth / canvasHeight)
                {
                    // Изображение шире по сравнению с холстом, устанавливаем ширину равной ширине холста
                    newWidth = canvasWidth;
                    newHeight = (int)(canvasWidth / originalAspectRatio);
                }
                else
                {
                    // Изображение выше или равнозначно по сравнению с холстом, устанавливаем высоту равной высоте холста
                    newWidth = (int)(canvasHeight * originalAspectRatio);
                    newHeight = canvasHeight;
                }


                graphics.InterpolationMode = InterpolationMode.High;
                // Selection 0 is the same choice that makes GenerateCode128Barcode emit CODE_128.
                // The barcode is stretched to the full canvas width at the fitted height, for
                // example 300×280. Otherwise, as with QR_CODE, it keeps its proportions and is
                // centred, for example at x 10 and 280 wide.
                if (point.comboBox_typeShtrih.SelectedIndex == 0)
                {
                    graphics.DrawImage(existingImage, 0, 0, widthNewImage, newHeight);
                }
                else
                {
                    graphics.DrawImage(existingImage, (widthNewImage / 2) - (newWidth / 2), 0, newWidth, newHeight);
                }
                // The caption occupies the last text-height rows of the canvas and is centred
                // across the full width.
                graphics.DrawString(text, fontExample, brushExample, new System.Drawing.RectangleF(0, heightNewImage - textBlockSize.Height, newBitmap.Width, (int)(textBlockSize.Height)), stringFormatExample);
            }
            fontExample.Dispose(); brushExample.Dispose(); stringFormatExample.Dispose();
            return newBitmap;

        }

        /// <summary>
        /// Always returns a bitmap. On success it holds the rendered code with the caption added by
        /// addTextToBottom. On any exception it shows a notification and returns a blank 10×10
        /// placeholder.
        /// </summary>
        public System.Drawing.Bitmap GenerateCode128Barcode(string data, int width = 300, int height = 300, string text = "")
        {
            try
            {

                // Создаем объект BarcodeWriter
                BarcodeWriter writer = new BarcodeWriter();
                // NoPadding, a zero margin and PureBarcode leave only the bars or modules in
                // ZXing's output, with no quiet zone and no built-in text. The human-readable
                // caption comes solely from addTextToBottom.
                EncodingOptions opt = new EncodingOptions();

                // Устанавливаем размеры штрих кода
                opt.Width = width;
                opt.Height = height;
                opt.NoPadding = true;
                opt.Margin = 0;
                opt.PureBarcode = true;



                // Устанавливаем формат Code128
                if (point.comboBox_typeShtrih.SelectedIndex == 0) writer.Format = ZXing.BarcodeFormat.CODE_128;
                else writer.Format = ZXing.BarcodeFormat.QR_CODE;
                // The format itself comes from point.comboBox_typeShtrih: index 0 gives CODE_128
                // and any other index gives QR_CODE.
                writer.Options = opt;

                // Генерируем штрих код и возвращаем его в виде Bitmap
                using (System.Drawing.Bitmap barcode = writer.Write(data))
                    return addTextToBottom(barcode, text, point.fontSize);
            }
            catch (Exception Exc)
            {
                // Any failure, whether from ZXing or from building the caption, lands here. The
                // dialog is modal, owned by this window, and uses SoundAssociation.notSound.
                new MessageBoxNotification("Информация", "Строка для генерации должна содержать только ASCII символы " + Exc.ToString(), MessageBoxButton.OK, SoundAssociation.notSound)
                {
                    Owner = this
                }.ShowDialog();
                return new System.Drawing.Bitmap(10, 10);
            }
        }

        /// <summary>
        /// Производит сканирование битмапа на данный цвет и возвращает возможные границы для поиска символа.
        /// </summary>
        /// <param name="needOnly">При true возвращает только первую подходящую границу.</param>
        unsafe private List<RangeStruct> getRangeSymbol(System.Drawing.Bitmap bitmap, System.Drawing.Color color, bool needOnly = true)
        {

            // Counts, per column, the pixels matching color within the fixedBetweenValue
            // tolerance. It groups columns with at least 7 matches into horizontal ranges. Every
            // returned RangeStruct shares one vertical range, spanning the topmost to the
            // bottommost match anywhere in the bitmap.
            int width = bitmap.Width;
            int height = bitmap.Height;

            // Locking as Format24bppRgb fixes the layout at 3 bytes per pixel in B, G, R order.
            // The pointer arithmetic below depends on that. UnlockBits in the finally releases the
            // lock even if the scan throws.
            BitmapData _bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            int yMin = bitmap.Height;
            int xMax = bitmap.Width;
            int yMax = 0;
            int xMin = 0;

            // Holds one match counter per column across all rows. This column histogram is what
            // the range grouping reads.
            int[] columnPixels = new int[bitmap.Width];

            try
            {
                IntPtr Scan0 = _bitmapData.Scan0;

                unsafe
                {
                    byte* _p = (byte*)Scan0.ToPointer();
                    byte* resetp = _p;
                    var neededColor = color;
                    byte neededG = neededColor.G;
                    byte neededB = neededColor.B;
                    byte neededR = neededColor.R;
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Bytes are read in B, G, R order, matching the 24bpp memory layout.
                            byte b = *_p++;
                            byte g = *_p++;
                            byte r = *_p++;
                            if ((Math.Abs(r - neededR) < fixedBetweenValue) && Math.Abs(neededB - b) < fixedBetweenValue && Math.Abs(neededG - g) < fixedBetweenValue)// RRGGBB
                            {
                                columnPixels[x]++;
                                if (x > xMin) xMin = x;
                                if (x < xMax) xMax = x;
                                if (y > yMax) yMax = y;
                                if (y < yMin) yMin = y;
                            }
                        }
                        // Rows are advanced by Stride rather than width×3, because each row can
                        // carry alignment padding at its end.
                        resetp += _bitmapData.Stride;
                        _p = resetp;
                    }
                }

            }
            finally { bitmap.UnlockBits(_bitmapData); }

            // A column needs at least 7 matching pixels to count. This filters out thin noise.
            double threshold = 7;

            var result = new List<Range>();
            int rangeStart = -1;
            int rangeEnd = -1;

            // Turns consecutive qualifying columns into ranges. The counts [0, 8, 9, 2, 7, 7, 0]
            // give (1, 2) and (4, 5).
            for (int i = 0; i < columnPixels.Length; i++)
            {
                if (columnPixels[i] >= threshold)
                {
                    if (rangeStart == -1)
                    {
                        rangeStart = i;
                    }
                    rangeEnd = i;
                }
                else
                {
                    if (rangeStart != -1)
                    {
                        result.Add(new Range(rangeStart, rangeEnd));
                        rangeStart = -1;
                        rangeEnd = -1;
                    }
                }
            }

            // Closes a range that runs up to the right edge, which the loop alone would not emit.
            if (rangeStart != -1)
            {
                result.Add(new Range(rangeStart, rangeEnd));
            }

            if (result.Count == 0)
            {
                return new List<RangeStruct>();
            }

            // Reached only when some column met the threshold. That implies at least one match, so
            // yMin and yMax hold real match rows.
            Range yRange = new Range(yMin, yMax);
            if (needOnly)
                return new List<RangeStruct> { new RangeStruct(result[0], yRange) };

            List<RangeStruct> results = new List<RangeStruct>();
            foreach (Range range in result)
            {
                results.Add(new RangeStruct(range, yRange));
            }
            return results;
        }

        #endregion
        #region идея - скан отдельной части битмапа

        /// <summary>
        /// A variant of getRangeSymbol restricted to the rows of yOgr, inclusive. Both the
        /// threshold and the colour tolerance are parameters, with a default threshold of 1. The
        /// caller's yOgr is used as the vertical range of every result.
        /// </summary>
        unsafe private List<RangeStruct> getRangeSymbolV2YMParter(System.Drawing.Bitmap bitmap, System.Drawing.Color color, Range yOgr, bool needOnly = true, double threshold = 1, int fixedBetweenColorValue = 5)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;

            BitmapData _bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            int yMin = yOgr.StartIndex;
            int yMax = yOgr.EndIndex;

            int[] columnPixels = new int[bitmap.Width];

            try
            {
                IntPtr Scan0 = _bitmapData.Scan0;

                unsafe
                {
                    byte* _p = (byte*)Scan0.ToPointer();
                    byte* resetp = _p;
                    var neededColor = color;
                    byte neededG = neededColor.G;
                    byte neededB = neededColor.B;
                    byte neededR = neededColor.R;
                    for (int y = 0; y < height; y++)
                    {
                        // Rows below yOgr end the scan early. Rows above it are skipped by moving
                        // the row pointer one Stride, without reading any pixels.
                        if (y > yMax) break;
                        if (y < yMin)
                        {
                            resetp += _bitmapData.Stride; // no need to recalc this by address.
                            _p = resetp;
                            continue;
                        }
                        for (int x = 0; x < width; x++)
                        {
                            byte b = *_p++;
                            byte g = *_p++;
                            byte r = *_p++;
                            if (Math.Abs(r - neededR) < fixedBetweenColorValue && Math.Abs(neededB - b) < fixedBetweenColorValue && Math.Abs(neededG - g) < fixedBetweenColorValue)// RGB
                            {
                                columnPixels[x]++;
                            }
                        }
                        resetp += _bitmapData.Stride; // no need to recalc this by address.
                        _p = resetp;
                    }
                }
            }
            finally { bitmap.UnlockBits(_bitmapData); }

            // Groups columns exactly as getRangeSymbol does, but against the threshold parameter.
            // With the default of 1, a single matching pixel in a column qualifies it.
            var result = new List<Range>();
            int rangeStart = -1;
            int rangeEnd = -1;

            for (int i = 0; i < columnPixels.Length; i++)
            {
                if (columnPixels[i] >= threshold)
                {
                    if (rangeStart == -1)
                    {
                        rangeStart = i;
                    }
                    rangeEnd = i;
                }
                else
                {
                    if (rangeStart != -1)
                    {
                        result.Add(new Range(rangeStart, rangeEnd));
                        rangeStart = -1;
                        rangeEnd = -1;
                    }
                }
            }

            if (rangeStart != -1)
            {
                result.Add(new Range(rangeStart, rangeEnd));
            }

            if (result.Count == 0)
            {
                return new List<RangeStruct>();
            }

            // In needOnly mode the first range is returned as found. Only in the full-list mode
            // does each range have expand(1) called first.
            if (needOnly)
                return new List<RangeStruct> { new RangeStruct(result[0], yOgr) };

            List<RangeStruct> results = new List<RangeStruct>();
            foreach (Range range in result)
            {
                range.expand(1);
                results.Add(new RangeStruct(range, yOgr));
            }
            return results;
        }

        /// <summary>
        /// Поиск первого цвета, справо налево c начальными координатами, относительно их, начинается поиск.
        /// Предварительно необходимо установить индексы границы для сканирования. 
        /// </summary>
        /// <returns>Целочисленный индекс Х координаты.</returns>
        unsafe int findLineBegin(System.Drawing.Bitmap bitmap, System.Drawing.Color color, int beginX, int beginY)
        {
            // Returns the largest x below beginX on row beginY whose pixel matches color within
            // fixedBetweenValue, which is the nearest match to the left of beginX. It returns -1
            // if nothing matches. An out-of-range beginX shows a message box and returns -1 before
            // any lock is taken.
            if (beginX >= bitmap.Width) { System.Windows.Forms.MessageBox.Show("Неверные параметры в метода finLineBegin - выход за границы Bitmap "); return -1; }

            BitmapData _bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            List<int> res = new List<int>();

            try
            {
                IntPtr Scan0 = _bitmapData.Scan0;
                unsafe
                {
                    byte* _p = (byte*)Scan0.ToPointer();
                    // Moves to row beginY by adding Stride beginY times, so beginY must lie within
                    // the bitmap height.
                    for (int i = 0; i < beginY; i++) Scan0 += _bitmapData.Stride;
                    _p = (byte*)Scan0.ToPointer();
                    var neededColor = color;
                    byte neededG = neededColor.G;
                    byte neededB = neededColor.B;
                    byte neededR = neededColor.R;
                    // Scans the whole row segment from 0 up to beginX−1 and collects every match.
                    // The last one collected is the closest to beginX.
                    for (int x = 0; x < beginX; x++)
                    {
                        byte b = *_p++;
                        byte g = *_p++;

                        // The red byte is read inline as the third byte, which keeps the pointer
                        // on the 3-byte step of the B, G, R layout.
                        if (Math.Abs(*_p++ - neededR) < fixedBetweenValue && Math.Abs(neededB - b) < fixedBetweenValue && Math.Abs(neededG - g) < fixedBetweenValue)// RGB
                        {
                            res.Add(x);
                        }
                    }
                }
            }
            finally { bitmap.UnlockBits(_bitmapData); }

            if (res.Count > 0) return res[res.Count - 1];
            else return -1;
        }
        /// <summary>
        /// Получить Y координату первого однотонного цвета, сканирование сверху вниз.
        /// Стоит выделить, что сканирование осуществляется неравномерно из-за особенности заказа НПОС, нужный блок принтеры размежеван пустотой.
        /// Для нормальной работы необходимо менять параметры minXCoeff и maxXCoeff.
        /// </summary>
        /// <param name="bitmap">Скриншот полной ячейки/</param>
        /// <param name="color">Необходимый цвет for example Color.Black</param>
        /// <param name="minXCoeff">Левая граница сканирования.</param>
        /// <param name="maxXCoeff">Правая граница сканирования.</param>
        public unsafe int getFirstColorFromCenter(ref System.Drawing.Bitmap bitmap, System.Drawing.Color color, double minXCoeff = 0.2, double maxXCoeff = 0.22)
        {
            // Scans rows top to bottom, looking only at columns between minXCoeff and maxXCoeff of
            // the width. With the defaults on a 1000-pixel-wide bitmap that is x 200–220. It
            // returns the y of the first matching pixel found after any non-matching pixel in that
            // band, or -1.
            try
            {
                int width = bitmap.Width;
                int height = bitmap.Height;

                BitmapData _bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                IntPtr Scan0 = _bitmapData.Scan0;

                // The bounds are truncated, and both ends are inclusive through the x < min / x >
                // max test.
                int minXappend = (int)(width * minXCoeff);
                int maxXappend = (int)(width * maxXCoeff);

                byte* _p = (byte*)Scan0.ToPointer();
                byte* resetp = _p;
                var neededColor = color;
                byte neededG = neededColor.G;
                byte neededB = neededColor.B;
                byte neededR = neededColor.R;
                // Stays false until a non-matching pixel is seen in the band, and it persists
                // across rows. If the band starts on the wanted colour, the matches are skipped
                // until the colour has been broken once.
                bool needTransition = false;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte b = *_p++;
                        byte g = *_p++;
                        byte r = *_p++;
                        // Pixels outside the band are still read, so the pointer keeps its 3-byte
                        // step. They just are not tested.
                        if (x < minXappend || x > maxXappend)
                        {
                            continue;
                        }
                        else if (Math.Abs(r - neededR) < fixedBetweenValue && Math.Abs(neededB - b) < fixedBetweenValue && Math.Abs(neededG - g) < fixedBetweenValue)// RGB
                        {
                            // The lock is released before the early return, because this path
                            // skips the UnlockBits after the loop.
                            if (needTransition)
                            {

                                bitmap.UnlockBits(_bitmapData);
                                return y;
                            }
                            else continue;
                        }
                        else needTransition = true;
                    }
                    resetp += _bitmapData.Stride; // no need to recalc this by address.
                    _p = resetp;
                }
                bitmap.UnlockBits(_bitmapData);
            }
            catch (Exception) { }
            // -1 means no qualifying match, or that an exception was swallowed by the empty catch.
            return -1;
        }

        /// <summary>
        /// Samples six fixed columns at 20%, 30%, 40%, 50%, 60% and 70% of the width. It returns
        /// the y of the first pixel matching color in each of those columns, one value per column
        /// that matched, or an empty list on no matches or an exception.
        /// </summary>
        unsafe public List<int> getFirstColorRandom(ref System.Drawing.Bitmap bitmap, System.Drawing.Color color)
        {
            try
            {
                int width = bitmap.Width;
                int height = bitmap.Height;

                BitmapData _bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                // Rows up to the window caption height plus 40 are ignored. Together with
                // indexYmax, only rows strictly between that offset and half the bitmap height are
                // tested.
                var captionLength = System.Windows.Forms.SystemInformation.CaptionHeight + 40;

                IntPtr Scan0 = _bitmapData.Scan0;

                // On a very narrow bitmap two percentages can truncate to the same column. With
                // width 5, 20% and 30% both give column 1, and those two share a single entry.
                int indexYmax = (int)(bitmap.Height * 0.50);
                int indTwenty = (int)(bitmap.Width * 0.20);
                int indThirty = (int)(bitmap.Width * 0.30);
                int indForty = (int)(bitmap.Width * 0.40);
                int indFifty = (int)(bitmap.Width * 0.50);
                int indSixty = (int)(bitmap.Width * 0.60);
                int indSeventy = (int)(bitmap.Width * 0.70);

                List<int> result = new List<int>();
                // dict holds the columns still waiting for a match, and resultList maps each
                // column to its first matching y.
                Dictionary<int, int> dict = new Dictionary<int, int>();
                Dictionary<int, int> resultList = new Dictionary<int, int>();
                dict[indTwenty] = 0;
                dict[indThirty] = 0;
                dict[indForty] = 0;
                dict[indFifty] = 0;
                dict[indSixty] = 0;
                dict[indSeventy] = 0;



                byte* _p = (byte*)Scan0.ToPointer();
                byte* resetp = _p;
                var neededColor = color;
                byte neededG = neededColor.G;
                byte neededB = neededColor.B;
                byte neededR = neededColor.R;

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte b = *_p++;
                        byte g = *_p++;
                        byte r = *_p++;
                        // Every pixel is read to keep the pointer in step, but only pixels in the
                        // row window and at the six sample columns are compared.
                        if (y > captionLength && y < indexYmax)
                        {

                            if (x == indTwenty || x == indThirty || x == indForty || x == indFifty || x == indSixty || x == indSeventy)
                            {
                                // Removing the column from dict after its first hit means later,
                                // lower matches in that column are ignored.
                                if (Math.Abs(r - neededR) < fixedBetweenValue && Math.Abs(neededB - b) < fixedBetweenValue && Math.Abs(neededG - g) < fixedBetweenValue && dict.ContainsKey(x))// RGB
                                {
                                    resultList[x] = y;
                                    dict.Remove(x);
                                }
                            }
                        }
                    }
                    resetp += _bitmapData.Stride; // no need to recalc this by address.
                    _p = resetp;
                }
                bitmap.UnlockBits(_bitmapData);
                // Only the y values are returned, so the result does not record which column each
                // one came from.
                foreach (KeyValuePair<int, int> fastPair in resultList) result.Add(fastPair.Value);
                return result;
            }
            catch (Exception) { }
            // Reached when the scan throws, because the empty catch falls through to this empty
            // list.
            return new List<int>();
        }

        #endregion

    }
}
