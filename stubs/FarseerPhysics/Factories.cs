// Part of the small 2D physics replacement for FarseerPhysics (not served by any registry):
// the factories the game makes its bodies and joints with. New bodies are static.
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;

namespace FarseerPhysics.Factories
{
    public static class BodyFactory
    {
        public static Body CreateEdge(World world, Vector2 start, Vector2 end)
        {
            return new Body(world, new EdgeShape(start, end), 0, Vector2.Zero);
        }

        public static Body CreateCircle(World world, float radius, float density, Vector2 position, object userData)
        {
            return new Body(world, new CircleShape(radius), density, position) { UserData = userData };
        }

        public static Body CreateRectangle(World world, float width, float height, float density)
        {
            return new Body(world, new BoxShape(width, height), density, Vector2.Zero);
        }
    }

    public static class JointFactory
    {
        public static FixedDistanceJoint CreateFixedDistanceJoint(World world, Body body, Vector2 localAnchor, Vector2 worldAnchor)
        {
            return Add(world, new FixedDistanceJoint(body, localAnchor, worldAnchor));
        }

        public static DistanceJoint CreateDistanceJoint(World world, Body bodyA, Body bodyB, Vector2 anchorA, Vector2 anchorB)
        {
            return Add(world, new DistanceJoint(bodyA, bodyB, anchorA, anchorB));
        }

        public static RopeJoint CreateRopeJoint(World world, Body bodyA, Body bodyB, Vector2 anchorA, Vector2 anchorB)
        {
            return Add(world, new RopeJoint(bodyA, bodyB, anchorA, anchorB));
        }

        private static T Add<T>(World world, T joint) where T : Joint
        {
            world.AddJoint(joint);
            return joint;
        }
    }
}
