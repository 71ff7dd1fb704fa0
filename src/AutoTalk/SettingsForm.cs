/*
 * Edits the work delay and the start-with-Windows option in a borderless, draggable window. The
 * slider works in 100 ms steps from 200 to 2000 ms and starts from AppConfig.DelayMs. The checkbox
 * starts from whether the app's value exists under the current user's Run registry key. Nothing is
 * applied until Save, which writes the delay to both config holders and the delay file, updates
 * the Run entry and the stored startup flag, then closes. Cancel and the close icon discard
 * changes.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using AutoTalk.Service;
using Microsoft.Win32;

namespace AutoTalk
{
	internal sealed class SettingsForm : Form
	{
		private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
		private const string AppName = "AutoTalk";

		private readonly EmeraldSlider _track;
		private readonly RoundedBadge _lblValueBadge;
		private readonly CheckBox _chkStartup;

		public SettingsForm()
		{
			Text = "오토톡 설정";
			ClientSize = new Size(500, 280);
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			BackColor = AutoTalkUi.CardSurface;
			DoubleBuffered = true;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

			Label lblTitle = new Label
			{
				Text = "오토톡 설정",
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextStrong,
				Font = new Font("맑은 고딕", 15f, FontStyle.Bold),
				Location = new Point(28, 20),
				AutoSize = true
			};

			Label lblSub = new Label
			{
				Text = "데몬 동작과 시작 옵션을 설정합니다.",
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextMuted,
				Font = new Font("맑은 고딕", 9f),
				Location = new Point(28, 48),
				AutoSize = true
			};

			IconButton closeButton = new IconButton { Location = new Point(ClientSize.Width - 36, 12), Size = new Size(24, 24) };
			closeButton.Click += delegate { Close(); };

			Label lblDelayLabel = new Label
			{
				Text = "작업 딜레이",
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextBody,
				Font = AutoTalkUi.HeadingFont,
				Location = new Point(28, 88),
				AutoSize = true
			};

			// The stored delay is divided by 100 and clamped to the slider range: 750 ms gives 7
			// (700 ms), 5000 ms gives 20, and 0 gives 2.
			int sliderValue = Math.Max(2, Math.Min(20, AppConfig.DelayMs / 100));
			Label lblFast = new Label
			{
				Text = "빠름",
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextMuted,
				Font = AutoTalkUi.BodyFont,
				Location = new Point(28, 124),
				AutoSize = true
			};

			_track = new EmeraldSlider
			{
				Minimum = 2,
				Maximum = 20,
				Value = sliderValue,
				Location = new Point(64, 118),
				Size = new Size(290, 30)
			};

			Label lblSlow = new Label
			{
				Text = "느림",
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextMuted,
				Font = AutoTalkUi.BodyFont,
				Location = new Point(362, 124),
				AutoSize = true
			};

			_lblValueBadge = new RoundedBadge
			{
				Text = (_track.Value * 100) + " ms",
				FillColor = AutoTalkUi.Emerald600,
				ForeColor = Color.White,
				Font = AutoTalkUi.BodyBoldFont,
				Location = new Point(396, 118),
				Size = new Size(84, 28)
			};

			_track.ValueChanged += delegate
			{
				// The badge shows the slider value in milliseconds, so 7 shows "700 ms". It is
				// invalidated so it redraws with the new text.
				_lblValueBadge.Text = (_track.Value * 100) + " ms";
				_lblValueBadge.Invalidate();
			};

			_chkStartup = new CheckBox
			{
				Text = "Windows 시작 시 자동 실행",
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextBody,
				Font = AutoTalkUi.BodyFont,
				Location = new Point(28, 168),
				AutoSize = true,
				Checked = IsStartupRegistered()
			};

			RoundedButton btnSave = new RoundedButton
			{
				Text = "저장",
				ButtonTone = RoundedButton.Tone.Primary,
				Location = new Point(276, 220),
				Size = new Size(100, 36)
			};
			btnSave.Click += OnSave;

			RoundedButton btnCancel = new RoundedButton
			{
				Text = "취소",
				ButtonTone = RoundedButton.Tone.Ghost,
				Location = new Point(384, 220),
				Size = new Size(88, 36)
			};
			btnCancel.Click += delegate { Close(); };

			Controls.AddRange(new Control[] { lblTitle, lblSub, closeButton, lblDelayLabel, lblFast, _track, lblSlow, _lblValueBadge, _chkStartup, btnSave, btnCancel });
			AutoTalkUi.EnableDragMove(this, lblTitle, lblSub);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			AutoTalkUi.EnableRoundedCorners(Handle, false);
			AutoTalkUi.ApplyRoundedRegion(this, 16);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			AutoTalkUi.ApplyRoundedRegion(this, 16);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			AutoTalkUi.PaintCardBackground(e.Graphics, Width, Height);
		}

		private void OnSave(object sender, EventArgs e)
		{
			// Saving always writes the slider's stepped value, so opening the window and saving
			// turns a stored 750 ms into 700 ms.
			int v = _track.Value * 100;
			AppConfig.DelayMs = v;
			AutoTalkConfig.DelayMs = v;
			FileStorage.SaveDelay(v);
			SetStartup(_chkStartup.Checked);
			// The flag is saved even when SetStartup failed and only showed a warning, so it can
			// differ from the registry.
			FileStorage.SaveStartupEnabled(_chkStartup.Checked);
			Close();
		}

		private static bool IsStartupRegistered()
		{
			try
			{
				// A missing key, a missing value or any registry error all read as not registered.
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
					return key?.GetValue(AppName) != null;
			}
			catch
			{
				return false;
			}
		}

		private static void SetStartup(bool enable)
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
				{
					// Without the Run key, nothing is written and no message is shown.
					if (key == null) return;

					if (enable)
					{
						string exe = Assembly.GetExecutingAssembly().Location;
						// The path is quoted so a location containing spaces runs as one command.
						key.SetValue(AppName, "\"" + exe + "\"");
					}
					else if (key.GetValue(AppName) != null)
					{
						// Only an existing value is deleted, because deleting a missing one
						// throws.
						key.DeleteValue(AppName);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"시작프로그램 설정 실패: " + ex.Message,
					"오류",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			}
		}
	}
}
