// Part of the small 2D physics replacement for FarseerPhysics (not served by any registry):
// a contact between two bodies, solved as a non-penetration impulse with friction.
using System;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;

namespace FarseerPhysics.Dynamics.Contacts
{
    internal sealed class Contact
    {
        /// <summary>
        /// Overlap is corrected only through the velocity bias, and there is no restitution;
        /// Farseer, like Box2D, also runs a separate position pass for contacts and lets them
        /// bounce.
        /// </summary>
        private const float Slop = 0.005f, Baumgarte = 0.2f, MaxBiasSpeed = 5f;

        private readonly Body A, B;
        private readonly Vector2 Normal, Point;
        private readonly float Separation;
        private Vector2 rA, rB;
        private float normalMass, tangentMass, bias, friction, normalImpulse, tangentImpulse;

        /// <summary>The normal points from B towards A.</summary>
        public Contact(Body a, Body b, Vector2 normal, Vector2 point, float separation)
        {
            A = a; B = b; Normal = normal; Point = point; Separation = separation;
        }

        public void InitVelocityConstraints(float invDt)
        {
            rA = Point - A.Position;
            rB = Point - B.Position;
            Vector2 t = new Vector2(Normal.Y, -Normal.X);
            normalMass = Mass(Normal);
            tangentMass = Mass(t);
            friction = (float)Math.Sqrt(A.Friction * B.Friction);
            // Apart: they may close the gap this step but no more. Overlapping: pushed apart gently.
            bias = Separation > 0 ? -Separation * invDt : Math.Min(MaxBiasSpeed, -Baumgarte * invDt * Math.Min(0, Separation + Slop));
            normalImpulse = tangentImpulse = 0;
        }

        private float Mass(Vector2 dir)
        {
            float rnA = MathUtils.Cross(rA, dir), rnB = MathUtils.Cross(rB, dir);
            float k = A.InvMass + B.InvMass + A.InvI * rnA * rnA + B.InvI * rnB * rnB;
            return k > 0 ? 1f / k : 0f;
        }

        public void SolveVelocityConstraints()
        {
            Vector2 t = new Vector2(Normal.Y, -Normal.X);

            float vt = Vector2.Dot(RelativeVelocity(), t);
            float maxFriction = friction * normalImpulse;
            float newTangent = MathHelper.Clamp(tangentImpulse - tangentMass * vt, -maxFriction, maxFriction);
            Apply((newTangent - tangentImpulse) * t);
            tangentImpulse = newTangent;

            float vn = Vector2.Dot(RelativeVelocity(), Normal);
            float newNormal = Math.Max(normalImpulse - normalMass * (vn - bias), 0);
            Apply((newNormal - normalImpulse) * Normal);
            normalImpulse = newNormal;
        }

        private Vector2 RelativeVelocity()
        {
            return A.LinearVelocity + MathUtils.Cross(A.AngularVelocity, rA) - B.LinearVelocity - MathUtils.Cross(B.AngularVelocity, rB);
        }

        private void Apply(Vector2 p)
        {
            A.LinearVelocity += A.InvMass * p;
            A.AngularVelocity += A.InvI * MathUtils.Cross(rA, p);
            B.LinearVelocity -= B.InvMass * p;
            B.AngularVelocity -= B.InvI * MathUtils.Cross(rB, p);
        }
    }
}
