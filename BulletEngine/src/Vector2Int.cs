/*
 * Integer vector structs with component-wise equality and hashes that agree with it; Vector2Int
 * also adds arithmetic, == and !=, and a conversion to Vector2.
 */
using Microsoft.Xna.Framework;
using System.Diagnostics;

namespace BulletEngine
{
    /// <summary>
    /// Two integer components, such as a grid point. Public fields keep it XmlSerializer-friendly.
    /// </summary>
    [DebuggerDisplay(@"\{X:{X} Y:{Y}\}")]
    public struct Vector2Int
    {
        public int X, Y;

        /// <summary>
        /// Same value as default(Vector2Int).
        /// </summary>
        public static readonly Vector2Int Zero = new Vector2Int(0, 0);

        public Vector2Int(int x, int y)
        {
            X = x;
            Y = y;
        }

        public Vector2 AsVector2()
        {
            // Components above 2^24 in size may round in the float conversion.
            return new Vector2(X, Y);
        }

        public static Vector2Int operator +(Vector2Int a, Vector2Int b)
        {
            return new Vector2Int(a.X + b.X, a.Y + b.Y);
        }

        public static Vector2Int operator -(Vector2Int a, Vector2Int b)
        {
            return new Vector2Int(a.X - b.X, a.Y - b.Y);
        }

        public static bool operator ==(Vector2Int a, Vector2Int b)
        {
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(Vector2Int a, Vector2Int b)
        {
            return a.X != b.X || a.Y != b.Y;
        }

        public override bool Equals(object o)
        {
            // Null or a boxed value of any other type gives false.
            return o is Vector2Int && ((Vector2Int)o) == this;
        }

        public override int GetHashCode()
        {
            // Equal vectors always hash alike, as Equals needs; for (1, 2) the hash is 397 ^ 2 =
            // 399.
            return (X * 397) ^ Y;
        }
    }

    /// <summary>
    /// Three integer components, such as a grid cell. Equatable so it can be a network DeltaField.
    /// </summary>
    [DebuggerDisplay(@"\{X:{X} Y:{Y} Z:{Z}\}")]
    public struct Vector3Int : System.IEquatable<Vector3Int>
    {
        /// <summary>
        /// There are no == or != operators here, so comparisons go through Equals.
        /// </summary>
        public int X, Y, Z;

        public Vector3Int(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public bool Equals(Vector3Int other)
        {
            return X == other.X && Y == other.Y && Z == other.Z;
        }

        public override bool Equals(object o)
        {
            return o is Vector3Int && Equals((Vector3Int)o);
        }

        public override int GetHashCode()
        {
            // For (1, 0, 0) the hash is 397 * 397 = 157609.
            return (((X * 397) ^ Y) * 397) ^ Z;
        }
    }
}
