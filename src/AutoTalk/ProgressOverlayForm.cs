/*
 * Shows a topmost, non-activating status card centered on the primary screen while work is in
 * progress. ShowOverlay fills the labels once and starts a 300 ms timer that re-reads
 * AppState.Instance on every tick. The scanning state shows the current friend count. The sending
 * state shows either preparation progress or completed-over-total progress with a bar. Any other
 * state makes UpdateDisplay call HideOverlay, which stops the timer, so the card stays hidden
 * until ShowOverlay is called again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AutoTalk.Service;

namespace AutoTalk
{
	internal sealed class ProgressOverlayForm : Form
	{
		private const int WS_EX_NOACTIVATE = 0x08000000;

		private readonly Label _lblTitle;
		private readonly Label _lblProgress;
		private readonly Label _lblWarning;
		private readonly Label _lblDetail;
		private readonly GlassProgressBar _bar;
		private readonly Timer _timer;

		public ProgressOverlayForm()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			TopMost = true;
			BackColor = AutoTalkUi.CardSurface;
			ForeColor = AutoTalkUi.TextStrong;
			ClientSize = new Size(720, 224);

			_lblTitle = new Label
			{
				AutoSize = false,
				TextAlign = ContentAlignment.MiddleLeft,
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextStrong,
				Font = new Font("맑은 고딕", 18f, FontStyle.Bold),
				Location = new Point(32, 22),
				Size = new Size(656, 34)
			};

			_lblProgress = new Label
			{
				AutoSize = false,
				TextAlign = ContentAlignment.MiddleLeft,
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextBody,
				Font = new Font("맑은 고딕", 24f, FontStyle.Bold),
				Location = new Point(32, 62),
				Size = new Size(656, 44)
			};

			_bar = new GlassProgressBar
			{
				Location = new Point(32, 116),
				Size = new Size(656, 30),
				Value = 0,
				ProgressText = "0%"
			};

			_lblWarning = new Label
			{
				AutoSize = false,
				TextAlign = ContentAlignment.MiddleLeft,
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.Danger,
				Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
				Location = new Point(32, 156),
				Size = new Size(656, 22)
			};

			_lblDetail = new Label
			{
				AutoSize = false,
				TextAlign = ContentAlignment.MiddleLeft,
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextMuted,
				Font = new Font("맑은 고딕", 10f),
				Location = new Point(32, 182),
				Size = new Size(656, 22)
			};

			Controls.AddRange(new Control[] { _lblTitle, _lblProgress, _bar, _lblWarning, _lblDetail });

			// A Windows Forms timer ticks on the UI thread, so UpdateDisplay can set the labels
			// directly.
			_timer = new Timer { Interval = 300 };
			_timer.Tick += OnTick;

			CenterOverlay();
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			AutoTalkUi.EnableRoundedCorners(Handle, false);
			AutoTalkUi.ApplyRoundedRegion(this, 20);
		}

		public void ShowOverlay()
		{
			// Labels are filled before Show so the first frame already has current text.
			UpdateDisplay();
			CenterOverlay();
			if (!Visible) Show();
			_timer.Start();
		}

		public void HideOverlay()
		{
			_timer.Stop();
			if (Visible) Hide();
		}

		private void OnTick(object sender, EventArgs e)
		{
			UpdateDisplay();
		}

		private void UpdateDisplay()
		{
			AppState app = AppState.Instance;

			switch (app.State)
			{
				case KakaoState.Scanning:
				{
					// A count of 0 still reads as the first person.
					int currentPerson = Math.Max(1, app.CurrentSyncCount);
					_lblTitle.Text = "카카오톡 친구 검색 중";
					_lblProgress.Text = string.Format("{0}명째 검색 중", currentPerson);
					_bar.Visible = false;
					_lblWarning.Text = "친구 검색 중 키보드/마우스 사용을 금지해주세요";
					_lblDetail.Text = string.IsNullOrWhiteSpace(app.CurrentSyncName)
						? "친구 목록을 순차적으로 확인하고 있습니다."
						: "현재 확인: " + app.CurrentSyncName;
					break;
				}
				case KakaoState.Sending:
				{
					if (app.IsPreparingSend)
					{
						// The percent is clamped to 0..100 before it feeds both the text and the
						// bar.
						int percent = Math.Max(0, Math.Min(100, app.SendPreparePercent));
						_lblTitle.Text = "카카오톡 메시지 전송 준비중";
						_lblProgress.Text = string.Format("메시지 전송 준비중 {0}%", percent);
						_bar.Visible = true;
						_bar.Value = percent;
						_bar.ProgressText = string.Format("{0}%", percent);
						_lblWarning.Text = "메시지 전송 준비 중 키보드/마우스 사용을 금지해주세요";
						_lblDetail.Text = string.IsNullOrWhiteSpace(app.SendPrepareText)
							? "메시지 전송을 준비하고 있습니다."
							: app.SendPrepareText;
						break;
					}

					int processed = app.SentCount + app.FailCount;
					int total = app.TotalCount;
					// Failures count as processed and the result is truncated. For example, 5 sent
					// + 2 failed of 30 gives 700 / 30 = 23%. With a total of 0 it shows 0% instead
					// of dividing.
					int sendPercent = total > 0
						? (int)(processed * 100.0 / total)
						: 0;

					_lblTitle.Text = "카카오톡 메시지 전송 중";
					_lblProgress.Text = string.Format("{0}명 완료 / {1}명", processed, total);
					_bar.Visible = true;
					_bar.Value = Math.Max(0, Math.Min(100, sendPercent));
					_bar.ProgressText = string.Format("{0}%", sendPercent);
					_lblWarning.Text = "메시지 전송 중 키보드/마우스 사용을 금지해주세요";

					string done = app.LastCompletedName;
					string current = app.CurrentSentName;
					string detail = "";

					// Detail joins the last finished name, marked ✓ or ✗ by LastCompletedSuccess,
					// and the name in progress, separated by spaces. Either part is left out when
					// empty.
					if (!string.IsNullOrEmpty(done))
						detail += "완료: " + done + (app.LastCompletedSuccess ? " ✓" : " ✗");

					if (!string.IsNullOrEmpty(current))
						detail += (detail.Length > 0 ? "     " : "") + "진행 중: " + current;

					_lblDetail.Text = detail;
					break;
				}
			default:
				// When ShowOverlay is called in an idle state, this runs before Show, so the card
				// still appears and hides on the next tick about 300 ms later.
				HideOverlay();
				break;
			}
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			AutoTalkUi.ApplyRoundedRegion(this, 20);
			CenterOverlay();
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			AutoTalkUi.PaintCardBackground(e.Graphics, Width, Height);
		}

		private void CenterOverlay()
		{
			// Centers in the primary screen's working area. A 1920×1040 area at the origin with a
			// 720×224 card gives (600, 408).
			Rectangle screen = Screen.PrimaryScreen.WorkingArea;
			Location = new Point(
				screen.Left + (screen.Width - Width) / 2,
				screen.Top + (screen.Height - Height) / 2);
		}

		/// <summary>
		/// Showing the card does not activate it, so keyboard focus stays with the window that was
		/// active.
		/// </summary>
		protected override bool ShowWithoutActivation { get { return true; } }

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				cp.ExStyle |= WS_EX_NOACTIVATE;
				return cp;
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The timer is not a child control, so it is disposed here explicitly.
			if (disposing)
				_timer?.Dispose();
			base.Dispose(disposing);
		}
	}
}
