using System;

namespace Cydato
{
	public struct Rectangle
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;

		public Rectangle(int x, int y, int w, int h)
		{
			Width = w;
			Height = h;
			X = x;
			Y = y;
		}

		/// <summary>
		/// Equivalent to Rect, I just wrote it to avoid all the stupid casting to float that Unity requires,
		/// although it doesn't matter much since this class is only used in the editor.
		/// </summary>
		public static Rectangle Union(Rectangle r1, Rectangle r2)
		{
			var left = Math.Min(r1.X, r2.X);
			var top = Math.Min(r1.Y, r2.Y);
			var right = Math.Max(r1.Right, r2.Right);
			var bottom = Math.Max(r1.Bottom, r2.Bottom);
			// Adds back the 1 removed by the inclusive edges. Unioning (10,0,5,1) with (20,0,5,1)
			// gives width 15, covering 10 to 24.
			var w = right + 1 - left;
			var h = bottom + 1 - top;
			return new Rectangle(left, top, w, h);
		}

		public int Right
		{
			// Right and Bottom are inclusive: X 10 with Width 5 gives Right 14.
			get { return X + Width - 1; }
		}

		public int Bottom
		{
			get { return Y + Height - 1; }
		}
	}
}
