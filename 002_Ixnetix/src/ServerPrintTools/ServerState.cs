/*
 * Stores and looks up whether the local print server is running and on which port.
 * `ServerStateStorage.Write` saves the state as indented JSON under the user's local application
 * data folder. `Read` prefers a server.json in the shared settings folder and falls back to the
 * local file. `CurrentProgramDirectory` builds the shared folder layout under the public users
 * directory, and `Read` recomputes it on every call.
 */
using System;
using System.IO;

namespace ServerPrintTools
{
    public class ServerState
    {
        public bool IsRunning { get; set; }
        public int Port { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public static class ServerStateStorage
    {
        static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "obveto", "server.json");
        static readonly string FilePathNew = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "obveto", "server.json");


        /// <summary>
        /// Writes only the local-application-data file. If the shared settings file exists, `Read`
        /// returns that instead of what was written here.
        /// </summary>
        public static void Write(ServerState state)
        {
            // Creates the folder first, so the first write on a machine does not fail on a missing
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(FilePath, json);
        }

        public static ServerState Read()
        {
            // Paths are rebuilt on every read, so the static fields are filled even if nothing
            // else called `Init`.
            CurrentProgramDirectory.Init();
            if (File.Exists(CurrentProgramDirectory.PathToFileServerInfo))
            {
                var json = File.ReadAllText(CurrentProgramDirectory.PathToFileServerInfo);
                // Empty JSON or the literal null yields null, which callers such as
                // `LocalTcpClient` treat as "server not running". I/O and parse errors propagate.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ServerState>(json);
            }
            else
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ServerState>(json);
            }

            // Null when neither file exists.
            return null;
        }
    }

    public static class CurrentProgramDirectory
    {
        /// <summary>
        /// All path fields stay empty until `Init` runs.
        /// </summary>
        public static string PathToDirCommon = "";
        public static string PathToDirSettings = "";
        public static string PathToDirBin = "";
        public static string PathToDirLog = "";
        public static string PathToDirDrivers = "";
        public static string PathToDirCache = "";
        public static string PathToFileLog = "";
        public static string PathToFileLogUpdater = "";
        public static string PathToFileSettings = "";
        public static string PathToFileKey = "";
        public static string PathToFileServerInfo = "";

        public static string ProgramName = "obveto";
        public static string FileName_settings = "app_settings.v2.json";
        public static string FileName_key = "obveto.key";
        public static string FileName_serverInfo = "server.json";
        public static string FileName_log = "log.txt";
        public static string FileName_logUpdater = "log_updater.txt";

        /// <summary>
        /// Throws on a null or blank argument. For a common-documents folder at
        /// X\Users\Public\Documents, the parent is X\Users\Public, so "obveto" gives
        /// X\Users\Public\obveto.
        /// </summary>
        public static string getPublicDirectoryAndCombint(string addPath)
        {
            if (string.IsNullOrWhiteSpace(addPath))
                throw new ArgumentException(nameof(addPath));

            // Корень общего доступа: <Path.GetPathRoot(...)>\Users\Public
            var publicFolder = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
            if (publicFolder == null) throw new InvalidOperationException("Cannot resolve Public directory");
            return Path.Combine(publicFolder.FullName, addPath);

        }
        /// <summary>
        /// Builds only path strings and creates no directories. The layout is: Drivers, settings,
        /// log, Cache and bin under the common folder; the settings and key files plus server.json
        /// in settings; both log files in log.
        /// </summary>
        public static void Init()
        {
            PathToDirCommon = getPublicDirectoryAndCombint(ProgramName ?? "");
            PathToDirDrivers = Path.Combine(PathToDirCommon ?? "", "Drivers");
            PathToDirSettings = Path.Combine(PathToDirCommon ?? "", "settings");
            PathToFileSettings = Path.Combine(PathToDirSettings ?? "", FileName_settings ?? "");
            PathToFileKey = Path.Combine(PathToDirSettings ?? "", FileName_key ?? "");
            PathToDirLog = Path.Combine(PathToDirCommon ?? "", "log");
            PathToFileLog = Path.Combine(PathToDirLog ?? "", FileName_log ?? "");
            PathToDirCache = Path.Combine(PathToDirCommon ?? "", "Cache");
            PathToDirBin = Path.Combine(PathToDirCommon ?? "", "bin");
            PathToFileLogUpdater = Path.Combine(PathToDirLog ?? "", FileName_logUpdater);
            PathToFileServerInfo = Path.Combine(PathToDirSettings ?? "", FileName_serverInfo);
        }
    }
}
