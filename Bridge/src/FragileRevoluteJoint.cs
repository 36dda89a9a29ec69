using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;

namespace Bridge
{
    /// <summary>
    /// The revolute joint that pins a roadway piece to a junction; like the other joints it breaks
    /// once its load passes its Breakpoint.
    /// </summary>
    public class FragileRevoluteJoint : RevoluteJoint
    {
        private FragileRevoluteJoint(Body bodyA, Body bodyB, Vector2 localAnchorA, Vector2 localAnchorB)
            : base(bodyA, bodyB, localAnchorA, localAnchorB)
        {
        }

        /// <summary>
        /// Pins bodyA to bodyB at anchor, a point given in bodyB's own frame, and adds the joint to
        /// the world.
        /// </summary>
        public static FragileRevoluteJoint CreateRevoluteJoint(World world, Body bodyA, Body bodyB, Vector2 anchor)
        {
            FragileRevoluteJoint joint = new FragileRevoluteJoint(bodyA, bodyB, bodyA.GetLocalPoint(bodyB.GetWorldPoint(anchor)), anchor);
            world.AddJoint(joint);
            return joint;
        }
    }
}
