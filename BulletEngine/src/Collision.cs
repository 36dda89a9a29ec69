/*
 * Defines the query and result structs for ray-based collision tests, plus static helpers around
 * them. A caller fills a CollisionInput with a ray, how far along it to look, an optional box
 * swept along the ray, object kinds and a filter. The caller passes it by reference to an
 * ICollideable's CollisionTest and reads back a CollisionOutput. RayAABBCollision is the shared
 * box test: it moves the ray into the object's local space, widens the box when a swept box is
 * given, and fills the output. The other helpers test boxes and spheres against a view frustum and
 * filter objects by type.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine
{
    public struct CollisionInput
    {
        /// <summary>
        /// Start and direction of the movement; distances in moveDist and CollisionOutput are
        /// multiples of Direction, so they are world units only when Direction has unit length, as
        /// TestRayHit arranges by normalising.
        /// </summary>
        public readonly Ray moveRay;
        /// <summary>
        /// Furthest distance along moveRay that counts as a hit; RayAABBCollision rejects any
        /// intersection beyond it.
        /// </summary>
        public readonly float moveDist;
        /// <summary>
        /// When set, the size of the moving object's box, which RayAABBCollision adds onto the
        /// target box so the ray stands for the mover's origin; null means a plain ray.
        /// </summary>
        public readonly BoundingBox? BBox;
        public readonly CollideFlags Flags;
        public readonly ICollideable OriginatingObject;
        /// <summary>
        /// Optional per-object filter, left null by the first constructor; the CollisionFilter
        /// methods in this document match its signature.
        /// </summary>
        public readonly Func<ICollideable, bool> ObjectCallback;
        /// <summary>
        /// Not readonly like the other fields, and both constructors leave it null, so a caller
        /// must assign it after construction.
        /// </summary>
        public PartialArray<ICollideable> OutputObjectList;

        public CollisionInput(Ray ray, float maxDist, CollideFlags flags, BoundingBox? bbox, ICollideable originator)
        {
            this.moveRay = ray;
            this.moveDist = maxDist;
            this.BBox = bbox;
            this.Flags = flags;
            this.OriginatingObject = originator;
            this.ObjectCallback = null;
            this.OutputObjectList = null;
        }

        public CollisionInput(Ray ray, float maxDist, CollideFlags flags, BoundingBox? bbox, ICollideable originator, Func<ICollideable, bool> objectFilterFunc)
        {
            this.moveRay = ray;
            this.moveDist = maxDist;
            this.BBox = bbox;
            this.Flags = flags;
            this.OriginatingObject = originator;
            this.ObjectCallback = objectFilterFunc;
            this.OutputObjectList = null;
        }

        [Flags]
        public enum CollideFlags
        {
            None = 0,
            World = 1,
            SolidObjects = 2,
            EphemeralObjects = 4, // objects like particles / smoke etc.
            All = (World | SolidObjects | EphemeralObjects)
        }

    }

    public struct CollisionOutput
    {
        public bool CollisionHit;
        public ICollideable HitObject;
        public float CollisionMoveDist;
        public Vector3 CollisionNormal;
        public Vector3 ContactPoint;

        /// <summary>
        /// Builds a miss result: no hit, the full moveDist travelled and the contact point at the
        /// far end of the ray, used as the default when nothing is struck.
        /// </summary>
        public CollisionOutput(ref CollisionInput collideIn)
        {
            this.CollisionHit = false;
            this.CollisionMoveDist = collideIn.moveDist;
            this.CollisionNormal = Vector3.Zero;
            this.ContactPoint = CalcContactPoint(collideIn.moveRay, collideIn.moveDist);
            this.HitObject = null;
        }

        static public Vector3 CalcContactPoint(Ray moveRay, float tVal)
        {
            return moveRay.Position + (moveRay.Direction * tVal);
        }
    }

    public static class Collision
    {
        /// <summary>
        /// Scratch buffer for the eight box corners, reused by every call to TestBBoxVisible
        /// instead of being allocated per call.
        /// </summary>
        static Vector3[] bboxCorners = new Vector3[8];
        /// <summary>
        /// Example: a target box from -1 to 1 on each axis and a mover box from -0.5 to 0.5 give
        /// -1.5 to 1.5, the region where the mover's origin makes the two boxes overlap.
        /// </summary>
        static public BoundingBox CombineCollidingBoundingBoxes(BoundingBox bbox1, BoundingBox bbox2)
        {
            // Use Minkowskis Sum to find the range of where the collider object can be in the combined space.
            return new BoundingBox(bbox1.Min - bbox2.Max, bbox1.Max - bbox2.Min);
        }

        /// <summary>
        /// The near plane is not tested, and a box is rejected only when all eight corners are
        /// outside one single plane; XNA frustum planes face outward, so DotCoordinate at or below
        /// zero means on or inside.
        /// </summary>
        static public bool TestBBoxVisible(BoundingFrustum frustum, BoundingBox BBox)
        {
            // For each of the left, right, top, bottom and far planes, note whether at least one
            // corner of the box lies on the inner side of it. The box counts as visible only
            // when this holds for every one of those planes.
            bool anyCornerInsideLeft = false;
            bool anyCornerInsideRight = false;
            bool anyCornerInsideTop = false;
            bool anyCornerInsideBottom = false;
            bool anyCornerInsideFar = false;

            BBox.GetCorners(bboxCorners);

            foreach (Vector3 corner in bboxCorners)
            {
                if (frustum.Left.DotCoordinate(corner) <= 0)    anyCornerInsideLeft = true;
                if (frustum.Right.DotCoordinate(corner) <= 0)    anyCornerInsideRight = true;
                if (frustum.Top.DotCoordinate(corner) <= 0)   anyCornerInsideTop = true;
                if (frustum.Bottom.DotCoordinate(corner) <= 0)   anyCornerInsideBottom = true;
                if (frustum.Far.DotCoordinate(corner) <= 0)     anyCornerInsideFar = true;
            }

            if (anyCornerInsideLeft == true && anyCornerInsideRight == true &&
                anyCornerInsideTop == true && anyCornerInsideBottom == true &&
                anyCornerInsideFar == true)
                    return true;

            return false;
        }

        static public bool TestBSphereVisible(BoundingFrustum frustum, BoundingSphere sphere)
        {
            return frustum.Intersects(sphere);
        }

        /// <summary>
        /// Returns the distance from startPos at which collisionHost reports a hit on the segment
        /// to endPos, or null if it reports none; normalising the direction makes the result world
        /// units with the segment length as the limit.
        /// </summary>
        static public float? TestRayHit(Vector3 startPos, Vector3 endPos, CollisionInput.CollideFlags flags, ICollideable collisionHost, ICollideable originator)
        {
            Vector3 subt = endPos - startPos;
            float totalLen = subt.Length();
            subt.Normalize();
            var cinput = new CollisionInput(new Ray(startPos, subt), totalLen, flags, null, originator);
            CollisionOutput cout;
            if (collisionHost.CollisionTest(ref cinput, out cout) == true)
                return cout.CollisionMoveDist;

            return null;
        }

        static public void RayAABBCollision(ref CollisionInput collideInput, Vector3 position, BoundingBox localAABB, ICollideable targetHitObject, out CollisionOutput collideOutput)
        {

            Ray transformedRay = collideInput.moveRay;
            transformedRay.Position -= position;
            // A null BBox tests the ray against the object's own box; otherwise the box is widened
            // by the mover's box so the swept box reduces to a ray test.
            BoundingBox aabb = collideInput.BBox == null ? localAABB : Collision.CombineCollidingBoundingBoxes(localAABB, (BoundingBox)collideInput.BBox);
            // Ray.Intersects gives null on a miss and otherwise the distance along the ray to the
            // box.
            float? rayT = transformedRay.Intersects(aabb);
            if (rayT != null && rayT.Value <= collideInput.moveDist)
            {
                float moveDist = rayT.Value;

                collideOutput.CollisionHit = true;
                collideOutput.CollisionMoveDist = moveDist;

                // Fallback normal facing back along the ray, kept when the contact point lies
                // outside none of the faces.
                Vector3 norm = -transformedRay.Direction;

                // Stepping back to 0.99999 of the hit distance leaves the point just outside the
                // struck face, so the checks below pick that face. Example: from (-5,0,0) along +X
                // against a box from -1 to 1, the hit is at 4 and the point at about -1.00004,
                // giving normal (-1,0,0).
                Vector3 contactPoint = transformedRay.Position + (transformedRay.Direction * (moveDist * 0.99999f));
                // Check which axis was clipped
                if (contactPoint.X <= aabb.Min.X)
                    norm = new Vector3(-1.0f, 0, 0);
                else if (contactPoint.X >= aabb.Max.X)
                    norm = new Vector3(1.0f, 0, 0);
                else if (contactPoint.Y <= aabb.Min.Y)
                    norm = new Vector3(0, -1.0f, 0);
                else if (contactPoint.Y >= aabb.Max.Y)
                    norm = new Vector3(0, 1.0f, 0);
                else if (contactPoint.Z <= aabb.Min.Z)
                    norm = new Vector3(0, 0, -1.0f);
                else if (contactPoint.Z >= aabb.Max.Z)
                    norm = new Vector3(0, 0, 1.0f);

                // Set normal based on the axes
                collideOutput.CollisionNormal = norm;


                // Do the contact point   
                Vector3 hitPoint = transformedRay.Position + (transformedRay.Direction * collideOutput.CollisionMoveDist);
                // The exact hit point is clamped into the object's own unwidened box, so a swept
                // hit still reports a point on the target, then shifted back to world space.
                hitPoint = Vector3.Max(hitPoint, localAABB.Min);
                hitPoint = Vector3.Min(hitPoint, localAABB.Max);
                collideOutput.ContactPoint = hitPoint + position;

                // Set collision hit object
                collideOutput.HitObject = targetHitObject;
            }
            else
            {
                // Miss: every output field takes the defaults from CollisionOutput's constructor.
                collideOutput = new CollisionOutput(ref collideInput);
            }

        }

        /// <summary>
        /// True when the object is of type T; CollisionFilterGeneric&lt;T&gt; can be passed
        /// directly as ObjectCallback.
        /// </summary>
        static public bool CollisionFilterGeneric<T>(ICollideable collideObj) where T : class
        {
            return collideObj as T != null;
        }
    }

}
