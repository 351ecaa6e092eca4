/*
 * Screen-image helpers and calibration for a window partial class. The unsafe bitmap routines lock
 * a bitmap as 24-bit blue, green, red bytes and walk it row by row using the stride. They either
 * threshold pixels or collect the bounding box of pixels near to, or far from, a color. The
 * calibration methods read the screenshot field or a passed bitmap, or query the WB PVZ window
 * through UI Automation via the root field, then write results into
 * SettingsService.Instance.Current and report them in modal dialogs. The remaining members render
 * label text to a 203 dpi bitmap, append to log.txt under mutexLog, raise PropertyChanged and post
 * text as a multipart file.
 */
using Notification.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Ixnetix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when all three channels differ by less than 5, so true means "close
        /// to", not "different". Bytes at offsets 2, 1 and 0 are red, green and blue in the locked
        /// 24bpp layout, and both pointers must address at least three bytes. Example: (R,G,B)
        /// 200,100,50 against 203,97,54 gives differences 3, 3 and 4 and returns true; 205 in red
        /// would give 5 and return false.
        /// </summary>
        private unsafe bool CalculateRGBColorDiff(byte* color1, byte* color2) {
            if (Math.Abs(*(color1 + 2) - *(color2 + 2)) < 5) {
                if (Math.Abs(*(color1 + 1) - *(color2 + 1)) < 05) {
                    if (Math.Abs(*(color1 + 0) - *(color2 + 0)) < 05) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns the bitmap into a black and white mask in place. Each pixel whose
        /// CalculateRGBColorDistance from #F9E7F5 is under 50 becomes white, and every other pixel
        /// becomes black. The ref parameter is never reassigned, so the caller's own bitmap object
        /// is the one changed. A zero-width bitmap is left untouched.
        /// </summary>
        private unsafe void filterImage(ref Bitmap filterBitmap) {
            if (filterBitmap.Width == 0) return;
            int width = filterBitmap.Width;
            int height = filterBitmap.Height;
            // Locking as Format24bppRgb fixes the layout at three bytes per pixel in blue, green,
            // red order, which the pointer arithmetic below depends on. UnlockBits in the finally
            // block writes the changes back and must run even if the loop throws.
            var _bitmapData = filterBitmap.LockBits(new System.Drawing.Rectangle(0, 0, filterBitmap.Width, filterBitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try {
                var _backBuffer = _bitmapData.Scan0;
                var _bufferPitch = _bitmapData.Stride;
                var bitmapPointer = (byte*)_backBuffer.ToPointer();
                // oldBitmapPointer keeps the start of the current row. Rows are Stride bytes
                // apart, and Stride can exceed width times three because of padding, so the next
                // row is reached from the row start rather than from where the pixel pointer
                // stopped.
                byte* oldBitmapPointer = bitmapPointer;
                System.Drawing.Color argbColor = System.Drawing.ColorTranslator.FromHtml("#F9E7F5");
                // The reference color is stored in the same blue, green, red order as the locked
                // pixels so the two can be compared byte by byte.
                byte[] argbBuffer = { argbColor.B, argbColor.G, argbColor.R };
                for (int i = 0; i < height; i++) {
                    for (int j = 0; j < width; j++) {
                        // red takes the address of the pixel's first byte, which is blue in this
                        // layout, and the pointer then moves on three bytes to the next pixel. The
                        // writes below go through red and leave bitmapPointer alone.
                        byte* red = bitmapPointer++; ++bitmapPointer; ++bitmapPointer;
                        fixed (byte* pArgbColor = &argbBuffer[0]) {

                            if (CalculateRGBColorDistance(pArgbColor, red) < 50) {
                                *red = 255;
                                ++red; *red = 255;
                                ++red; *red = 255;
                            } else {
                                *red = 0;
                                ++red; *red = 0;
                                ++red; *red = 0;
                            }
                        }
                    }
                    oldBitmapPointer += _bufferPitch;
                    bitmapPointer = oldBitmapPointer;
                }
            } finally {
                filterBitmap.UnlockBits(_bitmapData);
            }
        }

        /// <summary>
        /// Crops to the smallest rectangle holding every pixel that is not within 5 per channel of
        /// colorStr, with no padding, and returns the new bitmap from Clone. Example: non-matching
        /// pixels spanning columns 10 to 20 and rows 3 to 7 give Rectangle(10, 3, 11, 5). The
        /// input's pixels are only read, and colorStr must be a format ColorTranslator.FromHtml
        /// accepts.
        /// </summary>
        private unsafe Bitmap cropImageOnly(Bitmap bitmapCrop, string colorStr) {
            if (bitmapCrop.Width == 0) return new Bitmap(1, 1);
            int left = -1, right = -1, top = -1, bottom = -1;
            int width = bitmapCrop.Width;
            int height = bitmapCrop.Height;
            var _bitmapData = bitmapCrop.LockBits(new System.Drawing.Rectangle(0, 0, bitmapCrop.Width, bitmapCrop.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try {
                var _backBuffer = _bitmapData.Scan0;
                var _bufferPitch = _bitmapData.Stride;
                var bitmapPointer = (byte*)_backBuffer.ToPointer();
                byte* oldBitmapPointer = bitmapPointer;
                System.Drawing.Color argbColor = System.Drawing.ColorTranslator.FromHtml(colorStr);
                byte[] argbBuffer = { argbColor.B, argbColor.G, argbColor.R };
                for (int i = 0; i < height; i++) {
                    for (int j = 0; j < width; j++) {
                        if (j == 23 && i == 4) {
                            Console.WriteLine();
                        }
                        byte* red = bitmapPointer++; ++bitmapPointer; ++bitmapPointer;
                        fixed (byte* pArgbColor = &argbBuffer[0]) {
                            if (!CalculateRGBColorDiff(pArgbColor, red)) {
                                if (left == -1 || j < left) left = j;
                                if (j > right || right == -1) right = j;
                                // Rows are scanned top to bottom, so the first row with a hit
                                // becomes the top edge and never changes afterwards. Left, right
                                // and bottom keep widening as further hits appear.
                                if (top == -1) top = i;
                                if (i > bottom || bottom == -1) bottom = i;
                            }
                        }
                    }
                    oldBitmapPointer += _bufferPitch;
                    bitmapPointer = oldBitmapPointer;
                }
            } finally {
                bitmapCrop.UnlockBits(_bitmapData);
            }
            // When every pixel matches, all four edges stay at -1 and the rectangle (-1, -1, 1, 1)
            // lies outside the image. Clone then throws, and the catch hands back the input bitmap
            // itself rather than a copy, so a caller disposing the result disposes its own input.
            try {
                return bitmapCrop.Clone(new Rectangle(left, top, right - left + 1, bottom - top + 1), bitmapCrop.PixelFormat);
            } catch {
                return bitmapCrop;
            }
        }

        /// <summary>
        /// Finds the bounding box of pixels whose CalculateRGBColorDistance from colorStr (default
        /// #CB11AB) is under 50. It grows the box by 15 pixels on each side, clamped to the image,
        /// and returns that area as a new bitmap. Unlike cropImageOnly, it selects pixels close to
        /// the color, and its rectangle width is right minus left without adding 1.
        /// </summary>
        private unsafe Bitmap cropImage(Bitmap bitmapCrop, string colorStr = "#CB11AB") {
            if (bitmapCrop.Width == 0) return new Bitmap(1, 1);
            int left = -1, right = -1, top = -1, bottom = -1;
            int width = bitmapCrop.Width;
            int height = bitmapCrop.Height;
            var _bitmapData = bitmapCrop.LockBits(new System.Drawing.Rectangle(0, 0, bitmapCrop.Width, bitmapCrop.Height), 
                System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try {
                var _backBuffer = _bitmapData.Scan0;
                var _bufferPitch = _bitmapData.Stride;
                var bitmapPointer = (byte*)_backBuffer.ToPointer();
                byte* oldBitmapPointer = bitmapPointer;
                System.Drawing.Color argbColor = System.Drawing.ColorTranslator.FromHtml(colorStr);
                byte[] argbBuffer = { argbColor.B, argbColor.G, argbColor.R };
                for (int i = 0; i < height; i++) {
                    for (int j = 0; j < width; j++) {
                        byte* red = bitmapPointer++; ++bitmapPointer; ++bitmapPointer;
                        fixed (byte* pArgbColor = &argbBuffer[0]) {

                            if (CalculateRGBColorDistance(pArgbColor, red) < 50) {
                                if (left == -1 || j < left) left = j;
                                if (j > right || right == -1) right = j;
                                if (top == -1) top = i;
                                if (i > bottom || bottom == -1) bottom = i;
                            }
                        }
                    }
                    oldBitmapPointer += _bufferPitch;
                    bitmapPointer = oldBitmapPointer;
                }
            } finally {
                bitmapCrop.UnlockBits(_bitmapData);
            }

            // Worked example for a 100 by 60 image with hits from (10, 5) to (90, 40). Right
            // 90+15=105 is not under 100, so right becomes 100, while bottom 40+15=55 stays. Left
            // 10-15 is not above 0, so left becomes 0, and top becomes 0, giving Rectangle(0, 0,
            // 100, 55).
            var padding = 15;

            if (right + padding < width) right += padding;
            else right = width;

            if (bottom + padding < height) bottom += padding;
            else bottom = height;

            // A left edge of exactly 15 also falls to 0, which equals left minus padding anyway.
            // With no hits, left is -1 and becomes 0.
            if (left - padding > 0 && left < width) {
                left -= padding;
            } else left = 0;

            // A top of -1 (nothing matched) is kept, so Clone throws and the input is returned.
            if (top - padding > 0) {
                top -= padding;
            } else if (top != -1) top = 0;

            try {
                return bitmapCrop.Clone(new Rectangle(left, top, right - left, bottom - top), bitmapCrop.PixelFormat);
            } catch {
                return bitmapCrop;
            }
        }

        /// <summary>
        /// Finds the first pixel within 5 per channel of #F9E7F5, scanning rows from the top and
        /// each row from the left. It returns a new bitmap cut from that column plus 5 to the right
        /// edge, at full height. With no match, startx stays 0 and the whole image is cloned.
        /// </summary>
        private unsafe Bitmap prepareImage(Bitmap bitmapPrepare) {
            if (bitmapPrepare.Width == 0) return new Bitmap(1, 1);
            var _bitmapData = bitmapPrepare.LockBits(new System.Drawing.Rectangle(0, 0, bitmapPrepare.Width, bitmapPrepare.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            int startx = 0;
            try {
                var _backBuffer = _bitmapData.Scan0;
                var _bufferPitch = _bitmapData.Stride;
                var bitmapPointer = (byte*)_backBuffer.ToPointer();
                byte* oldBitmapPointer = bitmapPointer;
                System.Drawing.Color argbColor = System.Drawing.ColorTranslator.FromHtml("#F9E7F5");
                // The locals are named crosswise: g holds the red component and r the green one.
                // The test below pairs c3 (red byte) with g, c1 (blue byte) with b and c2 (green
                // byte) with r, so each channel is compared with its own.
                byte r = argbColor.G; byte b = argbColor.B; byte g = argbColor.R;
                for (int i = 0; i < bitmapPrepare.Height; i++) {
                    for (int j = 0; j < bitmapPrepare.Width; j++) {
                        var c1 = *bitmapPointer++;
                        var c2 = *bitmapPointer++;
                        var c3 = *bitmapPointer++;
                        // break only leaves the column loop; the row loop keeps going, but the
                        // startx == 0 guard keeps the first match. Example: a match at column 40
                        // of row 2 sets startx to 45, and a later match at column 10 does not
                        // change it.
                        if (Math.Abs(c3 - g) < 5 && Math.Abs(b - c1) < 5 && Math.Abs(r - c2) < 5 && startx == 0) {
                            startx = j + 5;
                            break;
                        }
                    }
                    oldBitmapPointer += _bufferPitch;
                    bitmapPointer = oldBitmapPointer;
                }
            } finally {
                bitmapPrepare.UnlockBits(_bitmapData);
            }
            // A first match within the last five columns makes the width zero or negative. This
            // Clone call is outside any try, so the exception reaches the caller.
            return bitmapPrepare.Clone(new System.Drawing.Rectangle(startx, 0, bitmapPrepare.Width - startx, bitmapPrepare.Height), bitmapPrepare.PixelFormat);
        }

        /// <summary>
        /// Returns a new bitmap that fits inside targetWidth by targetHeight while keeping the
        /// aspect ratio, optionally turned 90 degrees clockwise first. Example: 400 by 200 (ratio
        /// 2) into 300 by 300: 1 is not greater than 2, so the result is 300 by 150. With rotate,
        /// the source becomes 200 by 400 (ratio 0.5), and since 1 &gt; 0.5 the result is 150 by
        /// 300. The caller owns the result and keeps its input.
        /// </summary>
        public static Bitmap ProcessBitmap(Bitmap inputBitmap, int targetWidth, int targetHeight, bool rotate) {
            if (inputBitmap == null) {
                throw new ArgumentNullException(nameof(inputBitmap), "Input bitmap cannot be null.");
            }

            // new Bitmap(inputBitmap) makes a separate copy, so RotateFlip never alters the
            // caller's image.
            Bitmap rotatedBitmap = new Bitmap(inputBitmap);

            if (rotate) {
                rotatedBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
            }

            double aspectRatio = (double)rotatedBitmap.Width / rotatedBitmap.Height;
            int newWidth, newHeight;

            if ((double)targetWidth / targetHeight > aspectRatio) {
                newWidth = (int)(targetHeight * aspectRatio);
                newHeight = targetHeight;
            } else {
                newWidth = targetWidth;
                newHeight = (int)(targetWidth / aspectRatio);
            }

            Bitmap resizedBitmap = new Bitmap(newWidth, newHeight);

            using (Graphics graphics = Graphics.FromImage(resizedBitmap)) {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(rotatedBitmap, 0, 0, newWidth, newHeight);
            }

            // rotatedBitmap is always the copy made above, so this disposes it and frees its GDI+
            // memory, while the input is not disposed.
            if (rotatedBitmap != inputBitmap) {
                rotatedBitmap.Dispose();
            }

            return resizedBitmap;
        }

        /// <summary>
        /// Reads the screenshot field. It takes the position getFirstColorFromCenter returns for
        /// white with 0.1 and 0.9, plus the list getFirstColorRandom returns for white. It returns
        /// true only when that list has exactly six entries and its largest value equals the first
        /// position. A count other than six returns false silently; a mismatch plays sound21 and
        /// shows a modal notice before returning false.
        /// </summary>
        private bool CheckWBPVZUpdate() {
            int firstWhiteX = getFirstColorFromCenter(ref screenshot, ColorTranslator.FromHtml("#FFFFFF"), 0.1, 0.9);

            List<int> randomX = getFirstColorRandom(ref screenshot, ColorTranslator.FromHtml("#FFFFFF"));
            if (randomX.Count != 6) return false;
            int maxRightRandom = 0;
            // maxRightRandom starts at 0, so if every entry is negative the comparison is made
            // against 0.
            foreach (var r in randomX) if (r > maxRightRandom) maxRightRandom = r;
            if (firstWhiteX != maxRightRandom) {
                MusicPlayer.Instance.PlaySound(MusicPlayer.SoundAssociation.sound21);
                var ww = new MessageBoxNotification("Информация", "Обнаружено, что WB_PVZ требует обновления. Проверьте, последняя ли у вас установлена версия WB_PVZ. Если нет, скачайте и установите. Потом произведите калибровку программы Моя ячейка, согласно инструкции.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                ww.Owner = this;
                ww.ShowDialog();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when no button range has been calibrated yet, so the check is skipped until
        /// calibrationOzon saves one. Otherwise it needs at least one #24517D range on the current
        /// screenshot that intersects the saved range. If none is found, or none overlaps, the
        /// result is false.
        /// </summary>
        private bool checkRangeOzonButton() {
            if (SettingsService.Instance.Current.RangeStructOzonButtonPriemkaRange == null) return true;
            List<RangeStruct> l = getRangeOzonButton();
            if (l.Count == 0) return false;
            foreach (var r in l) {
                if (r.Intersects(SettingsService.Instance.Current.RangeStructOzonButtonPriemkaRange)) return true;
            }
            return false;
        }
        /// <summary>
        /// Takes the #24517D ranges that getRange reports for the screenshot field and keeps only
        /// those longer than 5 on both x and y, which drops small specks. The order from getRange
        /// is kept, so calibrationOzon's l[0] is the first range that passes.
        /// </summary>
        private List<RangeStruct> getRangeOzonButton() {
            List<RangeStruct> rangeStructs = getRange(screenshot, ColorTranslator.FromHtml("#24517D"), true);
            List<RangeStruct> r1 = new List<RangeStruct>();
            for (int i = 0; i < rangeStructs.Count; i++) {
                if (rangeStructs[i].x.length() > 5 && rangeStructs[i].y.length() > 5) {
                    r1.Add(rangeStructs[i]);
                }
            }
            return r1;
        }

       

        /// <summary>
        /// With interactive false, this returns true at once and touches nothing. Interactive mode
        /// shows the setup notice, saves the first button range found on the screenshot field,
        /// persists it with Save, then runs OCR for the #CDDCE0 area and shows the result. The
        /// range stays saved and the method still returns true even when OCR yields an empty
        /// string; only a missing button range returns false.
        /// </summary>
        public bool calibrationOzon(Bitmap bitmap, bool interactive = true) {
            if (interactive) {
                var ww = new MessageBoxNotification("Предупреждение", "Браузер должен быть развернут НА ВЕСЬ ЭКРАН.\n\nНа экране должна быть открыта СТРАНИЦА ПРИЕМКИ, а так же должен быть отсканирован хотя бы ОДИН ТОВАР.\n\nНОМЕР ЯЧЕЙКИ не должен быть ничем закрыт.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                ww.Owner = this;
                ww.ShowDialog();
                List<RangeStruct> l = getRangeOzonButton();
                if (l.Count == 0) {
                    ww = new MessageBoxNotification("Информация", "Не найдено поле кнопки приемки. Проведите калибровку еще раз согласно инструкции.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                    ww.Owner = this;
                    ww.ShowDialog();
                    return false;
                }
                SettingsService.Instance.Current.RangeStructOzonButtonPriemkaRange = l[0];
                SettingsService.Instance.Save();

                string cellr = ocrFromBitmapOzon(ref screenshot, "#CDDCE0");
                if (cellr == "") {
                    ww = new MessageBoxNotification("Информация ", "Распознать ячейку не удалось. Ознакомьтесь с инструкцией по калибровке (доступна настранице настроек по кнопке 'Инструкция по калибровке' и выполните калибровку ещё раз.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                } else {
                    ww = new MessageBoxNotification("Информация ", "Распознанный номер ячейки: " + cellr + ". Если номер распознан верно, калибровка завершена успешно. В ином случае проведите калибровку еще раз согласно инструкции.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                }
                ww.Owner = this;
                ww.ShowDialog();
            }
            return true;
        }



        /// <summary>
        /// Reuses the cached root element while IsElementAlive reports it alive; otherwise it looks
        /// the window up again with FindTargetWindow("WB PVZ"). It returns false only when the
        /// window or visible cells are missing. Once a cell element is chosen, it returns true
        /// whatever the element's text holds, reporting the outcome in a dialog and the log.
        /// </summary>
        public bool calibrationWBDesktopNewUIAutomation() {
            if (root == null || !ToolsUIAutomation.UIAutomationPvzHelper.IsElementAlive(root)) {
                try {
                    // A throwing lookup resets root to null, so the next call searches again
                    // instead of reusing a stale element.
                    root = ToolsUIAutomation.UIAutomationPvzHelper.FindTargetWindow("WB PVZ");
                } catch (Exception) {
                    root = null;
                    ToolClass.LogInfo("AutoFind", "Не найдено целевое окно.");
                    var ww = new MessageBoxNotification("Информация ", "Не найдено окно WB PVZ.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                    ww.Owner = this;
                    ww.ShowDialog();
                    return false;
                }
            }

            // root is null here only when FindTargetWindow returned null rather than throwing.
            if (root == null) {
                ToolClass.LogInfo("AutoFind", "Не найдено целевое окно [2].");
                var ww = new MessageBoxNotification("Информация ", "Не найдено окно WB PVZ.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                ww.Owner = this;
                ww.ShowDialog();
                return false;
            }

            List<ToolsUIAutomation.UIAutomationPvzHelperElementData> textValues = ToolsUIAutomation.UIAutomationPvzHelper.FindCells(root);

            if (textValues.Count == 0) {
                var ww = new MessageBoxNotification("Информация ", "В окне WB PVZ не найдено номеров ячеек. Переключитесь на страницу приёмки минимум с одним отсканированным товаром.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                ww.Owner = this;
                ww.ShowDialog();
                return false;
            }

            ToolClass.LogInfo("CalibrationWB", "--- Получен список");

            foreach (ToolsUIAutomation.UIAutomationPvzHelperElementData t in textValues) {
                ToolClass.LogInfo("AutoFind", t.ToString());
            }

            //убираем всё, что вне экрана и отсортируем в порядке X
            textValues = textValues.Where(e => {
                // Reading IsOffscreen or BoundingRectangle can throw; such elements are treated as
                // not visible and dropped instead of aborting the query.
                try {
                    return !e.IsOffscreen && !e.BoundingRectangle.IsEmpty;
                } catch {
                    return false;
                }
            }).OrderByDescending(e => e.BoundingRectangle.Left).ToList();

            if (textValues.Count == 0) {
                var ww = new MessageBoxNotification("Информация ", "В окне WB PVZ не найдено номеров ячеек. Переключитесь на страницу приёмки минимум с одним отсканированным товаром.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                ww.Owner = this;
                ww.ShowDialog();
                return false;
            }

            ToolClass.LogInfo("CalibrationWB", "--- Отсортировали по Left список");

            foreach (ToolsUIAutomation.UIAutomationPvzHelperElementData t in textValues) {
                ToolClass.LogInfo("CalibrationWB", t.ToString());
            }


            // The list is sorted by Left descending, so the last entry is the element with the
            // smallest Left, the leftmost visible cell.
            ToolsUIAutomation.UIAutomationPvzHelperElementData finalVariant = textValues[textValues.Count - 1];

            ToolClass.LogInfo("CalibrationWB", "Выбран элемент " + finalVariant.ToString());

            // The cell number is the second non-empty line of the element's name, trimmed.
            // Example: the name "X\r\n 42 " splits into "X" and " 42 ", giving "42". A one-line
            // name gives null and falls through to the final else.
            var nameLines = finalVariant.name.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string cellStr = nameLines.Length > 1 ? nameLines[1].Trim() : null;

            if (!string.IsNullOrEmpty(cellStr)) {
                // Only whole integers pass this test, and int.TryParse also accepts a leading
                // sign, so "-3" passes here. The cell text is then handed to
                // checkNeedPrintFromFlagAndConditionAndUpdatePreview.
                if (int.TryParse(cellStr, out _)) {

                    // число
                    if (checkNeedPrintFromFlagAndConditionAndUpdatePreview( cellStr )) {
                        ToolClass.LogInfo("AutoFind", "Найден номер ячейки " + cellStr + ".");
                        var ww = new MessageBoxNotification("Информация ", "Найден номер ячейки " + cellStr + ".", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                        ww.Owner = this;
                        ww.ShowDialog();
                    } else {
                        //заблокировано
                        ToolClass.LogInfo("AutoFind", "Не пропущено проверками на печать. " + finalVariant.ToString());
                        var ww = new MessageBoxNotification("Информация ", "Найден номер ячейки " + cellStr + ". Однако отправку на печать блокирует одна или несколько дополнительных опций печати. Выможете проверить их нажав на кнопку 'Дополнительные настройки' на главной странице программы.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                        ww.Owner = this;
                        ww.ShowDialog();
                    }

                    // Both outcomes of the print check end here with true, differing only in the
                    // log line and the dialog text.
                    return true;

                } else {
                    ToolClass.LogInfo("AutoFind", "Строка ячейки '" + cellStr + "' не содержит число. " + finalVariant.ToString());
                    var ww = new MessageBoxNotification("Информация ", "Строка ячейки '" + cellStr + "' не содержит число. Возможно произошло обновление интерфейса WB PVZ. Отправьте отчет об ошибке при помощи кнопки 'Отчет об ошибке' на главной странице программы с описанием данной ситуации в дополнительной информации.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                    ww.Owner = this;
                    ww.ShowDialog();
                }
            } else {
                // cellStr is null here when the name had fewer than two lines, and concatenating
                // null into the message yields empty quotes.
                ToolClass.LogInfo("AutoFind", "Непонятная ячейка. " + finalVariant.ToString());
                var ww = new MessageBoxNotification("Информация ", "Строка ячейки '" + cellStr + "' не содержит число. Возможно произошло обновление интерфейса WB PVZ. Отправьте отчет об ошибке при помощи кнопки 'Отчет об ошибке' на главной странице программы с описанием данной ситуации в дополнительной информации.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                ww.Owner = this;
                ww.ShowDialog();
            }

            // Non-numeric or missing cell text still returns true after the dialog.
            return true;
        }



        /// <summary>
        /// Interactive mode requires a Yes to the update question and then shows the setup notice.
        /// The method searches the passed bitmap for #EFF1F4 ranges and keeps those longer than 5
        /// on both axes. It stores the first one's x length as WBDesktopCorrection, in both the
        /// field and SettingsService.Instance.Current, without calling Save here. OCR runs only in
        /// interactive mode, on the screenshot field rather than the bitmap argument; an empty or
        /// "0" result returns false even though the correction is already stored.
        /// </summary>
        public bool calibrationWBDesktop(Bitmap bitmap, bool interactive = true) {
            if (interactive) {
                var ww = new MessageBoxNotification("Предупреждение", "Перед началом калибровки обновите WB_PVZ до последней версии. Моя ячейка работает только с последней версией приложения. Вы обновили приложение WB_PVZ? Если у вас уже стоит последняя версия, нажмите 'Да'", MessageBoxButton.YesNo, MusicPlayer.SoundAssociation.notSound);
                ww.Owner = this;
                ww.ShowDialog();
                // Any result other than Yes stops calibration with false before anything is
                // measured.
                if (ww.result != MessageBoxResult.Yes) {
                    ww = new MessageBoxNotification("Информация", "Обновите WB_PVZ до последней версии.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                    ww.Owner = this;
                    ww.ShowDialog();
                    return false;
                }

                ww = new MessageBoxNotification("Предупреждение", "WB_PVZ должен быть развернут НА ВЕСЬ ЭКРАН.\n\nНа экране должна быть открыта СТРАНИЦА ПРИЕМКИ, а так же должен быть отсканирован хотя бы ОДИН ТОВАР.\n\nНОМЕР ЯЧЕЙКИ не должен быть ничем закрыт.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                ww.Owner = this;
                ww.ShowDialog();

            }
            string colorStr = "#EFF1F4";
            List<RangeStruct> l = getRangeWBDesktop(bitmap, ColorTranslator.FromHtml(colorStr), true, 1); // Ищем цифру

            List<RangeStruct> r1 = new List<RangeStruct>();
            // Ranges of 5 pixels or less on either axis are dropped, the same filter
            // getRangeOzonButton uses.
            for (int i = 0; i < l.Count; i++) {
                if (l[i].x.length() > 5 && l[i].y.length() > 5) {
                    r1.Add(l[i]);
                }
            }
            l.Clear();
            l = r1;
            Log($"calibrationWBDesktop get range complete, count {l.Count}");

            if (l.Count == 0) {
                if (interactive) {
                    var ww = new MessageBoxNotification("Информация ", "Поле с номером ячейки не найдено. Удостоверьтесь, что поле с номером ячейки ничего не закрывает и оно видно полностью.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                    ww.Owner = this;
                    ww.ShowDialog();
                }
                Log("calibrationWBDesktop not range");
                return false;
            }
            if (l[0].x.length() == 0 || l[0].y.length() == 0) {
                if (interactive ) {
                    var ww = new MessageBoxNotification("Информация ", "Поле с номером ячейки не найдено. Удостоверьтесь, что поле с номером ячейки ничего не закрывает и оно видно полностью.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                    ww.Owner = this;
                    ww.ShowDialog();
                }
                Log("calibrationWBDesktop null range");
                return false;
            }
            // Example: a first range whose x.length() is 120 stores 120 in both the field and the
            // settings object.
            WBDesktopCorrection = l[0].x.length();
            Log("calibrationWBDesktop " + l[0].ToString());

            SettingsService.Instance.Current.WBDesktopCorrection = WBDesktopCorrection;

            if (interactive) {
                string cellr = ocrFromBitmapWildberriesDesktop(ref screenshot, "#EFF1F4");
                if (cellr == "" || cellr == "0") {
                    var ww = new MessageBoxNotification("Информация ", "Не удалось распознать номер ячейки, проведите калибровку еще раз согласно инструкции.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                    ww.Owner = this;
                    ww.ShowDialog();
                    return false;
                }
                var www = new MessageBoxNotification("Информация ", "Распознанный номер ячейки: " + cellr + ". Если номер распознан верно, калибровка завершена успешно. В ином случае проведите калибровку еще раз согласно инструкции.", MessageBoxButton.OK, MusicPlayer.SoundAssociation.notSound);
                www.Owner = this;
                www.ShowDialog();
            }
            return true;
        }

        /// <summary>
        /// Setting true shows textBox_settingsPrint_sign, and setting false collapses it so it
        /// takes no layout space. The getter only returns the stored flag.
        /// </summary>
        public bool isChangeSign {
            get {
                return _isChangeSign;
            }
            set {
                _isChangeSign = value;
                if (_isChangeSign) {
                    textBox_settingsPrint_sign.Visibility = Visibility.Visible;
                    return;
                }
                textBox_settingsPrint_sign.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each assignment raises PropertyChanged, even when the new value equals the old one, so
        /// bindings re-read it every time.
        /// </summary>
        public PVZInformation SelectedPVZInformation {
            get { return _selectedPVZInformation; }
            set {
                _selectedPVZInformation = value;
                OnPropertyChanged("SelectedPVZInformation");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers, the null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Queues the value on queueCommandHook without any validation.
        /// </summary>
        public void addCommand(int value) {
            queueCommandHook.Enqueue(value);
        }

        /// <summary>
        /// Writes only when needDebugPrint is set; otherwise the message is dropped.
        /// </summary>
        public void LogIfDebugPrint(string data) {
            if (needDebugPrint) {
                Log(data);
            }
        }
        /// <summary>
        /// Same body as Log. It appends one line (round-trip "o" timestamp, a tab, the data and
        /// "\n") to log.txt in the current working directory. It holds mutexLog while writing so
        /// concurrent callers do not interleave lines.
        /// </summary>
        public void LogAndDebug(string data) {
            mutexLog.WaitOne();
            try {
                System.IO.File.AppendAllText("log.txt", string.Join("", new string[] { DateTime.Now.ToString("o") + "\t" + data + "\n" }));
            } catch { }
            mutexLog.ReleaseMutex();
        }
        public void Log(string data) {
            mutexLog.WaitOne();
            try {
                System.IO.File.AppendAllText("log.txt", string.Join("", new string[] { DateTime.Now.ToString("o") + "\t" + data + "\n" }));
            } catch { }
            mutexLog.ReleaseMutex();
        }

        /// <summary>
        /// Renders text centered on a bitmap sized from the settings Width and Height, each divided
        /// by 10 and used as millimetres at 203 dpi. The label gets a thin border, an optional
        /// resource image and a bottom caption. Example: 58 by 40 mm gives ceil(58*203/25.4)=464 by
        /// ceil(40*203/25.4)=320 pixels. The caller owns and must dispose the returned bitmap.
        /// </summary>
        private Bitmap generateBitmapFromText(string text, bool underline = true, string captionFirmware = "", bool FirmCaptionPrintDate = false, int FontSizeCaption = 10, int fon = 0) {
            float widthmm = SettingsService.Instance.Current.Width / 10;
            float heightmm = SettingsService.Instance.Current.Height / 10;
            int dpi = 203;
            int width = (int)Math.Ceiling(widthmm * dpi / 25.4f);
            int height = (int)Math.Ceiling(heightmm * dpi / 25.4f);
            var bitm = new Bitmap(width, height);
            // Setting the resolution to 203 makes the millimetre page unit map onto the same pixel
            // grid the size was computed for.
            bitm.SetResolution(dpi, dpi);
            Graphics gfx = Graphics.FromImage(bitm);
            gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            // From here on, all coordinates, the border rectangle and the pen width are in
            // millimetres, while font sizes stay in points.
            gfx.PageUnit = GraphicsUnit.Millimeter;
            gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            var rect = new System.Drawing.Rectangle(0, 0, Convert.ToInt32(widthmm), Convert.ToInt32(heightmm));
            bool hasNonDigit = false;
            for (int n = 0; n < text.Length; n++) {
                // hasNonDigit becomes true when the text contains any character other than a digit or
                // '-'. Such text gets Consolas and a font two points smaller.
                if (!char.IsDigit(text[n]) && text[n] != '-') {
                    hasNonDigit = true;
                    break;
                }
            }
            // ResizeFont6 gets the rectangle in millimetres, the text, the non-digit flag and
            // underline, and returns the size used for the main font. Text with non-digits is then
            // set two points smaller.
            int maxSize = ResizeFont6(gfx, rect.Width, rect.Height, text, hasNonDigit, underline);
            if (hasNonDigit) maxSize -= 2;
            System.Drawing.Pen blackPen = new System.Drawing.Pen(System.Drawing.Color.Black, 0.1f);
            gfx.DrawRectangle(blackPen, rect);
            var blackBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            StringFormat drawFormat = new StringFormat();
            drawFormat.Alignment = StringAlignment.Center;
            drawFormat.LineAlignment = StringAlignment.Center;
            System.Drawing.Font printFont;
            if (underline) {
                if (hasNonDigit) printFont = new System.Drawing.Font("Consolas", maxSize, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline);
                else printFont = new System.Drawing.Font("Arial", maxSize, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline);
            } else {
                if (hasNonDigit) printFont = new System.Drawing.Font("Consolas", maxSize, System.Drawing.FontStyle.Bold);
                else printFont = new System.Drawing.Font("Arial", maxSize, System.Drawing.FontStyle.Bold);
            }
            string supplyText = captionFirmware;
            // The background image is drawn before the text, so the text lands on top of it; a
            // value of 0 or less skips it.
            if (fon > 0) DrawImageFromResource(gfx, rect, fon);
            // FirmCaptionPrintDate replaces captionFirmware with the current time formatted as
            // dd.MM.yy HH:mm.
            if (FirmCaptionPrintDate) supplyText = DateTime.Now.ToString("dd.MM.yy HH:mm");

            rect = new System.Drawing.Rectangle(0, 0, Convert.ToInt32(widthmm), Convert.ToInt32(heightmm));
            gfx.DrawString(text, printFont, blackBrush, rect, drawFormat);

            StringFormat drawFormat2 = StringFormat.GenericTypographic; //нижняя подпись
            drawFormat2.Alignment = StringAlignment.Center;
            // Far line alignment puts the caption at the bottom edge of the full label rectangle,
            // below the vertically centered main text.
            drawFormat2.LineAlignment = StringAlignment.Far;
            var font2 = new System.Drawing.Font("Arial", FontSizeCaption, System.Drawing.FontStyle.Bold);
            gfx.DrawString(supplyText, font2, blackBrush, new RectangleF(0, 0, Convert.ToInt32(widthmm), Convert.ToInt32(heightmm)), drawFormat2);
            // All GDI+ objects except the returned bitmap are released here.
            gfx.Dispose(); blackPen.Dispose(); blackBrush.Dispose(); drawFormat.Dispose(); drawFormat2.Dispose();
            printFont.Dispose(); font2.Dispose();
            return bitm;
        }

        /// <summary>
        /// Draws image scaled to fit entirely inside destRect and centered, leaving equal bars on
        /// the unused sides. Example: a 200 by 100 image in a 100 by 100 rectangle at (0, 0) has
        /// ratio 2 &gt; 1, so the scale is 0.5 and it is drawn 100 by 50 at y = 25.
        /// </summary>
        public void DrawImageWithAspect(Graphics graphics, Bitmap image, Rectangle destRect) {
            // Рассчитываем соотношение сторон изображения и прямоугольника
            float imageAspect = (float)image.Width / (float)image.Height;
            float rectAspect = (float)destRect.Width / (float)destRect.Height;

            float scaleFactor;
            float drawWidth, drawHeight;

            // Выбираем, по какой стороне масштабировать
            if (imageAspect > rectAspect) {
                // Изображение шире, чем прямоугольник, масштабируем по ширине
                scaleFactor = (float)destRect.Width / (float)image.Width;
                drawWidth = destRect.Width;
                drawHeight = image.Height * scaleFactor;
            } else {
                // Изображение выше, чем прямоугольник, масштабируем по высоте
                scaleFactor = (float)destRect.Height / (float)image.Height;
                drawWidth = image.Width * scaleFactor;
                drawHeight = destRect.Height;
            }

            // Центрируем изображение по горизонтали и вертикали
            float x = destRect.X + (destRect.Width - drawWidth) / 2;
            float y = destRect.Y + (destRect.Height - drawHeight) / 2;

            // Рисуем изображение с сохранением пропорций
            graphics.DrawImage(image, x, y, drawWidth, drawHeight);
        }

        /// <summary>
        /// Returns a new bitmap turned 90 degrees clockwise with width and height swapped; for
        /// example, 300 by 100 becomes 100 by 300. The transforms move the origin to the new
        /// centre, rotate, and shift back by half the source size so the source's centre lands
        /// there. The source is left unchanged and the caller owns the result.
        /// </summary>
        private static Bitmap RotateBitmap(Bitmap source) {
            Bitmap rotatedBitmap = new Bitmap(source.Height, source.Width);
            using (Graphics g = Graphics.FromImage(rotatedBitmap)) {
                g.TranslateTransform(
                    (float)rotatedBitmap.Width / 2,
                    (float)rotatedBitmap.Height / 2);
                g.RotateTransform(90);
                g.TranslateTransform(
                    -(float)source.Width / 2,
                    -(float)source.Height / 2);
                g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
            }
            return rotatedBitmap;
        }

        /// <summary>
        /// POSTs text as a multipart/form-data file part named paramName with filename fileName,
        /// preceded by one text part per entry in parameters. It returns the response body decoded
        /// as UTF-8. WebClient errors, including HTTP error statuses, reach the caller as
        /// exceptions.
        /// </summary>
        public static string UploadTextAsFile(string url, string text, string paramName, string fileName, NameValueCollection parameters) {

            using (WebClient webClient = new WebClient()) {
                // The boundary is built from the current tick count in hex so it is unlikely to
                // appear in the body, and the header must carry the same string the parts use.
                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                webClient.Headers.Add("Content-Type", "multipart/form-data; boundary=" + boundary);

                var requestBuilder = new System.Text.StringBuilder();

                if (parameters != null) {
                    foreach (string key in parameters.Keys) {
                        // AppendLine ends each line with Environment.NewLine, and the newline
                        // after each value serves as the line break before the next boundary.
                        requestBuilder.AppendLine("--" + boundary);
                        requestBuilder.AppendLine("Content-Disposition: form-data; name=\"" + key + "\"");
                        requestBuilder.AppendLine();
                        requestBuilder.AppendLine(parameters[key]);
                    }
                }

                requestBuilder.AppendLine("--" + boundary);
                requestBuilder.AppendLine("Content-Disposition: form-data; name=\"" + paramName + "\"; filename=\"" + fileName + "\"");
                requestBuilder.AppendLine("Content-Type: text/plain; charset=utf-8");
                requestBuilder.AppendLine();

                var headerBytes = System.Text.Encoding.UTF8.GetBytes(requestBuilder.ToString());
                var textBytes = System.Text.Encoding.UTF8.GetBytes(text);
                // The closing delimiter starts with CRLF to end the file content, and the trailing
                // -- after the boundary marks the end of the body.
                var footerBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                // Header, file bytes and footer are copied back to back into one array, so
                // UploadData sends them as a single body.
                var requestData = new byte[headerBytes.Length + textBytes.Length + footerBytes.Length];
                Buffer.BlockCopy(headerBytes, 0, requestData, 0, headerBytes.Length);
                Buffer.BlockCopy(textBytes, 0, requestData, headerBytes.Length, textBytes.Length);
                Buffer.BlockCopy(footerBytes, 0, requestData, headerBytes.Length + textBytes.Length, footerBytes.Length);

                var responseBytes = webClient.UploadData(url, "POST", requestData);

                return System.Text.Encoding.UTF8.GetString(responseBytes);
            }
        }

    }

}
