/*
 * Keeps the WebSocket to the AutoTalk server open. Start runs a background loop: it issues a
 * one-time secret through AutoTalkApi, connects to the ws(s) form of AppConfig.MainServerUrl plus
 * "/ws/daemon" with the headers AutoTalkApi.AddAuthHeaders sends, reports the current status and
 * then reads text frames, handing each {"type":"send"} job to the send runner. A drop or failure
 * is logged and retried after a pause until Stop. While the socket is open, AutoTalkApi sends
 * status reports and send logs through it as {"type":...,"data":...} frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutoTalk.Models;
using AutoTalk.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AutoTalk.Processing
{
    public sealed class DaemonWebSocketProcess
    {
        private const int RetryDelayMs = 5000;

        public static DaemonWebSocketProcess Instance { get; } = new DaemonWebSocketProcess();

        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private CancellationTokenSource _cts;
        private Task _loop;
        private volatile ClientWebSocket _socket;

        /// <summary>Raised on the loop's thread each time the socket opens and the status is sent.</summary>
        public event Action Connected;

        public bool IsConnected
        {
            get
            {
                var socket = _socket;
                return socket != null && socket.State == WebSocketState.Open;
            }
        }

        public void Start()
        {
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _loop = Task.Run(() => RunAsync(token));
        }

        public void Stop()
        {
            var cts = _cts;
            if (cts == null) return;
            _cts = null;
            try
            {
                var socket = _socket;
                if (socket != null && socket.State == WebSocketState.Open)
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "exit", CancellationToken.None).Wait(2000);
            }
            catch { }
            cts.Cancel();
            try { _loop?.Wait(3000); } catch { }
            Console.WriteLine("[Daemon] 서버 연결 종료");
        }

        public Task SendStatusAsync(StatusReport report) => SendFrameAsync("status", report);

        public Task SendLogAsync(SendLogMessage log) => SendFrameAsync("log", log);

        public Task SendLogBatchAsync(IList<object> logs) => SendFrameAsync("log_batch", logs);

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (AutoTalkApi.IssueOneTimeSecret(out var message))
                        await ConnectAndReceiveAsync(token);
                    else
                        Console.WriteLine("[Daemon] Secret 발급 실패: " + message);
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    Console.WriteLine("[Daemon] 서버 연결 오류: " + ex.Message);
                }
                catch
                {
                    break;
                }

                try { await Task.Delay(RetryDelayMs, token); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task ConnectAndReceiveAsync(CancellationToken token)
        {
            var url = ToSocketUrl(AppConfig.MainServerUrl) + "/ws/daemon";
            using (var socket = new ClientWebSocket())
            {
                // The headers are taken from AddAuthHeaders so the socket sends exactly what the
                // HTTP posts send.
                var probe = (HttpWebRequest)WebRequest.Create(AppConfig.MainServerUrl);
                AutoTalkApi.AddAuthHeaders(probe);
                foreach (string name in probe.Headers)
                    socket.Options.SetRequestHeader(name, probe.Headers[name]);

                await socket.ConnectAsync(new Uri(url), token);
                _socket = socket;
                try
                {
                    Console.WriteLine("[Daemon] 서버 연결됨: " + url);
                    await SendStatusAsync(SendJobRunner.CurrentStatus());
                    try { Connected?.Invoke(); } catch { }
                    await ReceiveLoopAsync(socket, token);
                }
                finally
                {
                    _socket = null;
                }
            }
            Console.WriteLine("[Daemon] 서버 연결 끊김");
        }

        private static async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            while (socket.State == WebSocketState.Open)
            {
                using (var frame = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        if (result.MessageType == WebSocketMessageType.Close)
                            return;
                        frame.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Text)
                        HandleMessage(Encoding.UTF8.GetString(frame.ToArray()));
                }
            }
        }

        private static void HandleMessage(string text)
        {
            try
            {
                var message = JObject.Parse(text);
                var type = (string)message["type"];
                if (type != "send")
                {
                    Console.WriteLine("[Daemon] 알 수 없는 메시지: " + type);
                    return;
                }

                var job = message["data"]?.ToObject<SendJob>();
                if (job == null) return;
                Console.WriteLine($"[Daemon] 전송 작업 수신: 대상 {job.Targets?.Count ?? 0}명, 나에게 {job.ToSelf}");
                SendJobRunner.Instance.Start(job);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Daemon] 메시지 처리 실패: " + ex.Message);
            }
        }

        private async Task SendFrameAsync(string type, object data)
        {
            var socket = _socket;
            if (socket == null) return;
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { type, data }));
            await _sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Daemon] {type} 전송 실패: {ex.Message}");
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private static string ToSocketUrl(string serverUrl)
        {
            var url = (serverUrl ?? string.Empty).Trim().TrimEnd('/');
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return "wss://" + url.Substring(8);
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return "ws://" + url.Substring(7);
            return url;
        }
    }
}
