/*
 * Draws a pill-shaped percentage bar: a vertical-gradient track, a horizontal-gradient fill sized
 * from Value, a thin border and centered caption text. Each setter stores its state and triggers a
 * repaint, and OnPaint reads both fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoTalk
{
	internal sealed class GlassProgressBar : Control
	{
		private int _value;

		public int Value
		{
			get { return _value; }
			set
			{
				// Out-of-range input is clamped, so 150 stores 100 and -5 stores 0. An unchanged
				// value skips the repaint.
				int newValue = Math.Max(0, Math.Min(100, value));
				if (_value == newValue) return;
				_value = newValue;
				Invalidate();
			}
		}

		private string _progressText = "";
		public string ProgressText
		{
			get { return _progressText; }
			set
			{
				// Null becomes an empty caption. Unlike Value, every assignment repaints, even
				// when the text is the same.
				_progressText = value ?? string.Empty;
				Invalidate();
			}
		}

		public GlassProgressBar()
		{
			SetStyle(
				ControlStyles.UserPaint |
				ControlStyles.SupportsTransparentBackColor |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer,
				true);
			Font = AutoTalkUi.BodyBoldFont;
			ForeColor = AutoTalkUi.TextStrong;
			BackColor = Color.Transparent;
			Size = new Size(400, 26);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// One pixel comes off the width and height so the anti-aliased outline stays inside
			// the control.
			Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);

			using (GraphicsPath trackPath = AutoTalkUi.RoundedRect(bounds, Height / 2))
			{
				using (LinearGradientBrush trackBrush = new LinearGradientBrush(bounds, Color.FromArgb(255, 241, 245, 249), Color.FromArgb(255, 226, 232, 240), LinearGradientMode.Vertical))
				{
					g.FillPath(trackBrush, trackPath);
				}

				// Fill width comes from the inner width. For example, Width 656 at 50% gives
				// round(654 × 0.5) = 327, drawn as a 326-pixel rectangle from x = 1. At 0% nothing
				// is filled.
				int fillW = (int)Math.Round((Width - 2) * (_value / 100.0));
				if (fillW > 0)
				{
					Rectangle fillRect = new Rectangle(1, 1, Math.Max(1, fillW - 1), Height - 3);
					using (GraphicsPath fillPath = AutoTalkUi.RoundedRect(fillRect, (Height - 2) / 2))
					using (LinearGradientBrush fillBrush = new LinearGradientBrush(fillRect, AutoTalkUi.Yellow400, AutoTalkUi.Amber500, LinearGradientMode.Horizontal))
					{
						g.FillPath(fillBrush, fillPath);
					}
				}

				using (Pen border = new Pen(Color.FromArgb(210, 196, 218, 205), 1))
				{
					g.DrawPath(border, trackPath);
				}
			}

			// The caption is white once Value reaches 48 and uses the strong text color below
			// that.
			Color textColor = _value >= 48 ? Color.White : AutoTalkUi.TextStrong;
			TextRenderer.DrawText(
				g,
				_progressText,
				Font,
				bounds,
				textColor,
				TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
	}
}
