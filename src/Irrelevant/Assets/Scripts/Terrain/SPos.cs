using System;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Terrain
{
	/// <summary>
	/// A hex of the map. Rows run along X; Y grows northwards and odd rows are shifted half a hex
	/// east (see SMap.SquareToWorld), so the column of the north and south neighbours depends on the
	/// row's parity.
	/// </summary>
	[Serializable]
	public struct SPos : IEquatable<SPos>
	{
		public int X;
		public int Y;

		public SPos(int x, int y)
		{
			X = x;
			Y = y;
		}

		public static bool operator ==(SPos a, SPos b)
		{
			return a.X == b.X && a.Y == b.Y;
		}

		public static bool operator !=(SPos a, SPos b)
		{
			return a.X != b.X || a.Y != b.Y;
		}

		/// <summary>
		/// Componentwise, for sums of positions and their centre (a sum divided by a count).
		/// </summary>
		public static SPos operator +(SPos a, SPos b)
		{
			return new SPos(a.X + b.X, a.Y + b.Y);
		}

		public static SPos operator /(SPos a, int n)
		{
			return new SPos(a.X / n, a.Y / n);
		}

		public bool Equals(SPos other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return obj is SPos && this == (SPos)obj;
		}

		/// <summary>
		/// Y in the high 16 bits, X in the low 16; FromHash reverses it, (-1, -1) included.
		/// </summary>
		public override int GetHashCode()
		{
			return (Y << 16) | (X & 0xffff);
		}

		public static SPos FromHash(int hash)
		{
			return new SPos((short)(hash & 0xffff), hash >> 16);
		}

		public override string ToString()
		{
			return "(" + X + "," + Y + ")";
		}

		/// <summary>
		/// The column on the axial grid, where the six neighbours differ by the same offsets in every row.
		/// </summary>
		private int AxialQ
		{
			get { return X - ((Y - (Y & 1)) >> 1); }
		}

		public int Distance(SPos other)
		{
			int dq = other.AxialQ - AxialQ;
			int dr = other.Y - Y;
			return (Math.Abs(dq) + Math.Abs(dr) + Math.Abs(dq + dr)) / 2;
		}

		public bool IsAdjacent(SPos other)
		{
			return Distance(other) == 1;
		}

		/// <summary>
		/// The neighbour across the given side; None gives this hex.
		/// </summary>
		public SPos GetAdjacent(Dir6 dir)
		{
			int odd = Y & 1;
			switch (dir)
			{
				case Dir6.NorthWest:
					return new SPos(X - 1 + odd, Y + 1);
				case Dir6.NorthEast:
					return new SPos(X + odd, Y + 1);
				case Dir6.East:
					return new SPos(X + 1, Y);
				case Dir6.SouthEast:
					return new SPos(X + odd, Y - 1);
				case Dir6.SouthWest:
					return new SPos(X - 1 + odd, Y - 1);
				case Dir6.West:
					return new SPos(X - 1, Y);
			}
			return this;
		}

		/// <summary>
		/// The side of this hex that faces the adjacent hex, or None when it is not adjacent.
		/// </summary>
		public Dir6 GetDirection(SPos adjacent)
		{
			for (Dir6 d = Dir6.FirstDir; d <= Dir6.LastDir; d++)
			{
				if (GetAdjacent(d) == adjacent)
					return d;
			}
			return Dir6.None;
		}

		public static Dir6 GetNextCW(Dir6 dir)
		{
			return dir == Dir6.LastDir ? Dir6.FirstDir : dir + 1;
		}

		public static Dir6 GetNextCCW(Dir6 dir)
		{
			return dir == Dir6.FirstDir ? Dir6.LastDir : dir - 1;
		}

		public static Dir6 GetOppositeDir(Dir6 dir)
		{
			if (dir == Dir6.None)
				return Dir6.None;
			return (Dir6)(((int)dir - 1 + 3) % 6 + 1);
		}

		/// <summary>
		/// The hex side that a grid step (HexMovePath) from a hex of row y crosses: North and South
		/// lean east from even rows and west from odd rows.
		/// </summary>
		public static Dir6 Dir8ToDir6(Dir8 step, int y)
		{
			bool odd = (y & 1) != 0;
			switch (step)
			{
				case Dir8.North:
					return odd ? Dir6.NorthWest : Dir6.NorthEast;
				case Dir8.South:
					return odd ? Dir6.SouthWest : Dir6.SouthEast;
				case Dir8.NorthEast:
					return Dir6.NorthEast;
				case Dir8.NorthWest:
					return Dir6.NorthWest;
				case Dir8.SouthEast:
					return Dir6.SouthEast;
				case Dir8.SouthWest:
					return Dir6.SouthWest;
				case Dir8.East:
					return Dir6.East;
				case Dir8.West:
					return Dir6.West;
			}
			return Dir6.None;
		}

		/// <summary>
		/// The hex at a (dx, dy) offset given as seen from an even row; from an odd row an odd dy
		/// moves one column further east, so the offset keeps its shape on the hex grid.
		/// </summary>
		public SPos GetOffsetPosition(int dx, int dy)
		{
			int x = X + dx;
			if ((Y & 1) != 0 && (dy & 1) != 0)
				++x;
			return new SPos(x, Y + dy);
		}

		private static bool OnMap(SPos p, int width, int height)
		{
			return p.X >= 0 && p.Y >= 0 && p.X < width && p.Y < height;
		}

		/// <summary>
		/// The neighbours that lie on a map of the given size.
		/// </summary>
		public List<SPos> Neighbours(int width, int height)
		{
			List<SPos> result = new List<SPos>(6);
			for (Dir6 d = Dir6.FirstDir; d <= Dir6.LastDir; d++)
			{
				SPos p = GetAdjacent(d);
				if (OnMap(p, width, height))
					result.Add(p);
			}
			return result;
		}

		/// <summary>
		/// The hexes on the map within range of this one, this one included.
		/// </summary>
		public List<SPos> GetHexesWithin(int range, int width, int height)
		{
			return GetHexesInRange(0, range, width, height);
		}

		/// <summary>
		/// The hexes on the map exactly range away.
		/// </summary>
		public List<SPos> GetHexesAtRange(int range, int width, int height)
		{
			return GetHexesInRange(range, range, width, height);
		}

		private List<SPos> GetHexesInRange(int minRange, int maxRange, int width, int height)
		{
			List<SPos> result = new List<SPos>();
			for (int y = Y - maxRange; y <= Y + maxRange; ++y)
			{
				for (int x = X - maxRange - 1; x <= X + maxRange + 1; ++x)
				{
					SPos p = new SPos(x, y);
					if (!OnMap(p, width, height))
						continue;
					int d = Distance(p);
					if (d >= minRange && d <= maxRange)
						result.Add(p);
				}
			}
			return result;
		}

		/// <summary>
		/// The hexes on the map next to any of the given ones and not among them, each once.
		/// </summary>
		public static List<SPos> GetAdjacentHexes(List<SPos> hexes, int width, int height)
		{
			HashSet<SPos> inside = new HashSet<SPos>(hexes);
			HashSet<SPos> seen = new HashSet<SPos>();
			List<SPos> result = new List<SPos>();
			foreach (SPos h in hexes)
			{
				foreach (SPos n in h.Neighbours(width, height))
				{
					if (!inside.Contains(n) && seen.Add(n))
						result.Add(n);
				}
			}
			return result;
		}

		/// <summary>
		/// The compass bearing in degrees (0 north, 90 east) from this hex's centre to another's,
		/// as SMap.SquareCenterToWorld places them.
		/// </summary>
		private double BearingTo(SPos other)
		{
			double dx = (other.X - X) * 64.0 + ((other.Y & 1) - (Y & 1)) * 32.0;
			double dz = (other.Y - Y) * 55.425625;
			double angle = Math.Atan2(dx, dz) * 180.0 / Math.PI;
			return angle < 0 ? angle + 360.0 : angle;
		}

		/// <summary>
		/// The facing of a stack here that looks at the given neighbour: 30 for north east, then
		/// 60 more for each side clockwise.
		/// </summary>
		public float FacingToNeighbour(SPos neighbour)
		{
			return (float)Math.Round(BearingTo(neighbour), 3);
		}

		/// <summary>
		/// Which of the eight compass directions the other hex lies in, seen from this one; None
		/// when it is this hex.
		/// </summary>
		public Dir8 GetRoughDirection(SPos other)
		{
			if (other == this)
				return Dir8.None;
			int sector = (int)Math.Round(BearingTo(other) / 45.0) % 8;
			switch (sector)
			{
				case 0:
					return Dir8.North;
				case 1:
					return Dir8.NorthEast;
				case 2:
					return Dir8.East;
				case 3:
					return Dir8.SouthEast;
				case 4:
					return Dir8.South;
				case 5:
					return Dir8.SouthWest;
				case 6:
					return Dir8.West;
			}
			return Dir8.NorthWest;
		}
	}
}
