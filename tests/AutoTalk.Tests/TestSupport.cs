/*
 * Shared test support: the stand-in AutoTalk server started from stubs/AutoTalkServer on a free
 * loopback port, a small loopback HTTP listener with a caller-given answer, and a poll helper.
 * Every test runs one at a time, because the program's state (AppConfig, AppState, the runner,
 * the socket, the registry and resume.json) is process-wide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoTalk.Tests
{
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        public string Url { get; }

        public StandInServer()
        {
            var dir = Path.GetDirectoryName(typeof(StandInServer).Assembly.Location);
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            var project = Path.Combine(dir, "stubs", "AutoTalkServer");
            using (var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project}\" -nologo -v q") { UseShellExecute = false }))
                build.WaitForExit();

            Url = "http://127.0.0.1:" + FreePort();
            var dll = Path.Combine(project, "bin", "Debug", "net10.0", "AutoTalkServer.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _process.OutputDataReceived += delegate { };
            _process.ErrorDataReceived += delegate { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Assert.True(Poll.Until(() => { try { Get("/api/sent/log"); return true; } catch { return false; } }, 60000), "stand-in server did not start");
        }

        public JArray Get(string path)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return JArray.Parse(client.DownloadString(Url + path));
        }

        public HttpStatusCode Post(string path, string json)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try { client.UploadString(Url + path, json); return HttpStatusCode.OK; }
                catch (WebException ex) when (ex.Response is HttpWebResponse r) { return r.StatusCode; }
            }
        }

        public void Dispose()
        {
            try { _process.Kill(); } catch { }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>A loopback HTTP listener that answers every request through the given handler.</summary>
    public sealed class LocalHttp : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Url { get; }

        public LocalHttp(Func<HttpListenerRequest, (int Status, string Body)> answer)
        {
            Url = "http://127.0.0.1:" + StandInServer.FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        var (status, body) = answer(context.Request);
                        var bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();
    }

    public static class Poll
    {
        public static bool Until(Func<bool> condition, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
