/*
 * Rule tests for the existing services: FileStorage (delay clamping, device id, resume round
 * trip), AppConfig (server URL normalizing and the fallback to defaults), UiLogBus (line
 * assembly, the buffer cap, the enabled switch) and TempImageFileCleanup (what may be deleted).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoTalk.Models;
using AutoTalk.Service;
using Microsoft.Win32;
using Xunit;

namespace AutoTalk.Tests
{
    public class FileStorageTests
    {
        private static void SetRegistry(string name, object value, RegistryValueKind kind)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\AutoTalk"))
                key.SetValue(name, value, kind);
        }

        [Fact]
        public void DelayIsClampedOnSaveAndLoad()
        {
            var before = FileStorage.LoadDelay();
            FileStorage.SaveDelay(50);
            Assert.Equal(200, FileStorage.LoadDelay());
            FileStorage.SaveDelay(5000);
            Assert.Equal(2000, FileStorage.LoadDelay());

            SetRegistry("DelayMs", 10, RegistryValueKind.DWord);
            Assert.Equal(200, FileStorage.LoadDelay());
            SetRegistry("DelayMs", "900", RegistryValueKind.String);
            Assert.Equal(600, FileStorage.LoadDelay());
            FileStorage.SaveDelay(before);
        }

        [Fact]
        public void DeviceIdIsKeptWhenValidAndReplacedOtherwise()
        {
            var valid = Guid.NewGuid().ToString("N").ToUpperInvariant();
            SetRegistry("DeviceId", valid, RegistryValueKind.String);
            Assert.Equal(valid, FileStorage.LoadOrGenerateDeviceId());

            SetRegistry("DeviceId", Guid.NewGuid().ToString("D"), RegistryValueKind.String);
            var fresh = FileStorage.LoadOrGenerateDeviceId();
            Assert.Matches("^[0-9a-f]{32}$", fresh);
            Assert.Equal(fresh, FileStorage.LoadOrGenerateDeviceId());
        }

        [Fact]
        public void ResumeRoundTripsAndClears()
        {
            var job = new SendJob { Targets = new List<string> { "홍길동", "김철수" }, ToSelf = true, Message = "안녕", Bundle = false };
            FileStorage.SaveResume(new ResumeData { Job = job, NextIndex = 2 });

            var loaded = FileStorage.LoadResume();
            Assert.Equal(2, loaded.NextIndex);
            Assert.Equal(job.Targets, loaded.Job.Targets);
            Assert.True(loaded.Job.ToSelf);
            Assert.False(loaded.Job.Bundle);
            Assert.Equal("안녕", loaded.Job.Message);

            FileStorage.ClearResume();
            Assert.Null(FileStorage.LoadResume().Job);
        }
    }

    public class AppConfigTests
    {
        [Fact]
        public void NormalizeServerUrlRedirectsEmptyLegacyAndWebOriginsAndTrimsSlash()
        {
            AppConfig.LoadDomainSettingsFromRemote(null);
            var main = AppConfig.MainApiOrigin;

            Assert.Equal(main, AppConfig.NormalizeServerUrl(""));
            Assert.Equal(main, AppConfig.NormalizeServerUrl("https://legacy-gateway.example/"));
            Assert.Equal(main, AppConfig.NormalizeServerUrl("HTTPS://WWW.SENDER.EXAMPLE"));
            Assert.Equal("http://127.0.0.1:5080", AppConfig.NormalizeServerUrl("http://127.0.0.1:5080/"));
        }

        [Fact]
        public void UnreachableSettingsFallBackToDefaults()
        {
            AppConfig.MainServerUrl = "https://www.sender.example/";
            AppConfig.LoadDomainSettingsFromRemote("https://api.sender.example");

            Assert.Equal("https://api.sender.example", AppConfig.MainApiOrigin);
            Assert.Equal("https://sender.example", AppConfig.WebOrigin);
            Assert.Equal("https://api.sender.example", AppConfig.MainServerUrl);
        }
    }

    public class UiLogBusTests
    {
        private static string[] Lines()
            => UiLogBus.Snapshot().Select(l => l.Substring(l.IndexOf("] ", StringComparison.Ordinal) + 2)).ToArray();

        [Fact]
        public void ConsoleWritesBecomeWholeLines()
        {
            UiLogBus.Install();
            UiLogBus.Enabled = true;
            UiLogBus.Clear();

            Console.Write("par");
            Console.Write("tial ");
            Console.WriteLine("line");
            Console.Write("first\r\nsecond\r\n");
            Console.WriteLine();

            Assert.Equal(new[] { "partial line", "first", "second" }, Lines());
        }

        [Fact]
        public void BufferKeepsNewestThousandAndNothingWhileDisabled()
        {
            UiLogBus.Enabled = true;
            UiLogBus.Clear();
            for (int i = 0; i < 1005; i++) UiLogBus.Append("line " + i);
            var lines = Lines();
            Assert.Equal(1000, lines.Length);
            Assert.Equal("line 5", lines[0]);
            Assert.Equal("line 1004", lines[999]);

            UiLogBus.Clear();
            UiLogBus.Enabled = false;
            var raised = 0;
            Action<string> onLine = _ => raised++;
            UiLogBus.LineEmitted += onLine;
            UiLogBus.Append("hidden");
            UiLogBus.LineEmitted -= onLine;
            UiLogBus.Enabled = true;

            Assert.Empty(UiLogBus.Snapshot());
            Assert.Equal(0, raised);
        }
    }

    public class TempImageFileCleanupTests
    {
        [Fact]
        public void OnlyAutoTalkImagesInsideTempAreDeleted()
        {
            var temp = Path.GetTempPath();
            var outsideDir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoTalk")).FullName;
            var outside = Path.Combine(outsideDir, "autotalk_outside.png");
            var files = new[]
            {
                Path.Combine(temp, "autotalk_" + Guid.NewGuid().ToString("N") + ".PNG"),
                Path.Combine(temp, "other_" + Guid.NewGuid().ToString("N") + ".png"),
                Path.Combine(temp, "autotalk_" + Guid.NewGuid().ToString("N") + ".txt"),
                outside
            };
            foreach (var f in files) File.WriteAllText(f, "x");

            TempImageFileCleanup.Delete(files.Concat(new[] { null, "", "\0bad" }));

            Assert.False(File.Exists(files[0]));
            Assert.True(File.Exists(files[1]));
            Assert.True(File.Exists(files[2]));
            Assert.True(File.Exists(outside));
            foreach (var f in files) File.Delete(f);
        }
    }
}
