/*
 * Draws a horizontal slider: a slate track with an emerald fill up to a round thumb. Value is kept
 * inside Minimum..Maximum and raises ValueChanged only when it changes. A click or drag on the
 * track picks the nearest step, and the arrow keys move one step while the slider has focus.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoTalk
{
	internal sealed class EmeraldSlider : Control
	{
		private const int ThumbRadius = 9;
		private const int TrackHeight = 6;

		private int _minimum;
		private int _maximum = 100;
		private int _value;

		public event EventHandler ValueChanged;

		public int Minimum
		{
			get { return _minimum; }
			set
			{
				_minimum = value;
				_value = Clamp(_value);
				Invalidate();
			}
		}

		public int Maximum
		{
			get { return _maximum; }
			set
			{
				_maximum = value;
				_value = Clamp(_value);
				Invalidate();
			}
		}

		public int Value
		{
			get { return _value; }
			set
			{
				// Out-of-range input is clamped, so with 2..20 a value of 25 stores 20. An
				// unchanged value neither repaints nor raises the event.
				int newValue = Clamp(value);
				if (_value == newValue) return;
				_value = newValue;
				Invalidate();
				ValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public EmeraldSlider()
		{
			SetStyle(
				ControlStyles.UserPaint |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer |
				ControlStyles.ResizeRedraw |
				ControlStyles.Selectable,
				true);
			Cursor = Cursors.Hand;
		}

		private int Clamp(int value)
		{
			// Maximum wins when the range is inverted while it is being set.
			return Math.Min(_maximum, Math.Max(_minimum, value));
		}

		private int TrackLeft { get { return ThumbRadius + 1; } }
		private int TrackRight { get { return Width - ThumbRadius - 2; } }

		private int ValueToX(int value)
		{
			int range = _maximum - _minimum;
			if (range <= 0) return TrackLeft;
			return TrackLeft + (int)Math.Round((TrackRight - TrackLeft) * (double)(value - _minimum) / range);
		}

		private void SetValueFromX(int x)
		{
			int span = TrackRight - TrackLeft;
			if (span <= 0) return;
			double fraction = Math.Max(0.0, Math.Min(1.0, (x - TrackLeft) / (double)span));
			Value = _minimum + (int)Math.Round(fraction * (_maximum - _minimum));
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left) return;
			Focus();
			SetValueFromX(e.X);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (e.Button == MouseButtons.Left) SetValueFromX(e.X);
		}

		protected override bool IsInputKey(Keys keyData)
		{
			switch (keyData)
			{
				case Keys.Left:
				case Keys.Right:
				case Keys.Up:
				case Keys.Down:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			switch (e.KeyCode)
			{
				case Keys.Left:
				case Keys.Down:
					Value = _value - 1;
					e.Handled = true;
					break;
				case Keys.Right:
				case Keys.Up:
					Value = _value + 1;
					e.Handled = true;
					break;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;

			int centerY = Height / 2;
			int thumbX = ValueToX(_value);
			Rectangle track = new Rectangle(TrackLeft, centerY - TrackHeight / 2, TrackRight - TrackLeft, TrackHeight);

			using (GraphicsPath trackPath = AutoTalkUi.RoundedRect(track, TrackHeight / 2))
			using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(226, 232, 240)))
			{
				g.FillPath(trackBrush, trackPath);
			}

			if (thumbX > TrackLeft)
			{
				Rectangle fill = new Rectangle(TrackLeft, track.Y, thumbX - TrackLeft, TrackHeight);
				using (GraphicsPath fillPath = AutoTalkUi.RoundedRect(fill, TrackHeight / 2))
				using (SolidBrush fillBrush = new SolidBrush(AutoTalkUi.Emerald600))
				{
					g.FillPath(fillBrush, fillPath);
				}
			}

			Rectangle thumb = new Rectangle(thumbX - ThumbRadius, centerY - ThumbRadius, ThumbRadius * 2, ThumbRadius * 2);
			using (SolidBrush thumbBrush = new SolidBrush(Color.White))
			using (Pen thumbPen = new Pen(AutoTalkUi.Emerald600, 2f))
			{
				g.FillEllipse(thumbBrush, thumb);
				g.DrawEllipse(thumbPen, thumb);
			}
		}
	}
}
