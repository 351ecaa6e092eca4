/*
 * Watches a process named WB_PVZ for newly opened .mp3 files and queues their numeric names for
 * printing. `HandleUtils` takes a snapshot of all system handles through native calls. It keeps
 * the target process's handles and copies each one into this process to read its object name,
 * returning distinct names ending in .mp3. `SoundFileMonitor` polls that list on a background
 * thread every 500 ms and ignores files that were already open at start. It enqueues a name the
 * first time it appears. A name that stays open into the next poll is marked stuck and ignored
 * until a different file shows up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Ixnetix;

namespace SoundFileMonitorNamespace
{
    /// <summary>
    /// Native handle enumeration. Both public methods are lazy iterators: no native call runs until
    /// the result is first enumerated, and then the whole scan completes before the first name is
    /// yielded.
    /// </summary>
    public class HandleUtils
    {
        [DllImport("ntdll.dll")]
        private static extern int NtQuerySystemInformation(
            int SystemInformationClass,
            IntPtr SystemInformation,
            int SystemInformationLength,
            ref int returnLength);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryObject(
            IntPtr handle,
            int objectInformationClass,
            IntPtr objectInformation,
            int objectInformationLength,
            ref int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(
            IntPtr hSourceProcessHandle,
            ushort hSourceHandle,
            IntPtr hTargetProcessHandle,
            out IntPtr lpTargetHandle,
            uint dwDesiredAccess,
            bool bInheritHandle,
            uint dwOptions);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint processAccess, bool bInheritHandle, int processId);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        // A name query on a handle with one of these access masks (synchronous named pipes and
        // the like) can block forever, so such handles are skipped.
        private static readonly uint[] BlockingAccessMasks = { 0x0012019f, 0x001a019f, 0x00120189, 0x00100000 };

        private enum SYSTEM_INFORMATION_CLASS
        {
            SystemHandleInformation = 16
        }

        /// <summary>
        /// Field order mirrors one entry of the handle table. `Marshal.SizeOf` of this struct is
        /// used as the stride between entries.
        /// </summary>
        private struct SYSTEM_HANDLE_INFORMATION
        {
            public int ProcessId;
            public byte ObjectTypeNumber;
            public byte Flags;
            public ushort Handle;
            public IntPtr Object;
            public uint GrantedAccess;
        }

        /// <summary>
        /// Alternative entry layout used by `GetOpenFilesX64`. Its field sizes set both the stride
        /// and where `Handle` and `GrantedAccess` are read.
        /// </summary>
        public struct SYSTEM_HANDLE_INFORMATION_X64
        {
            public ushort ProcessId;     // UniqueProcessId: 2 bytes
            public ushort CreatorBackTraceIndex;
            public byte ObjectTypeNumber;
            public byte Flags;
            public ushort Handle;
            public ulong Object;         // IntPtr: 8 bytes
            public uint GrantedAccess;
        }


        public static IEnumerable<string> GetOpenFiles(int processId)
        {
            var filePaths = new List<string>();
            // Starting size for the handle snapshot; it grows in the loop below until the whole
            // table fits.
            int bufferSize = 65536; // 64KB
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // Get system handle information
                do
                {
                    buffer = Marshal.AllocHGlobal(bufferSize);
                    // `bufferSize` is passed as the return-length argument, so any size the call
                    // reports there becomes the base that is doubled on retry.
                    int status = NtQuerySystemInformation(
                        (int)SYSTEM_INFORMATION_CLASS.SystemHandleInformation,
                        buffer,
                        bufferSize,
                        ref bufferSize);

                    // Success leaves `buffer` allocated; the finally block frees it after the
                    // scan.
                    if (status == 0)
                        break;

                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;

                    // On the one status treated as retryable, the loop doubles the size and
                    // queries again. On any other failure status the buffer is already freed, and
                    // the iterator ends with no results.
                    if (status != unchecked((int)0xC0000004))
                        yield break;

                    bufferSize *= 2;
                } while (true);

                // The buffer starts with a 4-byte entry count, and the entries begin at offset 8.
                int handleCount = Marshal.ReadInt32(buffer);
                IntPtr handlePtr = IntPtr.Add(buffer, 8);

                // Open target process
                IntPtr processHandle = OpenProcess(0x0040, false, processId);
                int handleInfoSize = Marshal.SizeOf(typeof(SYSTEM_HANDLE_INFORMATION));

                for (int i = 0; i < handleCount; i++)
                {
                    SYSTEM_HANDLE_INFORMATION handleInfo = Marshal.PtrToStructure<SYSTEM_HANDLE_INFORMATION>(handlePtr);

                    // Only the target process's handles are considered. Those whose access mask is
                    // in `BlockingAccessMasks` are skipped before any name query is made.
                    if (handleInfo.ProcessId == processId && Array.IndexOf(BlockingAccessMasks, handleInfo.GrantedAccess) < 0)
                    {
                        // Duplicate handle to access object info
                        IntPtr dupHandle;
                        // A handle number is valid only inside its own process, so it is copied
                        // into this process before its name can be queried.
                        if (DuplicateHandle(
                            processHandle,
                            handleInfo.Handle,
                            Process.GetCurrentProcess().Handle,
                            out dupHandle,
                            0,
                            false,
                            0x00000002)) // DUPLICATE_SAME_ACCESS
                        {
                            // Query object name
                            int nameInfoSize = 0;
                            // Name buffer is a fixed 4096 bytes. A name query that needs more
                            // fails, and the handle is skipped.
                            IntPtr nameBuffer = Marshal.AllocHGlobal(4096);
                            if (NtQueryObject(dupHandle, 1, nameBuffer, 4096, ref nameInfoSize) == 0) // ObjectNameInformation = 1
                            {
                                string filePath = "";
                                // UNICODE_STRING: Length (USHORT), MaximumLength (USHORT), Buffer (pointer)
                                ushort length = (ushort)Marshal.ReadInt16(nameBuffer);
                                Marshal.ReadInt16(nameBuffer, 2); // maxLength
                                // The string pointer follows the two 16-bit lengths and is aligned
                                // to pointer size: offset 8 in a 64-bit process, 4 in a 32-bit
                                // one.
                                IntPtr stringPtr = Marshal.ReadIntPtr(nameBuffer, IntPtr.Size == 8 ? 8 : 4);
                                if (stringPtr != IntPtr.Zero && length > 0)
                                {
                                    filePath = Marshal.PtrToStringUni(stringPtr, length / 2);
                                }

                                // Keeps only names ending in .mp3, compared case-insensitively.
                                // The List `Contains` check is case-sensitive, so it removes exact
                                // duplicates, such as the same file opened through two handles.
                                if (!string.IsNullOrEmpty(filePath) &&
                                    filePath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) &&
                                    !filePaths.Contains(filePath))
                                {
                                    filePaths.Add(filePath);
                                }
                            }
                            // Freed and closed on every successful duplication, whether or not the
                            // name query worked.
                            Marshal.FreeHGlobal(nameBuffer);
                            CloseHandle(dupHandle);
                        }
                    }

                    handlePtr = IntPtr.Add(handlePtr, handleInfoSize);
                }

                CloseHandle(processHandle);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }

            // Names are yielded only after the finally block has freed the snapshot buffer.
            foreach (var filePath in filePaths)
                yield return filePath;
        }

        /// <summary>
        /// Same scan as `GetOpenFiles` but with the alternative entry layout. The process id is
        /// compared as a 64-bit value, and the name pointer is always read at offset 8.
        /// </summary>
        public static IEnumerable<string> GetOpenFilesX64(int processId)
        {
            var filePaths = new List<string>();
            int bufferSize = 65536; // 64KB
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // Get system handle information
                do
                {
                    buffer = Marshal.AllocHGlobal(bufferSize);
                    int status = NtQuerySystemInformation(
                        (int)SYSTEM_INFORMATION_CLASS.SystemHandleInformation,
                        buffer,
                        bufferSize,
                        ref bufferSize);

                    if (status == 0)
                        break;

                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;

                    if (status != unchecked((int)0xC0000004))
                        yield break;

                    bufferSize *= 2;
                } while (true);

                int handleCount = Marshal.ReadInt32(buffer);
                IntPtr handlePtr = IntPtr.Add(buffer, 8);

                // Open target process
                IntPtr processHandle = OpenProcess(0x0040, false, processId);
                int handleInfoSize = Marshal.SizeOf(typeof(SYSTEM_HANDLE_INFORMATION_X64));
                ulong processIdULong = Convert.ToUInt64(processId);

                for (int i = 0; i < handleCount; i++)
                {
                    SYSTEM_HANDLE_INFORMATION_X64 handleInfo = Marshal.PtrToStructure<SYSTEM_HANDLE_INFORMATION_X64>(handlePtr);

                    if (handleInfo.ProcessId == processIdULong && Array.IndexOf(BlockingAccessMasks, handleInfo.GrantedAccess) < 0)
                    {
                        // Duplicate handle to access object info
                        IntPtr dupHandle;
                        if (DuplicateHandle(
                            processHandle,
                            handleInfo.Handle,
                            Process.GetCurrentProcess().Handle,
                            out dupHandle,
                            0,
                            false,
                            0x00000002)) // DUPLICATE_SAME_ACCESS
                        {
                            // Query object name
                            int nameInfoSize = 0;
                            IntPtr nameBuffer = Marshal.AllocHGlobal(4096);
                            if (NtQueryObject(dupHandle, 1, nameBuffer, 4096, ref nameInfoSize) == 0) // ObjectNameInformation = 1
                            {
                                // UNICODE_STRING: Length (USHORT), MaximumLength (USHORT), Buffer (pointer at 8)
                                string filePath = "";
                                ushort length = (ushort)Marshal.ReadInt16(nameBuffer);
                                IntPtr stringPtr = Marshal.ReadIntPtr(nameBuffer, 8);
                                if (stringPtr != IntPtr.Zero && length > 0)
                                    filePath = Marshal.PtrToStringUni(stringPtr, length / 2);
                                if (!string.IsNullOrEmpty(filePath) &&
                                    filePath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) &&
                                    !filePaths.Contains(filePath))
                                {
                                    filePaths.Add(filePath);
                                }
                            }
                            Marshal.FreeHGlobal(nameBuffer);
                            CloseHandle(dupHandle);
                        }
                    }

                    handlePtr = IntPtr.Add(handlePtr, handleInfoSize);
                }

                CloseHandle(processHandle);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }

            foreach (var filePath in filePaths)
                yield return filePath;
        }
    }

    public class SoundFileMonitor
    {
        /// <summary>
        /// Receives file names without extension, one per newly detected file.
        /// </summary>
        public ConcurrentQueue<string> PrintQueue { get; } = new ConcurrentQueue<string>();
        private Thread monitorThread;
        /// <summary>
        /// Written by `Start` and `Stop` and polled by the monitor thread between passes.
        /// </summary>
        private bool running;
        /// <summary>
        /// Case-insensitive set of names open when monitoring began; these are never queued.
        /// </summary>
        private HashSet<string> initialFiles = new HashSet<string>();
        /// <summary>
        /// Names seen again right after being queued; they are ignored until a different new file
        /// appears.
        /// </summary>
        private HashSet<string> stuckFiles = new HashSet<string>();
        /// <summary>
        /// Holds at most one entry: the last name queued.
        /// </summary>
        private Dictionary<string, DateTime> lastSeen = new Dictionary<string, DateTime>();

        public void Start()
        {
            Log("START Запуск потока");
            // Guards only against a second start while running; `Stop` resets the flag so the
            // monitor can start again.
            if (running) { Log("START Поток уже выполняется"); return; }
            running = true;
            // A background thread does not keep the application alive on exit.
            monitorThread = new Thread(Run) { IsBackground = true };
            monitorThread.Start();
            Log("START Запуск потока выполнен");
        }

        public void Stop()
        {
            Log("STOP Остановка потока");
            running = false;
            // `Stop` can block for up to one full poll plus its 500 ms sleep, because the flag is
            // checked only between passes.
            monitorThread?.Join();
            Log("STOP Остановка выполнена");
        }

        private void Run()
        {
            // The snapshot is taken once, on the monitor thread, before polling begins.
            initialFiles = GetInitialFiles();
            Log($"Начало мониторинга: {DateTime.Now}");
            while (running)
            {
                try
                {
                    var openFiles = GetOpenFilesFromProcess("WB_PVZ");
                    foreach (var filePath in openFiles)
                    {
                        string fileName = System.IO.Path.GetFileName(filePath);
                        //чтобы пропустить работу ЭТИКЕТОК
                        string nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(fileName);

                        // If `TryParse` fails it sets the value to 0. Non-numeric names are
                        // therefore skipped together with names that are literally zero: "abc" and
                        // "0" are skipped, while "0042" (42) passes.
                        int intValue = -1;

                        try { int.TryParse(nameWithoutExt, out intValue); } catch { }
                        if (intValue == 0) { continue; }

                        // Checked against the start snapshot by file name only, so the same name
                        // in another folder is treated as already known.
                        if (!initialFiles.Contains(fileName))
                        {
                            Log($"Обнаружен файл: {fileName} (stuck: {(stuckFiles.Contains(fileName) ? "да" : "нет")})");

                            // Worked trace: the first poll that sees 123.mp3 queues "123". If it
                            // is still open on the next poll, it is found in `lastSeen` and
                            // becomes stuck, and later polls skip it. When 456.mp3 appears, both
                            // sets are cleared, "456" is queued, and 456 becomes the only entry in
                            // `lastSeen`.
                            if (stuckFiles.Contains(fileName)) { Log("File in stuckFiles, continue"); continue; }
                            else
                            if (lastSeen.ContainsKey(fileName)) { stuckFiles.Add(fileName); Log($"Файл {fileName} помечен как зависший"); continue; }
                            else
                            {
                                if (stuckFiles.Count > 0) { Log($"Очистка списка зависших файлов: {string.Join(", ", stuckFiles)}"); }
                                stuckFiles.Clear();
                                lastSeen.Clear();
                                lastSeen[fileName] = DateTime.Now;

                                PrintQueue.Enqueue(nameWithoutExt);
                                Log($"Записан/распечатан новый файл: {fileName}");
                            }
                        } //if (!initialFiles.Contains(fileName))
                    } //foreach (var filePath in openFiles)

                    // Polling interval; a file opened and closed between two polls is never seen.
                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    // Any failure in a pass is logged and the loop keeps running after the same
                    // 500 ms pause.
                    Log($"Ошибка мониторинга: {ex.Message}");
                    Thread.Sleep(500);
                }
            }
        }

        private HashSet<string> GetInitialFiles()
        {
            var files = GetOpenFilesFromProcess("WB_PVZ");
            // The names are compared case-insensitively, unlike the sets used for stuck and
            // last-seen files.
            var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
                if (f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                    fileNames.Add(System.IO.Path.GetFileName(f));
            return fileNames;
        }

        private List<string> GetOpenFilesFromProcess(string processName)
        {
            var openFiles = new List<string>();
            // If the process is not running, the result is an empty list, which `Run` treats as
            // "no files this pass".
            if (Process.GetProcessesByName(processName).Length == 0)
            {
                Log("Не нашли процесс с именем " + processName);
                return openFiles;
            }

            // Only the first process with that name is scanned. If it exits between the two
            // lookups, indexing throws; inside `Run` this is caught, logged, and retried after 500
            // ms.
            int processId = Process.GetProcessesByName(processName)[0].Id;
            Log($"Процесс {processName} найден, id: {processId}");
            // Uses the `GetOpenFiles` entry layout; the scan runs here as the iterator is
            // enumerated.
            foreach (string f in HandleUtils.GetOpenFiles(processId))
                openFiles.Add(f);

            return openFiles;
        }

        private void Log(string message)
        {
            ToolClass.Log("|SOUNDFILEMONITOR| " + message);
        }
    }
}
