/*
 * Sends print packets as raw JSON over a TCP connection to the local print server, whose port it
 * reads from `ServerStateStorage`. `SendAsync` connects on demand, writes the packet and waits
 * briefly for one reply. It counts any reply containing "ok" as success. Connection attempts are
 * limited to one every 5 seconds. A reply timeout drops the connection so the next send starts on
 * a fresh one.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixnetix.Tools;

namespace ServerPrintTools
{
    public class LocalTcpClient
    {
        private TcpClient _client;
        private NetworkStream _stream;

        public bool IsConnected => _client != null && _client.Connected;
        async Task ConnectAsync()
        {
            var state = ServerStateStorage.Read();
            if (state == null || !state.IsRunning || state.Port == 0) throw new ExceptionProcessed("Сервер не запущен");
            _client = new TcpClient();
            await _client.ConnectAsync("127.0.0.1", state.Port);
            _stream = _client.GetStream();
        }
        /// <summary>
        /// Starts a minute in the past so that the first `SendAsync` is allowed to connect
        /// immediately.
        /// </summary>
        DateTime _datetimeLastTryConnect = DateTime.Now - TimeSpan.FromMinutes(1);
        public async Task ConnectWithTimeoutAsync(int timeoutMs = 100)
        {
            // Stamped before any check, so a failed attempt, including "server not running", still
            // starts the 5-second wait.
            _datetimeLastTryConnect = DateTime.Now;

            var state = ServerStateStorage.Read();
            if (state == null || !state.IsRunning || state.Port == 0) throw new ExceptionProcessed("Сервером печати ObveTo не запущен. Запустите ObveTo. Если перезапуск не помогает, проверьте установлена ли у вас последняя версия ObveTo.");
            // Closes the dropped or failed connection before a new one replaces it.
            Disconnect();
            _client = new TcpClient();

            var connectTask = _client.ConnectAsync("127.0.0.1", state.Port);
            var timeoutTask = Task.Delay(timeoutMs);

            // With the default of 100 ms, a connect that has not finished by then is abandoned and
            // the half-open client closed.
            var completed = await Task.WhenAny(connectTask, timeoutTask);
            if (completed == timeoutTask)
            {
                try { _client.Close(); } catch { } finally { _client = null; }
                throw new ExceptionProcessed("Таймаут подключения к серверу печати ObveTo. Проверьте, запущен ли ObveTo.");
            }
            await connectTask; // propagate exceptions if any
            _stream = _client.GetStream();
        }

        public async Task<bool> SendAsync(MessagePacket packet, int timeoutMs = 100)
        {
            if (!IsConnected)
            {
                // Throttle: if the last attempt was within 5 seconds, the call throws at once
                // without touching the network. For example, a failure at t=0 makes calls at t=3 s
                // throw, while a call at t=6 s tries again.
                if ((DateTime.Now - _datetimeLastTryConnect).TotalSeconds > 5)
                    await ConnectWithTimeoutAsync(timeoutMs);
                else
                    throw new ExceptionProcessed("Нет соединения c сервером печати. Проверьте, запущен ли ObveTo или обновите его до последней версии.");
                if (!IsConnected) throw new ExceptionProcessed("Нет соединения c сервером печати. Проверьте, запущен ли ObveTo или обновите его до последней версии.");
            }


            // The JSON is written with no length prefix or delimiter, so the server must take one
            // write as one message.
            var json = JsonConvert.SerializeObject(packet);
            var data = Encoding.UTF8.GetBytes(json);

            await _stream.WriteAsync(data, 0, data.Length);
            await _stream.FlushAsync();

            // A single read of up to 1256 bytes is taken as the whole reply.
            var buffer = new byte[1256];

            using (var cts = new System.Threading.CancellationTokenSource(timeoutMs))
            {
                try
                {
                    var readTask = _stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                    // NetworkStream не прерывает начатое чтение по токену, поэтому ждём его не дольше таймаута
                    if (await Task.WhenAny(readTask, Task.Delay(System.Threading.Timeout.Infinite, cts.Token)) != readTask)
                        throw new OperationCanceledException(cts.Token);
                    var read = await readTask;
                    var response = Encoding.UTF8.GetString(buffer, 0, read);

                    // Наличие подстроки "ok" (без учета регистра)
                    return response.IndexOf("ok", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch (OperationCanceledException)
                {
                    // Таймаут: соединение закрывается, чтобы запоздавший ответ не достался следующей отправке
                    Disconnect();
                    // Only a reply timeout returns false. Connect and write errors propagate as
                    // exceptions.
                    return false;
                }
            }
        }

        /// <summary>
        /// Can be called repeatedly and before any connection; it always leaves both fields null,
        /// so `IsConnected` is false afterwards.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                _stream?.Close();
            }
            catch { }
            try
            {
                _client?.Close();
            }
            catch { }
            _stream = null;
            _client = null;
        }
    }
}
