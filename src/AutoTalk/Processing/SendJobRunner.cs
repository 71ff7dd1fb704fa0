/*
 * Runs one send job at a time on its own STA thread; a job that comes while one runs is logged
 * and dropped. It first saves the job's images and files to temp, feeding the preparation
 * progress into AppState, then sends to each target from the given index, to self first when the
 * job asks for it, saving resume.json before it prepares and before each target, and pausing
 * AutoTalkConfig.DelayMs between them. Each result updates AppState and goes to the server as a
 * send log. However the job ends, the batch is finalized, the temp images are deleted, the state
 * returns to idle and a status is reported; resume.json is cleared only when every target was
 * tried, so a job ended by a missing KakaoTalk or a stop at exit resumes from its next target at
 * the next start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AutoTalk.Models;
using AutoTalk.Service;

namespace AutoTalk.Processing
{
    internal sealed class SendJobRunner
    {
        /// <summary>The name KakaoMessageSender.SendSelf reports its result under.</summary>
        private const string SelfName = "나";

        public static SendJobRunner Instance { get; } = new SendJobRunner();

        private readonly object _gate = new object();
        private readonly ManualResetEvent _stopSignal = new ManualResetEvent(false);
        private Thread _thread;
        private KakaoMessageSender _sender;
        private volatile bool _stopRequested;

        /// <summary>Raised on the caller's thread when a job has been accepted.</summary>
        public event Action JobStarted;

        public bool IsRunning
        {
            get { lock (_gate) return _thread != null; }
        }

        public bool Start(SendJob job, int nextIndex = 0)
        {
            if (job == null) return false;
            lock (_gate)
            {
                if (_thread != null)
                {
                    Console.WriteLine("[SendJob] 이미 전송 작업이 진행 중이라 새 작업을 무시합니다.");
                    return false;
                }

                _stopRequested = false;
                _stopSignal.Reset();
                _sender = new KakaoMessageSender();

                // To self counts as the first target.
                var targets = new List<string>();
                if (job.ToSelf) targets.Add(SelfName);
                if (job.Targets != null) targets.AddRange(job.Targets);

                var state = AppState.Instance;
                state.TotalCount = targets.Count;
                state.SentCount = 0;
                state.FailCount = 0;
                state.LastCompletedName = null;
                state.CurrentSentName = null;
                state.SendPreparePercent = 0;
                state.SendPrepareText = null;
                state.IsPreparingSend = true;
                state.State = KakaoState.Sending;

                var sender = _sender;
                _thread = new Thread(() => Run(job, targets, nextIndex, sender)) { IsBackground = true, Name = "AutoTalk.SendJob" };
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
            }
            try { JobStarted?.Invoke(); } catch { }
            return true;
        }

        /// <summary>Starts the job kept in resume.json, if any, from its next target.</summary>
        public void ResumeSaved()
        {
            var saved = FileStorage.LoadResume();
            if (saved?.Job == null) return;
            Console.WriteLine($"[SendJob] 자동 재개: {saved.NextIndex + 1}번째 대상부터 다시 전송합니다.");
            Start(saved.Job, saved.NextIndex);
        }

        /// <summary>Asks a running job to stop and waits up to waitMs for it to end.</summary>
        public void Stop(int waitMs)
        {
            Thread thread;
            lock (_gate)
            {
                thread = _thread;
                _stopRequested = true;
                _stopSignal.Set();
                _sender?.RequestStop();
            }
            thread?.Join(waitMs);
        }

        internal static StatusReport CurrentStatus()
        {
            var state = AppState.Instance;
            return new StatusReport
            {
                State = state.State == KakaoState.Sending ? "sending" : "idle",
                Version = AppConfig.Version,
                Sent = state.SentCount,
                Failed = state.FailCount,
                Total = state.TotalCount
            };
        }

        private void Run(SendJob job, List<string> targets, int nextIndex, KakaoMessageSender sender)
        {
            var state = AppState.Instance;
            var paths = new List<string>();
            int start = Math.Max(0, nextIndex);
            int index = start;
            bool allTried = false;

            sender.OnLog += msg => Console.WriteLine(msg);
            sender.OnError += msg => Console.WriteLine("[SendJob] 오류: " + msg);
            sender.OnResult += (name, success) => RecordResult(name, success, sender.LastFailureReason);

            try
            {
                Console.WriteLine($"[SendJob] 전송 작업 시작: 대상 {targets.Count}명, {index + 1}번째부터");
                ReportStatus();
                FileStorage.SaveResume(new ResumeData { Job = job, NextIndex = start });
                paths = Prepare(job);

                for (; index < targets.Count; index++)
                {
                    if (index > start)
                        _stopSignal.WaitOne(AutoTalkConfig.DelayMs);
                    if (_stopRequested) throw new OperationCanceledException("send_stop");

                    FileStorage.SaveResume(new ResumeData { Job = job, NextIndex = index });
                    state.CurrentSentName = targets[index];
                    if (job.ToSelf && index == 0)
                        sender.SendSelf(job.Message, paths, job.ImageFirst, job.Bundle);
                    else
                        sender.SendMessage(targets[index], job.Message, paths, job.ImageFirst, job.Bundle);
                }
                allTried = true;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("카카오톡"))
            {
                Console.WriteLine("[SendJob] 카카오톡 문제로 작업을 멈춥니다: " + ex.Message);
                RecordResult(targets[index], false, ex.Message);
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[SendJob] 작업 중단 (다음 시작 때 자동 재개)");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SendJob] 작업 오류: " + ex.Message);
            }
            finally
            {
                try { sender.FinalizeSendBatch(); }
                catch (Exception ex) { Console.WriteLine("[SendJob] 배치 마무리 실패: " + ex.Message); }
                TempImageFileCleanup.Delete(paths);
                if (allTried) FileStorage.ClearResume();
                state.IsPreparingSend = false;
                state.CurrentSentName = null;
                state.State = KakaoState.Idle;
                ReportStatus();
                Console.WriteLine($"[SendJob] 전송 작업 종료: 성공 {state.SentCount}, 실패 {state.FailCount} / {state.TotalCount}");
                lock (_gate) _thread = null;
            }
        }

        /// <summary>
        /// Saves every image and file of the job to temp. The preparation percent runs over all
        /// items together, and an item that fails to save is logged and left out.
        /// </summary>
        private static List<string> Prepare(SendJob job)
        {
            var state = AppState.Instance;
            var images = job.Images ?? new List<string>();
            var files = job.Files ?? new List<AttachedFile>();
            int total = images.Count + files.Count;
            var paths = new List<string>();

            for (int i = 0; i < total; i++)
            {
                int done = i;
                Action<int> onProgress = p => state.SendPreparePercent = (done * 100 + p) / total;
                string path;
                if (i < images.Count)
                {
                    state.SendPrepareText = $"이미지 준비 중 ({i + 1}/{total})";
                    path = KakaoMessageSender.SaveDataUrlToTemp(images[i], onProgress);
                }
                else
                {
                    var file = files[i - images.Count];
                    state.SendPrepareText = $"파일 준비 중: {file?.FileName ?? file?.Name} ({i + 1}/{total})";
                    path = KakaoMessageSender.SaveAttachedFileToTemp(file, onProgress);
                }

                if (path == null)
                    Console.WriteLine($"[SendJob] 첨부 준비 실패로 제외: {i + 1}/{total}");
                else
                    paths.Add(path);
                state.SendPreparePercent = (i + 1) * 100 / total;
            }

            state.IsPreparingSend = false;
            return paths;
        }

        private static void RecordResult(string name, bool success, string reason)
        {
            var state = AppState.Instance;
            if (success) state.SentCount++;
            else state.FailCount++;
            state.LastCompletedName = name;
            state.LastCompletedSuccess = success;
            Console.WriteLine($"[SendJob] {name}: {(success ? "성공" : "실패")}{(string.IsNullOrEmpty(reason) ? "" : " - " + reason)}");

            try
            {
                AutoTalkApi.SendLogAsync(new SendLogMessage
                {
                    FriendName = name,
                    Success = success,
                    Reason = reason,
                    SentAt = DateTime.Now
                }).Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SendJob] 전송 로그 보고 실패: " + ex.Message);
            }
        }

        private static void ReportStatus()
        {
            try { AutoTalkApi.ReportStatusAsync(CurrentStatus()).Wait(); }
            catch (Exception ex) { Console.WriteLine("[SendJob] 상태 보고 실패: " + ex.Message); }
        }
    }
}
