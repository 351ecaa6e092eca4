/*
 * Polls one folder on a timer, uploads each file found there to an HTTP endpoint as a multipart
 * form, and deletes a file once the server answers with a success status. FolderWatchControlStruct
 * holds the settings and the running Task. Its CreateWatcher builds a FolderWatcher that copies
 * those settings and the current cancellation token, then starts RunAsync without awaiting it.
 * RunAsync keeps listing files, calling SendFileAsync for each one and sleeping for the interval,
 * until Stop cancels the token. Files that fail to send stay in place and are tried again on the
 * next pass.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

public class FolderWatcher
{
    /// <summary>
    /// These settings are copied from the control object at construction, so changing the control's
    /// fields later does not affect a watcher that is already built.
    /// </summary>
    private readonly string _folderPath;
    private readonly string _serverUrl;
    private readonly TimeSpan _checkInterval;
    private readonly HttpClient _httpClient;
    private readonly System.Threading.CancellationToken _token;
    /// <summary>
    /// Running totals that carry across every pass for the watcher's lifetime; only RunAsync
    /// changes them.
    /// </summary>
    private int _sentCount;
    private int _errorCount;

    /// <summary>
    /// Mutable settings holder and lifecycle handle for one watcher. folderPath, checkInterval and
    /// serverUrl must be set before CreateWatcher, because the new FolderWatcher reads them only
    /// once.
    /// </summary>
    public class FolderWatchControlStruct
    {
        public string folderPath = "";
        public TimeSpan checkInterval;
        public System.Threading.CancellationTokenSource tokenSource = new System.Threading.CancellationTokenSource();
        public string serverUrl = "http://203.0.113.10:8075/api/images";

        public Task task;
        public FolderWatcher folderWatcher;

        public FolderWatchControlStruct() { }

        /// <summary>
        /// Запускает мониторинг папки с обработкой и отправкой файлов
        /// </summary>
        public async Task<bool> CreateWatcher()
        {
            try
            {
                // An empty path means there is nothing to watch, so the call returns false without
                // touching a running watcher.
                if (folderPath == "" || tokenSource == null) return false;

                // When replacing an existing watcher, the old loop is cancelled and awaited first,
                // and only then are its token source and HttpClient released, so two loops never
                // poll the same folder.
                if (folderWatcher != null)
                {
                    await Stop();
                    tokenSource.Dispose();
                    folderWatcher._httpClient.Dispose();
                    folderWatcher = null;
                    task = null;
                }

                // A fresh source is needed because the previous one has been cancelled. The
                // watcher captures its token in its constructor, so the source must be replaced
                // before the watcher is built.
                tokenSource = new System.Threading.CancellationTokenSource();
                folderWatcher = new FolderWatcher(this);
                // сохраняем Task, вместо ожидания
                task = folderWatcher.RunAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("FolderWatchControlStruct CreateWatcher exception, data:" + this.ToString() + " \n ex:" + ex.ToString());
                return false;
            }

            return true;
        }

        public void Start()
        {
            try
            {
                // Starts another RunAsync on the existing watcher, using the token that watcher
                // captured; if that token has already been cancelled, the loop ends at once.
                task = folderWatcher?.RunAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("FolderWatchControlStruct CreateWatcher exception, data:" + this.ToString() + " \n ex:" + ex.ToString());
            }
        }

        /// <summary>
        /// Останавливает мониторинг папки
        /// </summary>
        public async Task Stop()
        {
            try
            {
                // Cancelling wakes the pending Task.Delay in RunAsync, which breaks the loop, and
                // makes an in-flight PostAsync fail. Awaiting the task then waits for the loop to
                // exit.
                tokenSource.Cancel();
                await (task ?? Task.CompletedTask);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("FolderWatchControlStruct CreateWatcher exception, data:" + this.ToString() + " \n ex:" + ex.ToString());
            }
        }

        public override string ToString()
        {
            return $"folderPath: {folderPath ?? "null"}, " +
                   $"tokenSource: {(tokenSource != null ? tokenSource.GetHashCode().ToString() : "null")}, " +
                   $"checkInterval: {checkInterval}, " +
                   $"serverUrl: {serverUrl ?? "null"}, " +
                   $"task: {(task != null ? $"Status={task.Status}" : "null")}, " +
                   $"folderWatcher: {(folderWatcher != null ? folderWatcher.GetType().Name : "null")}";
        }
    }

    public FolderWatcher(FolderWatchControlStruct controlStruct)
    {
        _folderPath = controlStruct.folderPath;
        _serverUrl = controlStruct.serverUrl;
        _checkInterval = controlStruct.checkInterval;
        _httpClient = new HttpClient();
        _token = controlStruct.tokenSource.Token;
    }

    public async Task RunAsync()
    {
        Log($"Старт проверки папки: {_folderPath}");

        while (!_token.IsCancellationRequested)
        {
            try
            {
                if (!Directory.Exists(_folderPath))
                {
                    Log($"Папка не найдена: {_folderPath}");
                    await Task.Delay(_checkInterval, _token);
                    continue;
                }

                // Only files directly in the folder are listed, not files in subfolders. The list
                // is a snapshot, so files added during a pass wait for the next one.
                string[] files = Directory.GetFiles(_folderPath);

                if (files.Length > 0)
                {
                    foreach (var file in files)
                    {
                        if (_token.IsCancellationRequested) break;

                        try
                        {
                            bool success = await SendFileAsync(file);

                            if (success)
                            {
                                // The delete runs only after a successful upload and after
                                // SendFileAsync has closed its read stream. If the delete fails,
                                // control lands in the catch below and the file counts as an error
                                // even though it was sent.
                                _sentCount++;
                                Log($"Отправлен файл: {Path.GetFileName(file)} (всего отправлено: {_sentCount})");
                                File.Delete(file);
                            }
                            else
                            {
                                _errorCount++;
                                Log($"Ошибка отправки файла: {Path.GetFileName(file)} (всего отправлено: {_sentCount})");
                            }
                        }
                        catch (Exception ex)
                        {
                            _errorCount++;
                            Log($"Ошибка при отправке файла {file}: {ex.Message}");
                        }
                    }
                    
                }
                Log($"Проверка завершена. Отправлено: {_sentCount}, ошибок: {_errorCount}");
            }
            catch (Exception ex)
            {
                _errorCount++;
                Log($"Ошибка проверки папки: {ex.Message}");
            }

            try
            {
                // Cancellation during the wait surfaces as TaskCanceledException, which is the
                // normal way out of the loop.
                await Task.Delay(_checkInterval, _token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }

        Log("Поток остановлен.");
    }

    private async Task<bool> SendFileAsync(string filePath)
    {
        // The file stream is disposed when this block ends, so the caller can delete the file
        // afterwards. The form part is named "image" and carries the file's own name. Any request
        // failure returns false, including cancellation or a non-2xx status rejected by
        // EnsureSuccessStatusCode. Errors from opening the file are not caught here; they reach
        // the per-file catch in RunAsync.
        using (var form = new MultipartFormDataContent())
        using (var fs = File.OpenRead(filePath))
        {
            var fileContent = new StreamContent(fs);
            form.Add(fileContent, "image", Path.GetFileName(filePath));

            HttpResponseMessage response;
            try
            {
                response = await _httpClient.PostAsync(_serverUrl, form, _token);
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    private void Log(string message)
    {
    }
}
