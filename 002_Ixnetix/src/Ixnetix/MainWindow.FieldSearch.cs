/*
 * Finds rectangular fields in a screenshot by counting the pixels whose color lies within a
 * per-channel tolerance of a target color. The unsafe methods lock the bitmap as 24-bit data and
 * walk it row by row through the stride. They fill a per-column array and a per-row array of match
 * counts, unlock, and turn each run of consecutive indexes with enough matches into a Range. X and
 * Y ranges are then paired into RangeStruct results. The Tresh methods instead take the longest Y
 * range from helper calls, look for X ranges inside it and widen them by one. Depending on the
 * method, a failed search returns an empty list or a RangeStruct built from Range(0,0) pairs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;

namespace Ixnetix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Finds one field, or several X fields sharing one Y range, in two passes. The first pass
        /// counts matches per column, only in the left half and between a start row and mid-height.
        /// The longest column run is then chosen. The second pass counts matches per row, only
        /// inside that run's columns. The start row comes from the two white-color helpers below.
        /// The tolerance is the fixedBetweenValue parameter, which defaults to 5.
        /// </summary>
        private unsafe List<RangeStruct> getRangeWBDesktop(Bitmap bitmap, System.Drawing.Color color, bool needOnly = true, int fixedBetweenValue = 5)
        {
            LogIfDebugPrint($"getRange start w:{bitmap.Width} h:{bitmap.Height} need only {needOnly}");
            int width = bitmap.Width;
            int height = bitmap.Height;
            // The result from this helper is always replaced further down by the largest value
            // from getFirstColorRandom, so only that maximum reaches startY.
            int firstColorFromCenter = getFirstColorFromCenter(ref bitmap, System.Drawing.ColorTranslator.FromHtml("#FFFFFF"), 0.1, 0.9);
            List<int> firstColorRandom = getFirstColorRandom(ref bitmap, System.Drawing.ColorTranslator.FromHtml("#FFFFFF"));
            // Anything other than exactly six values from the helper ends the search at once with
            // an empty list, before the bitmap is locked.
            if (firstColorRandom.Count != 6)
            {
                return new List<RangeStruct>();
            }
            // Keeps the largest of the six values. Because maxFirstColor starts at 0, startY can
            // never be negative.
            int maxFirstColor = 0;
            foreach (int value in firstColorRandom)
            {
                if (value > maxFirstColor)
                {
                    maxFirstColor = value;
                }
            }
            // After this step firstColorFromCenter always equals maxFirstColor, whatever the
            // center search returned.
            if (firstColorFromCenter != maxFirstColor)
            {
                firstColorFromCenter = maxFirstColor;
            }
            // The data is locked as Format24bppRgb, so each pixel is read as three bytes whatever
            // the bitmap's own format. UnlockBits in the finally block must run before the bitmap
            // is used again.
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int[] arrX = new int[bitmap.Width];
            int[] arrY = new int[bitmap.Height];
            List<Range> xRanges = new List<Range>();
            Range xr = new Range(0, 0);
            // A column or row joins a run only when at least 7 matching pixels were counted in it.
            double threshold = 7.0;
            int startIndex = -1;
            int previousValue = -1;
            // Both bounds are inclusive and truncated. For a 1366x768 bitmap, endX is 683 and endY
            // is 384, so only the upper-left quarter below startY is counted. If startY is above
            // endY, nothing is counted.
            int endX = (int)((double)bitmap.Width * 0.5);
            int startY = firstColorFromCenter;
            int endY = (int)((double)bitmap.Height * 0.5);
            try
            {
                IntPtr ptrFirstPixel = bitmapData.Scan0;
                LogIfDebugPrint("getRange start unsafe");
                byte* pixelPointer = (byte*)(void*)ptrFirstPixel;
                byte* rowPointer = pixelPointer;
                System.Drawing.Color targetColor = color;
                byte targetG = targetColor.G;
                byte targetB = targetColor.B;
                byte targetR = targetColor.R;
                // First pass: only arrX is filled here. arrY waits for the column range, which is
                // chosen from this pass.
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // In a 24bpp buffer each pixel is stored in blue, green, red order, which
                        // is why B is read first.
                        byte valueB = *(pixelPointer++);
                        byte valueG = *(pixelPointer++);
                        byte valueR = *(pixelPointer++);
                        // A pixel matches only when every channel differs from the target by
                        // strictly less than fixedBetweenValue. With the default of 5, a
                        // difference of 4 matches and a difference of 5 does not.
                        if (x <= endX && y >= startY && y <= endY && Math.Abs(valueR - targetR) < fixedBetweenValue && Math.Abs(targetB - valueB) < fixedBetweenValue && Math.Abs(targetG - valueG) < fixedBetweenValue)
                        {
                            arrX[x]++;
                        }
                    }
                    // Rows can be padded, so the next row starts at the previous row start plus
                    // Stride, not where the pixel pointer stopped.
                    rowPointer += bitmapData.Stride;
                    pixelPointer = rowPointer;
                }
                // Builds runs of consecutive columns whose counts reach the threshold. For counts
                // 0,8,9,3,7,7,0 with a threshold of 7, the loop yields Range(1,2) and Range(4,5).
                for (int i = 0; i < arrX.Length; i++)
                {
                    if ((double)arrX[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        xRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }
                // A run still open when the array ends reaches the last column, so it is closed
                // here. Without this step it would be lost.
                if (startIndex != -1)
                {
                    xRanges.Add(new Range(startIndex, previousValue));
                }
                // Picks the longest column run whose length() is over 30. On equal lengths the
                // earlier run is kept. If no run qualifies, xr stays Range(0,0).
                int maxLengthX = 0;
                foreach (Range range in xRanges)
                {
                    if (range.length() > 30 && maxLengthX < range.length())
                    {
                        xr = range;
                        maxLengthX = range.length();
                    }
                }
                // Second pass over the same locked buffer, starting again from Scan0. The buffer
                // is still valid because it is unlocked only in the finally block.
                byte* secondPixelPointer = (byte*)(void*)ptrFirstPixel;
                byte* secondRowPointer = secondPixelPointer;
                System.Drawing.Color secondColor = color;
                byte secondG = secondColor.G;
                byte secondB = secondColor.B;
                byte secondR = secondColor.R;
                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        byte pixelB = *(secondPixelPointer++);
                        byte pixelG = *(secondPixelPointer++);
                        byte pixelR = *(secondPixelPointer++);
                        // Only columns inside the chosen xr count toward each row. If xr stayed
                        // Range(0,0), only column 0 is counted, so no row can reach 7 matches and
                        // yr also stays Range(0,0).
                        if (col >= xr.StartIndex && col <= xr.EndIndex && row >= startY && row <= endY && Math.Abs(pixelR - secondR) < fixedBetweenValue && Math.Abs(secondB - pixelB) < fixedBetweenValue && Math.Abs(secondG - pixelG) < fixedBetweenValue)
                        {
                            arrY[row]++;
                        }
                    }
                    secondRowPointer += bitmapData.Stride;
                    secondPixelPointer = secondRowPointer;
                }
            }
            finally
            {
                // Runs even if the pixel loops throw. The exception still propagates, because this
                // try has no catch.
                bitmap.UnlockBits(bitmapData);
            }
            LogIfDebugPrint("getRange unlock unsafe bits");
            // Only the run building and result assembly are guarded. Any exception here is logged
            // and turns into an empty list.
            try
            {
                List<Range> yRanges = new List<Range>();
                startIndex = -1;
                previousValue = -1;
                for (int i = 0; i < arrY.Length; i++)
                {
                    if ((double)arrY[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        yRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }
                if (startIndex != -1)
                {
                    yRanges.Add(new Range(startIndex, previousValue));
                }
                Range yr = new Range(0, 0);
                int maxLengthY = 0;
                // Because of the break, and because maxLengthY starts at 0, this takes the first
                // row run longer than 30, not the longest one.
                foreach (Range range in yRanges)
                {
                    if (range.length() > 30 && maxLengthY < range.length())
                    {
                        yr = range;
                        maxLengthY = range.length();
                        break;
                    }
                }
                // In single mode, the chosen pair is returned even when it is still the Range(0,0)
                // placeholders.
                if (needOnly)
                {
                    LogIfDebugPrint("getRange complete one xr:" + xr.ToString() + " yr:" + yr.ToString());
                    return new List<RangeStruct> { new RangeStruct(xr, yr) };
                }
                // In multiple mode, every column run found in the first pass is returned,
                // including runs of 30 or fewer. Each is paired with the same yr.
                List<RangeStruct> resultRanges = new List<RangeStruct>();
                foreach (Range range in xRanges)
                {
                    resultRanges.Add(new RangeStruct(range, yr));
                }
                LogIfDebugPrint($"getRange complete miltiple {resultRanges.Count}");
                return resultRanges;
            }
            catch (Exception ex)
            {
                // The exception is only logged. Control falls through to the empty-list return
                // below.
                LogIfDebugPrint("getRange exception: " + ex.ToString());
            }
            return new List<RangeStruct>();
        }

        /// <summary>
        /// Works like getRangeOZONTresh, but matches against a list of colors through the array
        /// helpers, with 5 instead of 40 as the last helper argument. The needOnly flag only
        /// appears in the log line.
        /// </summary>
        private List<RangeStruct> getRangeOZONTreshNew(Bitmap bitmap, List<System.Drawing.Color> colorList, bool needOnly = true, double minimalFieldMod = 0.5)
        {
            LogIfDebugPrint($"getRangeWBDesktopTresh start w:{bitmap.Width} h:{bitmap.Height} need only {needOnly}");

            // Rows are searched over the full height, from 0 to bitmap.Height. An empty result
            // ends the search with an empty list.
            var listRangeY = getListRangeYColorArray(ref bitmap, colorList, 1, 5, 0, bitmap.Height);
            if (listRangeY.Count == 0)
            {
                // Если не найдено подходящих диапазонов
                return new List<RangeStruct>();
            }

            Range selectedRangeY = null;
            // Starting at int.MinValue means the first range is always taken. The strict
            // comparison keeps the earliest of equally long ranges.
            int maxLength = int.MinValue;

            // Найдём наибольший диапазон
            foreach (var range in listRangeY)
            {
                int length = range.length();
                if (length > maxLength)
                {
                    maxLength = length;
                    selectedRangeY = range;
                }
            }

            // X ranges are searched only within the selected Y range. An empty result again gives
            // an empty list rather than a placeholder pair.
            var listRangeX = getListRangeXColorArray(ref bitmap, colorList, selectedRangeY, 1, 5);
            if (listRangeX.Count == 0)
            {
                // Если не найдено подходящих диапазонов
                return new List<RangeStruct>();
            }

            // Each X range is widened with expand(1) before pairing. The Y range is not widened in
            // this method.
            for (int i = 0; i < listRangeX.Count; i++)
            {
                listRangeX[i].expand(1);
            }

            var listRangeStruct = new List<RangeStruct>();
            // Produces one RangeStruct per X range, all sharing the same selectedRangeY object.
            for (int i = 0; i < listRangeX.Count; i++)
            {
                listRangeStruct.Add(new RangeStruct(listRangeX[i], selectedRangeY));
            }

            // Возвращаем структуру RangeStruct, чтобы соответствовать типу данных
            return listRangeStruct;
        }


        /// <summary>
        /// Single-color version of the method above. It passes 40 where the list version passes 5
        /// as the last argument to both helpers, and it covers the full bitmap height.
        /// </summary>
        private List<RangeStruct> getRangeOZONTresh(Bitmap bitmap, System.Drawing.Color color, bool needOnly = true, double minimalFieldMod = 0.5)
        {
            LogIfDebugPrint($"getRangeWBDesktopTresh start w:{bitmap.Width} h:{bitmap.Height} need only {needOnly}");

            // No Y range means no field, so an empty list is returned before any X search.
            var listRangeY = getListRangeYColor(ref bitmap, color, 1, 40, 0, bitmap.Height);
            if (listRangeY.Count == 0)
            {
                // Если не найдено подходящих диапазонов
                return new List<RangeStruct>();
            }

            Range selectedRangeY = null;
            int maxLength = int.MinValue;

            // Найдём наибольший диапазон
            foreach (var range in listRangeY)
            {
                int length = range.length();
                if (length > maxLength)
                {
                    maxLength = length;
                    selectedRangeY = range;
                }
            }

            // X search restricted to the longest Y range. Each result is expanded by one before it
            // is paired.
            var listRangeX = getListRangeXColor(ref bitmap, color, selectedRangeY, 1, 40);
            if(listRangeX.Count == 0)
            {
                // Если не найдено подходящих диапазонов
                return new List<RangeStruct>();
            }
            
            for (int i = 0; i < listRangeX.Count; i++)
            {
                listRangeX[i].expand(1);
            }

            var listRangeStruct = new List<RangeStruct>();
            for (int i = 0; i < listRangeX.Count; i++)
            {
                listRangeStruct.Add(new RangeStruct(listRangeX[i], selectedRangeY));
            }

            // Возвращаем структуру RangeStruct, чтобы соответствовать типу данных
            return listRangeStruct;
        }

        /// <summary>
        /// Finds the row band with getListRangeYColorNegative against the fixed color #EFF1F4, not
        /// against the color argument. X ranges inside that band are then searched with the
        /// caller's color.
        /// </summary>
        private List<RangeStruct> getRangeWBDesktopTresh(Bitmap bitmap, System.Drawing.Color color, bool needOnly = true, double minimalFieldMod = 0.5)
        {
            LogIfDebugPrint($"getRangeWBDesktopTresh start w:{bitmap.Width} h:{bitmap.Height} need only {needOnly}");

            // Unlike the OZON methods, no row bounds are passed here.
            var listRangeY = getListRangeYColorNegative(ref bitmap, System.Drawing.ColorTranslator.FromHtml("#EFF1F4"), 1, 5);
            if (listRangeY.Count == 0)
            {
                // Если не найдено подходящих диапазонов
                return new List<RangeStruct>();
            }

            Range selectedRangeY = null;
            int maxLength = int.MinValue;

            // Найдём наибольший диапазон
            foreach (var range in listRangeY)
            {
                int length = range.length();
                if (length > maxLength)
                {
                    maxLength = length;
                    selectedRangeY = range;
                }
            }

            // Uses 5 as the last helper argument, like the list-based OZON method. An empty result
            // gives an empty list.
            var listRangeX = getListRangeXColor(ref bitmap, color, selectedRangeY, 1, 5);
            if (listRangeX.Count == 0)
            {
                // Если не найдено подходящих диапазонов
                return new List<RangeStruct>();
            }
            for (int i = 0; i < listRangeX.Count; i++)
            {
                listRangeX[i].expand(1);
            }
            // Only this method also widens the Y range. Because the same object is passed to every
            // RangeStruct below, every result gets the widened Y range.
            selectedRangeY.expand(1);
            var listRangeStruct = new List<RangeStruct>();
            for (int i = 0; i < listRangeX.Count; i++)
            {
                listRangeStruct.Add(new RangeStruct(listRangeX[i], selectedRangeY));
            }

            // Возвращаем структуру RangeStruct, чтобы соответствовать типу данных
            return listRangeStruct;
        }
        /// <summary>
        /// Like getRange, but only rows between 10% and 90% of the height are counted. It uses the
        /// class-level fixedBetweenValue tolerance.
        /// </summary>
        private unsafe List<RangeStruct> getRangeNPOS(Bitmap bitmap, System.Drawing.Color color, bool needOnly = true)
        {
            LogIfDebugPrint($"getRange start w:{bitmap.Width} h:{bitmap.Height} need only {needOnly}");
            int width = bitmap.Width;
            int height = bitmap.Height;
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int[] arrX = new int[bitmap.Width];
            int[] arrY = new int[bitmap.Height];
            // For a height of 1000, rows 100 to 900 inclusive are counted. Rows outside this band
            // keep a count of 0 in arrY and can never start a run.
            int startY = (int)((double)height * 0.1);
            int endY = (int)((double)height * 0.9);
            try
            {
                IntPtr ptrFirstPixel = bitmapData.Scan0;
                LogIfDebugPrint("getRange start unsafe");
                byte* pixelPointer = (byte*)(void*)ptrFirstPixel;
                byte* rowPointer = pixelPointer;
                System.Drawing.Color targetColor = color;
                byte targetG = targetColor.G;
                byte targetB = targetColor.B;
                byte targetR = targetColor.R;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte valueB = *(pixelPointer++);
                        byte valueG = *(pixelPointer++);
                        byte valueR = *(pixelPointer++);
                        // A matching pixel adds one to its column count and one to its row count.
                        // The two arrays are built in a single pass.
                        if (y >= startY && y <= endY && Math.Abs(valueR - targetR) < fixedBetweenValue && Math.Abs(targetB - valueB) < fixedBetweenValue && Math.Abs(targetG - valueG) < fixedBetweenValue)
                        {
                            arrX[x]++;
                            arrY[y]++;
                        }
                    }
                    rowPointer += bitmapData.Stride;
                    pixelPointer = rowPointer;
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
            LogIfDebugPrint("getRange unlock unsafe bits");
            try
            {
                // The threshold is fixed at 7 matches. It is stored as a double, so the counts are
                // cast before the comparison.
                double threshold = 7.0;
                List<Range> xRanges = new List<Range>();
                List<Range> yRanges = new List<Range>();
                int startIndex = -1;
                int previousValue = -1;
                for (int i = 0; i < arrX.Length; i++)
                {
                    if ((double)arrX[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        xRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }
                if (startIndex != -1)
                {
                    xRanges.Add(new Range(startIndex, previousValue));
                }
                startIndex = -1;
                previousValue = -1;
                for (int i = 0; i < arrY.Length; i++)
                {
                    if ((double)arrY[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        yRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }
                if (startIndex != -1)
                {
                    yRanges.Add(new Range(startIndex, previousValue));
                }
                Range xr = new Range(0, 0);
                Range yr = new Range(0, 0);
                int maxLength = 0;
                // Takes the first column run longer than 30, not the longest. A wide run found
                // later is ignored in single mode.
                foreach (Range range in xRanges)
                {
                    if (range.length() > 30)
                    {
                        xr = range;
                        maxLength = range.length();
                        break;
                    }
                }
                maxLength = 0;
                // With maxLength at 0 and the break, this also takes the first row run longer than
                // 30.
                foreach (Range range in yRanges)
                {
                    if (range.length() > 30 && maxLength < range.length())
                    {
                        yr = range;
                        maxLength = range.length();
                        break;
                    }
                }
                // When no run qualifies, the single result pairs Range(0,0) with Range(0,0), not
                // an empty list.
                if (needOnly)
                {
                    LogIfDebugPrint("getRange complete one xr:" + xr.ToString() + " yr:" + yr.ToString());
                    return new List<RangeStruct> { new RangeStruct(xr, yr) };
                }
                List<RangeStruct> resultRanges = new List<RangeStruct>();
                foreach (Range range in xRanges)
                {
                    resultRanges.Add(new RangeStruct(range, yr));
                }
                LogIfDebugPrint($"getRange complete miltiple {resultRanges.Count}");
                return resultRanges;
            }
            catch (Exception ex)
            {
                LogIfDebugPrint("getRange exception: " + ex.ToString());
            }
            return new List<RangeStruct>();
        }

        /// <summary>
        /// Counts matching pixels over the whole bitmap into column and row arrays. It returns the
        /// first column run and the first row run longer than 30, or every column run paired with
        /// that row run.
        /// </summary>
        private unsafe List<RangeStruct> getRange(Bitmap bitmap, System.Drawing.Color color, bool needOnly = true)
        {
            LogIfDebugPrint($"getRange start w:{bitmap.Width} h:{bitmap.Height} need only {needOnly}");
            int width = bitmap.Width;
            int height = bitmap.Height;
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int[] arrX = new int[bitmap.Width];
            int[] arrY = new int[bitmap.Height];
            try
            {
                IntPtr ptrFirstPixel = bitmapData.Scan0;
                LogIfDebugPrint("getRange start unsafe");
                byte* pixelPointer = (byte*)(void*)ptrFirstPixel;
                byte* rowPointer = pixelPointer;
                System.Drawing.Color targetColor = color;
                byte targetG = targetColor.G;
                byte targetB = targetColor.B;
                byte targetR = targetColor.R;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte valueB = *(pixelPointer++);
                        byte valueG = *(pixelPointer++);
                        byte valueR = *(pixelPointer++);
                        // No area limits apply. Every pixel within the class-level
                        // fixedBetweenValue tolerance counts toward both arrays.
                        if (Math.Abs(valueR - targetR) < fixedBetweenValue && Math.Abs(targetB - valueB) < fixedBetweenValue && Math.Abs(targetG - valueG) < fixedBetweenValue)
                        {
                            arrX[x]++;
                            arrY[y]++;
                        }
                    }
                    rowPointer += bitmapData.Stride;
                    pixelPointer = rowPointer;
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
            LogIfDebugPrint("getRange unlock unsafe bits");
            try
            {
                // Same run building as the other histogram methods: counts of 7 or more extend a
                // run, and the first lower count closes it.
                double threshold = 7.0;
                List<Range> xRanges = new List<Range>();
                List<Range> yRanges = new List<Range>();
                int startIndex = -1;
                int previousValue = -1;
                for (int i = 0; i < arrX.Length; i++)
                {
                    if ((double)arrX[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        xRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }
                if (startIndex != -1)
                {
                    xRanges.Add(new Range(startIndex, previousValue));
                }
                startIndex = -1;
                previousValue = -1;
                for (int i = 0; i < arrY.Length; i++)
                {
                    if ((double)arrY[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        yRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }
                if (startIndex != -1)
                {
                    yRanges.Add(new Range(startIndex, previousValue));
                }
                Range xr = new Range(0, 0);
                Range yr = new Range(0, 0);
                int maxLength = 0;
                // First qualifying column run wins. maxLength is assigned but does not change
                // which run is chosen.
                foreach (Range range in xRanges)
                {
                    if (range.length() > 30)
                    {
                        xr = range;
                        maxLength = range.length();
                        break;
                    }
                }
                maxLength = 0;
                foreach (Range range in yRanges)
                {
                    if (range.length() > 30 && maxLength < range.length())
                    {
                        yr = range;
                        maxLength = range.length();
                        break;
                    }
                }
                if (needOnly)
                {
                    LogIfDebugPrint("getRange complete one xr:" + xr.ToString() + " yr:" + yr.ToString());
                    return new List<RangeStruct> { new RangeStruct(xr, yr) };
                }
                List<RangeStruct> resultRanges = new List<RangeStruct>();
                foreach (Range range in xRanges)
                {
                    resultRanges.Add(new RangeStruct(range, yr));
                }
                LogIfDebugPrint($"getRange complete miltiple {resultRanges.Count}");
                return resultRanges;
            }
            catch (Exception ex)
            {
                LogIfDebugPrint("getRange exception: " + ex.ToString());
            }
            return new List<RangeStruct>();
        }

        /// <summary>
        /// Generalised histogram search with an adjustable threshold and tolerance. A window given
        /// as fractions of width and height limits which pixels count. The defaults cover the whole
        /// image with a threshold of 7 and a tolerance of 5.
        /// </summary>
        private unsafe List<RangeStruct> getRangeNew(Bitmap bitmap, System.Drawing.Color color, bool needOnly = true, int threshold = 7, double minYPercent = 0.0, double maxYPercent = 1.0, double minXPercent = 0.0, double maxXPercent = 1.0, int fixedBetweenValue = 5)
        {
            LogIfDebugPrint($"getRange start w:{bitmap.Width} h:{bitmap.Height} need only {needOnly}");

            int width = bitmap.Width;
            int height = bitmap.Height;
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

            int[] arrX = new int[bitmap.Width];
            int[] arrY = new int[bitmap.Height];

            // Получаем границу пикселей, которые будут проверяться, с учётом процентов
            int startX = (int)(width * minXPercent);
            // Bounds are truncated and inclusive. For width 1000 with minXPercent 0.2 and
            // maxXPercent 0.5, columns 200 to 500 are counted.
            int endX = (int)(width * maxXPercent);
            int startY = (int)(height * minYPercent);
            int endY = (int)(height * maxYPercent);

            try
            {
                IntPtr ptrFirstPixel = bitmapData.Scan0;
                LogIfDebugPrint("getRange start unsafe");

                byte* pointerToFirstPixel = (byte*)ptrFirstPixel;

                byte* currentRowPointer = pointerToFirstPixel;

                double G = (double)color.G;
                double B = (double)color.B;
                double R = (double)color.R;

                for (int y = 0; y < height; y++)
                {
                    // Пропускаем строки, не попадающие в заданный диапазон по вертикали
                    if (y < startY)
                    {
                        // Rows above the window are skipped by moving both pointers one stride
                        // down, so the next counted row still starts at the right byte.
                        currentRowPointer += bitmapData.Stride;
                        pointerToFirstPixel = currentRowPointer;
                        continue;
                    }
                    // Rows below the window stop the scan entirely. With maxYPercent 1.0, endY
                    // equals height, so every row up to the last is read.
                    if (y > endY)
                    {
                        break;
                    }

                    // The whole row is still read byte by byte even when only part of it lies in
                    // the X window. Pointer movement has to stay in step with x.
                    for (int x = 0; x < width; x++)
                    {
                        // The target channels are held as doubles here, so the tolerance test runs
                        // in floating point. Matching is still strictly less than
                        // fixedBetweenValue per channel.
                        byte valueB = *(pointerToFirstPixel++);
                        byte valueG = *(pointerToFirstPixel++);
                        byte valueR = *(pointerToFirstPixel++);

                        // Проверяем только пиксели, попадающие в указанные диапазоны X и Y
                        if (x >= startX && x <= endX &&
                            Math.Abs(valueR - R) < fixedBetweenValue && Math.Abs(B - valueB) < fixedBetweenValue && Math.Abs(G - valueG) < fixedBetweenValue)
                        {
                            // Если совпадение, увеличиваем соответствующую точку
                            arrX[x]++;
                            arrY[y]++;
                        }
                    }

                    // Перемещаемся на следующую строку
                    currentRowPointer += bitmapData.Stride;
                    pointerToFirstPixel = currentRowPointer;
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }

            LogIfDebugPrint("getRange unlock unsafe bits");

            try
            {
                List<Range> xRanges = new List<Range>();
                List<Range> yRanges = new List<Range>();

                int startIndex = -1;
                int previousValue = -1;

                // Проходим по массиву arrX и находим диапазоны значений >= threshold
                for (int i = 0; i < arrX.Length; i++)
                {
                    // Compares whole counts against the int threshold parameter. With a threshold
                    // of 1, any single matching pixel starts or extends a run.
                    if (arrX[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        xRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }

                // Проверяем, есть ли незакрытый диапазон
                if (startIndex != -1)
                {
                    xRanges.Add(new Range(startIndex, previousValue));
                }

                startIndex = -1;
                previousValue = -1;

                // Проходим по массиву arrY и находим диапазоны значений >= threshold
                for (int i = 0; i < arrY.Length; i++)
                {
                    if (arrY[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        yRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }

                // Проверяем, есть ли незакрытый диапазон для yRanges
                if (startIndex != -1)
                {
                    yRanges.Add(new Range(startIndex, previousValue));
                }

                // Выбираем первые достаточно длинные диапазоны для X и Y
                Range xr = new Range(0, 0);
                Range yr = new Range(0, 0);

                int maxLength = 0;

                // Найти первый диапазон по X длиннее 30
                foreach (Range range in xRanges)
                {
                    // Takes the first column run whose length() is over 30, whatever threshold was
                    // passed in.
                    if (range.length() > 30)
                    {
                        xr = range;
                        maxLength = range.length();
                        break;
                    }
                }

                // Найти первый диапазон по Y длиннее 30
                maxLength = 0;
                foreach (Range range in yRanges)
                {
                    // Takes the first row run longer than 30. The break ends the loop at the first
                    // match.
                    if (range.length() > 30 && maxLength < range.length())
                    {
                        yr = range;
                        maxLength = range.length();
                        break;
                    }
                }

                if (needOnly)
                {
                    LogIfDebugPrint("getRange complete one xr:" + xr.ToString() + " yr:" + yr.ToString());
                    return new List<RangeStruct> { new RangeStruct(xr, yr) };
                }

                // Если needOnly == false, верните все найденные диапазоны
                var resultRanges = new List<RangeStruct>();
                // In multiple mode, all column runs are returned, paired with the single yr, which
                // may still be Range(0,0).
                foreach (var range in xRanges)
                {
                    resultRanges.Add(new RangeStruct(range, yr));
                }
                LogIfDebugPrint($"getRange complete miltiple {resultRanges.Count}");
                return resultRanges;
            }
            catch (Exception ex)
            {
                LogIfDebugPrint("getRange exception: " + ex.ToString());
            }
            return new List<RangeStruct>();
        }

        /// <summary>
        /// Same histogram search as getRange, but only pixels in the right half of the image count.
        /// It uses the class-level fixedBetweenValue tolerance.
        /// </summary>
        private unsafe List<RangeStruct> getRangeWildberriesHalfScreen(Bitmap bitmap, System.Drawing.Color color, bool needOnly = true)
        {
            LogIfDebugPrint($"getRange start w:{bitmap.Width} h:{bitmap.Height} need only {needOnly}");
            int width = bitmap.Width;
            int height = bitmap.Height;
            BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int[] arrX = new int[bitmap.Width];
            int[] arrY = new int[bitmap.Height];


            // Truncated half width. For width 1921, columns 960 and beyond are counted, so column
            // runs can only start at or after that index.
            int startX = (int)((double)bitmap.Width * 0.5);
            try
            {
                IntPtr ptrFirstPixel = bitmapData.Scan0;
                LogIfDebugPrint("getRange start unsafe");

                byte* pointerToFirstPixel = (byte*)ptrFirstPixel;

                byte* currentRowPointer = pointerToFirstPixel;

                double G = (double)color.G;
                double B = (double)color.B;
                double R = (double)color.R;

                for (int i = 0; i < height; i++)
                {
                    for (int j = 0; j < width; j++)
                    {
                        byte valueB = *(pointerToFirstPixel++);
                        byte valueG = *(pointerToFirstPixel++);
                        byte valueR = *(pointerToFirstPixel++);

                        // Rows are not limited. A row is counted only from its pixels in the right
                        // half.
                        if (j >= startX && Math.Abs(valueR - R) < fixedBetweenValue && Math.Abs(B - valueB) < fixedBetweenValue && Math.Abs(G - valueG) < fixedBetweenValue)
                        {
                            arrX[j]++;
                            arrY[i]++;
                        }
                    }
                    currentRowPointer += bitmapData.Stride;
                    pointerToFirstPixel = currentRowPointer;
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }

            LogIfDebugPrint("getRange unlock unsafe bits");
            try
            {
                // Fixed threshold of 7 matches per column or row to be part of a run.
                double threshold = 7; // Установите желаемый порог

                List<Range> xRanges = new List<Range>();
                List<Range> yRanges = new List<Range>();

                int startIndex = -1;
                int previousValue = -1;

                // Проходим по массиву arrX и находим диапазоны значений >= threshold
                for (int i = 0; i < arrX.Length; i++)
                {
                    if (arrX[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        xRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }

                // Проверяем, есть ли незакрытый диапазон
                if (startIndex != -1)
                {
                    xRanges.Add(new Range(startIndex, previousValue));
                }

                startIndex = -1;
                previousValue = -1;

                // Проходим по массиву arrY и находим диапазоны значений >= threshold
                for (int i = 0; i < arrY.Length; i++)
                {
                    if (arrY[i] >= threshold)
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                        previousValue = i;
                    }
                    else if (startIndex != -1)
                    {
                        yRanges.Add(new Range(startIndex, previousValue));
                        startIndex = -1;
                        previousValue = -1;
                    }
                }

                // Проверяем, есть ли незакрытый диапазон для yRanges
                if (startIndex != -1)
                {
                    yRanges.Add(new Range(startIndex, previousValue));
                }

                // Выбираем первые достаточно длинные диапазоны для X и Y
                Range xr = new Range(0, 0);
                Range yr = new Range(0, 0);

                int maxLength = 0;

                // Найти первый диапазон по X длиннее 30
                foreach (Range range in xRanges)
                {
                    // First column run longer than 30 is taken. Later runs are ignored in single
                    // mode.
                    if (range.length() > 30)
                    {
                        xr = range;
                        maxLength = range.length();
                        break;
                    }
                }

                // Найти первый диапазон по Y длиннее 30
                maxLength = 0;
                foreach (Range range in yRanges)
                {
                    if (range.length() > 30 && maxLength < range.length())
                    {
                        yr = range;
                        maxLength = range.length();
                        break;
                    }
                }

                if (needOnly)
                {
                    LogIfDebugPrint("getRange complete one xr:" + xr.ToString() + " yr:" + yr.ToString());

                    return new List<RangeStruct> { new RangeStruct(xr, yr) };
                }

                // Если needOnly == false, верните все найденные диапазоны
                var resultRanges = new List<RangeStruct>();
                // Every column run, short ones included, becomes a result with the shared row
                // range.
                foreach (var range in xRanges)
                {
                    resultRanges.Add(new RangeStruct(range, yr));
                }
                LogIfDebugPrint($"getRange complete miltiple {resultRanges.Count}");

                return resultRanges;
            }
            catch (Exception ex)
            {
                LogIfDebugPrint("getRange exception: " + ex.ToString());
            }

            return new List<RangeStruct>();
        }
        /// <summary>
        /// Returns the Euclidean distance between two pixels given as pointers into 24bpp data.
        /// Each pointer must address three readable bytes in blue, green, red order.
        /// </summary>
        private unsafe double CalculateRGBColorDistance(byte* color1, byte* color2)
        {
            // Offset 2 is red, 1 is green and 0 is blue, matching the byte order read in the pixel
            // loops above.
            int diffR = color2[2] - color1[2];
            int diffG = color2[1] - color1[1];
            int diffB = color2[0] - color1[0];

            // The result runs from 0 for identical pixels to about 441.67 for black against white,
            // since each channel differs by at most 255.
            return Math.Sqrt(diffR * diffR + diffG * diffG + diffB * diffB);
        }
    }
}
