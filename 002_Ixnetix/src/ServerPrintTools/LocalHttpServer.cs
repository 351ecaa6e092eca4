/*
 * Runs a loopback HTTP endpoint that accepts print requests as JSON `MessagePacket`s and hands
 * them to a background queue, which delivers them one by one to subscribers. `LocalHttpServer`
 * accepts each request and serves it on its own task. A POST to /print is deserialized, checked,
 * put into the shared `MessageProcessingQueue` and answered at once, before any subscriber sees
 * it. The queue's worker drains the pending packets in batches and raises `MessageReceived` for
 * each, sleeping briefly when there is nothing to do. `LocalTcpHttpServer` owns a queue,
 * subscribes the caller's handler, starts the worker and then binds HTTP to the first of four
 * fixed ports that starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServerPrintTools
{
    /// <summary>
    /// Single-consumer queue: any thread may call `Enqueue`, but handlers run on one worker task,
    /// in dequeue order and one at a time, so a slow handler delays every later message.
    /// </summary>
    public class MessageProcessingQueue : IDisposable
    {
        private readonly ConcurrentQueue<MessagePacket> _queue = new ConcurrentQueue<MessagePacket>();
        /// <summary>
        /// Read on every idle pass, so a change applies from the next wait. With the default 30 ms,
        /// a message enqueued while the worker sleeps waits up to about 30 ms before delivery.
        /// </summary>
        public int IdleDelayMs { get; set; } = 30;

        private CancellationTokenSource _cts;
        private Task _workerTask;

        public event Action<MessagePacket> MessageReceived;

        public void Start()
        {
            // A second `Start` while the worker runs does nothing. Once the worker has ended or
            // `Stop` has cleared it, a fresh token source and worker are created.
            if (_workerTask != null && !_workerTask.IsCompleted)
                return;

            _cts = new CancellationTokenSource();
            _workerTask = Task.Run(() => WorkerLoop(_cts.Token));
        }

        public void Stop()
        {
            // Cancelling makes the pending `Task.Delay` throw, so the worker task ends as
            // cancelled. `Wait` then raises `AggregateException`, which is expected here and
            // swallowed.
            _cts?.Cancel();
            try
            {
                _workerTask?.Wait();
            }
            catch (AggregateException) { }
            // Clearing both fields is what lets a later `Start` build a new worker.
            _workerTask = null;
            _cts = null;
        }

        public void Enqueue(MessagePacket message)
        {
            // Messages enqueued while the worker is stopped stay queued and are delivered after
            // the next `Start`.
            _queue.Enqueue(message);
        }

        private async Task WorkerLoop(CancellationToken token)
        {
            // The list is reused across passes to avoid a new allocation each time; 64 is only its
            // starting capacity.
            var batch = new List<MessagePacket>(64);

            while (!token.IsCancellationRequested)
            {
                // Each pass takes everything queued at this moment. Messages that arrive during
                // processing wait for the next pass.
                batch.Clear();
                // DequeueAll
                while (_queue.TryDequeue(out MessagePacket pkt))
                    batch.Add(pkt);

                if (batch.Count == 0)
                {
                    // The token here makes `Stop` interrupt the idle sleep instead of waiting out
                    // the delay; the resulting cancellation ends the loop.
                    await Task.Delay(IdleDelayMs, token);
                    continue;
                }

                foreach (var msg in batch)
                {
                    try
                    {
                        // `ProcessMessage` catches handler exceptions itself, so one failing
                        // message does not stop the rest of the batch.
                        ProcessMessage(msg);
                    }
                    catch (Exception ex)
                    {
                        Log("Ошибка обработки: " + ex.Message);
                    }
                    // Checked after each message, so `Stop` waits for at most the message in
                    // progress. The rest of the batch has already been dequeued, and it is neither
                    // processed nor returned to the queue.
                    if (token.IsCancellationRequested)
                        break;
                }
            }
        }

        private void ProcessMessage(MessagePacket message)
        {
            try
            {
                // Handlers run on the worker thread, never on the thread that enqueued the
                // message.
                MessageReceived?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log("ProcessMessage exception " + ex.ToString());
            }
        }
        private void Log(string text)
        {
            Ixnetix.ToolClass.Log(text);
        }
        public void Dispose()
        {
            Stop();
        }
    }

    public class LocalHttpServer : IDisposable
    {
        public event Action<int> ServerStarted;
        public event Action ServerStopped;
        /// <summary>
        /// Shared with the caller, not owned: `Stop` and `Dispose` here leave the queue's worker
        /// running.
        /// </summary>
        readonly MessageProcessingQueue _queue;
        public bool DebugEnabled { get; set; }

        private HttpListener _listener = new HttpListener();

        private int _port;
        private CancellationTokenSource _cts;
        private string _version = "not data";
        private Task _listenTask;
        public LocalHttpServer(int port, MessageProcessingQueue queue, string version)
        {
            // Only the queue is checked. A null version ends up as an empty value in the /status
            // JSON.
            if (queue == null) throw new ArgumentNullException(nameof(queue));
            _version = version;
            _port = port;
            _queue = queue;
        }

        /// <summary>
        /// Takes effect only at the next `StartAsync`, which builds its listener prefix from this
        /// field.
        /// </summary>
        public void setPort(int port)
        {
            _port = port;
        }

        public Task StartAsync()
        {
            // Already listening: the call is a no-op and keeps the current port.
            if (_listener.IsListening)
                return Task.CompletedTask;

            _cts = new CancellationTokenSource();
            try
            {
                _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
                _listener.Start();
            }
            catch (Exception ex)
            {
                if(_listener.IsListening)
                _listener.Stop();

                _listener.Close();
                // The failed prefix stays registered on the old listener. Replacing the listener
                // lets a retry on another port start clean, which the port loop in
                // `LocalTcpHttpServer` relies on.
                _listener = new HttpListener();
                throw ex;
            }
            if(DebugEnabled)
            Log($"HTTP сервер запущен на http://127.0.0.1:{_port}/");

            // Raised synchronously on the caller's thread, before the accept loop is scheduled.
            ServerStarted?.Invoke(_port);
            // All start work above is synchronous, so the returned task is always already
            // complete; failures surface as exceptions thrown by the call itself.
            _listenTask = Task.Run(() => ListenLoop(_cts.Token));
            return Task.CompletedTask;
        }

        private async Task ListenLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    // Stopping or closing the listener makes this await throw. The two catches
                    // below turn that into a normal loop exit.
                    context = await _listener.GetContextAsync();
                }
                catch (HttpListenerException)
                {
                    break; // _listener.Stop() привёл к прерыванию
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                // Each request runs on its own task without being awaited, so requests are served
                // concurrently. Their packets can therefore reach the queue in a different order
                // than they arrived. The token only keeps not-yet-started tasks from starting
                // after `Stop`.
                _ = Task.Run(() => ProcessRequest(context), token);
            }
        }

        private async Task ProcessRequest(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = context.Request;
                // GET is answered only for /status. Any other GET falls through to the POST check
                // and gets 405.
                if (request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(request.Url?.AbsolutePath, "/status", StringComparison.OrdinalIgnoreCase))
                    {
                        string json = "{\"status\":\"ok\", \"version\":\"" + _version + "\"}";
                        response.StatusCode = (int)HttpStatusCode.OK;
                        await WriteResponse(response, json);
                        return;
                    }
                }

                if (!request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike the JSON replies, 405 and 404 are sent with an empty body.
                    response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                    response.Close();
                    return;
                }

                // Только /print
                if (!string.Equals(request.Url?.AbsolutePath, "/print", StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    response.Close();
                    return;
                }

                string body;
                // The body is decoded with the encoding the request declares, not forced to UTF-8.
                using (var reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding))
                    body = await reader.ReadToEndAsync();

                MessagePacket packet;
                try
                {
                    packet = Newtonsoft.Json.JsonConvert.DeserializeObject<MessagePacket>(body);
                    // A body of the JSON literal null deserializes to null. It is turned into an
                    // exception so that it gets the same 400 "invalid json" reply as malformed
                    // input.
                    if (packet == null) throw new Exception("MessagePacket == null");
                }
                catch (Exception ex)
                {
                    Log("Ошибка десериализации: " + ex.Message);
                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await WriteResponse(response, "{\"status\":\"invalid json\"}");
                    return;
                }

                if (DebugEnabled)
                    Log("Получен HTTP пакет: " + packet.Text);

                // A packet may carry text or an image but not both. If JSON explicitly sets either
                // property to null, `Length` throws and the outer catch answers 500.
                if(packet.Text.Length > 0 && packet.Base64Image.Length > 0)
                {
                    Log("Нельзя использовать Text и Base64Image в одном сообщении");
                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await WriteResponse(response, "{\"status\":\"Text and Base64Image cannot be specified in the same message.\"}");
                    return;
                }

                // The 200 reply only means the packet was queued; printing happens later on the
                // queue worker, and its failures are only logged.
                _queue.Enqueue(packet);

                response.StatusCode = (int)HttpStatusCode.OK;
                await WriteResponse(response, "{\"status\":\"ok\"}");
            }
            catch (Exception ex)
            {
                Log($"Ошибка HTTP: {ex}");
                // The response may already be partly written or closed when the exception occurs,
                // so this last attempt is allowed to fail silently.
                try
                {
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    await WriteResponse(response, "{\"status\":\"error\"}");
                }
                catch { }
            }
        }

        /// <summary>
        /// Every reply goes through here: UTF-8 JSON with an exact Content-Length, and the response
        /// is closed after the write.
        /// </summary>
        private static async Task WriteResponse(HttpListenerResponse response, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            response.ContentType = "application/json";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = data.Length;
            await response.OutputStream.WriteAsync(data, 0, data.Length);
            response.Close();
        }

        public void Stop()
        {
            // Order matters: cancel first, then stop the listener so the pending `GetContextAsync`
            // throws and the loop exits, then wait for the loop task. Each step tolerates the
            // server never having started.
            _cts?.Cancel();
            try
            {
                if (_listener.IsListening)
                    _listener.Stop();
            }
            catch { }
            try { _listener.Close(); } catch { }
            try { _listenTask?.Wait(); } catch { }
            // Raised on every call, including when the server was not running.
            ServerStopped?.Invoke();
            if (DebugEnabled)
                Log("HTTP сервер остановлен");
        }
        private void Log(string text)
        {
        }
        public void Dispose()
        {
            Stop();
            _cts?.Dispose();
        }
    }

    public class LocalTcpHttpServer
    {
        public event Action<MessagePacket> MessageReceived;
        public LocalHttpServer Http { get; }
        /// <summary>
        /// Created and owned here, then passed to `Http` as its shared queue.
        /// </summary>
        public MessageProcessingQueue Queue { get; } = new MessageProcessingQueue();

        public LocalTcpHttpServer(int httpPort, Action<MessagePacket> messageReceived, string version)
        {
            Http = new LocalHttpServer(httpPort, Queue, version);
            // The handler is attached and the worker started in the constructor. Packets can
            // arrive only after `Start` binds a port.
            Queue.MessageReceived += messageReceived;
            Queue.Start();
        }

        public async Task Start()
        {
            // Ports are tried in order and the first successful start wins. For example, if 9166
            // is taken, `StartAsync` throws, the error is swallowed and 9167 is tried. If all four
            // fail, one combined exception is thrown.
            List<int> posiblePorts = new List<int> { 9166, 9167, 9168, 9169 };
            bool isRun = false;
            foreach (var port in posiblePorts)
            {
                Http.setPort(port);
                try
                {
                    await Http.StartAsync();

                    isRun = true;
                    break;
                }
                catch (Exception)
                {
                }
            }
            if (!isRun)
            {
                throw new Exception("Не удалось запустить сервер для расширения - нет доступных портов.");
            }
        }

        public void Stop()
        {
            // Stops only the HTTP side; the queue's worker and its handler subscription stay
            // active.
            Http.Stop();
        }
    }
}
