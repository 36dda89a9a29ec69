// Part of the small 2D physics replacement for FarseerPhysics (not served by any registry),
// written from the game's calls: body shapes and the collisions the game's bodies need
// (circles against edges, boxes and circles).
using System;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;

namespace FarseerPhysics.Collision
{
    internal abstract class Shape
    {
        public abstract float Area { get; }
        public abstract float InertiaPerMass { get; }
    }

    internal sealed class CircleShape : Shape
    {
        public readonly float Radius;
        public CircleShape(float radius) { Radius = radius; }
        public override float Area { get { return MathHelper.Pi * Radius * Radius; } }
        public override float InertiaPerMass { get { return 0.5f * Radius * Radius; } }
    }

    /// <summary>A box centred on its body.</summary>
    internal sealed class BoxShape : Shape
    {
        public readonly Vector2 HalfSize;
        public BoxShape(float width, float height) { HalfSize = new Vector2(width, height) * 0.5f; }
        public override float Area { get { return 4 * HalfSize.X * HalfSize.Y; } }
        public override float InertiaPerMass { get { return HalfSize.LengthSquared() / 3f; } }
    }

    /// <summary>A segment between two points of its body.</summary>
    internal sealed class EdgeShape : Shape
    {
        public readonly Vector2 Vertex1, Vertex2;
        public EdgeShape(Vector2 v1, Vector2 v2) { Vertex1 = v1; Vertex2 = v2; }
        public override float Area { get { return 0; } }
        public override float InertiaPerMass { get { return 0; } }
    }

    internal static class Collider
    {
        /// <summary>
        /// Tests circle body a against body b, counting shapes up to margin apart as touching so
        /// that fast bodies are caught before they pass through. The normal points from b towards
        /// a; a negative separation is the depth of the overlap.
        /// </summary>
        public static bool Collide(Body a, Body b, float margin, out Vector2 normal, out Vector2 point, out float separation)
        {
            normal = point = Vector2.Zero;
            separation = 0;
            CircleShape circle = a.Shape as CircleShape;
            if (circle == null)
                return false;
            Vector2 c = a.Position;
            float r = circle.Radius + margin;

            if (b.Shape is EdgeShape edge)
            {
                Vector2 v1 = b.GetWorldPoint(edge.Vertex1), v2 = b.GetWorldPoint(edge.Vertex2);
                Vector2 e = v2 - v1;
                float t = e.LengthSquared() > 0 ? MathHelper.Clamp(Vector2.Dot(c - v1, e) / e.LengthSquared(), 0, 1) : 0;
                bool touching = Closest(c, r, v1 + t * e, new Vector2(-e.Y, e.X), out normal, out point, out separation);
                separation += margin;
                return touching;
            }
            if (b.Shape is CircleShape other)
            {
                Vector2 d = c - b.Position;
                float dist = d.Length();
                if (dist > r + other.Radius)
                    return false;
                normal = dist > 0 ? d / dist : Vector2.UnitY;
                point = b.Position + normal * other.Radius;
                separation = dist - circle.Radius - other.Radius;
                return true;
            }
            if (b.Shape is BoxShape box)
            {
                Vector2 local = b.GetLocalPoint(c);
                Vector2 h = box.HalfSize;
                Vector2 q = Vector2.Clamp(local, -h, h);
                if (q == local)
                {
                    // The centre is inside: push out through the nearest face.
                    float dx = h.X - Math.Abs(local.X), dy = h.Y - Math.Abs(local.Y);
                    Vector2 n = dx < dy ? new Vector2(Math.Sign(local.X) == 0 ? 1 : Math.Sign(local.X), 0)
                                        : new Vector2(0, Math.Sign(local.Y) == 0 ? 1 : Math.Sign(local.Y));
                    normal = MathUtils.Rotate(b.Rotation, n);
                    point = b.GetWorldPoint(local + n * Math.Min(dx, dy));
                    separation = -Math.Min(dx, dy) - circle.Radius;
                    return true;
                }
                if (!Closest(local, r, q, Vector2.UnitY, out normal, out point, out separation))
                    return false;
                separation += margin;
                normal = MathUtils.Rotate(b.Rotation, normal);
                point = b.GetWorldPoint(point);
                return true;
            }
            return false;
        }

        private static bool Closest(Vector2 c, float r, Vector2 q, Vector2 fallbackNormal, out Vector2 normal, out Vector2 point, out float separation)
        {
            Vector2 d = c - q;
            float dist = d.Length();
            point = q;
            separation = dist - r;
            normal = dist > 1e-6f ? d / dist : Vector2.Normalize(fallbackNormal);
            return dist <= r;
        }
    }
}
