/*
 * Keeps a Color and a hue/saturation/brightness copy, each in 0..1, in step: setting the color
 * recomputes the HSB, and AdjustBrightness scales brightness, then rebuilds the color from HSB.
 * The HSB setters clamp every value to 0..1. The rebuilt color always has alpha 255, since the
 * three-argument FromArgb is used.
 */
using System.Drawing;

namespace QuaneVo.Api.Common
{
	public class ExtendedColor
	{
		private Color color;
		private HSB hsb;

		public class HSB
		{
			private double h, s, b;
			public HSB()
			{
				this.h = 0;
				this.s = 0;
				this.b = 0;
			}

			public double H
			{
				get { return h; }
				set
				{
					h = value;
					h = h > 1 ? 1 : h < 0 ? 0 : h;
				}
			}

			public double S
			{
				get { return s; }
				set
				{
					s = value;
					s = s > 1 ? 1 : s < 0 ? 0 : s;
				}
			}

			public double B
			{
				get { return b; }
				set
				{
					b = value;
					b = b > 1 ? 1 : b < 0 ? 0 : b;
				}
			}
		}

		public ExtendedColor(Color color)
		{
			this.color = color;
			this.hsb = RGB_to_HSB();
		}

		public Color Color
		{
			get { return color; }
			set
			{
				color = value;
				hsb = RGB_to_HSB();
			}
		}

		public void AdjustBrightness(double adjust)
		{
			// The B setter clamps the product, so 0.8 * 1.5 stores 1, not 1.2.
			hsb.B *= adjust;
			color = HSB_to_RGB();
		}

		#region Conversion Helpers
		/// <summary>
		/// Internal helper function to recalculate the structs representing the internal color
		/// </summary>
		private HSB RGB_to_HSB()
		{
			HSB hsb = new HSB();
			int max;
			int min;
			if (color.R > color.G)
			{
				max = color.R;
				min = color.G;
			}
			else
			{
				max = color.G;
				min = color.R;
			}
			if (color.B > max)
			{
				max = color.B;
			}
			else if (color.B < min)
			{
				min = color.B;
			}
			// The first test orders R and G, and B then widens the range. For (255, 128, 0), max
			// is 255, min is 0 and delta is 255, giving B = 1 and S = 1.
			int delta = max - min;

			hsb.B = (double)max / (double)255;
			if (max == 0)
			{
				hsb.S = 0;
			}
			else
			{
				hsb.S = (double)delta / (double)max;
			}
			double s;
			if (delta == 0)
			{
				s = 0;
			}
			else
			{
				// This turns a channel difference into degrees within a 60-degree sector. For
				// (255, 128, 0), H = (60/255 * 128) / 360, about 0.084.
				s = 60.0 / (double)delta;
			}

			if (max == color.R)
			{
				if (color.G < color.B)
				{
					hsb.H = (360 + s * (color.G - color.B)) / (double)360;
				}
				else
				{
					hsb.H = (s * (color.G - color.B)) / (double)360;
				}
			}
			else if (max == color.G)
			{
				hsb.H = (120 + s * (color.B - color.R)) / (double)360;
			}
			else if (max == color.B)
			{
				hsb.H = (240 + s * (color.R - color.G)) / (double)360;
			}
			else
			{
				hsb.H = 0;
			}
			return hsb;
		}

		/// <summary>
		/// Internal helper function to recalculate the structs representing the internal color
		/// </summary>
		private Color HSB_to_RGB()
		{
			// p and n are the largest and smallest channels. 1530 is 6 * 255, so each sixth of hue
			// ramps the middle channel t. For H = 0.1, B = 1 and S = 1, t = 153, giving (255, 153,
			// 0).
			int p = Round(hsb.B * 255);
			int q, t;
			int n = Round((1 - hsb.S) * (hsb.B / 1) * 255);
			double A = (p - n) / (double)255;
			if (hsb.H >= 0 && hsb.H <= 1.0 / 6)
			{
				t = Round((hsb.H - 0) * A * 1530 + n);
				return Color.FromArgb(p, t, n);
			}
			else if (hsb.H <= 2.0 / 6)
			{
				t = Round(-((hsb.H - 1.0 / 6) * A) * 1530 + p);
				return Color.FromArgb(t, p, n);
			}
			else if (hsb.H <= 3.0 / 6)
			{
				t = Round((hsb.H - 2.0 / 6) * A * 1530 + n);
				return Color.FromArgb(n, p, t);
			}
			else if (hsb.H <= 4.0 / 6)
			{
				t = Round(-((hsb.H - 3.0 / 6) * A) * 1530 + p);
				return Color.FromArgb(n, t, p);
			}
			else if (hsb.H <= 5.0 / 6)
			{
				t = Round((hsb.H - 4.0 / 6) * A * 1530 + n);
				return Color.FromArgb(t, n, p);
			}
			else if (hsb.H <= 1)
			{
				t = Round(-((hsb.H - 5.0 / 6) * A) * 1530 + p);
				return Color.FromArgb(p, n, t);
			}
			return Color.FromArgb(0, 0, 0);
		}

		private int Round(double val)
		{
			int i = (int)val;
			// Rounds half up using the first two decimals, so 127.5 becomes 128.
			if ((int)(val * 100) % 100 >= 50)
			{
				i++;
			}
			return i;
		}
		#endregion
	}
}
