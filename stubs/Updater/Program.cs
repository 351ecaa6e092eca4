// Stand-in for the updater program that MyCellPro carries as its resource Updater. MyCellPro writes
// it to a temporary .exe and starts it with the install folder (quoted) and, for the test channel,
// --testUpdate. It waits for MyCellPro to exit, downloads MyCellPro.zip from the update folder
// whose version.txt MyCellPro reads, unpacks it over the install folder and starts MyCellPro again,
// with --testUpdate when it was given it.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace Updater
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Updater.exe \"<install folder>\" [--testUpdate]");
                return 1;
            }
            string installFolder = args[0];
            bool testUpdate = args.Contains("--testUpdate");
            string updateFolder = testUpdate
                ? "https://updates.example/src_pro_test/"
                : "https://updates.example/src_pro/";

            Console.WriteLine("Ожидание завершения MyCellPro...");
            foreach (Process process in Process.GetProcessesByName("MyCellPro"))
            {
                process.WaitForExit();
            }

            string archivePath = Path.GetTempFileName();
            try
            {
                Console.WriteLine("Загрузка " + updateFolder + "MyCellPro.zip");
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var client = new WebClient())
                {
                    client.DownloadFile(updateFolder + "MyCellPro.zip", archivePath);
                }

                // ExtractToDirectory does not overwrite on .NET Framework, so each entry is
                // written over the installed file.
                using (ZipArchive archive = ZipFile.OpenRead(archivePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string path = Path.Combine(installFolder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Folder entries have an empty name.
                        if (entry.Name.Length > 0)
                        {
                            entry.ExtractToFile(path, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The installed version is started again either way.
                Console.WriteLine("Ошибка обновления: " + ex.Message);
            }
            finally
            {
                File.Delete(archivePath);
            }

            // MyCellPro reads tessdata and its update files relative to the working directory. The
            // test channel is passed on, or the restarted program would update back from src_pro/.
            Process.Start(new ProcessStartInfo(Path.Combine(installFolder, "MyCellPro.exe"), testUpdate ? "--testUpdate" : "")
            {
                WorkingDirectory = installFolder,
                UseShellExecute = false
            });
            return 0;
        }
    }
}
