/*
 * The server connection and the send runner against the stand-in server: status and logs over
 * the socket and over the HTTP fallback, the one-time secret's branches, a job from the server
 * run to its end, a saved job resumed, the preparation progress over several items, and a stop
 * during preparation that keeps the job in resume.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoTalk.Models;
using AutoTalk.Processing;
using AutoTalk.Service;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AutoTalk.Tests
{
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StandInServer> { }

    [Collection("server")]
    public class ServerTests
    {
        private const string PngDataUrl = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        private readonly StandInServer _server;
        private readonly string _marker = Guid.NewGuid().ToString("N");

        public ServerTests(StandInServer server)
        {
            _server = server;
            AppConfig.MainServerUrl = server.Url;
            AppConfig.DeviceId = Guid.NewGuid().ToString("N");
            AppConfig.AuthToken = "";
            AppConfig.DaemonSecret = "";
            AppConfig.Version = _marker;
            AutoTalkConfig.DelayMs = 200;
        }

        private JToken[] Logs(string friend) => _server.Get("/api/sent/log").Where(l => (string)l["friend_name"] == friend).ToArray();

        private JToken[] Statuses() => _server.Get("/api/daemon/status").Where(s => (string)s["version"] == _marker).ToArray();

        private static void WaitForRunner() => Assert.True(Poll.Until(() => !SendJobRunner.Instance.IsRunning, 30000));

        [Fact]
        public async Task StatusAndLogsGoOverTheSocketWhileConnected()
        {
            DaemonWebSocketProcess.Instance.Start();
            try
            {
                Assert.True(Poll.Until(() => DaemonWebSocketProcess.Instance.IsConnected, 20000));
                Assert.True(Poll.Until(() => Statuses().Any(s => (string)s["state"] == "idle"), 5000));

                // An HTTP post with this secret would be refused, so the log can only come through the socket.
                AppConfig.DaemonSecret = "not-the-secret";
                await AutoTalkApi.SendLogAsync(new SendLogMessage { FriendName = _marker, Success = true });
                Assert.True(Poll.Until(() => Logs(_marker).Length == 1, 5000));
            }
            finally
            {
                DaemonWebSocketProcess.Instance.Stop();
            }
            Assert.False(DaemonWebSocketProcess.Instance.IsConnected);
        }

        [Fact]
        public async Task StatusAndLogsFallBackToHttpWithoutTheSocket()
        {
            Assert.True(AutoTalkApi.IssueOneTimeSecret(out var message), message);

            await AutoTalkApi.ReportStatusAsync(new StatusReport { State = "sending", Version = _marker, Total = 3 });
            await AutoTalkApi.SendLogBatchAsync(new List<SendLogMessage>
            {
                new SendLogMessage { FriendName = _marker, Success = true },
                new SendLogMessage { FriendName = _marker, Success = false, Reason = "r" }
            });

            Assert.Equal(3, (int)Statuses().Single()["total"]);
            Assert.Equal(new[] { true, false }, Logs(_marker).Select(l => (bool)l["success"]));
        }

        [Fact]
        public void IssueOneTimeSecretBranches()
        {
            AppConfig.AuthToken = "token";
            Assert.True(AutoTalkApi.IssueOneTimeSecret(out var message), message);
            var issued = AppConfig.DaemonSecret;
            Assert.Equal("ok", message);
            Assert.NotEmpty(issued);

            AppConfig.DeviceId = "";
            Assert.False(AutoTalkApi.IssueOneTimeSecret(out message));
            Assert.Equal("device_id_empty", message);
            AppConfig.DeviceId = Guid.NewGuid().ToString("N");

            using (var refusing = new LocalHttp(_ => (401, "{\"success\":false,\"error\":\"unauthorized\"}")))
            {
                AppConfig.MainServerUrl = refusing.Url;
                Assert.False(AutoTalkApi.IssueOneTimeSecret(out message));
                Assert.Equal("{\"success\":false,\"error\":\"unauthorized\"}", message);
            }

            using (var noSecret = new LocalHttp(_ => (200, "{\"success\":true}")))
            {
                AppConfig.MainServerUrl = noSecret.Url;
                Assert.False(AutoTalkApi.IssueOneTimeSecret(out message));
                Assert.Equal("secret_missing_in_response", message);
            }
            Assert.Equal(issued, AppConfig.DaemonSecret);
        }

        [Fact]
        public void JobFromTheServerRunsToItsEndWithoutKakaoTalk()
        {
            UiLogBus.Install();
            UiLogBus.Enabled = true;
            UiLogBus.Clear();
            FileStorage.ClearResume();
            string first = "첫째_" + _marker, second = "둘째_" + _marker;

            DaemonWebSocketProcess.Instance.Start();
            try
            {
                Assert.True(Poll.Until(() => DaemonWebSocketProcess.Instance.IsConnected, 20000));
                var job = new JObject { ["targets"] = new JArray(first, second), ["message"] = "안녕하세요", ["images"] = new JArray(PngDataUrl) };
                Assert.Equal(System.Net.HttpStatusCode.OK, _server.Post("/api/send", job.ToString()));

                Assert.True(Poll.Until(() => Logs(first).Length == 1, 20000));
                WaitForRunner();
                Assert.True(Poll.Until(() => (string)Statuses().LastOrDefault()?["state"] == "idle", 5000));
            }
            finally
            {
                DaemonWebSocketProcess.Instance.Stop();
            }

            var log = Logs(first).Single();
            Assert.False((bool)log["success"]);
            Assert.Contains("카카오톡", (string)log["reason"]);
            Assert.Empty(Logs(second));
            Assert.Contains(Statuses(), s => (string)s["state"] == "sending");

            var resume = FileStorage.LoadResume();
            Assert.Equal(new[] { first, second }, resume.Job.Targets);
            Assert.Equal(0, resume.NextIndex);
            FileStorage.ClearResume();

            var deleted = UiLogBus.Snapshot().Select(l => l.Split(new[] { "임시파일 삭제: " }, StringSplitOptions.None)).Where(p => p.Length == 2).ToArray();
            Assert.Single(deleted);
            Assert.False(File.Exists(deleted[0][1]));
        }

        [Fact]
        public void SavedJobResumesFromItsNextTarget()
        {
            Assert.True(AutoTalkApi.IssueOneTimeSecret(out var message), message);
            string first = "첫째_" + _marker, second = "둘째_" + _marker;
            var job = new SendJob { Targets = new List<string> { first, second }, ToSelf = true, Message = "hi" };
            FileStorage.SaveResume(new ResumeData { Job = job, NextIndex = 2 });

            SendJobRunner.Instance.ResumeSaved();
            WaitForRunner();

            Assert.Empty(Logs(first));
            Assert.Contains("카카오톡", (string)Logs(second).Single()["reason"]);
            Assert.Equal(2, FileStorage.LoadResume().NextIndex);
            FileStorage.ClearResume();
            Assert.Equal(3, (int)Statuses().Last()["total"]);
        }

        [Fact]
        public void PreparationProgressRunsOverAllItemsAndASecondJobIsDropped()
        {
            int percentAtFile = -1;
            string textAtFile = null;
            bool? secondAccepted = null;
            using (var http = new LocalHttp(_ =>
            {
                percentAtFile = AppState.Instance.SendPreparePercent;
                textAtFile = AppState.Instance.SendPrepareText;
                secondAccepted = SendJobRunner.Instance.Start(new SendJob { Targets = new List<string> { "x" } });
                return (200, "attachment");
            }))
            {
                var job = new SendJob
                {
                    Images = new List<string> { PngDataUrl, "not an image" },
                    Files = new List<AttachedFile> { new AttachedFile { Url = http.Url + "/a.txt", FileName = "a.txt" } }
                };
                Assert.True(SendJobRunner.Instance.Start(job));
                WaitForRunner();
            }

            Assert.Equal(66, percentAtFile);
            Assert.Contains("a.txt (3/3)", textAtFile);
            Assert.False(secondAccepted);
            Assert.Equal(100, AppState.Instance.SendPreparePercent);
            Assert.Equal(KakaoState.Idle, AppState.Instance.State);
            Assert.Null(FileStorage.LoadResume().Job);
        }

        [Fact]
        public void StopWhilePreparingKeepsThatJobInResume()
        {
            FileStorage.SaveResume(new ResumeData { Job = new SendJob { Targets = new List<string> { "older" } }, NextIndex = 0 });
            using (var http = new LocalHttp(_ => { SendJobRunner.Instance.Stop(0); return (200, "attachment"); }))
            {
                var job = new SendJob
                {
                    Targets = new List<string> { "정수아", "한지민" },
                    Files = new List<AttachedFile> { new AttachedFile { Url = http.Url + "/a.txt", FileName = "a.txt" } }
                };
                Assert.True(SendJobRunner.Instance.Start(job));
                WaitForRunner();
            }

            var resume = FileStorage.LoadResume();
            Assert.Equal(new[] { "정수아", "한지민" }, resume.Job.Targets);
            Assert.Equal(0, resume.NextIndex);
            FileStorage.ClearResume();
        }
    }
}
