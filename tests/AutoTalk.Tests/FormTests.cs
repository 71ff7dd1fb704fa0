/*
 * The windows as a user meets them: the settings window's delay steps and save, the log viewer's
 * buffered and live lines, the reader's place and Clear, and the progress overlay's text and hiding
 * at idle.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AutoTalk.Service;
using Xunit;

namespace AutoTalk.Tests
{
    public class FormTests
    {
        private static void Click(Control control)
            => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

        private static bool PumpUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        [Fact]
        public void SettingsShowTheStoredDelayInStepsAndSaveTheNewOne()
        {
            var before = FileStorage.LoadDelay();
            AppConfig.DelayMs = 750;
            using (var form = new SettingsForm())
            {
                var badge = form.Controls.OfType<RoundedBadge>().Single();
                Assert.Equal("700 ms", badge.Text);

                form.Controls.OfType<EmeraldSlider>().Single().Value = 15;
                Assert.Equal("1500 ms", badge.Text);
                Click(form.Controls.OfType<RoundedButton>().Single(b => b.Text == "저장"));
            }

            Assert.Equal(1500, FileStorage.LoadDelay());
            Assert.Equal(1500, AppConfig.DelayMs);
            Assert.Equal(1500, AutoTalkConfig.DelayMs);
            FileStorage.SaveDelay(before);
        }

        [Fact]
        public void LogViewerShowsBufferedLinesThenLiveOnesKeepsTheReadersPlaceAndClears()
        {
            UiLogBus.Install();
            UiLogBus.Enabled = true;
            UiLogBus.Clear();
            Console.WriteLine("[Tray] 시작 전 줄");
            for (int i = 0; i < 60; i++) Console.WriteLine("[SendJob] 줄 " + i);
            using (var form = new LogViewerForm())
            {
                form.Show();
                var box = form.Controls.OfType<TextBox>().Single();
                Assert.Contains("[Tray] 시작 전 줄", box.Text);

                // The reader goes back to the first line with the wheel; a new line leaves the first
                // line at the top.
                box.Select(0, 0);
                box.ScrollToCaret();
                typeof(Control).GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new MouseEventArgs(MouseButtons.None, 0, 1, 1, 120) });
                Console.WriteLine("[Daemon] 새 줄");
                Assert.True(PumpUntil(() => box.Text.Contains("[Daemon] 새 줄")));
                Assert.InRange(box.GetPositionFromCharIndex(0).Y, 0, box.Font.Height);

                Click(form.Controls.OfType<RoundedButton>().Single(b => b.Text == "지우기"));
                Assert.Equal("", box.Text);
                Assert.Empty(UiLogBus.Snapshot());
                form.Close();
            }
        }

        [Fact]
        public void OverlayShowsSendProgressAndHidesAtIdle()
        {
            var state = AppState.Instance;
            state.State = KakaoState.Sending;
            state.IsPreparingSend = false;
            state.SentCount = 4;
            state.FailCount = 1;
            state.TotalCount = 30;
            using (var overlay = new ProgressOverlayForm())
            {
                overlay.ShowOverlay();
                var texts = overlay.Controls.OfType<Label>().Select(l => l.Text).ToArray();
                Assert.Contains("카카오톡 메시지 전송 중", texts);
                Assert.Contains("5명 완료 / 30명", texts);
                Assert.True(overlay.Visible);

                state.State = KakaoState.Idle;
                Assert.True(PumpUntil(() => !overlay.Visible));
            }
        }
    }
}
