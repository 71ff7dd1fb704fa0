/*
 * Shows the shared log buffer in a borderless, draggable window and keeps it live. The constructor
 * loads UiLogBus.Snapshot into the text box, then subscribes a handler that posts each new line to
 * Append on the UI thread. Append trims old text and follows the end while _autoScroll is on, else
 * it returns the view to the line the reader was at.
 * Scrolling or typing in the box turns it off, and the Latest and Clear buttons turn it back on.
 * Closing the form removes the same handler instance from LineEmitted.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using AutoTalk.Service;

namespace AutoTalk
{
	internal sealed class LogViewerForm : Form
	{
		private readonly TextBox _txt;
		private readonly Label _lblStatus;
		/// <summary>
		/// Kept in a field so OnFormClosed can unsubscribe the exact delegate that was added.
		/// </summary>
		private readonly Action<string> _onLine;
		private bool _autoScroll = true;

		public LogViewerForm()
		{
			Text = "오토톡 로그";
			ClientSize = new Size(720, 460);
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			BackColor = AutoTalkUi.CardSurface;
			DoubleBuffered = true;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

			Label lblTitle = new Label
			{
				Text = "오토톡 로그",
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextStrong,
				Font = new Font("맑은 고딕", 15f, FontStyle.Bold),
				Location = new Point(28, 20),
				AutoSize = true
			};

			_lblStatus = new Label
			{
				BackColor = Color.Transparent,
				ForeColor = AutoTalkUi.TextMuted,
				Font = new Font("맑은 고딕", 9f),
				Location = new Point(28, 50),
				AutoSize = true
			};
			// This is the only call, so the status text reflects UiLogBus.Enabled at the moment
			// the window was built and does not change while it stays open.
			UpdateStatusLabel();

			IconButton closeButton = new IconButton { Location = new Point(ClientSize.Width - 36, 12), Size = new Size(24, 24) };
			closeButton.Click += delegate { Close(); };

			_txt = new TextBox
			{
				Multiline = true,
				ReadOnly = true,
				ScrollBars = ScrollBars.Vertical,
				WordWrap = false,
				BackColor = Color.FromArgb(248, 250, 252),
				ForeColor = AutoTalkUi.TextBody,
				Font = new Font("Consolas", 9f),
				Location = new Point(28, 80),
				Size = new Size(664, 320),
				BorderStyle = BorderStyle.FixedSingle
			};
			// Any wheel or key input in the box stops following new lines, so the reader's
			// position is kept while more lines arrive.
			_txt.MouseWheel += delegate { _autoScroll = false; };
			_txt.KeyDown += delegate { _autoScroll = false; };

			RoundedButton btnClear = new RoundedButton
			{
				Text = "지우기",
				ButtonTone = RoundedButton.Tone.Ghost,
				Location = new Point(28, 410),
				Size = new Size(96, 36)
			};
			btnClear.Click += delegate
			{
				// Empties the shared buffer as well as the box, so a log window opened later
				// starts empty too.
				UiLogBus.Clear();
				_txt.Clear();
				_autoScroll = true;
			};

			RoundedButton btnLatest = new RoundedButton
			{
				Text = "최신으로",
				ButtonTone = RoundedButton.Tone.Ghost,
				Location = new Point(132, 410),
				Size = new Size(96, 36)
			};
			btnLatest.Click += delegate
			{
				_autoScroll = true;
				ScrollToEnd();
			};

			RoundedButton btnClose = new RoundedButton
			{
				Text = "닫기",
				ButtonTone = RoundedButton.Tone.Primary,
				Location = new Point(596, 410),
				Size = new Size(96, 36)
			};
			btnClose.Click += delegate { Close(); };

			Controls.AddRange(new Control[] { lblTitle, _lblStatus, closeButton, _txt, btnClear, btnLatest, btnClose });
			AutoTalkUi.EnableDragMove(this, lblTitle, _lblStatus);

			// Snapshot lines are joined with line breaks and assigned in one step rather than
			// appended one by one, then the view jumps to the end.
			string[] existing = UiLogBus.Snapshot();
			if (existing.Length > 0)
			{
				StringBuilder sb = new StringBuilder();
				foreach (string line in existing) sb.AppendLine(line);
				_txt.Text = sb.ToString();
				ScrollToEnd();
			}

			_onLine = delegate(string line)
			{
				// A disposed form or one without a handle drops the line. BeginInvoke queues
				// Append on the UI thread whichever thread raised the event, and any failure from
				// it is swallowed.
				if (IsDisposed || !IsHandleCreated) return;
				try { BeginInvoke(new Action(delegate { Append(line); })); }
				catch { }
			};
			UiLogBus.LineEmitted += _onLine;
		}

		private void UpdateStatusLabel()
		{
			_lblStatus.Text = UiLogBus.Enabled
				? "실시간 로그가 표시됩니다. (설정에서 끌 수 있습니다)"
				: "로그 뷰어가 비활성화되어 있습니다. 설정에서 켜야 새 로그가 표시됩니다.";
		}

		private void Append(string line)
		{
			if (string.IsNullOrEmpty(line)) return;
			// The first visible character, so a reader who turned auto-scroll off is brought back
			// to it after AppendText has moved the view to the end.
			int top = _txt.GetCharIndexFromPosition(Point.Empty);
			// The cut is by character count. At 200,010 characters the first 50,000 are dropped,
			// leaving 150,010 before the new line is added, so the top line can start partway
			// through.
			if (_txt.TextLength > 200000)
			{
				int cutAt = 50000;
				_txt.Text = _txt.Text.Substring(cutAt);
				top = Math.Max(0, top - cutAt);
			}
			_txt.AppendText(line + Environment.NewLine);
			if (_autoScroll) ScrollToEnd();
			else { _txt.Select(top, 0); _txt.ScrollToCaret(); }
		}

		private void ScrollToEnd()
		{
			_txt.SelectionStart = _txt.TextLength;
			_txt.SelectionLength = 0;
			_txt.ScrollToCaret();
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

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			UiLogBus.LineEmitted -= _onLine;
			base.OnFormClosed(e);
		}
	}
}
