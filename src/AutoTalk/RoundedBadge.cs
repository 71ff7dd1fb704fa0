/*
 * Draws a pill-shaped badge: the control's height sets the corner radius, FillColor fills it and
 * Text is centered on it in ForeColor and Font. Changing Text does not repaint by itself; the
 * owner invalidates the badge after setting it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoTalk
{
	internal sealed class RoundedBadge : Control
	{
		private Color _fillColor = AutoTalkUi.Emerald600;

		public Color FillColor
		{
			get { return _fillColor; }
			set
			{
				_fillColor = value;
				Invalidate();
			}
		}

		public RoundedBadge()
		{
			SetStyle(
				ControlStyles.UserPaint |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer |
				ControlStyles.ResizeRedraw,
				true);
			SetStyle(ControlStyles.Selectable, false);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);

			using (GraphicsPath path = AutoTalkUi.RoundedRect(bounds, Height / 2))
			using (SolidBrush fill = new SolidBrush(_fillColor))
			{
				g.FillPath(fill, path);
			}

			TextRenderer.DrawText(
				g,
				Text,
				Font,
				bounds,
				ForeColor,
				TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
		}
	}
}
