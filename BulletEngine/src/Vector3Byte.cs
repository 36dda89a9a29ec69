/*
 * Three-byte integer vector with value equality, a packed hash and conversion to a float Vector3.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;

namespace BulletEngine
{
    [DebuggerDisplay(@"\{X:{X} Y:{Y} Z:{Z}\}")]
    public struct Vector3Byte
    {
        public byte X, Y, Z;

        // alternate way of referencing components...
        public byte px { get { return X; } set { X = value; } }
        public byte py { get { return Y; } set { Y = value; } }
        public byte pz { get { return Z; } set { Z = value; } }

        public Vector3Byte(byte _x, byte _y, byte _z)
        {
            X = _x;
            Y = _y;
            Z = _z;
        }

        public Vector3 AsVector3()
        {
            // Components widen exactly to floats between 0 and 255.
            return new Vector3(X, Y, Z);
        }

        public static bool operator ==(Vector3Byte a, Vector3Byte b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Vector3Byte a, Vector3Byte b)
        {
            return a.X != b.X || a.Y != b.Y || a.Z != b.Z;
        }

        public override bool Equals(object o)
        {
            // Null or any other type compares unequal; a boxed Vector3Byte is compared component
            // by component.
            return o == null ? false : o is Vector3Byte && ((Vector3Byte)o) == this;
        }

        public override int GetHashCode()
        {
            // Each byte gets its own 8 bits, so distinct values never collide: X=1, Y=2, Z=3 gives
            // 0x010203.
            return (X << 16) | (Y << 8) | Z;
        }
    }
}
