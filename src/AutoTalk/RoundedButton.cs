/*
 * Draws a rounded push button in one of two tones: Primary is an emerald fill with white text and
 * Ghost is a light fill with a slate border and body text. Each tone darkens slightly while the
 * mouse is over it. A click raises Click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoTalk
{
	internal sealed class RoundedButton : Control
	{
		public enum Tone
		{
			Primary,
			Ghost
		}

		private Tone _tone = Tone.Primary;
		private bool _hover;

		public Tone ButtonTone
		{
			get { return _tone; }
			set
			{
				_tone = value;
				Invalidate();
			}
		}

		public RoundedButton()
		{
			SetStyle(
				ControlStyles.UserPaint |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer |
				ControlStyles.ResizeRedraw,
				true);
			SetStyle(ControlStyles.Selectable, false);
			Font = AutoTalkUi.BodyBoldFont;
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
			Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);

			Color fillColor;
			Color textColor;
			if (_tone == Tone.Primary)
			{
				fillColor = _hover ? Color.FromArgb(4, 120, 87) : AutoTalkUi.Emerald600;
				textColor = Color.White;
			}
			else
			{
				fillColor = _hover ? Color.FromArgb(241, 245, 249) : Color.FromArgb(248, 250, 252);
				textColor = AutoTalkUi.TextBody;
			}

			using (GraphicsPath path = AutoTalkUi.RoundedRect(bounds, 10))
			{
				using (SolidBrush fill = new SolidBrush(fillColor))
				{
					g.FillPath(fill, path);
				}

				if (_tone == Tone.Ghost)
				{
					using (Pen border = new Pen(Color.FromArgb(203, 213, 225), 1))
					{
						g.DrawPath(border, path);
					}
				}
			}

			TextRenderer.DrawText(
				g,
				Text,
				Font,
				bounds,
				textColor,
				TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
		}
	}
}
