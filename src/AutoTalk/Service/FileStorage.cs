/*
 * Keeps the sender's local state in two places. Resume data and the token are files under the
 * "AutoTalk" folder in local application data, while the device id, server URL, delay and
 * start-with-Windows flag are values under HKCU\SOFTWARE\AutoTalk. The static constructor fixes
 * the file paths and creates the folder before any member runs. Every load returns a default (an
 * empty ResumeData, an empty string, 600 or false) instead of throwing, and saves either log or
 * ignore errors, so callers never handle I/O exceptions.
 */
using System;
using System.IO;
using Microsoft.Win32;
using AutoTalk.Models;

namespace AutoTalk.Service
{
    /// <summary>
    /// JSON 파일 입출력. 자동 재개(resume.json)용.
    /// </summary>
    public static class FileStorage
    {
        private static readonly string DataDir;
        private static readonly string ResumePath;
        private static readonly string TokenPath;

        /// <summary>
        /// Runs once before the first member access. If creating the folder fails here, the type
        /// fails to initialize and every later use of FileStorage throws.
        /// </summary>
        static FileStorage()
        {
            DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoTalk");
            ResumePath = Path.Combine(DataDir, "resume.json");
            TokenPath = Path.Combine(DataDir, "token.txt");

            if (!Directory.Exists(DataDir))
                Directory.CreateDirectory(DataDir);
        }

        public static void SaveResume(ResumeData data)
        {
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(ResumePath, json, System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                Console.WriteLine("[FileStorage] SaveResume 실패: " + e.Message);
            }
        }

        public static ResumeData LoadResume()
        {
            try
            {
                if (!File.Exists(ResumePath))
                    return new ResumeData();
                var json = File.ReadAllText(ResumePath, System.Text.Encoding.UTF8);
                // A file containing just "null" deserializes to null and is replaced by an empty
                // ResumeData.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ResumeData>(json) ?? new ResumeData();
            }
            catch (Exception e)
            {
                Console.WriteLine("[FileStorage] LoadResume 실패: " + e.Message);
                return new ResumeData();
            }
        }

        /// <summary>
        /// Clearing writes an empty ResumeData instead of deleting the file, so LoadResume returns
        /// a default-constructed object either way.
        /// </summary>
        public static void ClearResume() => SaveResume(new ResumeData());

        public static void SaveToken(string token)
        {
            try { File.WriteAllText(TokenPath, token, System.Text.Encoding.UTF8); } catch { }
        }

        public static string LoadToken()
        {
            // Trimming keeps a trailing newline from a hand-edited file out of the Bearer header.
            try { return File.Exists(TokenPath) ? File.ReadAllText(TokenPath, System.Text.Encoding.UTF8).Trim() : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// 장치 식별자를 HKCU\SOFTWARE\AutoTalk\DeviceId 에 저장/로드.
        /// 값이 없으면 GUID를 새로 만들어 저장하고 반환 (서버 device_id 바인딩용).
        /// </summary>
        public static string LoadOrGenerateDeviceId()
        {
            // A stored value passing IsDeviceId is returned as is. Anything else is replaced by a
            // new 32-character "N" GUID that is written back. If the registry fails, a fresh
            // unsaved id is returned, so it differs on every such call.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegKey, false))
                {
                    var existing = (key?.GetValue("DeviceId") as string ?? "").Trim();
                    if (IsDeviceId(existing)) return existing;
                }
                var fresh = Guid.NewGuid().ToString("N");
                using (var key = Registry.CurrentUser.CreateSubKey(RegKey))
                    key?.SetValue("DeviceId", fresh, RegistryValueKind.String);
                return fresh;
            }
            catch { return Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Accepts exactly 32 hex digits in either case, the Guid "N" format; the dashed
        /// 36-character form is rejected.
        /// </summary>
        private static bool IsDeviceId(string value)
        {
            if (value == null || value.Length != 32) return false;
            foreach (var c in value)
            {
                bool ok =
                    (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        // ── 레지스트리 기반 설정 저장 (서버 URL, 딜레이, Windows 시작 시 자동 실행 여부) ──
        private const string RegKey = @"SOFTWARE\AutoTalk";

        public static void SaveServerUrl(string url)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegKey))
                    key?.SetValue("ServerUrl", url ?? "", RegistryValueKind.String);
            }
            catch { }
        }

        /// <summary>
        /// Returns the stored string unchanged; it is not normalized here.
        /// </summary>
        public static string LoadServerUrl()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegKey, false))
                    return key?.GetValue("ServerUrl") as string ?? "";
            }
            catch { return ""; }
        }

        public static void SaveDelay(int ms)
        {
            try
            {
                // Clamped to the range 200 to 2000 on save: 50 is stored as 200 and 5000 as 2000.
                using (var key = Registry.CurrentUser.CreateSubKey(RegKey))
                    key?.SetValue("DelayMs", Math.Max(200, Math.Min(2000, ms)), RegistryValueKind.DWord);
            }
            catch { }
        }

        public static int LoadDelay()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegKey, false))
                {
                    // Only a DWORD value matches "is int". Other value kinds fall through to 600,
                    // and the value is clamped again because the registry can be edited directly.
                    if (key?.GetValue("DelayMs") is int v)
                        return Math.Max(200, Math.Min(2000, v));
                }
            }
            catch { }
            return 600;
        }

        public static void SaveStartupEnabled(bool enabled)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegKey))
                    key?.SetValue("StartWithWindows", enabled ? 1 : 0, RegistryValueKind.DWord);
            }
            catch { }
        }

        public static bool LoadStartupEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegKey, false))
                {
                    // Only exactly 1 means enabled; any other DWORD counts as off.
                    if (key?.GetValue("StartWithWindows") is int v)
                        return v == 1;
                }
            }
            catch { }
            return false;
        }

        /// <summary>앱 데이터 디렉터리 안의 Log 하위 폴더의 경로 반환</summary>
        public static string GetLogDir()
        {
            // The folder is created on demand on every call, so it reappears if deleted while the
            // app runs.
            var logDir = Path.Combine(DataDir, "Log");
            if (!Directory.Exists(logDir))
                Directory.CreateDirectory(logDir);
            return logDir;
        }
    }
}
