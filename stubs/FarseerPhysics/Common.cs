// Part of the small 2D physics replacement for FarseerPhysics (not served by any registry),
// written from the game's calls: vertex lists, 2x2 rotation matrices and the math they need.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Common
{
    public class Vertices : List<Vector2>
    {
    }

    /// <summary>A 2x2 matrix stored by columns.</summary>
    public struct Mat22
    {
        public Vector2 Col1, Col2;

        public Mat22(float a11, float a12, float a21, float a22)
        {
            Col1 = new Vector2(a11, a21);
            Col2 = new Vector2(a12, a22);
        }

        /// <summary>The rotation by angle radians.</summary>
        public Mat22(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Col1 = new Vector2(c, s);
            Col2 = new Vector2(-s, c);
        }
    }

    public static class MathUtils
    {
        public static Vector2 Multiply(ref Mat22 a, Vector2 v)
        {
            return new Vector2(a.Col1.X * v.X + a.Col2.X * v.Y, a.Col1.Y * v.X + a.Col2.Y * v.Y);
        }

        internal static float Cross(Vector2 a, Vector2 b) { return a.X * b.Y - a.Y * b.X; }

        /// <summary>The cross product of a scalar (an angular velocity) and a vector.</summary>
        internal static Vector2 Cross(float s, Vector2 a) { return new Vector2(-s * a.Y, s * a.X); }

        internal static Vector2 Rotate(float angle, Vector2 v)
        {
            Mat22 m = new Mat22(angle);
            return Multiply(ref m, v);
        }
    }
}
