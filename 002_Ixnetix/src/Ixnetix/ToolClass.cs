/*
 * Appends timestamped, delimiter-separated lines to a shared log file, with one method per
 * severity, and deletes the file once it was last written on an earlier day. Every writer takes
 * the same mutex, appends a single line, swallows any error and releases the mutex, so a failed
 * write is not reported to the caller.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace Ixnetix
{
    static class ToolClass
    {
        /// <summary>
        /// Unnamed, so it makes writers wait for each other only inside this process.
        /// </summary>
        static Mutex mutexLog = new Mutex();

        /// <summary>
        /// A relative path, resolved against the current working directory rather than the program
        /// folder.
        /// </summary>
        static string filePathLog = "log.txt";

        /// <summary>
        /// Public and mutable: a change affects every line written afterwards.
        /// </summary>
        static public string delimiter = "|";

        /// <summary>
        /// Writes "timestamp|text", where the "o" format gives an ISO 8601 local time with
        /// fractional seconds and offset. Null data throws inside the try, so nothing is written.
        /// </summary>
        static public void Log(string data)
        {
            // The wait sits before the try and the release after the catch; since the catch
            // swallows everything, the release is always reached.
            mutexLog.WaitOne();
            try
            {
                System.IO.File.AppendAllText(filePathLog, String.Join(ToolClass.delimiter, new string[] { DateTime.Now.ToString("o"), data.Trim() }) + "\n");
            }
            catch
            {
            }
            mutexLog.ReleaseMutex();
        }
        static public void LogInfo(string data)
        {
            mutexLog.WaitOne();
            try
            {
                System.IO.File.AppendAllText(filePathLog, String.Join(ToolClass.delimiter, new string[] { DateTime.Now.ToString("o"), "[INFO]", data.Trim() }) + "\n");
            }
            catch
            {
            }
            mutexLog.ReleaseMutex();
        }
        static public void LogInfo(string service, string data)
        {
            mutexLog.WaitOne();
            try
            {
                System.IO.File.AppendAllText(filePathLog, String.Join(ToolClass.delimiter, new string[] { DateTime.Now.ToString("o"), "[INFO]", service, data.Trim() }) + "\n");
            }
            catch
            {
            }
            mutexLog.ReleaseMutex();
        }
        /// <summary>
        /// additional is written untrimmed, and a null additional becomes an empty field because
        /// String.Join treats null elements as empty.
        /// </summary>
        static public void LogInfo(string service, string data, string additional)
        {
            mutexLog.WaitOne();
            try
            {
                System.IO.File.AppendAllText(filePathLog, String.Join(ToolClass.delimiter, new string[] { DateTime.Now.ToString("o"), "[INFO]", service, data.Trim(), additional }) + "\n");
            }
            catch
            {
            }
            mutexLog.ReleaseMutex();
        }        
        static public void LogWarning(string service, string data, string additional)
        {
            mutexLog.WaitOne();
            try
            {
                System.IO.File.AppendAllText(filePathLog, String.Join(ToolClass.delimiter, new string[] { DateTime.Now.ToString("o"), "[WARNING]", service, data.Trim(), additional }) + "\n");
            }
            catch
            {
            }
            mutexLog.ReleaseMutex();
        }
        static public void LogError(string service, string data, string additional)
        {
            mutexLog.WaitOne();
            try
            {
                System.IO.File.AppendAllText(filePathLog, String.Join(ToolClass.delimiter, new string[] { DateTime.Now.ToString("o"), "[ERROR]", service, data.Trim(), additional }) + "\n");
            }
            catch
            {
            }
            mutexLog.ReleaseMutex();
        }
        static public void LogFatal(string service, string data, string additional)
        {
            mutexLog.WaitOne();
            try
            {
                System.IO.File.AppendAllText(filePathLog, String.Join(ToolClass.delimiter, new string[] { DateTime.Now.ToString("o"), "[FATAL]", service, data.Trim(), additional }) + "\n");
            }
            catch
            {
            }
            mutexLog.ReleaseMutex();
        }
        /// <summary>
        /// Compares the file's local last-write date with today. Any difference, including a future
        /// date, deletes the whole log, and the LogInfo call that follows starts a new file with a
        /// note.
        /// </summary>
        static public void ClearLogFileIfOldOneDay()
        {
            try
            {
                if (System.IO.File.Exists(filePathLog))
                {
                    // Получаем дату последней модификации файла и приводим её к формату даты
                    DateTime lastWriteDate = System.IO.File.GetLastWriteTime(filePathLog).Date;
                    DateTime today = DateTime.Today;

                    // Сравниваем даты
                    if (lastWriteDate != today)
                    {
                        System.IO.File.Delete(filePathLog);
                        LogInfo("Файл лога был удален, так как не редактировался сегодня.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user in a message box rather than written to the log.
                System.Windows.MessageBox.Show("Возникла ошибка при попытке очистки лог файла (" + filePathLog + " в папке с программой. Exception: " + ex.ToString());
            }
        }

    }
}
