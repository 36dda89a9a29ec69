/*
 * Static float and vector helpers: cast-based floor, round and ceil, integer clamping, absolute
 * values, normalizing that also returns the length, component-wise interpolation, box volume and
 * random vectors. The vector overloads apply the scalar rules to each component, and no state is
 * kept between calls.
 */
using System;
using Microsoft.Xna.Framework;

namespace BulletEngine
{
    public static class VecUtils
    {
        /// <summary>
        /// Casting truncates toward zero, so a negative non-integer comes out one too high and gets
        /// 1 subtracted: -2.5 casts to -2 and returns -3, while -2.0 stays -2.
        /// </summary>
        public static int Floor_fast(float inVal) { return inVal >= 0 ? (int)inVal : (inVal == (int)inVal ? (int)inVal : (int)inVal - 1); }
        /// <summary>
        /// Positive halves round up (2.5 gives 3); negatives subtract 0.49999 before truncating, so
        /// -2.5 becomes -2.99999 and returns -2, while -2.6 returns -3.
        /// </summary>
        public static int Round_fast(this float inVal) { return inVal >= 0 ? (int)(inVal + 0.5f) : (int)(inVal - 0.49999f); }
        public static int Ceil_fast(float inVal)
        {
            // Whole values return unchanged; a positive fraction truncates down and then adds 1
            // (2.3 gives 3), while a negative fraction already truncates upward (-2.7 gives -2).
            if (inVal == (int)inVal)
                return (int)inVal;
            else if (inVal >= 0)
                return (int)inVal + 1;
            else
                return (int)inVal;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
                return min;
            else if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// Each component is floored as the scalar Floor_fast does.
        /// </summary>
        public static Vector2Int Floor_fast(Vector2 inVal) { return new Vector2Int(Floor_fast(inVal.X), Floor_fast(inVal.Y)); }
        /// <summary>
        /// Inlines the same per-component formula as the scalar Round_fast.
        /// </summary>
        public static Vector2Int Round_fast(Vector2 inVal) { return new Vector2Int(inVal.X >= 0 ? (int)(inVal.X + 0.5f) : (int)(inVal.X - 0.49999f), inVal.Y >= 0 ? (int)(inVal.Y + 0.5f) : (int)(inVal.Y - 0.49999f)); }

        public static Vector3Int Floor_fast(Vector3 inVal) { return new Vector3Int(Floor_fast(inVal.X), Floor_fast(inVal.Y), Floor_fast(inVal.Z)); }

        public static float Abs_fast(float inVal) { return inVal >= 0 ? inVal : -inVal; }
        public static Vector3 Abs_fast(Vector3 inVal) { return new Vector3(inVal.X >= 0 ? inVal.X : -inVal.X, inVal.Y >= 0 ? inVal.Y : -inVal.Y, inVal.Z >= 0 ? inVal.Z : -inVal.Z); }

        // alternative for normalize - get length AND normalize in one step. Safe against dividing by zero.
        public static float NormalizeGetLength(Vector3 input, out Vector3 outputNorm)
        {
            float length = input.Length();
            // A zero-length input yields a zero vector instead of NaN components.
            outputNorm = (length == 0) ? Vector3.Zero : (input / length);
            return length;
        }

        // alternative for normalize - get length AND normalize in one step. Safe against dividing by zero.
        public static float NormalizeGetLength(Vector2 input, out Vector2 outputNorm)
        {
            float length = input.Length();
            outputNorm = (length == 0) ? Vector2.Zero : (input / length);
            return length;
        }

        public static Vector2 Lerp2(Vector2 a, Vector2 b, float t)
        {
            // t of 0 returns a and t of 1 returns b; values outside that range extrapolate.
            float invT = 1 - t;
            return new Vector2(a.X * invT + b.X * t, a.Y * invT + b.Y * t);
        }

        public static Vector3 Lerp3(Vector3 a, Vector3 b, float t)
        {
            float invT = 1 - t;
            return new Vector3(a.X * invT + b.X * t, a.Y * invT + b.Y * t, a.Z * invT + b.Z * t);
        }

        public static float Volume(Vector3 v)
        {
            return v.X * v.Y * v.Z;
        }

        public static int Volume(Vector3Int v)
        {
            return v.X * v.Y * v.Z;
        }

        public static void RandomVector3(Random rand, ref Vector3 val)
        {
            // Each component lands in [0, 1), and the caller's vector is overwritten in place.
            val.X = (float)rand.NextDouble();
            val.Y = (float)rand.NextDouble();
            val.Z = (float)rand.NextDouble();
        }
    }
}
