/*
 * Draws the small close button of the borderless windows: an "X" glyph in muted text, which turns
 * strong over a light rounded backdrop while the mouse is over it. A click raises Click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoTalk
{
	internal sealed class IconButton : Control
	{
		private bool _hover;

		public IconButton()
		{
			SetStyle(
				ControlStyles.UserPaint |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer |
				ControlStyles.ResizeRedraw,
				true);
			SetStyle(ControlStyles.Selectable, false);
			Cursor = Cursors.Hand;
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			_hover = true;
			Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			_hover = false;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;

			if (_hover)
			{
				using (GraphicsPath backdrop = AutoTalkUi.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 6))
				using (SolidBrush brush = new SolidBrush(Color.FromArgb(241, 245, 249)))
				{
					g.FillPath(brush, backdrop);
				}
			}

			// The glyph sits in the middle at under a third of the smaller side, so a 24 × 24
			// button draws a cross about 10 pixels wide.
			float half = Math.Min(Width, Height) * 0.2f;
			float cx = Width / 2f;
			float cy = Height / 2f;
			using (Pen pen = new Pen(_hover ? AutoTalkUi.TextStrong : AutoTalkUi.TextMuted, 1.8f))
			{
				pen.StartCap = LineCap.Round;
				pen.EndCap = LineCap.Round;
				g.DrawLine(pen, cx - half, cy - half, cx + half, cy + half);
				g.DrawLine(pen, cx - half, cy + half, cx + half, cy - half);
			}
		}
	}
}
