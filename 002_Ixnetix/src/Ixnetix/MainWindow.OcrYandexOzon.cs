/*
 * Reads a number or code from a screenshot of a marketplace program: a coloured field is located,
 * cut out, split into single-symbol images, each symbol is padded with white and recognised on its
 * own, and the results are joined. The two Yandex readers turn recognised digits into an integer
 * string. The Ozon reader concatenates recognised text and then trims it according to the
 * settings. Each Yandex read first clears the shared listDebugBitmap and, in test mode, fills it
 * with the padded symbols. GetUniqueContrastColor keeps its picks in usedColors between calls, and
 * the Ozon reader updates lastShtrihString and textTicketLast.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Notification.Wpf;
using Tesseract;
using Clipboard = System.Windows.Clipboard;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Drawing.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace Ixnetix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tries the given field colour first and then #209a6c. Inside the field it takes the
        /// longest band of rows holding white, splits that band into symbols, pads each one,
        /// recognises it with ocrSingleSymbol and assembles the digits. Every failed step logs and
        /// returns "". The caller's bitmap is only read.
        /// </summary>
        public string ocrFromBitmapYMPartner(ref Bitmap bitmap, string color = "#73AD35", bool test = false)
        {
            listDebugBitmap.Clear();
            LogIfDebugPrint($"ocrFromBitmapYM screen width {bitmap.Width} height {bitmap.Height}");
            List<RangeStruct> listRangeStruct = getRangeNew(bitmap, System.Drawing.ColorTranslator.FromHtml(color), diffNoColor: 7, rectHeightMin: 0.4, rectWidthMin: 0.9, searchAreaWidthMax: 0.8, searchAreaWidthMaxYNext: 1, minFillPercentTableFindHorizontal: 25);

            // The fallback colour runs when there is no range or the first range is empty on
            // either axis. After the fallback, only an empty list ends the read.
            if (listRangeStruct.Count == 0 || listRangeStruct[0].x.length() == 0 || listRangeStruct[0].y.length() == 0)
            {
                LogIfDebugPrint("ocrFromBitmapYM not range #369B6E, change to #209a6c");
                color = "#209a6c";
                listRangeStruct = getRangeNew(bitmap, System.Drawing.ColorTranslator.FromHtml(color), true, 7, 0.1, 0.4, 0.8, 1, 5);

                if (listRangeStruct.Count == 0)
                {
                    LogIfDebugPrint("ocrFromBitmapYM not range");
                    return "";
                }

            }

            LogIfDebugPrint($"ocrFromBitmapYM width {listRangeStruct[0].x.length()} height {listRangeStruct[0].y.length()}");

            Bitmap tempFieldBitmap = null;

            try
            {
                // A range that reaches outside the screenshot makes Clone throw. The exception is
                // logged and the read gives up with "".
                tempFieldBitmap = bitmap.Clone(new Rectangle(listRangeStruct[0].x.StartIndex,
                    listRangeStruct[0].y.StartIndex, listRangeStruct[0].x.length(), listRangeStruct[0].y.length()),
                bitmap.PixelFormat);
            }
            catch (Exception e)
            {
                LogIfDebugPrint("ocrFromBitmapYM Clone tempField exception: " + e.ToString());
                return "";
            }

            // Rows are searched only from 30% of the field height down to its bottom.
            // Convert.ToInt32 rounds halves to even, so a 45-row field gives 13.5, which becomes
            // 14, and a 55-row field gives 16.5, which becomes 16.
            List<Range> rangeByDigitsColumn = getListRangeYColor(ref tempFieldBitmap,  System.Drawing.ColorTranslator.FromHtml("#FFFFFF"), fixedBetweenValue: 2,
                threshold: 45, minY: Convert.ToInt32(tempFieldBitmap.Height * 0.3),
                maxY: tempFieldBitmap.Height);

            if (rangeByDigitsColumn.Count == 0)
            {
                LogIfDebugPrint($"ocrFromBitmapYM Выход за отсутствием символов");
                tempFieldBitmap.Dispose();
                return "";
            }
            // The strict comparison keeps the first band on a tie. Because the kept band is
            // expanded at once, each later band is compared with the expanded length.
            Range rangeByDigitsColumnTemp = new Range(0, 0);
            foreach (var yRange in rangeByDigitsColumn)
            {
                if (yRange.length() > rangeByDigitsColumnTemp.length())
                {
                    rangeByDigitsColumnTemp = yRange;
                    rangeByDigitsColumnTemp.expand(1);
                }
            }

            List<RangeStruct> rangeStructBySymbols = getRangeSymbolV2YMParter(tempFieldBitmap, System.Drawing.ColorTranslator.FromHtml("#FFFFFF"), rangeByDigitsColumnTemp, fixedBetweenColorValue: 2,
                    threshold: 45);

            LogIfDebugPrint("Найдено символов: " +  rangeStructBySymbols.Count);
            if (rangeStructBySymbols.Count == 0)
            {
                LogIfDebugPrint($"ocrFromBitmapYM Выход за отсутствием символов");
                tempFieldBitmap.Dispose();
                return "";
            }

            List<int> digits = new List<int>();

            int r = 0;

            foreach (RangeStruct XRange in rangeStructBySymbols)
            {
                LogIfDebugPrint("Символ " + r +" range " + XRange);
                r++;

                Bitmap tempSymbol = null;
                try
                {
                    // The cut starts one column left of the symbol and is one column wider, so the
                    // column before it is included. The height is always the whole chosen band,
                    // not the symbol's own rows. A symbol starting at column 0 gives x = -1, so
                    // Clone throws and the whole read returns "".
                    tempSymbol = tempFieldBitmap.Clone(
                    new Rectangle(XRange.x.StartIndex - 1, rangeByDigitsColumnTemp.StartIndex, XRange.x.length() + 1, rangeByDigitsColumnTemp.length()),
                    tempFieldBitmap.PixelFormat
                    );
                }
                catch (Exception e)
                {
                    LogIfDebugPrint("tempSymbol clone exception: " + e.ToString());
                    tempFieldBitmap.Dispose();
                    return "";
                }

                tempSymbol = replaceColor(tempSymbol, "#FFFFFF", color, fixedBetweenValue: 7);

                try
                {
                    // getBitmapWhiteField disposes its input and returns a new padded bitmap, so
                    // the result must be reassigned here. The padding means the glyph no longer
                    // touches the edges when it is recognised.
                    tempSymbol = getBitmapWhiteField(ref tempSymbol, 10);
                }
                catch (Exception e)
                {
                    LogIfDebugPrint("getBitmapWhiteField exception: " + e.ToString());
                    // The assignment did not happen, so tempSymbol still holds the recoloured
                    // symbol and is disposed here.
                    if(tempSymbol != null)
                    {
                        tempSymbol.Dispose();
                    }
                    tempFieldBitmap.Dispose();
                    return "";
                }

                // The kept bitmaps stay in listDebugBitmap until the next read clears the list.
                if (test)
                {
                    listDebugBitmap.Add(tempSymbol);
                }
                
                string charTemp = "";

                charTemp = ocrSingleSymbol(tempSymbol);

                // A symbol kept in the debug list stays undisposed.
                if (!test) tempSymbol.Dispose();

                LogIfDebugPrint("Обработка символа " + r + ", распознано: "+charTemp);

                try
                {
                    // A result that is not an integer, such as "" or a letter, throws and the
                    // symbol is skipped. The remaining digits then close up, so a read of 4,
                    // unknown, 7 gives 47.
                    int d = int.Parse(charTemp);

                    digits.Add(d);
                }catch(Exception ex)
                {
                    LogIfDebugPrint("Преобразование в int символа " + r + ", exception: "+ex.ToString());
                }
            }

            if (digits.Count == 0)
            {
                LogIfDebugPrint("ocrFromBitmapYM Выход: ни один символ не распознан как цифра");
                tempFieldBitmap.Dispose();
                return "";
            }

            // Digits are read most significant first, so [4,0,7] gives 407 and [0,5] gives "5".
            // A parsed value above 9 is not split, so [1,12] gives 22. In the default unchecked
            // context, totals above 2,147,483,647 wrap without an exception.
            int z = 1;
            int sum = 0;

            for (int i = digits.Count - 1; i >= 0; i--)
            {
                sum += digits[i] * z;
                z *= 10;
            }

            tempFieldBitmap.Dispose();
            LogIfDebugPrint("ocrFromBitmapYM text: "+sum);
            return sum.ToString();
        }

        /// <summary>
        /// Finds the field of the given colour and then a #E8E8E8 line to its left as an anchor.
        /// The text region runs from just right of that line to the field's left edge. Vertically
        /// it starts 30% of the field height above the field's bottom and spans the field's full
        /// height. The region is cropped, filtered and split into black symbols, which ocrLast
        /// recognises one by one.
        /// </summary>
        public string ocrFromBitmapYM(ref Bitmap bitmap, string color, bool test = false)
        {
            listDebugBitmap.Clear();
            LogIfDebugPrint($"ocrFromBitmapYM screen width {bitmap.Width} height {bitmap.Height}");
            List<RangeStruct> listRangeStruct = getRange(bitmap, System.Drawing.ColorTranslator.FromHtml(color), true);

            if (listRangeStruct.Count == 0)
            {
                LogIfDebugPrint("ocrFromBitmapYM not range");
                return "";
            }

            if (listRangeStruct[0].x.length() == 0 || listRangeStruct[0].y.length() == 0)
            {
                LogIfDebugPrint("ocrFromBitmapYM null range");
                return "";
            }
            LogIfDebugPrint($"ocrFromBitmapYM width {listRangeStruct[0].x.length()} height {listRangeStruct[0].y.length()}");

            // The search starts at the field's left column and bottom row. It returns -1 when no
            // anchor line is found.
            int lineBegin = findLineBegin(bitmap, System.Drawing.ColorTranslator.FromHtml("#E8E8E8"), listRangeStruct[0].x.StartIndex, listRangeStruct[0].y.EndIndex);
       
     
            if (lineBegin == -1)
            {
                LogIfDebugPrint($"ocrFromBitmapYM Не обнаружен якорь №1");

                return "";
            }

            lineBegin = lineBegin + 1;
           
            // The cast truncates. For a field 40 rows high the offset is 12, so the region starts
            // 12 rows above the field's end and ends 28 rows below it. A field 37 rows high gives
            // 11.1, which becomes 11.
            int dopOffsetY = (int)(listRangeStruct[0].y.length() * 0.3);
            int lastNewPointY = listRangeStruct[0].y.EndIndex - dopOffsetY;

            RangeStruct calculatedByStart = new RangeStruct(
                new Range(lineBegin, listRangeStruct[0].x.StartIndex),
                new Range(lastNewPointY, lastNewPointY + listRangeStruct[0].y.length()));


            Bitmap tempField = null;

            try
            {
                tempField = bitmap.Clone(new Rectangle(calculatedByStart.x.StartIndex,
                    calculatedByStart.y.StartIndex, calculatedByStart.x.length(), calculatedByStart.y.length()),
                bitmap.PixelFormat);
            }
            catch (Exception e)
            {
                LogIfDebugPrint("ocrFromBitmapYM Clone tempField exception: " + e.ToString());
                return "";
            }

            
            try
            {
                // cropImageOnly returns a new bitmap, which replaces the clone.
                tempField = cropImageOnly(tempField, "#FFFFFF");
            }
            catch (Exception e)
            {
                LogIfDebugPrint("ocrFromBitmapYM cropImageOnly exception: " + e.ToString());

                return "";
            }

            try
            {
                // filterImage works in place through the ref parameter.
                filterImage(ref tempField);
            }
            catch (Exception e)
            {
                LogIfDebugPrint("ocrFromBitmapYM filterImage exception: " + e.ToString());

                return "";
            }

            // The next search looks for black (#000000) runs, so the symbols must be black after
            // filtering.
            List<RangeStruct> rangeByLastXList = getRangeSymbol(tempField, System.Drawing.ColorTranslator.FromHtml("#000000"), false);

            LogIfDebugPrint("Найдено символов: " + rangeByLastXList.Count);
            if (rangeByLastXList.Count == 0)
            {
                LogIfDebugPrint($"ocrFromBitmapYM Выход за отсутствием символов");
                tempField.Dispose();
                return "";
            }

            int symbolCount = 0;
            List<int> digits = new List<int>();

            foreach (var yRange in rangeByLastXList)
            {
                LogIfDebugPrint("Символ " + symbolCount + " range "+yRange);
                symbolCount++;

                Bitmap tempSymbol = null;
                try
                {
                    // Unlike the partner reader, each symbol here is cut with its own rows. It
                    // keeps the same extra column on the left, and the same failure when the
                    // symbol starts at column 0.
                    tempSymbol = tempField.Clone(
                    new Rectangle(yRange.x.StartIndex - 1, yRange.y.StartIndex, yRange.x.length() + 1, yRange.y.length()),
                    tempField.PixelFormat
                    );
                }
                catch (Exception e)
                {
                    LogIfDebugPrint("tempSymbol clone exception: " + e.ToString());
                    tempField.Dispose();
                    return "";
                }

                try
                {
                    tempSymbol = getBitmapWhiteField(ref tempSymbol, 10);
                }
                catch (Exception e)
                {
                    LogIfDebugPrint("getBitmapWhiteField exception: " + e.ToString());
                    if (tempSymbol != null)
                    {
                        tempSymbol.Dispose();
                    }
                    tempField.Dispose();
                    return "";
                }

                if (test)
                {
                    listDebugBitmap.Add(tempSymbol);
                }

                string charTemp = "";
                charTemp = ocrLast(tempSymbol);

                if (!test) tempSymbol.Dispose();
                LogIfDebugPrint("Обработка символа " + symbolCount + ", распознано: " + charTemp);
                try
                {
                    int d = int.Parse(charTemp);

                    digits.Add(d);
                }
                catch (Exception e)
                {
                    LogIfDebugPrint("Преобразование в int символа " + symbolCount + ", exception: " + e.ToString());
                }


            }

            if (digits.Count == 0)
            {
                LogIfDebugPrint("ocrFromBitmapYM Выход: ни один символ не распознан как цифра");
                tempField.Dispose();
                return "";
            }

            // Same assembly as in ocrFromBitmapYMPartner: leading zeros are lost and large totals wrap.
            int z = 1;
            int sum = 0;

            for (int i = digits.Count - 1; i >= 0; i--)
            {
                sum += digits[i] * z;
                z *= 10;
            }

            tempField.Dispose();
            LogIfDebugPrint("ocrFromBitmapYM text: " + sum);
            return sum.ToString();
        }

        /// <summary>
        /// Returns a new bitmap in the default 32-bit ARGB format, larger by twice the margin on
        /// each axis, filled white, with the source drawn at (margin, margin). A 12×30 symbol with
        /// margin 10 becomes 32×50. The source is disposed, so callers must use only the returned
        /// bitmap. DrawImage at a point draws at the source's physical size, so a source with a
        /// resolution different from the new bitmap's is scaled.
        /// </summary>
        private Bitmap getBitmapWhiteField(ref Bitmap srcBitmap, int margin = 10)
        {
            Bitmap tempField = new Bitmap(srcBitmap.Width + margin * 2, srcBitmap.Height + margin * 2);

            using (Graphics a = Graphics.FromImage(tempField))
            {
                a.Clear(System.Drawing.Color.White);

                a.DrawImage(srcBitmap, margin, margin);
            }

            srcBitmap.Dispose();
            return tempField;
        }
        /// <summary>
        /// Works like getBitmapWhiteField but with a separate vertical margin. A 12×30 symbol with
        /// margins 10 and 5 becomes 32×40. The source is disposed here as well.
        /// </summary>
        private Bitmap getBitmapWhiteFieldWithoutHeight(ref Bitmap srcBitmap, int margin = 10, int marginY = 5)
        {
            Bitmap tempField = new Bitmap(srcBitmap.Width + margin * 2, srcBitmap.Height + marginY * 2);

            using (Graphics a = Graphics.FromImage(tempField))
            {
                a.Clear(System.Drawing.Color.White);

                a.DrawImage(srcBitmap, margin, marginY);
            }

            srcBitmap.Dispose();
            return tempField;
        }
        /// <summary>
        /// Draws bmp stretched into a new bitmap of the requested size with high-quality
        /// interpolation. SourceCopy makes the drawn pixels, alpha included, replace the target
        /// instead of blending into it. bmp must not have an indexed pixel format, because
        /// Graphics.FromImage throws on those.
        /// </summary>
        private Bitmap ResizeBitmap(Bitmap bmp, int newWidth, int newHeight)
        {
            Bitmap result = new Bitmap(newWidth, newHeight);
            using (Graphics graph = System.Drawing.Graphics.FromImage(result))
            {
                graph.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graph.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                graph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                    graph.DrawImage(bmp, new Rectangle(0, 0, result.Width, result.Height),
                        0, 0, bmp.Width, bmp.Height, System.Drawing.GraphicsUnit.Pixel);
                }
            }
            return result;
        }
        /// <summary>
        /// Makes a same-size copy of bmp with the same drawing settings. The copy is in the default
        /// 32-bit ARGB format whatever bmp's format was, and bmp stays undisposed.
        /// </summary>
        private Bitmap ResizeBitmap(Bitmap bmp)
        {
            Bitmap result = new Bitmap(bmp.Width, bmp.Height);
            using (Graphics graph = System.Drawing.Graphics.FromImage(result))
            {
                graph.CompositingMode = CompositingMode.SourceCopy;
                graph.CompositingQuality = CompositingQuality.HighQuality;
                graph.InterpolationMode = InterpolationMode.High;
                graph.SmoothingMode = SmoothingMode.HighQuality;

                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                    graph.DrawImage(bmp, new Rectangle(0, 0, result.Width, result.Height),
                        0, 0, bmp.Width, bmp.Height, System.Drawing.GraphicsUnit.Pixel);
                }
            }
            return result;
        }
        /// <summary>
        /// Draws random colours until one is at least 50 away, by ColorContrast, from every colour
        /// already in usedColors. The loop has no retry limit. With usedColors empty, the first
        /// draw is accepted.
        /// </summary>
        private System.Drawing.Color GetUniqueContrastColor()
        {
            int red, green, blue;
            // Генерация случайных значений для создания разных цветов
            do
            {
                // The upper bound of Next is exclusive, so each channel stays below 256.
                red = random.Next(256);
                green = random.Next(256);
                blue = random.Next(256);
            }
            while (usedColors.Exists(c => ColorContrast(c, System.Drawing.Color.FromArgb(red, green, blue)) < 50));

            // Recording the colour keeps later calls at least 50 away from it.
            usedColors.Add(System.Drawing.Color.FromArgb(red, green, blue));

            return System.Drawing.Color.FromArgb(red, green, blue);
        }
        /// <summary>
        /// Функция подсчет контрастности двух цветов
        /// </summary>
        private double ColorContrast(System.Drawing.Color color1, System.Drawing.Color color2)
        {
            // Gives the Euclidean RGB distance, from 0 up to about 441.67 for black against white.
            // Alpha is ignored. (255,0,0) against (225,40,0) gives sqrt(900+1600) = 50, which
            // passes the < 50 check in GetUniqueContrastColor.
            double r = Math.Pow((color1.R - color2.R), 2) + Math.Pow((color1.G - color2.G), 2) +
                       Math.Pow((color1.B - color2.B), 2);
            return Math.Sqrt(r);
        }

        /// <summary>
        /// When a button range is saved in the settings, checkRangeOzonButton must pass first.
        /// Bands of the six field shades give candidate blocks, and the first solid block on the
        /// right is chosen. Its background shades are turned white, symbols of at least 3×3 pixels
        /// are read with ocrOzon, and the joined text is trimmed by the settings. The field and
        /// symbol cuts are not wrapped in try blocks, so their exceptions reach the caller.
        /// </summary>
        public string ocrFromBitmapOzon(ref Bitmap bitmap, string color = "#CDDCE0")
        {
            LogIfDebugPrint(
                $"OcrFromBitmapOzon screen width {bitmap.Width} height {bitmap.Height}");

            if (SettingsService.Instance.Current.RangeStructOzonButtonPriemkaRange!=null)
            {
                if (!checkRangeOzonButton())
                {
                    return "";
                }
            }

            List<System.Drawing.Color> colors = new List<System.Drawing.Color>
            {
                ColorTranslator.FromHtml(color),
                ColorTranslator.FromHtml("#e7e3d4"),
                ColorTranslator.FromHtml("#d5d8d0"),
                ColorTranslator.FromHtml("#c2d8d6"),
                ColorTranslator.FromHtml("#C3E3D0"),
                ColorTranslator.FromHtml("#E1DDCF"),

            };
            // Rows are searched only between 20% and 90% of the height, with truncation: a
            // 1000-row screenshot gives rows 200 to 900.
            List<Range> rangesYDayRealisation = getListRangeYColorArray(ref bitmap, colors, 7, 15, (int)
                (bitmap.Height * 0.2),
                (int)(bitmap.Height * 0.9));
            List<Range> rangesYDayRealisationFilter = new List<Range>();
            for (int i = 0; i < rangesYDayRealisation.Count; i++)
            {
                // Only bands longer than 30 rows are kept, and within each band only runs longer
                // than 40 columns.
                if (rangesYDayRealisation[i].length() > 30)
                {
                    rangesYDayRealisationFilter.Add(rangesYDayRealisation[i]);
                }
            }
            rangesYDayRealisation.Clear();
            rangesYDayRealisation = rangesYDayRealisationFilter;

            if (rangesYDayRealisation.Count == 0)
            {
                LogIfDebugPrint($"OcrFromBitmapOzon Y not range");
                return "";
            }

            List<Range> rangeAllXFieldForYLines = new List<Range>();
            List<RangeStruct> allXFieldForYLinesStruct = new List<RangeStruct>();
            foreach (var a in rangesYDayRealisation)
            {
                List<Range> firstXRange = getListRangeXColorArray(ref bitmap, colors, a, fixedBetweenValue: 1, threshold: 20);


                for (int i = 0; i < firstXRange.Count; i++)
                {
                    if (firstXRange[i].length() > 40)
                    {
                        rangeAllXFieldForYLines.Add(firstXRange[i]);
                        allXFieldForYLinesStruct.Add(new RangeStruct(firstXRange[i], a));
                    }
                }
            }

            if (rangeAllXFieldForYLines.Count == 0)
            {
                LogIfDebugPrint($"OcrFromBitmapOzon X not range");
                return "";
            }

            List<RangeStruct> listRealFieldXY = new List<RangeStruct>();

            //позиция находится справа

            for (int i = 0; i < allXFieldForYLinesStruct.Count; i++)
            {
                // A candidate must start at or right of 40% of the width; in a 1920-pixel
                // screenshot that means column 768 or later.
                if (allXFieldForYLinesStruct[i].x.StartIndex < bitmap.Width * 0.4)
                {
                    continue;
                }
                if (IsSolidBlockFast(bitmap, allXFieldForYLinesStruct[i], colors, colorTolerance: 20))
                {

                    listRealFieldXY.Add(allXFieldForYLinesStruct[i]);
                }
            }

            if (listRealFieldXY.Count == 0)
            {
                LogIfDebugPrint($"OcrFromBitmapOzon listRealFieldXY 0 count (allXFieldForYLinesStruct {allXFieldForYLinesStruct.Count} count)");
                return "";
            }


            RangeStruct fieldRange = listRealFieldXY[0];
            // With the recommendation setting on and at least two solid blocks, the second block
            // is read instead of the first.
            if(listRealFieldXY.Count >= 2 && SettingsService.Instance.Current.IsCheckPrintOzonRecomendation)
            {
                fieldRange = listRealFieldXY[1];
            }


            LogIfDebugPrint($"OcrFromBitmapOzon width {fieldRange.x.length()} height {fieldRange.y.length()}");

            Bitmap fieldBitmap = bitmap.Clone(new Rectangle(fieldRange.x.StartIndex, fieldRange.y.StartIndex, fieldRange.x.length(), fieldRange.y.length()),
                bitmap.PixelFormat);

            // The centre column is sampled at row 5 and three rows above the bottom to get the two
            // background shades. A field under 6 rows high makes GetPixel throw.
            System.Drawing.Color color1FindInImage = fieldBitmap.GetPixel(fieldBitmap.Width / 2, 5);
            System.Drawing.Color color2FindInImage = fieldBitmap.GetPixel(fieldBitmap.Width / 2, fieldBitmap.Height - 3);

            // Each step returns a new bitmap, so the one it read is disposed.
            using (Bitmap read = fieldBitmap) fieldBitmap = replaceColorImageV2(read, System.Drawing.ColorTranslator.ToHtml(color1FindInImage), "#FFFFFF", fixedBetweenValue: 18);
            using (Bitmap read = fieldBitmap) fieldBitmap = replaceColorImageV2(read, System.Drawing.ColorTranslator.ToHtml(color2FindInImage), "#FFFFFF", fixedBetweenValue: 18);
            using (Bitmap read = fieldBitmap) fieldBitmap = replaceColorImageNegativeToBlack(original: read, colorString: "#FFFFFF", fixedBetweenValue: 5);

            List<RangeStruct> rangeByLastXList = getRangeOZONTresh(fieldBitmap, System.Drawing.ColorTranslator.FromHtml("#000000"), false, 0.5);

            List<RangeStruct> rangeBySymbols = new List<RangeStruct>();
            for (int i = 0; i < rangeByLastXList.Count; i++)
            {
                // Ranges under 3 pixels on either axis are dropped.
                if (rangeByLastXList[i].x.length() >= 3 && rangeByLastXList[i].y.length() >= 3)
                {
                    rangeBySymbols.Add(rangeByLastXList[i]);
                }
            }

            rangeByLastXList = rangeBySymbols;

            if (rangeByLastXList.Count == 0)
            {
                LogIfDebugPrint($"OcrFromBitmapOzon range field null");
                fieldBitmap.Dispose();
                return "";
            }


            rangeByLastXList[0].y.expand(1);

            string text = "";
            //обход
            foreach (RangeStruct yRange in rangeByLastXList)
            {
                Bitmap tempSymbol = fieldBitmap.Clone(
                    new Rectangle(yRange.x.StartIndex, yRange.y.StartIndex, yRange.x.length(), yRange.y.length()),
                bitmap.PixelFormat);

                // Every symbol uses the field's top-left pixel, not its own corner, as the colour
                // to turn white.
                System.Drawing.Color colorTopLeftSymbol = fieldBitmap.GetPixel(0, 0);

                tempSymbol = replaceColorImageV2(tempSymbol, System.Drawing.ColorTranslator.ToHtml(colorTopLeftSymbol), "#FFFFFF", fixedBetweenValue: 18);

                tempSymbol = getBitmapWhiteField(ref tempSymbol, 10);
                text += ocrOzon(tempSymbol);
                tempSymbol.Dispose();
            }
            fieldBitmap.Dispose();


            // With "Дроп" in the text, "Дроп-офф-12" becomes "Дроп-12". Any other text has each о
            // from the literal turned into the digit 0.
            if (text.Contains("Дроп"))
            {
                text = text.Replace("Дроп-офф-", "Дроп-");
            }
            else
            {
                text = text.Replace("о", "0");
            }

            // With WBRepeatNumberPrint on, a code that differs from the remembered one clears
            // textTicketLast and becomes the new remembered code.
            if (WBRepeatNumberPrint && lastShtrihString != text)
            {
                Log("Обнаружен другой штрихкод. Запомненный " + lastShtrihString + " новый " + text);
                textTicketLast = "";
                lastShtrihString = text;
            }

            // Unless IsCheckPrintOzonAfterDefice is set, the part from the last hyphen onward is
            // cut. "12-3" becomes "12", and "Дроп-офф-12" goes through "Дроп-12" to "Дроп".
            if (!SettingsService.Instance.Current.IsCheckPrintOzonAfterDefice &&
                text.Contains("-"))
            {
                text = text.Substring(0, text.LastIndexOf('-'));
            }

            // A text made only of hyphens becomes empty. An empty text also matches, since 0
            // equals 0, and stays empty.
            if (text.Count(c => c == '-') == text.Length)
            {
                text = "";
            }

            return text;
        }

        /// <summary>
        /// A pixel matches when each of its B, G and R values is within tol, inclusive, of the same
        /// listed colour. An empty list never matches. With tol 20 and #CDDCE0 (205,220,224), the
        /// pixel (215,230,240) matches, with differences of 10, 10 and 16.
        /// </summary>
        private static bool IsTargetColor(byte blue, byte green, byte red, List<System.Drawing.Color> colors, int tol)
        {
            foreach (System.Drawing.Color color in colors)
            {
                if (Math.Abs(blue - color.B) <= tol &&
                    Math.Abs(green - color.G) <= tol &&
                    Math.Abs(red - color.R) <= tol)
                {
                    return true;
                }
            }

            return false;
        }

        // Быстрая (без Parallel) версия: LockBits + унсейф, сравнение байтов напрямую
        public static unsafe bool IsSolidBlockFast(
            System.Drawing.Bitmap bmp,
            RangeStruct r,
            List<System.Drawing.Color> targetColors,
            int colorTolerance = 20,
            int step = 2,
            double rowFillThreshold = 0.6,
            double goodRowsThreshold = 0.4)
        {
            // Every second row and column of the inclusive range is sampled, and each row's
            // longest unbroken run of target-colour samples is measured. A row counts when that
            // run is more than 60% of lengthClone()/step; the block counts when more than 40% of
            // the sampled rows do. If lengthClone gives 100, 50 columns are expected and a run of
            // 31 (0.62) passes. The pointers are unchecked, so r must lie inside the bitmap.
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // The whole bitmap is locked as 24-bit RGB, which gives three bytes per pixel whatever
            // the source format. ReadOnly is enough because nothing is written.
            var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            try
            {
                int stride = data.Stride;
                byte* scan0 = (byte*)data.Scan0;

                int goodRows = 0;
                int totalRows = 0;

                // Быстрый проход по сетке с шагом step
                for (int y = r.y.StartIndex; y <= r.y.EndIndex; y += step)
                {
                    totalRows++;
                    int maxRun = 0;
                    int run = 0;

                    // Rows are addressed through Stride, not width×3, because each locked row may
                    // carry padding bytes.
                    byte* row = scan0 + y * stride;

                    for (int x = r.x.StartIndex; x <= r.x.EndIndex; x += step)
                    {
                        byte* p = row + x * 3; // BGR
                        byte b = p[0], g = p[1], rIm = p[2];

                        if (IsTargetColor(b, g, rIm, targetColors, colorTolerance))
                        {
                            run++;
                            if (run > maxRun) maxRun = run;
                        }
                        else
                        {
                            run = 0;
                        }
                    }

                    // The division is done in double. A range narrower than step gives 0 sampled
                    // columns, so any run yields infinity and passes, while a zero run yields NaN
                    // and fails. An empty y range leaves totalRows at 0, and 0/0 is NaN, so the
                    // result is false.
                    int columnsSampled = r.x.lengthClone() / step;
                    if (((double)maxRun / columnsSampled) > rowFillThreshold)
                    {
                        goodRows++;
                    }
                }

                return ((double)goodRows / totalRows) > goodRowsThreshold;
            }
            finally
            {
                // Unlocking in finally releases the bitmap even when sampling throws.
                bmp.UnlockBits(data);
            }
        }

        /// <summary>
        /// Samples a 4×4 grid at 0, 1/5, 2/5 and 3/5 of each side, so a 100-pixel width gives x =
        /// 0, 20, 40 and 60. The right and bottom parts past 60% are never sampled. It returns the
        /// average closeness in percent to each of the two colours and the HTML form of the most
        /// frequent sampled colour. On a frequency tie, the colour met first wins, because
        /// OrderByDescending keeps the input order of equal items.
        /// </summary>
        public static (double proximity1, double proximity2, string valueHtml) AnalyzeBitmap(Bitmap bitmap, string color1Str, string color2Str)
        {
            var color1 = ColorTranslator.FromHtml(color1Str);
            var color2 = ColorTranslator.FromHtml(color2Str);

            const int sampleSize = 4; // 4x4 сетка
            int width = bitmap.Width;
            int height = bitmap.Height;

            // The square root of 3×255² is about 441.67, the distance from black to white.
            double maxDistance = Math.Sqrt(65025 + 65025 + 65025);
            // 255^2 + 255^2 + 255^2

            double totalProximity1 = 0;
            double totalProximity2 = 0;
            var colorFrequency = new Dictionary<System.Drawing.Color, int>();

            // Сэмплирование картинки
            for (int dy = 0; dy < sampleSize; dy++)
            {
                for (int dx = 0; dx < sampleSize; dx++)
                {
                    int x = dx * width / (sampleSize + 1);
                    int y = dy * height / (sampleSize + 1);

                    var pixel = bitmap.GetPixel(x, y);

                    // Частота цветов
                    if (colorFrequency.ContainsKey(pixel))
                        colorFrequency[pixel]++;
                    else
                        colorFrequency[pixel] = 1;

                    // Вычисляем процент схожести относительно каждого целевого цвета
                    totalProximity1 += GetColorProximityPercent(pixel, color1, maxDistance);
                    totalProximity2 += GetColorProximityPercent(pixel, color2, maxDistance);
                }
            }

            // Среднее по всем точкам
            double averageProximity1 = totalProximity1 / 16.0; // 4x4 = 16 точек
            double averageProximity2 = totalProximity2 / 16.0;

            // Наиболее встречающийся цвет
            string valueHtml = ColorTranslator.ToHtml(colorFrequency.OrderByDescending(c => c.Value).First().Key);

            return (averageProximity1, averageProximity2, valueHtml);
        }

        private static double GetColorProximityPercent(System.Drawing.Color colorA, System.Drawing.Color colorB, double maxDistance)
        {
            // Вычисляем евклидово расстояние
            int dr = colorA.R - colorB.R;
            int dg = colorA.G - colorB.G;
            int db = colorA.B - colorB.B;
            double distance = Math.Sqrt(dr * dr + dg * dg + db * db);

            // Преобразуем в проценты
            double proximity = 100 * (1 - (distance / maxDistance));
            return proximity;
        }
    }

}
