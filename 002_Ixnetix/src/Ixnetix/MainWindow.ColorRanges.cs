/*
 * Samples pixel colors at chosen points, and finds bands of rows or columns where a color appears,
 * in bitmaps locked as 24-bit pixel data. Most methods count matching pixels per row or per column
 * and join consecutive indexes whose count reaches a threshold into Range values, dropping short
 * runs. getColorRandomProduct instead returns the colors found at points on two diagonals of a
 * given field. Every method locks the whole bitmap, walks it row by row through Stride, unlocks
 * it, and returns an empty collection if any exception occurs. The methods keep no state between
 * calls; they share only the default tolerance constant.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Ixnetix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Default per-channel tolerance for the color matchers. A pixel matches only when red,
        /// green and blue each differ from the target by less than this, so 5 accepts differences
        /// of 0 to 4. Each method takes it as an optional parameter of the same name, which hides
        /// this constant inside the method.
        /// </summary>
        private const int fixedBetweenValue = 5;
        /// <summary>
        /// Builds a set of points on the two diagonals of the field rectangle, shifted down by one
        /// and a half field heights, then reads the colors at those points and returns them keyed
        /// by position. Only points below the caption band and above half the bitmap height can be
        /// returned. Points outside that band or outside the bitmap are left out, and any exception
        /// yields an empty dictionary.
        /// </summary>
        public unsafe Dictionary<System.Drawing.Point, System.Drawing.Color> getColorRandomProduct(ref System.Drawing.Bitmap bitmap, RangeStruct field)
        {
            try
            {
                int w = bitmap.Width;
                int h = bitmap.Height;
                // Format24bppRgb makes GDI+ expose three bytes per pixel in blue, green, red
                // order, whatever the bitmap's own format. Every pixel loop below reads exactly
                // three bytes in that order.
                System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Rows 0 through int_Caption inclusive are skipped below. With a caption height of
                // 23 this value is 43, so rows 0 to 43 are never sampled.
                int int_Caption = System.Windows.Forms.SystemInformation.CaptionHeight + 20;
                IntPtr ptrFirstPixel = bmpData.Scan0;
                // Scanning stops at this row, so only the upper half is sampled. For a height of
                // 600, rows 300 and below are never read.
                int gradHeight = (int)(bitmap.Height * 0.5);
                HashSet<int> pointSet = new HashSet<int>();
                int startX = field.x.StartIndex;
                int lengthX = field.x.length();
                int startY = field.y.StartIndex;
                int lengthY = field.y.length();
                // Moves the diagonals below the field itself. For a field starting at row 50 with
                // length 40, offsetY is 60, and the first point lands on row 50 + 4 + 60 = 114.
                int offsetY = (int)(lengthY * 1.5);
                // Each point is packed into one int as x + y * rowKeyFactor. Keys stay unique only while x
                // is below rowKeyFactor, and y * rowKeyFactor fits in an int only for y up to 2147.
                int rowKeyFactor = 1000000;
                // Adds points on the diagonal from top-left to bottom-right of the field. Both
                // fractions start at 0.1 and grow by their steps while the x fraction stays at or
                // below 0.9. With steps of 0.1 they run through tenths. Repeated floating addition
                // lands just under 0.9 on the last step, so that step is still kept.
                void AddPoints(double stepX, double stepY)
                {
                    for (double currentgradX = 0.1, currentgradY = 0.1; 
                        currentgradX <= 0.9; 
                        currentgradX += stepX, currentgradY += stepY)
                    {
                        // Trace: with startX 100, lengthX 200 and fraction 0.1, x = (int)(100 +
                        // 20) = 120. With y of 114 the key is 120 + 114 * 1000000 = 114000120.
                        // Truncation by the cast can map neighbouring fractions to the same pixel.
                        int x = (int)(startX + (lengthX * currentgradX));
                        int y = (int)(startY + (lengthY * currentgradY) + offsetY);
                        int v = x + y * rowKeyFactor;
                        pointSet.Add(v);
                    }
                }
                // Mirror of AddPoints for the other diagonal. The x fraction falls from 0.9 while
                // the y fraction rises from 0.1, so the points run from top-right to bottom-left.
                void AddPointsNegative(double stepX, double stepY)
                {
                    for (double currentgradX = 0.9, currentgradY = 0.1;
                        currentgradX >= 0.1;
                        currentgradX -= stepX, currentgradY += stepY)
                    {
                        int x = (int)(startX + (lengthX * currentgradX));
                        int y = (int)(startY + (lengthY * currentgradY) + offsetY);
                        int v = x + y * rowKeyFactor;
                        pointSet.Add(v);
                    }
                }
                // Near the middle, where the two diagonals cross, both calls may produce the same
                // key, and the set keeps only one copy. Points whose column is at or past the
                // bitmap width, or whose row lies outside the scanned band, are never matched and
                // simply produce no entry.
                AddPointsNegative(0.1, 0.1);
                AddPoints(0.1, 0.1);

                // Keyed by position, so each sampled point appears once with the color read there.
                Dictionary<System.Drawing.Point, System.Drawing.Color> sampledColors = new Dictionary<System.Drawing.Point, System.Drawing.Color>();

                // start walks pixel by pixel, while rowStart always holds the start of the current
                // row. Each row therefore begins Stride bytes after the previous one, and the
                // padding at row ends is never read as pixels.
                byte* start = (byte*)ptrFirstPixel.ToPointer();
                byte* rowStart = start;
                for (int y = 0; y < h; ++y)
                {
                    // Skipped rows must still advance rowStart by a full Stride. Otherwise the
                    // next row would be read from the wrong offset, because rows can carry padding
                    // beyond three bytes per pixel.
                    if (y <= int_Caption)
                    {
                        rowStart += bmpData.Stride;
                        start = rowStart;
                        continue;
                    }
                    // break rather than continue, because y only grows and no later row can be
                    // above gradHeight.
                    if (y >= gradHeight)
                    {
                        break;
                    }
                    for (int x = 0; x < w; ++x)
                    {
                        // All three bytes are read for every pixel, wanted or not, so that start
                        // advances by exactly three per column.
                        byte blue = *start++;
                        byte green = *start++;
                        byte red = *start++;
                        // The lookup packs x and y the same way AddPoints did, so a point is found
                        // only when its column and row are both reached by these loops.
                        if (pointSet.Contains(x + y * rowKeyFactor))
                        {
                            // FromArgb with three arguments gives an opaque color, built from the
                            // bytes read in blue, green, red order.
                            sampledColors[new System.Drawing.Point(x, y)] = System.Drawing.Color.FromArgb(red, green, blue);
                            pointSet.Remove(x + y * w);
                        }
                    }
                    rowStart += bmpData.Stride;
                    start = rowStart;
                }
                bitmap.UnlockBits(bmpData);
                return sampledColors;
            }
            catch (Exception)
            {
            }
            // Any exception, including one from LockBits, ends up here. Callers get an empty
            // dictionary and cannot tell a failure from a run that found no points.
            return new Dictionary<System.Drawing.Point, System.Drawing.Color>();
        }
        /// <summary>
        /// Finds horizontal bands of rows that contain the color. For each row it counts matching
        /// pixels inside a window given as fractions of width and height. Consecutive rows with at
        /// least threshold matches are joined into Range values, and only bands whose length() is
        /// above 5 are kept. The default fractions cover the whole bitmap.
        /// </summary>
        private unsafe List<Range> getListRangeYColorNew(ref System.Drawing.Bitmap bitmap, System.Drawing.Color color, double threshold = 7, float minYPercent = 0, float maxYPercent = 1, float minXPercent = 0, float maxXPercent = 1, int fixedBetweenValue = fixedBetweenValue)
        {
            try
            {
                // Блокируем битовый массив в память для изменения
                int w = bitmap.Width;
                int h = bitmap.Height;
                System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Узнаем начальное смещение битового массива в памяти
                IntPtr ptrFirstPixel = bmpData.Scan0;
                // Fractions become pixel bounds by truncation, and the checks below include both
                // ends. On a width of 1000, minXPercent 0.25 and maxXPercent 0.75 give columns 250
                // through 750.
                int gradStartX = (int)(w * minXPercent);
                int gradEndX = (int)(w * maxXPercent);
                int gradStartY = (int)(h * minYPercent);
                int gradEndY = (int)(h * maxYPercent);

                // One counter per row, so every y in the loop indexes within the array.
                int[] sumPositionArray = new int[bitmap.Height];
                unsafe
                {
                    byte* start = (byte*)ptrFirstPixel.ToPointer();
                    byte* rowStart = start;
                    byte colorG = color.G;
                    byte colorB = color.B;
                    byte colorR = color.R;
                    for (int y = 0; y < h; ++y)
                    {
                        for (int x = 0; x < w; ++x)
                        {
                            // The bytes are read before the window check, so start advances three
                            // per pixel whether or not the pixel is counted.
                            byte blue = *start++;
                            byte green = *start++;
                            byte red = *start++;
                            if (y >= gradStartY &&
                                y <= gradEndY &&
                                x >= gradStartX &&
                                x <= gradEndX)
                            {
                                // Each channel is tested strictly. For a target of (200, 100, 50)
                                // and tolerance 5, the pixel (204, 96, 54) counts, but (205, 100,
                                // 50) does not.
                                if (Math.Abs(red - colorR) < fixedBetweenValue &&
                                     Math.Abs(colorB - blue) < fixedBetweenValue &&
                                     Math.Abs(colorG - green) < fixedBetweenValue)
                                {
                                    sumPositionArray[y] += 1;
                                }
                            }
                        }
                        rowStart += bmpData.Stride;
                        start = rowStart;
                    }
                }

                bitmap.UnlockBits(bmpData);
                List<Range> rangeYData = new List<Range>();
                // -1 means no band is open. currentStartIndexY holds the first row of the open
                // band, and currentLastIndexY holds its latest qualifying row.
                int currentStartIndexY = -1;
                int currentLastIndexY = -1;
                // Trace with threshold 7 and row counts 0, 8, 9, 10, 2: row 1 opens a band, rows 2
                // and 3 extend it, and row 4 closes it as Range(1, 3).
                for (int i = 0; i < sumPositionArray.Length; i++)
                {
                    if (sumPositionArray[i] >= threshold)
                    {
                        if (currentStartIndexY == -1)
                        {
                            currentStartIndexY = i;
                        }
                        currentLastIndexY = i;
                    }
                    else if (currentStartIndexY != -1)
                    {
                        rangeYData.Add(new Range(currentStartIndexY, currentLastIndexY));
                        currentStartIndexY = -1;
                        currentLastIndexY = -1;
                    }
                }
                // A band that reaches the last row has no failing row after it to close it, so it
                // is added here.
                if (currentStartIndexY != -1)
                {
                    rangeYData.Add(new Range(currentStartIndexY, currentLastIndexY));
                }

                List<Range> tempDataY = new List<Range>();

                for (int i = 0; i < rangeYData.Count; i++)
                {
                    // Bands whose length() is 5 or less are dropped, which removes thin stripes
                    // such as single stray rows of the color.
                    if (rangeYData[i].length() <= 5)
                    {
                        continue;
                    }
                    tempDataY.Add(rangeYData[i]);
                }
                rangeYData = tempDataY;

                return rangeYData;
            }
            catch (Exception)
            {
            }
            // Reached only after an exception, so a failed scan looks the same as one that found
            // no bands.
            return new List<Range>();
        }
        /// <summary>
        /// Like getListRangeYColor, but a pixel counts when it is close to any color in colorList,
        /// and only columns from 10% to 90% of the width are inspected. Rows from minY to maxY
        /// inclusive are scanned. With the default maxY of 1 only rows 0 and 1 are scanned, so
        /// callers need to pass a real last row to cover more of the image.
        /// </summary>
        private unsafe List<Range> getListRangeYColorArray(ref System.Drawing.Bitmap bitmap, List<System.Drawing.Color> colorList, double threshold = 7, int fixedBetweenValue = fixedBetweenValue, int minY = 0, int maxY = 1)
        {
            try
            {
                // Блокируем битовый массив в память для изменения
                int w = bitmap.Width;
                int h = bitmap.Height;
                System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Узнаем начальное смещение битового массива в памяти
                IntPtr ptrFirstPixel = bmpData.Scan0;
                // Both bounds are inclusive: for a width of 1000 they give columns 100 through
                // 900.
                int gradStartX = (int)(w * 0.1);
                int gradEndX = (int)(w * 0.9);

                int[] sumPositionArray = new int[bitmap.Height];
                // The colors are converted once before the scan, so the per-pixel loop reads only
                // their R, G and B members. An empty colorList leaves every count at zero, and the
                // method then returns an empty list.
                Color32[] colors = new Color32[colorList.Count];
                for (int i = 0; i < colorList.Count; i++)
                {
                    colors[i] = new Color32(colorList[i]);
                }
                int length = colors.Length;
                unsafe
                {
                    byte* start = (byte*)ptrFirstPixel.ToPointer();
                    byte* rowStart = start;
                    for (int y = 0; y < h; ++y)
                    {
                        // Rows before minY still move the pointer by one Stride, so that row y is
                        // later read from its proper offset.
                        if (y < minY)
                        {
                            rowStart += bmpData.Stride;
                            start = rowStart;
                            continue;
                        }
                        // break because y only grows, so no later row can come back inside the
                        // band.
                        if (y > maxY)
                        {
                            break;
                        }
                        for (int x = 0; x < w; ++x)
                        {
                            byte blue = *start++;
                            byte green = *start++;
                            byte red = *start++;
                            // The column test comes after the three reads, so skipping a pixel
                            // still keeps start aligned on pixel boundaries.
                            if (x < gradStartX ||
                                x > gradEndX)
                            {
                                continue;
                            }
                            // The inner loop stops at the first matching color, so a pixel adds at
                            // most one to its row, however many listed colors it is close to.
                            for (int i = 0; i < length; i++)
                            {
                                if (Math.Abs(red - colors[i].R) < fixedBetweenValue &&
                                 Math.Abs(colors[i].B - blue) < fixedBetweenValue &&
                                 Math.Abs(colors[i].G - green) < fixedBetweenValue)
                                {
                                    sumPositionArray[y] += 1;
                                    break;
                                }
                            }
                        }
                        rowStart += bmpData.Stride;
                        start = rowStart;
                    }
                }

                bitmap.UnlockBits(bmpData);
                List<Range> rangeYData = new List<Range>();
                int currentStartIndexY = -1;
                int currentLastIndexY = -1;
                for (int i = 0; i < sumPositionArray.Length; i++)
                {
                    // Rows outside minY to maxY keep a count of zero, so they always end a band
                    // once the threshold is at least 1.
                    if (sumPositionArray[i] >= threshold)
                    {
                        if (currentStartIndexY == -1)
                        {
                            currentStartIndexY = i;
                        }
                        currentLastIndexY = i;
                    }
                    else if (currentStartIndexY != -1)
                    {
                        rangeYData.Add(new Range(currentStartIndexY, currentLastIndexY));
                        currentStartIndexY = -1;
                        currentLastIndexY = -1;
                    }
                }
                if (currentStartIndexY != -1)
                {
                    rangeYData.Add(new Range(currentStartIndexY, currentLastIndexY));
                }

                List<Range> tempDataY = new List<Range>();

                for (int i = 0; i < rangeYData.Count; i++)
                {
                    // Same filter as the other row methods: bands with length() of 5 or less are
                    // discarded.
                    if (rangeYData[i].length() <= 5)
                    {
                        continue;
                    }
                    tempDataY.Add(rangeYData[i]);
                }
                rangeYData = tempDataY;

                return rangeYData;
            }
            catch (Exception)
            {
            }
            return new List<Range>();
        }
        /// <summary>
        /// For each row from minY to maxY inclusive, counts pixels matching one color in columns 0
        /// through 90% of the width. It returns the bands of consecutive rows with at least
        /// threshold matches whose length() is above 5. The default maxY of 1 limits the scan to
        /// rows 0 and 1.
        /// </summary>
        private unsafe List<Range> getListRangeYColor(ref System.Drawing.Bitmap bitmap, System.Drawing.Color color, double threshold = 7, int fixedBetweenValue = fixedBetweenValue, int minY = 0, int maxY = 1)
        {
            try
            {
                // Блокируем битовый массив в память для изменения
                int w = bitmap.Width;
                int h = bitmap.Height;
                System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Узнаем начальное смещение битового массива в памяти
                IntPtr ptrFirstPixel = bmpData.Scan0;
                // Columns greater than gradEndX are skipped. For w 1000 that leaves columns 0 to
                // 900.
                int gradEndX = (int)(w * 0.9);

                int[] sumPositionArray = new int[bitmap.Height];
                unsafe
                {
                    byte* start = (byte*)ptrFirstPixel.ToPointer();
                    byte* rowStart = start;
                    byte colorG = color.G;
                    byte colorB = color.B;
                    byte colorR = color.R;
                    for (int y = 0; y < h; ++y)
                    {
                        if (y < minY)
                        {
                            rowStart += bmpData.Stride;
                            start = rowStart;
                            continue;
                        }
                        if (y > maxY)
                        {
                            break;
                        }
                        for (int x = 0; x < w; ++x)
                        {
                            byte blue = *start++;
                            byte green = *start++;
                            byte red = *start++;
                            // Only a right bound applies here, so pixels near the left edge are
                            // counted, unlike in getListRangeYColorArray.
                            if (x > gradEndX)
                            {
                                continue;
                            }
                            if (Math.Abs(red - colorR) < fixedBetweenValue &&
                                     Math.Abs(colorB - blue) < fixedBetweenValue &&
                                     Math.Abs(colorG - green) < fixedBetweenValue)
                            {
                                // A row's count can reach gradEndX + 1 at most. A threshold above
                                // that can never be met, and the method then returns an empty
                                // list.
                                sumPositionArray[y] += 1;
                            }
                        }
                        rowStart += bmpData.Stride;
                        start = rowStart;
                    }
                }

                bitmap.UnlockBits(bmpData);
                List<Range> rangeYData = new List<Range>();
                int currentStartIndexY = -1;
                int currentLastIndexY = -1;
                for (int i = 0; i < sumPositionArray.Length; i++)
                {
                    if (sumPositionArray[i] >= threshold)
                    {
                        if (currentStartIndexY == -1)
                        {
                            currentStartIndexY = i;
                        }
                        currentLastIndexY = i;
                    }
                    else if (currentStartIndexY != -1)
                    {
                        rangeYData.Add(new Range(currentStartIndexY, currentLastIndexY));
                        currentStartIndexY = -1;
                        currentLastIndexY = -1;
                    }
                }
                if (currentStartIndexY != -1)
                {
                    rangeYData.Add(new Range(currentStartIndexY, currentLastIndexY));
                }

                List<Range> tempDataY = new List<Range>();

                for (int i = 0; i < rangeYData.Count; i++)
                {
                    if (rangeYData[i].length() <= 5)
                    {
                        continue;
                    }
                    tempDataY.Add(rangeYData[i]);
                }
                rangeYData = tempDataY;

                return rangeYData;
            }
            catch (Exception)
            {
            }
            return new List<Range>();
        }
        /// <summary>
        /// Inverse of the row matchers: counts, per row, the pixels that are not close to the
        /// color, over every row and column. It returns bands of consecutive rows with at least
        /// threshold such pixels, dropping those whose length() is 5 or less. With the default
        /// threshold of 7, any row holding 7 or more differing pixels joins a band.
        /// </summary>
        private unsafe List<Range> getListRangeYColorNegative(ref System.Drawing.Bitmap bitmap, System.Drawing.Color color, double threshold = 7, int fixedBetweenValue = fixedBetweenValue)
        {
            try
            {
                // Блокируем битовый массив в память для изменения
                int w = bitmap.Width;
                int h = bitmap.Height;
                System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Узнаем начальное смещение битового массива в памяти
                IntPtr ptrFirstPixel = bmpData.Scan0;

                int[] sumPositionArray = new int[bitmap.Height];
                unsafe
                {
                    byte* start = (byte*)ptrFirstPixel.ToPointer();
                    byte* rowStart = start;
                    byte colorG = color.G;
                    byte colorB = color.B;
                    byte colorR = color.R;
                    for (int y = 0; y < h; ++y)
                    {
                        for (int x = 0; x < w; ++x)
                        {
                            byte blue = *start++;
                            byte green = *start++;
                            byte red = *start++;
                            // Negation of the match test used elsewhere: one channel off by the
                            // tolerance or more is enough. Against a target of (200, 100, 50) with
                            // tolerance 5, the pixel (205, 100, 50) counts here.
                            if (Math.Abs(red - colorR) >= fixedBetweenValue ||
                                     Math.Abs(colorB - blue) >= fixedBetweenValue ||
                                     Math.Abs(colorG - green) >= fixedBetweenValue)
                            {
                                sumPositionArray[y] += 1;
                            }
                        }
                        rowStart += bmpData.Stride;
                        start = rowStart;
                    }
                }

                bitmap.UnlockBits(bmpData);
                List<Range> rangeYData = new List<Range>();
                int currentStartIndexY = -1;
                int currentLastIndexY = -1;
                for (int i = 0; i < sumPositionArray.Length; i++)
                {
                    // Rows made entirely of the target color count zero, so such rows separate the
                    // bands.
                    if (sumPositionArray[i] >= threshold)
                    {
                        if (currentStartIndexY == -1)
                        {
                            currentStartIndexY = i;
                        }
                        currentLastIndexY = i;
                    }
                    else if (currentStartIndexY != -1)
                    {
                        rangeYData.Add(new Range(currentStartIndexY, currentLastIndexY));
                        currentStartIndexY = -1;
                        currentLastIndexY = -1;
                    }
                }
                if (currentStartIndexY != -1)
                {
                    rangeYData.Add(new Range(currentStartIndexY, currentLastIndexY));
                }
                List<Range> tempDataY = new List<Range>();

                for (int i = 0; i < rangeYData.Count; i++)
                {
                    if (rangeYData[i].length() <= 5)
                    {
                        continue;
                    }
                    tempDataY.Add(rangeYData[i]);
                }
                rangeYData = tempDataY;

                return rangeYData;
            }
            catch (Exception)
            {
            }
            return new List<Range>();
        }
        /// <summary>
        /// Finds vertical bands of columns containing the color. Matches are counted per column
        /// over the rows and columns inside the optional limits. Consecutive columns with at least
        /// threshold matches become Range values, and those whose length() is below 3 are dropped.
        /// A null limit means the full extent of that axis.
        /// </summary>
        private unsafe List<Range> getListRangeXColorMinMax(ref System.Drawing.Bitmap bitmap, System.Drawing.Color color, Range rangeYLimit = null, double threshold = 7, int fixedBetweenValue = fixedBetweenValue, Range rangeXLimit = null)
        {
            try
            {
                // Блокируем битовый массив в память для изменения
                int w = bitmap.Width;
                int h = bitmap.Height;
                System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Узнаем начальное смещение битового массива в памяти
                IntPtr ptrFirstPixel = bmpData.Scan0;

                // One counter per column, indexed by x, so the returned ranges are column indexes.
                int[] sumArray = new int[bitmap.Width];
                int minHeight = 0;
                // By default maxHeight equals h. Since y never reaches h, every row after row 0 is
                // scanned.
                int maxHeight = h;
                if (rangeYLimit != null)
                {
                    minHeight = rangeYLimit.StartIndex;
                    maxHeight = rangeYLimit.EndIndex;
                }
                int minWeight = 0;
                int maxWeight = w;
                if (rangeXLimit != null)
                {
                    minWeight = rangeXLimit.StartIndex;
                    maxWeight = rangeXLimit.EndIndex;
                }
                unsafe
                {
                    byte* start = (byte*)ptrFirstPixel.ToPointer();
                    byte* rowStart = start;
                    byte colorG = color.G;
                    byte colorB = color.B;
                    byte colorR = color.R;
                    for (int y = 0; y < h; ++y)
                    {
                        // The lower bound is exclusive and the upper bound inclusive: with
                        // rangeYLimit StartIndex 10 and EndIndex 50, rows 11 through 50 are
                        // counted. Even with no limit, row 0 is skipped, because 0 <= 0.
                        if (y <= minHeight)
                        {
                            rowStart += bmpData.Stride;
                            start = rowStart;
                            continue;
                        }
                        if (y > maxHeight)
                        {
                            break;
                        }
                        for (int x = 0; x < w; ++x)
                        {
                            byte blue = *start++;
                            byte green = *start++;
                            byte red = *start++;
                            // Columns follow the same rule: with rangeXLimit StartIndex 100 and
                            // EndIndex 200, columns 101 to 200 count. With no limit, column 0 is
                            // never counted.
                            if (x <= minWeight)
                            {
                                continue;
                            }
                            // Leaving the row early is harmless, because start is reset from rowStart
                            // at the end of each row rather than left where the pixel walk
                            // stopped.
                            if (x > maxWeight)
                            {
                                break;
                            }
                            if (Math.Abs(red - colorR) < fixedBetweenValue &&
                                     Math.Abs(colorB - blue) < fixedBetweenValue &&
                                     Math.Abs(colorG - green) < fixedBetweenValue)
                            {
                                sumArray[x] += 1;
                            }
                        }
                        rowStart += bmpData.Stride;
                        start = rowStart;
                    }
                }

                bitmap.UnlockBits(bmpData);
                List<Range> resultRange = new List<Range>();
                int currentStartIndex = -1;
                int currentLastIndex = -1;
                // Columns are grouped into runs exactly as rows are in the Y methods, with i as a
                // column index.
                for (int i = 0; i < sumArray.Length; i++)
                {
                    if (sumArray[i] >= threshold)
                    {
                        if (currentStartIndex == -1)
                        {
                            currentStartIndex = i;
                        }
                        currentLastIndex = i;
                    }
                    else if (currentStartIndex != -1)
                    {
                        resultRange.Add(new Range(currentStartIndex, currentLastIndex));
                        currentStartIndex = -1;
                        currentLastIndex = -1;
                    }
                }
                if (currentStartIndex != -1)
                {
                    resultRange.Add(new Range(currentStartIndex, currentLastIndex));
                }

                List<Range> tempData = new List<Range>();

                for (int i = 0; i < resultRange.Count; i++)
                {
                    // Runs whose length() is below 3 are dropped here, a looser cut than the 5
                    // used for row bands.
                    if (resultRange[i].length() < 3)
                    {
                        continue;
                    }
                    tempData.Add(resultRange[i]);
                }
                resultRange = tempData;

                return resultRange;
            }
            catch (Exception)
            {
            }
            // Any exception yields an empty list, the same result as finding no column bands.
            return new List<Range>();
        }
        /// <summary>
        /// Performs the same scan, limits and grouping as getListRangeXColorMinMax. The only
        /// difference is that the minimum kept length is minPixelSize instead of a fixed 3.
        /// </summary>
        private unsafe List<Range> getListRangeXColorMinMaxV2(ref System.Drawing.Bitmap bitmap, System.Drawing.Color color, Range rangeYLimit = null, double threshold = 7, int fixedBetweenValue = fixedBetweenValue, Range rangeXLimit = null, int minPixelSize = 1)
        {
            try
            {
                // Блокируем битовый массив в память для изменения
                int w = bitmap.Width;
                int h = bitmap.Height;
                System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Узнаем начальное смещение битового массива в памяти
                IntPtr ptrFirstPixel = bmpData.Scan0;

                int[] sumArray = new int[bitmap.Width];
                int minHeight = 0;
                int maxHeight = h;
                if (rangeYLimit != null)
                {
                    minHeight = rangeYLimit.StartIndex;
                    maxHeight = rangeYLimit.EndIndex;
                }
                int minWeight = 0;
                int maxWeight = w;
                if (rangeXLimit != null)
                {
                    minWeight = rangeXLimit.StartIndex;
                    maxWeight = rangeXLimit.EndIndex;
                }
                unsafe
                {
                    byte* start = (byte*)ptrFirstPixel.ToPointer();
                    byte* rowStart = start;
                    byte colorG = color.G;
                    byte colorB = color.B;
                    byte colorR = color.R;
                    for (int y = 0; y < h; ++y)
                    {
                        if (y <= minHeight)
                        {
                            rowStart += bmpData.Stride;
                            start = rowStart;
                            continue;
                        }
                        if (y > maxHeight)
                        {
                            break;
                        }
                        for (int x = 0; x < w; ++x)
                        {
                            byte blue = *start++;
                            byte green = *start++;
                            byte red = *start++;
                            if (x <= minWeight)
                            {
                                continue;
                            }
                            // An EndIndex at or beyond the width is harmless, because the x loop
                            // ends at w first.
                            if (x > maxWeight)
                            {
                                break;
                            }
                            if (Math.Abs(red - colorR) < fixedBetweenValue &&
                                     Math.Abs(colorB - blue) < fixedBetweenValue &&
                                     Math.Abs(colorG - green) < fixedBetweenValue)
                            {
                                sumArray[x] += 1;
                            }
                        }
                        rowStart += bmpData.Stride;
                        start = rowStart;
                    }
                }

                bitmap.UnlockBits(bmpData);
                List<Range> resultRange = new List<Range>();
                int currentStartIndex = -1;
                int currentLastIndex = -1;
                for (int i = 0; i < sumArray.Length; i++)
                {
                    if (sumArray[i] >= threshold)
                    {
                        if (currentStartIndex == -1)
                        {
                            currentStartIndex = i;
                        }
                        currentLastIndex = i;
                    }
                    else if (currentStartIndex != -1)
                    {
                        resultRange.Add(new Range(currentStartIndex, currentLastIndex));
                        currentStartIndex = -1;
                        currentLastIndex = -1;
                    }
                }
                if (currentStartIndex != -1)
                {
                    resultRange.Add(new Range(currentStartIndex, currentLastIndex));
                }

                List<Range> tempData = new List<Range>();

                for (int i = 0; i < resultRange.Count; i++)
                {
                    // With the default minPixelSize of 1, only ranges whose length() is below 1
                    // are dropped, so nearly every run found is returned.
                    if (resultRange[i].length() < minPixelSize)
                    {
                        continue;
                    }
                    tempData.Add(resultRange[i]);
                }
                resultRange = tempData;

                return resultRange;
            }
            catch (Exception)
            {
            }
            return new List<Range>();
        }
        /// <summary>
        /// Column bands for a set of colors: a pixel counts for its column when it is close to any
        /// color in colorList. Rows after rangeYLimit.StartIndex through its EndIndex are scanned
        /// across the full width. Runs with at least threshold matches are kept when their length()
        /// is 3 or more.
        /// </summary>
        private unsafe List<Range> getListRangeXColorArray(ref System.Drawing.Bitmap bitmap, List<System.Drawing.Color> colorList, Range rangeYLimit = null, double threshold = 7, int fixedBetweenValue = fixedBetweenValue)
        {
            try
            {
                // Блокируем битовый массив в память для изменения
                int w = bitmap.Width;
                int h = bitmap.Height;
                System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Узнаем начальное смещение битового массива в памяти
                IntPtr ptrFirstPixel = bmpData.Scan0;

                int[] sumArray = new int[bitmap.Width];
                int minHeight = 0;
                int maxHeight = h;
                if (rangeYLimit != null)
                {
                    minHeight = rangeYLimit.StartIndex;
                    maxHeight = rangeYLimit.EndIndex;
                }
                // The colors are converted once before the scan. An empty list means no pixel can
                // match, and the method returns an empty list.
                Color32[] colors = new Color32[colorList.Count];
                for (int i = 0; i < colorList.Count; i++)
                {
                    colors[i] = new Color32(colorList[i]);
                }
                int length = colors.Length;
                unsafe
                {
                    byte* start = (byte*)ptrFirstPixel.ToPointer();
                    byte* rowStart = start;
                    for (int y = 0; y < h; ++y)
                    {
                        // Rows past maxHeight are skipped with continue rather than ending the
                        // scan. The pointer still walks them, but the counts come out the same as
                        // in the MinMax variants.
                        if (y <= minHeight ||
                            y > maxHeight)
                        {
                            rowStart += bmpData.Stride;
                            start = rowStart;
                            continue;
                        }

                        for (int x = 0; x < w; ++x)
                        {
                            byte blue = *start++;
                            byte green = *start++;
                            byte red = *start++;
                            // The first matching color ends the inner loop, so each pixel adds at
                            // most one to its column.
                            for (int i = 0; i < length; i++)
                            {
                                if (Math.Abs(red - colors[i].R) < fixedBetweenValue &&
                                 Math.Abs(colors[i].B - blue) < fixedBetweenValue &&
                                 Math.Abs(colors[i].G - green) < fixedBetweenValue)
                                {
                                    sumArray[x] += 1;
                                    break;
                                }
                            }
                        }
                        rowStart += bmpData.Stride;
                        start = rowStart;
                    }
                }

                bitmap.UnlockBits(bmpData);
                List<Range> resultRange = new List<Range>();
                int currentStartIndex = -1;
                int currentLastIndex = -1;
                for (int i = 0; i < sumArray.Length; i++)
                {
                    if (sumArray[i] >= threshold)
                    {
                        if (currentStartIndex == -1)
                        {
                            currentStartIndex = i;
                        }
                        currentLastIndex = i;
                    }
                    else if (currentStartIndex != -1)
                    {
                        resultRange.Add(new Range(currentStartIndex, currentLastIndex));
                        currentStartIndex = -1;
                        currentLastIndex = -1;
                    }
                }
                if (currentStartIndex != -1)
                {
                    resultRange.Add(new Range(currentStartIndex, currentLastIndex));
                }

                List<Range> tempData = new List<Range>();

                for (int i = 0; i < resultRange.Count; i++)
                {
                    if (resultRange[i].length() < 3)
                    {
                        continue;
                    }
                    tempData.Add(resultRange[i]);
                }
                resultRange = tempData;

                return resultRange;
            }
            catch (Exception)
            {
            }
            return new List<Range>();
        }
        /// <summary>
        /// Single-color version of getListRangeXColorArray. It scans the full width over rows
        /// strictly after rangeYLimit.StartIndex through its EndIndex, and keeps runs whose
        /// length() is at least 3.
        /// </summary>
        private unsafe List<Range> getListRangeXColor(ref System.Drawing.Bitmap bitmap, System.Drawing.Color color, Range rangeYLimit = null, double threshold = 7, int fixedBetweenValue = fixedBetweenValue)
        {
            try
            {
                // Блокируем битовый массив в память для изменения
                int w = bitmap.Width;
                int h = bitmap.Height;
                System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Узнаем начальное смещение битового массива в памяти
                IntPtr ptrFirstPixel = bmpData.Scan0;

                int[] sumArray = new int[bitmap.Width];
                int minHeight = 0;
                int maxHeight = h;
                if (rangeYLimit != null)
                {
                    minHeight = rangeYLimit.StartIndex;
                    maxHeight = rangeYLimit.EndIndex;
                }
                unsafe
                {
                    byte* start = (byte*)ptrFirstPixel.ToPointer();
                    byte* rowStart = start;
                    byte colorG = color.G;
                    byte colorB = color.B;
                    byte colorR = color.R;
                    for (int y = 0; y < h; ++y)
                    {
                        // With rangeYLimit null, minHeight is 0 and maxHeight is h, so only row 0
                        // is excluded.
                        if (y <= minHeight || 
                            y > maxHeight)
                        {
                            rowStart += bmpData.Stride;
                            start = rowStart;
                            continue;
                        }

                        for (int x = 0; x < w; ++x)
                        {
                            byte blue = *start++;
                            byte green = *start++;
                            byte red = *start++;
                            if (Math.Abs(red - colorR) < fixedBetweenValue &&
                                     Math.Abs(colorB - blue) < fixedBetweenValue &&
                                     Math.Abs(colorG - green) < fixedBetweenValue)
                            {
                                // The count is per column across all scanned rows, so a vertical
                                // line of the color that is 7 rows tall meets the default
                                // threshold of 7 on its own.
                                sumArray[x] += 1;
                            }
                        }
                        rowStart += bmpData.Stride;
                        start = rowStart;
                    }
                }

                bitmap.UnlockBits(bmpData);
                List<Range> resultRange = new List<Range>();
                int currentStartIndex = -1;
                int currentLastIndex = -1;
                for (int i = 0; i < sumArray.Length; i++)
                {
                    if (sumArray[i] >= threshold)
                    {
                        if (currentStartIndex == -1)
                        {
                            currentStartIndex = i;
                        }
                        currentLastIndex = i;
                    }
                    else if (currentStartIndex != -1)
                    {
                        resultRange.Add(new Range(currentStartIndex, currentLastIndex));
                        currentStartIndex = -1;
                        currentLastIndex = -1;
                    }
                }
                if (currentStartIndex != -1)
                {
                    resultRange.Add(new Range(currentStartIndex, currentLastIndex));
                }

                List<Range> tempData = new List<Range>();

                for (int i = 0; i < resultRange.Count; i++)
                {
                    // As in the other column methods, runs whose length() is below 3 are discarded
                    // before returning.
                    if (resultRange[i].length() < 3)
                    {
                        continue;
                    }
                    tempData.Add(resultRange[i]);
                }
                resultRange = tempData;

                return resultRange;
            }
            catch (Exception)
            {
            }
            // Reached only when an exception was thrown. The caller sees an empty list, just as
            // when no column met the threshold.
            return new List<Range>();
        }
    }
}
