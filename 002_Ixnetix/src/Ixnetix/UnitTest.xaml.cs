/*
 * Runs OCR regression tests over folders of image files and shows each result in a two-branch tree
 * of passed and failed files, with counters bound to the window. Window_Loaded must run first: it
 * builds the two categories that every test adds to and creates the shared MainWindow in `point`,
 * whose OCR methods do the recognition. For each file, the name up to the first underscore is the
 * expected text. The image is loaded without keeping the file open, passed to the OCR method
 * chosen by the mode and timed, then filed as passed or failed. Most handlers run the loop on a
 * background thread and use Dispatcher.Invoke for every change to the bound collections and
 * counters.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Ixnetix;

public partial class UnitTest : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Both counters start at zero and are reset only by unifiedTest when clear is true, or by
    /// MyTest_Click.
    /// </summary>
    int passedTestCount = 0;
    int assertTestCount = 0;
    /// <summary>
    /// The setter raises PropertyChanged, so each `++` also notifies the bindings. Those bindings
    /// resolve against this window because Window_Loaded sets DataContext to it.
    /// </summary>
    public int PassedTestCount
    {
        get { return passedTestCount; }
        set { passedTestCount = value; OnPropertyChanged("PassedTestCount"); }
    }
    public int AssertTestCount
    {
        get { return assertTestCount; }
        set { assertTestCount = value; OnPropertyChanged("AssertTestCount"); }
    }
    // Реализация интерфейса INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// With no subscribers the null-conditional call does nothing.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// These fields stay null until Window_Loaded runs, so any test started before loading would
    /// throw NullReferenceException.
    /// </summary>
    ObservableCollection<Category> categories = null;
    Category pass = null;
    Category unpass = null;
    /// <summary>
    /// MainWindow instance that the single-folder tests use for OCR. startTest creates it, and it
    /// is passed explicitly to unifiedTest.
    /// </summary>
    MainWindow point = null;
    public UnitTest()
    {
        InitializeComponent();
    }
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Order matters: pass is added first (index 0) and unpass second (index 1), and
        // testWBDesktop addresses them by those positions.
        categories = new System.Collections.ObjectModel.ObservableCollection<Category>();
        pass = new Category { Name = "Прошел", Files = new System.Collections.ObjectModel.ObservableCollection<File>() };
        categories.Add(pass);
        unpass = new Category { Name = "Не прошел", Files = new System.Collections.ObjectModel.ObservableCollection<File>() };
        categories.Add(unpass);
        myTreeView.ItemsSource = categories;
        DataContext = this;
        // This runs after the tree and DataContext are wired, so `point` exists before any test
        // button can use it.
        startTest();

    }
    void startTest()
    {
        // The window is only constructed here, not shown; stopHook is called on it before any test
        // uses it.
        point = new MainWindow();
        point.stopHook();
    }

    /// <summary>
    /// Reads through a stream opened with FileShare.ReadWrite and copies the decoded image into a
    /// new Bitmap. The copy no longer depends on the stream, so the file is released when the using
    /// blocks end. The caller owns the returned bitmap and must dispose it. A file that is not a
    /// valid image makes the Bitmap constructor throw.
    /// </summary>
    public static Bitmap LoadBitmapWithoutLock(string path)
    {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Создаем Bitmap из потока вместо файла
            using (var original = new Bitmap(stream))
            {
                return new Bitmap(original);
            }
        }
    }

    /// <summary>
    /// Runs one folder through one OCR mode on the calling thread; the `point` parameter hides the
    /// field of the same name. `name` prefixes each result's FileName, separated by a tab. With
    /// clear false, results add to whatever earlier runs left, which is how All_Click combines two
    /// folders. A null `point` throws on the first OCR call.
    /// </summary>
    void unifiedTest(string pathName, string name, MARKETPLACE_MODE mode, bool clear = true, MainWindow point = null)
    {
        if (clear)
        {
            Dispatcher.Invoke(() =>
            {
                pass.Files.Clear();
                unpass.Files.Clear();
                AssertTestCount = 0;
                PassedTestCount = 0;
            });
        }
        // The path is relative to the current working directory, five levels up, then
        // Test/<pathName>/. GetFiles is not recursive and returns every file, not only images, and
        // it throws if the folder is missing.
        string dir = System.IO.Path.GetFullPath("../../../../../Test/" + pathName + "/");
        string[] files = Directory.GetFiles(dir);
        System.Diagnostics.Stopwatch stopwatchOcr = new System.Diagnostics.Stopwatch();
        for (int i = 0; i < files.Length; i++)
        {
            // Forces a collection before each file, so bitmaps from earlier iterations that are no
            // longer referenced are freed.
            GC.Collect();
            Bitmap img = LoadBitmapWithoutLock(files[i]);
            // Restarted after loading, so the measured time covers only calibration and OCR, not
            // reading the file.
            stopwatchOcr.Restart();
            // Example: "48213_2.png" gives "48213"; a name without an underscore is used whole.
            string expectedText = System.IO.Path.GetFileNameWithoutExtension(files[i]).Split('_')[0];
            string text = "";
            switch (mode)
            {
                case MARKETPLACE_MODE.WILDBERRIES_NPOS:
                    // The image is passed by ref, so the method may replace it, and the Dispose at
                    // the end of the loop releases whatever img refers to afterwards.
                    text = point.ocrFromBitmapWildberriesNPOS(ref img, "#000000");
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS:
                    text = point.ocrFromBitmapWildberriesNPOSPlus(ref img, "#8f46db");
                    break;
                case MARKETPLACE_MODE.WILDBERRIES_DESKTOP:
                    // Only the desktop mode calibrates on each image before OCR, and that time
                    // counts in the measurement.
                    point.calibrationWBDesktop(img, false);
                    text = point.ocrFromBitmapWildberriesDesktop(ref img, "#EFF1F4");
                    break;
                case MARKETPLACE_MODE.OZON:
                    text = point.ocrFromBitmapOzon(ref img, "#CDDCE0");
                    break;
                case MARKETPLACE_MODE.YANDEX:
                    text = point.ocrFromBitmapYM(ref img, "#FFCC00", false);
                    break;
                case MARKETPLACE_MODE.YANDEX_PARTNER:
                    text = point.ocrFromBitmapYMPartner(ref img, "#73AD35", false);
                    break;
            }
            stopwatchOcr.Stop();
            // Exact ordinal comparison, so case, whitespace and extra characters all count as a
            // failure.
            if (text != expectedText)
            {
                // Invoke is synchronous, so the lambda reads the captured loop variable `i` before
                // the loop advances it. The elapsed time is truncated to int, e.g. 153.8 ms
                // becomes 153.
                Dispatcher.Invoke(() =>
                {
                    unpass.Files.Add(new Ixnetix.File() { FileName = name + "\t" + files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds, ResultText = text });
                    AssertTestCount++;
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    pass.Files.Add(new Ixnetix.File() { FileName = name + "\t" + files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds, ResultText = text });
                    PassedTestCount++;
                });
            }
            img.Dispose();
        }
    }

    /// <summary>
    /// Same loop as unifiedTest for the WBNPOS folder, but it sets point.mode first, never clears
    /// earlier results and records the bare path without a name prefix.
    /// </summary>
    void testWBNPOS()
    {
        point.mode = MARKETPLACE_MODE.WILDBERRIES_NPOS;
        string dir = System.IO.Path.GetFullPath("../../../../../Test/WBNPOS/");
        string[] files = Directory.GetFiles(dir);
        System.Diagnostics.Stopwatch stopwatchOcr = new System.Diagnostics.Stopwatch();
        for (int i = 0; i < files.Length; i++)
        {
            GC.Collect();
            Bitmap img = LoadBitmapWithoutLock(files[i]);
            stopwatchOcr.Restart();
            string expectedText = System.IO.Path.GetFileNameWithoutExtension(files[i]).Split('_')[0];
            string text = "";
            if (point.mode == MARKETPLACE_MODE.WILDBERRIES_NPOS)
            {
                text = point.ocrFromBitmapWildberriesNPOS(ref img, "#000000");
            }
            stopwatchOcr.Stop();
            if (text != expectedText)
            {
                Dispatcher.Invoke(() =>
                {
                    unpass.Files.Add(new Ixnetix.File() { FileName = files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds, ResultText = text });
                    AssertTestCount++;
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    pass.Files.Add(new Ixnetix.File() { FileName = files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds, ResultText = text });
                    PassedTestCount++;
                });
            }
            img.Dispose();
        }
    }

    /// <summary>
    /// Unlike the other loops, the expected text is the whole file name without splitting, there is
    /// no calibration step, and results go to categories by position.
    /// </summary>
    void testWBDesktop()
    {
        point.mode = MARKETPLACE_MODE.WILDBERRIES_DESKTOP;
        string dir = System.IO.Path.GetFullPath("../../../../../Test/WBDesktop/");
        string[] files = Directory.GetFiles(dir);
        System.Diagnostics.Stopwatch stopwatchOcr = new System.Diagnostics.Stopwatch();
        for (int i = 0; i < files.Length; i++)
        {
            GC.Collect();
            var img = LoadBitmapWithoutLock(files[i]);
            stopwatchOcr.Restart();
            string expectedText = System.IO.Path.GetFileNameWithoutExtension(files[i]);
            string text = "";
            if (point.mode == MARKETPLACE_MODE.WILDBERRIES_DESKTOP)
            { text = point.ocrFromBitmapWildberriesDesktop(ref img, "#EFF1F4"); }
            stopwatchOcr.Stop();
            if (text != expectedText)
            {
                Dispatcher.Invoke(() =>
                {
                    categories[1].Files.Add(new Ixnetix.File() { FileName = files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds, ResultText = text });
                    AssertTestCount++;
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    categories[0].Files.Add(new Ixnetix.File() { FileName = files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds, ResultText = text });
                    PassedTestCount++;
                });
            }
            img.Dispose();
        }
    }

    /// <summary>
    /// Increments through the property so the bound counter visibly updates.
    /// </summary>
    private void button_change_Click(object sender, RoutedEventArgs e)
    {
        PassedTestCount++;
    }

    /// <summary>
    /// The single-folder handlers refuse to start while this thread is alive. All_Click,
    /// TestDir_Click and testDir start without that check and replace the reference.
    /// </summary>
    Thread workerThreadTest = null;

    private void WB_Click(object sender, RoutedEventArgs e)
    {
        if (workerThreadTest?.IsAlive == true) return;
        // Reads the WB folder with the WILDBERRIES_NPOS mode.
        workerThreadTest = new Thread(() => unifiedTest("WB", "WB", MARKETPLACE_MODE.WILDBERRIES_NPOS, true, point));
        workerThreadTest.Start();
    }

    private void WBNPOS_Click(object sender, RoutedEventArgs e)
    {
        if (workerThreadTest?.IsAlive == true) return;
        workerThreadTest = new Thread(() => unifiedTest("WBNPOS", "WBNPOS", MARKETPLACE_MODE.WILDBERRIES_NPOS, true, point));
        workerThreadTest.Start();
    }

    private void WBDesktop_Click(object sender, RoutedEventArgs e)
    {
        if (workerThreadTest?.IsAlive == true) return;
        workerThreadTest = new Thread(() => unifiedTest("WB_PVZ", "WB_PVZ", MARKETPLACE_MODE.WILDBERRIES_DESKTOP, true, point));
        workerThreadTest.Start();
    }

    private void OZ_Click(object sender, RoutedEventArgs e)
    {
        if (workerThreadTest?.IsAlive == true) return;
        workerThreadTest = new Thread(() => unifiedTest("OZON", "OZON", MARKETPLACE_MODE.OZON, true, point));
        workerThreadTest.Start();
    }

    private void YM_Click(object sender, RoutedEventArgs e)
    {
        if (workerThreadTest?.IsAlive == true) return;
        workerThreadTest = new Thread(() => unifiedTest("YM", "YM", MARKETPLACE_MODE.YANDEX, true, point));
        workerThreadTest.Start();
    }

    /// <summary>
    /// Starts two threads at once, each with its own new MainWindow, so they share no OCR instance.
    /// With clear false both append to the same lists. Counter increments stay consistent because
    /// each one runs on the UI thread through Dispatcher.Invoke. Only the second thread stays
    /// referenced afterwards.
    /// </summary>
    private void All_Click(object sender, RoutedEventArgs e)
    {
        MainWindow windowWB = new MainWindow();
        workerThreadTest = new Thread(() => unifiedTest("WB", "WB", MARKETPLACE_MODE.WILDBERRIES_NPOS, false, windowWB));
        workerThreadTest.Start();
        MainWindow windowWBNPOS = new MainWindow();
        workerThreadTest = new Thread(() => unifiedTest("WBNPOS", "WBNPOS", MARKETPLACE_MODE.WILDBERRIES_NPOS, false, windowWBNPOS));
        workerThreadTest.Start();
    }

    /// <summary>
    /// Same as testDir(WILDBERRIES_NPOS_PLUS).
    /// </summary>
    private void TestDir_Click(object sender, RoutedEventArgs e)
    {
        MainWindow testWindow = new MainWindow();
        workerThreadTest = new Thread(() => unifiedTest("Test", "Test", MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS, true, testWindow));
        workerThreadTest.Start();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        point = null;
        // Threads created with new Thread are foreground by default and would keep the process
        // running after the window closes; Exit ends them with the process.
        System.Environment.Exit(0);
    }

    /// <summary>
    /// Runs the chosen mode over the shared Test folder with a fresh MainWindow, clearing earlier
    /// results first.
    /// </summary>
    private void testDir(MARKETPLACE_MODE mode)
    {
        MainWindow testWindow = new MainWindow();
        workerThreadTest = new Thread(() => unifiedTest("Test", "Test", mode, true, testWindow));
        workerThreadTest.Start();
    }

    private void WBTest_Click(object sender, RoutedEventArgs e)
    {
        testDir(MARKETPLACE_MODE.WILDBERRIES_NPOS);
    }

    private void WBNPOSTest_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same mode as WBTest_Click.
        testDir(MARKETPLACE_MODE.WILDBERRIES_NPOS);
    }

    private void WBDesktopTest_Click(object sender, RoutedEventArgs e)
    {
        testDir(MARKETPLACE_MODE.WILDBERRIES_DESKTOP);
    }

    private void OZTest_Click(object sender, RoutedEventArgs e)
    {
        testDir(MARKETPLACE_MODE.OZON);
    }

    private void YMTest_Click(object sender, RoutedEventArgs e)
    {
        testDir(MARKETPLACE_MODE.YANDEX);
    }

    private void WBNPOSPlus_Click(object sender, RoutedEventArgs e)
    {
        testDir(MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS);
    }

    /// <summary>
    /// Runs its loop directly in the click handler on the UI thread, so Dispatcher.Invoke runs each
    /// lambda immediately and the tree shows results once the handler returns. It does not reset
    /// the counters.
    /// </summary>
    private void WBNPOSplus_Click_1(object sender, RoutedEventArgs e)
    {
        point.mode = MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS;
        string dir = System.IO.Path.GetFullPath("../../../../../Test/WBNPOSPlus/");
        string[] files = Directory.GetFiles(dir);
        System.Diagnostics.Stopwatch stopwatchOcr = new System.Diagnostics.Stopwatch();
        for(int i = 0;i < files.Length;i++)
        {
            GC.Collect();
            Bitmap img = LoadBitmapWithoutLock(files[i]);
            stopwatchOcr.Restart();
            string expectedText = System.IO.Path.GetFileNameWithoutExtension(files[i]).Split('_')[0];
            string text = "";
            if(point.mode == MARKETPLACE_MODE.WILDBERRIES_NPOS_PLUS)
            {
                    text = point.ocrFromBitmapWildberriesNPOSPlus(ref img, "#8f46db");
            }
            stopwatchOcr.Stop();
            if(text != expectedText)
            {
                Dispatcher.Invoke(() => {
                    unpass.Files.Add(new Ixnetix.File() { FileName = files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds , ResultText = text});
                    AssertTestCount++;
                });
            } else
            {
                Dispatcher.Invoke(() => { 
                    pass.Files.Add(new Ixnetix.File() { FileName = files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds, ResultText = text});
                    PassedTestCount++;
                });
            }
            img.Dispose();
        }
    }

    /// <summary>
    /// Runs on the UI thread over a fixed absolute folder and checks both the OCR text and
    /// point.testTextShtrih, the value read after calibration and OCR.
    /// </summary>
    private void MyTest_Click(object sender, RoutedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            pass.Files.Clear();
            unpass.Files.Clear();
            AssertTestCount = 0;
            PassedTestCount = 0;
        });
        var testCasePath = System.IO.Path.GetFullPath(@"d:/_Work/client/Test/WBDesktop/");
        string[] files = Directory.GetFiles(testCasePath);
        System.Diagnostics.Stopwatch stopwatchOcr = new System.Diagnostics.Stopwatch();
        for (int i = 0; i < files.Length; i++)
        {
            GC.Collect();
            // Example: "ABC_1;987" gives expected text "ABC" and expected Shtrih "987". A name
            // without ';' makes the index [1] throw IndexOutOfRangeException.
            string expectedText = System.IO.Path.GetFileNameWithoutExtension(files[i]).Split('_')[0].Split(';')[0];
            string expectedShtrih = System.IO.Path.GetFileNameWithoutExtension(files[i]).Split(';')[1];
            Bitmap img = LoadBitmapWithoutLock(files[i]);
            stopwatchOcr.Restart();
            point.calibrationWBDesktop(img, false);
            string text = point.ocrFromBitmapWildberriesDesktop(ref img, "#EFF1F4");
            stopwatchOcr.Stop();
            if (text != expectedText || expectedShtrih != point.testTextShtrih)
            {
                Dispatcher.Invoke(() =>
                {
                    // For a failure, both recognized values are kept so either mismatch can be
                    // seen.
                    unpass.Files.Add(new Ixnetix.File() { FileName = files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds, ResultText = "text: " + text + " shtrih: " + point.testTextShtrih });
                    AssertTestCount++;
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    pass.Files.Add(new Ixnetix.File() { FileName = files[i], TimeInMilliseconds = (int)stopwatchOcr.Elapsed.TotalMilliseconds, ResultText = text });
                    PassedTestCount++;
                });
            }
            img.Dispose();
        }
        // After a one-second delay, builds one line per failed entry as "file<TAB>result" with
        // CRLF endings and copies it to the clipboard. This runs through the dispatcher because
        // the clipboard must be set from the UI thread.
        Task.Run(async () =>
        {
            await Task.Delay(1000);
            Dispatcher.Invoke(() => {
                string s = "";
                foreach (var item in unpass.Files)
                {
                    s += item.FileName + "\t" + item.ResultText + "\r\n";
                }
                Clipboard.SetText(s);
            });
        });
    }

    /// <summary>
    /// Runs the YANDEX_PARTNER mode over the shared Test folder.
    /// </summary>
    private void YMTest_Click_1(object sender, RoutedEventArgs e)
    {
        testDir(MARKETPLACE_MODE.YANDEX_PARTNER);
    }
}
