/*
 * Finds the KakaoTalk main window, titled 카카오톡 or KakaoTalk, and shows it when hidden. When
 * KakaoTalk is not running it starts KakaoTalk.exe from its install folder and waits for that
 * window; when it can't, it throws an InvalidOperationException naming 카카오톡, which ends the
 * batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace AutoTalk
{
    /// Finds (and if needed starts) the KakaoTalk PC client and returns its main window.
    public static class KakaoLauncher
    {
        private const string ProcessName = "KakaoTalk";
        private const string ExeName = "KakaoTalk.exe";
        private const int StartWaitMs = 20000;     // wait for the main window after starting KakaoTalk
        private const int RunningWaitMs = 5000;    // wait for the main window of an already running KakaoTalk
        private const int PollMs = 500;

        private const int SW_SHOW = 5;
        private const int SW_RESTORE = 9;

        /// Whether a process named "KakaoTalk" runs.
        public static bool IsRunning() => GetKakaoPids().Count > 0;

        /// The top-level window of a KakaoTalk process titled 카카오톡 / KakaoTalk, shown if hidden.
        /// Starts KakaoTalk when it is not running. Throws InvalidOperationException ("카카오톡 ...")
        /// when it is not installed or the window does not appear.
        public static IntPtr EnsureMainWindow(Action<string> log)
        {
            void Log(string msg) => log?.Invoke(msg);

            // Processes first: no window is enumerated unless a KakaoTalk process exists.
            if (GetKakaoPids().Count > 0)
            {
                var hwnd = WaitForMainWindow(RunningWaitMs);
                if (hwnd != IntPtr.Zero)
                    return ShowMainWindow(hwnd, Log);

                // Running, but no main window (still starting, or only in the tray):
                // starting the exe again activates the running instance.
                Log("[Launcher] 카카오톡 실행 중이나 메인 창 없음 — 다시 실행하여 활성화 시도");
                var exeAgain = FindKakaoExe();
                if (exeAgain == null)
                    throw new InvalidOperationException("카카오톡 메인 창을 찾을 수 없습니다.");
                StartKakao(exeAgain, Log);
            }
            else
            {
                Log("[Launcher] 카카오톡이 실행 중이 아님 — 설치 경로 확인");
                var exe = FindKakaoExe();
                if (exe == null)
                {
                    Log("[Launcher] 카카오톡 설치 경로를 찾을 수 없음");
                    throw new InvalidOperationException("카카오톡이 설치되어 있지 않습니다. 카카오톡 PC 버전을 설치한 뒤 다시 시도해주세요.");
                }
                StartKakao(exe, Log);
            }

            Log($"[Launcher] 카카오톡 메인 창 대기 중... (최대 {StartWaitMs / 1000}초)");
            var started = WaitForMainWindow(StartWaitMs);
            if (started == IntPtr.Zero)
            {
                Log("[Launcher] 카카오톡 메인 창 대기 시간 초과");
                throw new InvalidOperationException("카카오톡 메인 창을 찾을 수 없습니다. 카카오톡에 로그인되어 있는지 확인해주세요.");
            }
            return ShowMainWindow(started, Log);
        }

        // ─── helpers ──────────────────────────────────────────────

        private static HashSet<uint> GetKakaoPids()
        {
            var pids = new HashSet<uint>();
            foreach (var p in Process.GetProcessesByName(ProcessName))
            {
                using (p) pids.Add((uint)p.Id);
            }
            return pids;
        }

        private static void StartKakao(string exe, Action<string> log)
        {
            log("[Launcher] 카카오톡 실행: " + exe);
            try
            {
                var psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty,
                };
                using (Process.Start(psi)) { }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("카카오톡을 실행할 수 없습니다: " + ex.Message, ex);
            }
        }

        /// Polls until a KakaoTalk process has its main window, or the time is up.
        private static IntPtr WaitForMainWindow(int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                var pids = GetKakaoPids();
                if (pids.Count > 0)
                {
                    var hwnd = FindMainWindow(pids);
                    if (hwnd != IntPtr.Zero) return hwnd;
                }
                if (sw.ElapsedMilliseconds >= timeoutMs) return IntPtr.Zero;
                Thread.Sleep(PollMs);
            }
        }

        /// Top-level window of one of the processes titled 카카오톡 / KakaoTalk.
        /// A visible one wins; among hidden ones the EVA_Window* class (KakaoTalk's own windows) wins.
        private static IntPtr FindMainWindow(HashSet<uint> pids)
        {
            IntPtr visible = IntPtr.Zero, hiddenEva = IntPtr.Zero, hiddenOther = IntPtr.Zero;
            Win32Api.EnumWindows((hwnd, _) =>
            {
                Win32Api.GetWindowThreadProcessId(hwnd, out uint pid);
                if (!pids.Contains(pid)) return true;
                if (!IsMainTitle(Win32Api.GetWindowTitle(hwnd))) return true;

                if (Win32Api.IsWindowVisible(hwnd))
                {
                    visible = hwnd;
                    return false;
                }
                var cls = Win32Api.GetWindowClassName(hwnd) ?? string.Empty;
                if (cls.StartsWith("EVA_Window", StringComparison.Ordinal))
                {
                    if (hiddenEva == IntPtr.Zero) hiddenEva = hwnd;
                }
                else if (hiddenOther == IntPtr.Zero)
                {
                    hiddenOther = hwnd;
                }
                return true;
            }, IntPtr.Zero);

            if (visible != IntPtr.Zero) return visible;
            return hiddenEva != IntPtr.Zero ? hiddenEva : hiddenOther;
        }

        private static bool IsMainTitle(string title)
        {
            var t = (title ?? string.Empty).Trim();
            return t == "카카오톡" || string.Equals(t, "KakaoTalk", StringComparison.OrdinalIgnoreCase);
        }

        private static IntPtr ShowMainWindow(IntPtr hwnd, Action<string> log)
        {
            if (!Win32Api.IsWindowVisible(hwnd))
            {
                log($"[Launcher] 숨겨진 카카오톡 메인 창 표시: 0x{hwnd.ToInt64():X}");
                Win32Api.ShowWindow(hwnd, SW_SHOW);
            }
            if (Win32Api.IsIconic(hwnd))
                Win32Api.ShowWindow(hwnd, SW_RESTORE);
            return hwnd;
        }

        /// KakaoTalk.exe from the usual install folders or the registry; null when not found.
        private static string FindKakaoExe()
        {
            var candidates = new List<string>();
            foreach (var folder in new[]
                     {
                         Environment.SpecialFolder.ProgramFilesX86,
                         Environment.SpecialFolder.ProgramFiles,
                     })
            {
                var root = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(root))
                    candidates.Add(Path.Combine(root, "Kakao", "KakaoTalk", ExeName));
            }
            candidates.AddRange(FindExeInRegistry());

            foreach (var path in candidates)
            {
                try
                {
                    if (!string.IsNullOrEmpty(path) && File.Exists(path)) return path;
                }
                catch { }
            }
            return null;
        }

        /// App Paths\KakaoTalk.exe (default value) and Uninstall\KakaoTalk
        /// (InstallLocation / DisplayIcon), in HKLM and HKCU, 32- and 64-bit views.
        private static IEnumerable<string> FindExeInRegistry()
        {
            var found = new List<string>();
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                    {
                        using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + ExeName))
                        {
                            if (k?.GetValue(null) is string exe) found.Add(exe.Trim().Trim('"'));
                        }
                        using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\KakaoTalk"))
                        {
                            if (k?.GetValue("InstallLocation") is string dir && !string.IsNullOrWhiteSpace(dir))
                                found.Add(Path.Combine(dir.Trim().Trim('"'), ExeName));
                            if (k?.GetValue("DisplayIcon") is string icon && !string.IsNullOrWhiteSpace(icon))
                            {
                                var iconPath = icon.Split(',')[0].Trim().Trim('"');
                                if (iconPath.EndsWith(ExeName, StringComparison.OrdinalIgnoreCase))
                                    found.Add(iconPath);
                            }
                        }
                    }
                }
                catch { /* key missing or unreadable: next */ }
            }
            return found;
        }
    }
}
