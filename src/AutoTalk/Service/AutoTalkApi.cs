/*
 * Sends status reports and send logs to the server. It uses the live socket of
 * DaemonWebSocketProcess whenever that reports a connection, and otherwise posts JSON over HTTP to
 * AppConfig.MainServerUrl. The server URL, token, secret and device id are read from AppConfig on
 * every access, so a change made there applies to the next call. IssueOneTimeSecret fetches a new
 * session secret synchronously and writes it back into AppConfig, where AddAuthHeaders picks it up
 * for later HTTP posts. Failures on the posting path are only written to the console, so callers
 * of the send methods never see an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoTalk.Models;
using AutoTalk.Processing;

namespace AutoTalk.Service
{
    public static class AutoTalkApi
    {
        /// <summary>
        /// These getters read through to AppConfig on every access and cache nothing, so changes
        /// from the settings screen or a new secret apply at once.
        /// </summary>
        private static string BaseUrl => AppConfig.MainServerUrl;
        private static string Token => AppConfig.AuthToken;
        /// <summary>한 번 사용 후 폐기되는 세션 Secret.</summary>
        private static string Secret => AppConfig.DaemonSecret;
        private static string DeviceId => AppConfig.DeviceId;
        /// <summary>
        /// Shape of the reply from both secret endpoints; only Secret decides the outcome, while
        /// Success is parsed but never consulted.
        /// </summary>
        private sealed class DaemonSecretIssueResponse
        {
            [Newtonsoft.Json.JsonProperty("success")]
            public bool Success { get; set; }
            [Newtonsoft.Json.JsonProperty("secret")]
            public string Secret { get; set; }
        }
        /// <summary>
        /// Serializes secret issuing so concurrent callers neither overlap their requests nor race
        /// on writing AppConfig.DaemonSecret.
        /// </summary>
        private static readonly object SecretIssueLock = new object();

        public static async Task ReportStatusAsync(StatusReport report)
        {
            // The socket path wins whenever it is connected, and the return after it keeps the
            // same report from also going over HTTP.
            if (DaemonWebSocketProcess.Instance.IsConnected)
            {
                await DaemonWebSocketProcess.Instance.SendStatusAsync(report);
                return;
            }

            await PostJsonAsync("/api/daemon/status", report);
        }

        public static async Task SendLogAsync(SendLogMessage log)
        {
            if (DaemonWebSocketProcess.Instance.IsConnected)
            {
                await DaemonWebSocketProcess.Instance.SendLogAsync(log);
                return;
            }

            await PostJsonAsync("/api/sent/log", log);
        }

        public static async Task SendLogBatchAsync(IList<SendLogMessage> logs)
        {
            // A null or empty list sends nothing on either path.
            if (logs == null || logs.Count == 0)
            {
                return;
            }

            if (DaemonWebSocketProcess.Instance.IsConnected)
            {
                // The same items are copied into a List<object> for the socket call, while the
                // HTTP fallback below posts the original list as a JSON array.
                var payload = new List<object>(logs.Count);
                foreach (var item in logs)
                {
                    payload.Add(item);
                }
                await DaemonWebSocketProcess.Instance.SendLogBatchAsync(payload);
                return;
            }

            // HTTP 폴백에서는 로그 배열을 그대로 보낸다.
            await PostJsonAsync("/api/sent/log", logs);
        }

        /// <summary>device_id + secret 헤더를 일관되게 붙이는 헬퍼.</summary>
        public static void AddAuthHeaders(HttpWebRequest req)
        {
            // Each header is added only when its value is non-empty, so a guest without a token
            // still sends the device id and secret.
            if (!string.IsNullOrEmpty(Token))
                req.Headers.Add("Authorization", "Bearer " + Token);
            if (!string.IsNullOrEmpty(DeviceId))
                req.Headers.Add("X-AutoTalk-Device-Id", DeviceId);
            if (!string.IsNullOrEmpty(Secret))
                req.Headers.Add("X-AutoTalk-Secret", Secret);
        }

        /// <summary>
        /// 일회용 고유 Secret 발급.
        /// 우선 인증 토큰(Bearer)을 사용하고, 없을 때만 기기 단독 발급 API로 폴백합니다.
        /// </summary>
        public static bool IssueOneTimeSecret(out string message)
        {
            // The message is always assigned. Both preconditions are checked before any network
            // work, and each failure yields a short code.
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(BaseUrl))
            {
                message = "server_url_empty";
                return false;
            }
            if (string.IsNullOrWhiteSpace(DeviceId))
            {
                message = "device_id_empty";
                return false;
            }

            var hasBearer = !string.IsNullOrWhiteSpace(Token);
            // With a token, the Bearer-authenticated issue endpoint is used; without one, the
            // bootstrap endpoint receives only device_id in the body.
            var endpoint = hasBearer ? "/api/daemon/secret/issue" : "/api/daemon/bootstrap/secret";

            lock (SecretIssueLock)
            {
                try
                {
                    var url = BaseUrl.TrimEnd('/') + endpoint;
                    var payload = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        device_id = DeviceId
                    });
                    var data = Encoding.UTF8.GetBytes(payload);

                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    // This is a blocking call with a 10-second timeout, held inside the lock, so
                    // other callers wait up to that long.
                    req.Timeout = 10000;

                    // Only Authorization is set here, not AddAuthHeaders, so the current secret
                    // and device-id header are not sent with the request for a new one.
                    if (hasBearer)
                    {
                        req.Headers.Add("Authorization", "Bearer " + Token);
                    }
                    using (var stream = req.GetRequestStream())
                        stream.Write(data, 0, data.Length);

                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        var body = reader.ReadToEnd();
                        var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<DaemonSecretIssueResponse>(body);
                        // A missing, null or whitespace-only secret counts as failure and leaves
                        // the existing DaemonSecret unchanged.
                        var newSecret = parsed?.Secret?.Trim() ?? string.Empty;
                        if (string.IsNullOrEmpty(newSecret))
                        {
                            message = "secret_missing_in_response";
                            return false;
                        }

                        // The new secret replaces the previous one, and every later AddAuthHeaders
                        // call sends it.
                        AppConfig.DaemonSecret = newSecret;
                        message = "ok";
                        return true;
                    }
                }
                catch (WebException wex)
                {
                    // An HTTP error status surfaces as a WebException. The server's response body,
                    // when there is one, is read so the caller gets the server's own error text.
                    var body = string.Empty;
                    try
                    {
                        using (var resp = wex.Response as HttpWebResponse)
                        using (var stream = resp?.GetResponseStream())
                        using (var reader = stream != null ? new StreamReader(stream, Encoding.UTF8) : null)
                        {
                            body = reader?.ReadToEnd() ?? string.Empty;
                        }
                    }
                    catch
                    {
                    }

                    // Falls back to the exception text when the server sent no usable body.
                    message = string.IsNullOrWhiteSpace(body) ? (wex.Message ?? "web_exception") : body;
                    return false;
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    return false;
                }
            }
        }

        // POST JSON (Body 기반) — device_id는 X-AutoTalk-Device-Id 헤더로만 전송.
        private static async Task PostJsonAsync(string path, object body)
        {
            // With no server URL configured, the post is silently skipped.
            if (string.IsNullOrEmpty(BaseUrl))
            {
                return;
            }
            try
            {
                var url = BaseUrl.TrimEnd('/') + path;
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);
                var data = Encoding.UTF8.GetBytes(json);

                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = data.Length;
                req.Timeout = 10000;

                // Headers must be set before the request stream is opened, because the request can
                // no longer change afterwards.
                AddAuthHeaders(req);

                using (var stream = await req.GetRequestStreamAsync())
                    await stream.WriteAsync(data, 0, data.Length);

                using (var resp = (HttpWebResponse)await req.GetResponseAsync())
                {
                    // The status is only logged; nothing is retried or reported back to the
                    // caller.
                    if ((int)resp.StatusCode >= 400)
                        Console.WriteLine($"[AutoTalkApi] {path} → {resp.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // Network, timeout and serialization failures all end here, so a lost status or
                // log is visible only in console output. An error status's response is closed so
                // its connection goes back to the pool.
                (ex as WebException)?.Response?.Dispose();
                Console.WriteLine($"[AutoTalkApi] {path} 실패: {ex.Message}");
            }
        }

    }
}
