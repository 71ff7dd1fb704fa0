/*
 * Shared look of the borderless windows: the light card colours and fonts, a managed mouse drag
 * for moving a window by its body or chosen labels, the DWM corner preference, a rounded window
 * region, the card background with its thin border, and the rounded rectangle path every painted
 * control uses.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AutoTalk
{
	internal static class AutoTalkUi
	{
		public static readonly Color CardSurface = Color.FromArgb(255, 255, 255);
		public static readonly Color TextStrong = Color.FromArgb(15, 23, 42);
		public static readonly Color TextBody = Color.FromArgb(51, 65, 85);
		public static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
		public static readonly Color Emerald600 = Color.FromArgb(5, 150, 105);
		public static readonly Color Danger = Color.FromArgb(220, 38, 38);
		public static readonly Color Yellow400 = Color.FromArgb(250, 204, 21);
		public static readonly Color Amber500 = Color.FromArgb(245, 158, 11);

		public static readonly Font HeadingFont = new Font("맑은 고딕", 11f, FontStyle.Bold);
		public static readonly Font BodyFont = new Font("맑은 고딕", 9.5f);
		public static readonly Font BodyBoldFont = new Font("맑은 고딕", 9.5f, FontStyle.Bold);

		private static readonly Color CardBorder = Color.FromArgb(226, 232, 240);
		// The windows clip themselves to radius 16 or 20, so the outline uses 18 to stay within a
		// pixel of either clip at the corners.
		private const int CardRadius = 18;

		private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
		private const int DWMWCP_DONOTROUND = 1;
		private const int DWMWCP_ROUND = 2;

		[DllImport("dwmapi.dll")]
		private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

		/// <summary>
		/// Lets the left mouse button drag the form by its own surface or by any of the handles.
		/// The press records where the cursor sits relative to the form's top-left corner, and
		/// each move with the button held puts the form back at that offset from the cursor.
		/// </summary>
		public static void EnableDragMove(Form form, params Control[] handles)
		{
			Point offset = Point.Empty;

			MouseEventHandler down = delegate(object sender, MouseEventArgs e)
			{
				if (e.Button != MouseButtons.Left) return;
				Point cursor = Control.MousePosition;
				offset = new Point(cursor.X - form.Left, cursor.Y - form.Top);
			};

			MouseEventHandler move = delegate(object sender, MouseEventArgs e)
			{
				if (e.Button != MouseButtons.Left) return;
				Point cursor = Control.MousePosition;
				form.Location = new Point(cursor.X - offset.X, cursor.Y - offset.Y);
			};

			form.MouseDown += down;
			form.MouseMove += move;
			foreach (Control handle in handles)
			{
				handle.MouseDown += down;
				handle.MouseMove += move;
			}
		}

		/// <summary>
		/// Asks DWM to round the window's corners or to leave them square. The forms pass false
		/// and clip themselves with ApplyRoundedRegion instead. Systems without dwmapi or without
		/// the attribute fail here, and that failure is swallowed.
		/// </summary>
		public static void EnableRoundedCorners(IntPtr hwnd, bool enable)
		{
			try
			{
				int preference = enable ? DWMWCP_ROUND : DWMWCP_DONOTROUND;
				DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
			}
			catch { }
		}

		/// <summary>
		/// Clips the control to a rounded rectangle over its client area. The previous region is
		/// disposed once the new one is in place. A control with no width or height is left as it
		/// is.
		/// </summary>
		public static void ApplyRoundedRegion(Control c, int radius)
		{
			Rectangle bounds = c.ClientRectangle;
			if (bounds.Width <= 0 || bounds.Height <= 0) return;

			using (GraphicsPath path = RoundedRect(bounds, radius))
			{
				Region old = c.Region;
				c.Region = new Region(path);
				if (old != null) old.Dispose();
			}
		}

		/// <summary>
		/// Fills the card surface and draws its thin rounded border. One pixel comes off the width
		/// and height so the anti-aliased outline stays inside the window.
		/// </summary>
		public static void PaintCardBackground(Graphics g, int width, int height)
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.Clear(CardSurface);
			if (width <= 1 || height <= 1) return;

			using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, width - 1, height - 1), CardRadius))
			using (Pen border = new Pen(CardBorder, 1))
			{
				g.DrawPath(border, path);
			}
		}

		/// <summary>
		/// Builds a closed rounded rectangle. The radius is reduced until the corner diameter fits
		/// both the width and the height, so Height / 2 gives a pill. A radius of 0 or less gives a
		/// plain rectangle.
		/// </summary>
		public static GraphicsPath RoundedRect(Rectangle r, int radius)
		{
			GraphicsPath path = new GraphicsPath();
			int diameter = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
			if (radius <= 0 || diameter <= 0)
			{
				path.AddRectangle(r);
				return path;
			}

			path.AddArc(r.X, r.Y, diameter, diameter, 180, 90);
			path.AddArc(r.Right - diameter, r.Y, diameter, diameter, 270, 90);
			path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0, 90);
			path.AddArc(r.X, r.Bottom - diameter, diameter, diameter, 90, 90);
			path.CloseFigure();
			return path;
		}
	}
}
