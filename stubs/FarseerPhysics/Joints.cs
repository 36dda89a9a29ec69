// Part of the small 2D physics replacement for FarseerPhysics (not served by any registry),
// written from the game's calls: distance, rope, fixed-distance and revolute joints, solved
// with impulses. Each remembers the impulse of its last step, which gives its reaction force.
using System;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;

namespace FarseerPhysics.Dynamics.Joints
{
    public sealed class JointEdge
    {
        public Joint Joint { get; internal set; }
        public Body Other { get; internal set; }
        public JointEdge Prev { get; internal set; }
        public JointEdge Next { get; internal set; }
    }

    public abstract class Joint
    {
        protected const float MaxCorrection = 0.2f;

        public Body BodyA { get; private set; }
        /// <summary>Null for a joint that holds BodyA to a point of the world.</summary>
        public Body BodyB { get; private set; }
        public float Breakpoint { get; set; } = float.MaxValue;
        public bool Enabled { get; set; } = true;
        public object UserData { get; set; }
        public event Action<Joint, float> Broke;

        /// <summary>On BodyB, or a world point when there is no BodyB.</summary>
        protected Vector2 LocalAnchorA, LocalAnchorB;
        protected float mA, mB, iA, iB, invDt;
        protected Vector2 rA, rB;
        private JointEdge m_EdgeA, m_EdgeB;

        protected Joint(Body bodyA, Body bodyB, Vector2 localAnchorA, Vector2 localAnchorB)
        {
            BodyA = bodyA;
            BodyB = bodyB;
            LocalAnchorA = localAnchorA;
            LocalAnchorB = localAnchorB;
        }

        public Vector2 WorldAnchorA { get { return BodyA.GetWorldPoint(LocalAnchorA); } }
        public Vector2 WorldAnchorB { get { return BodyB != null ? BodyB.GetWorldPoint(LocalAnchorB) : LocalAnchorB; } }

        /// <summary>The force the joint applied to hold its bodies in the last step.</summary>
        public abstract Vector2 GetReactionForce(float invDt);

        internal void Break(float force)
        {
            Enabled = false;
            Broke?.Invoke(this, force);
        }

        internal void Link()
        {
            m_EdgeA = Push(BodyA, BodyB);
            if (BodyB != null)
                m_EdgeB = Push(BodyB, BodyA);
        }

        private JointEdge Push(Body body, Body other)
        {
            JointEdge edge = new JointEdge { Joint = this, Other = other, Next = body.JointList };
            if (body.JointList != null)
                body.JointList.Prev = edge;
            body.JointList = edge;
            return edge;
        }

        /// <summary>The removed edges keep their Next, so a walk of the list can go on past them.</summary>
        internal void Unlink()
        {
            Pop(BodyA, m_EdgeA);
            if (BodyB != null)
                Pop(BodyB, m_EdgeB);
        }

        private static void Pop(Body body, JointEdge edge)
        {
            if (edge.Prev != null)
                edge.Prev.Next = edge.Next;
            else if (body.JointList == edge)
                body.JointList = edge.Next;
            if (edge.Next != null)
                edge.Next.Prev = edge.Prev;
        }

        /// <summary>Reads masses and the anchors' offsets from the bodies' centres as they are now.</summary>
        protected void Prepare()
        {
            mA = BodyA.InvMass; iA = BodyA.InvI;
            rA = MathUtils.Rotate(BodyA.Rotation, LocalAnchorA);
            if (BodyB != null)
            {
                mB = BodyB.InvMass; iB = BodyB.InvI;
                rB = MathUtils.Rotate(BodyB.Rotation, LocalAnchorB);
            }
            else
            {
                mB = iB = 0;
                rB = Vector2.Zero;
            }
        }

        /// <summary>From anchor A to anchor B.</summary>
        protected Vector2 Separation()
        {
            return (BodyB != null ? BodyB.Position + rB : LocalAnchorB) - (BodyA.Position + rA);
        }

        protected Vector2 RelativeVelocity()
        {
            Vector2 vB = BodyB != null ? BodyB.LinearVelocity + MathUtils.Cross(BodyB.AngularVelocity, rB) : Vector2.Zero;
            return vB - BodyA.LinearVelocity - MathUtils.Cross(BodyA.AngularVelocity, rA);
        }

        protected float AxisMass(Vector2 u)
        {
            float crA = MathUtils.Cross(rA, u), crB = MathUtils.Cross(rB, u);
            float k = mA + iA * crA * crA + mB + iB * crB * crB;
            return k > 0 ? 1f / k : 0f;
        }

        /// <summary>Applies impulse p to B and -p to A.</summary>
        protected void ApplyImpulse(Vector2 p)
        {
            BodyA.LinearVelocity -= mA * p;
            BodyA.AngularVelocity -= iA * MathUtils.Cross(rA, p);
            if (BodyB != null)
            {
                BodyB.LinearVelocity += mB * p;
                BodyB.AngularVelocity += iB * MathUtils.Cross(rB, p);
            }
        }

        protected void ApplyCorrection(Vector2 p)
        {
            BodyA.Position -= mA * p;
            BodyA.Rotation -= iA * MathUtils.Cross(rA, p);
            if (BodyB != null)
            {
                BodyB.Position += mB * p;
                BodyB.Rotation += iB * MathUtils.Cross(rB, p);
            }
        }

        internal abstract void InitVelocityConstraints(float dt);
        internal abstract void SolveVelocityConstraints();
        internal abstract void SolvePositionConstraints();
    }

    /// <summary>Keeps its two anchors at the length they had when it was made.</summary>
    public class DistanceJoint : Joint
    {
        /// <summary>
        /// Length is taken once from the anchors at creation, has no public setter, and the joint
        /// is always rigid. Farseer's DistanceJoint lets Length be set and adds Frequency and
        /// DampingRatio for a soft spring.
        /// </summary>
        internal float Length { get; private set; }
        protected float m_Impulse, m_Mass;
        protected Vector2 m_Axis;

        internal DistanceJoint(Body bodyA, Body bodyB, Vector2 localAnchorA, Vector2 localAnchorB)
            : base(bodyA, bodyB, localAnchorA, localAnchorB)
        {
            Prepare();
            Length = Separation().Length();
        }

        public override Vector2 GetReactionForce(float invDt) { return invDt * m_Impulse * m_Axis; }

        internal override void InitVelocityConstraints(float dt)
        {
            invDt = 1f / dt;
            Prepare();
            Vector2 d = Separation();
            m_Axis = d.LengthSquared() > 0 ? Vector2.Normalize(d) : Vector2.Zero;
            m_Mass = AxisMass(m_Axis);
            ApplyImpulse(m_Impulse * m_Axis);       // warm start with the last step's impulse
        }

        internal override void SolveVelocityConstraints()
        {
            float impulse = -m_Mass * Vector2.Dot(m_Axis, RelativeVelocity());
            m_Impulse += impulse;
            ApplyImpulse(impulse * m_Axis);
        }

        internal override void SolvePositionConstraints()
        {
            Prepare();
            Vector2 d = Separation();
            float length = d.Length();
            if (length <= 0)
                return;
            Vector2 u = d / length;
            float c = MathHelper.Clamp(length - Length, -MaxCorrection, MaxCorrection);
            ApplyCorrection(-AxisMass(u) * c * u);
        }
    }

    /// <summary>A distance joint from a body to a fixed point of the world.</summary>
    public class FixedDistanceJoint : DistanceJoint
    {
        internal FixedDistanceJoint(Body body, Vector2 localAnchor, Vector2 worldAnchor)
            : base(body, null, localAnchor, worldAnchor) { }
    }

    /// <summary>Stops its anchors from going further apart than they were when it was made; it goes slack when they come closer.</summary>
    public class RopeJoint : DistanceJoint
    {
        internal RopeJoint(Body bodyA, Body bodyB, Vector2 localAnchorA, Vector2 localAnchorB)
            : base(bodyA, bodyB, localAnchorA, localAnchorB) { }

        private float m_Stretch;

        internal override void InitVelocityConstraints(float dt)
        {
            base.InitVelocityConstraints(dt);
            m_Stretch = Separation().Length() - Length;
        }

        internal override void SolveVelocityConstraints()
        {
            float cdot = Vector2.Dot(m_Axis, RelativeVelocity());
            if (m_Stretch < 0)
                cdot += invDt * m_Stretch;          // slack: allow closing the gap this step
            float old = m_Impulse;
            m_Impulse = Math.Min(0, old - m_Mass * cdot);
            ApplyImpulse((m_Impulse - old) * m_Axis);
        }

        internal override void SolvePositionConstraints()
        {
            Prepare();
            Vector2 d = Separation();
            float length = d.Length();
            if (length <= Length)
                return;
            Vector2 u = d / length;
            float c = Math.Min(length - Length, MaxCorrection);
            ApplyCorrection(-AxisMass(u) * c * u);
        }
    }

    /// <summary>Pins a point of each body together, optionally keeping their relative angle within limits.</summary>
    public class RevoluteJoint : Joint
    {
        /// <summary>
        /// This stub has no motor, while Farseer's RevoluteJoint also offers MotorEnabled,
        /// MotorSpeed and MaxMotorTorque.
        /// </summary>
        public bool LimitEnabled { get; set; }
        public float LowerLimit { get; set; }
        public float UpperLimit { get; set; }

        private readonly float m_ReferenceAngle;
        private Vector2 m_Impulse;
        private float m_LowerImpulse, m_UpperImpulse, m_AxialMass;

        public RevoluteJoint(Body bodyA, Body bodyB, Vector2 localAnchorA, Vector2 localAnchorB)
            : base(bodyA, bodyB, localAnchorA, localAnchorB)
        {
            m_ReferenceAngle = bodyB.Rotation - bodyA.Rotation;
        }

        private float JointAngle { get { return BodyB.Rotation - BodyA.Rotation - m_ReferenceAngle; } }

        public override Vector2 GetReactionForce(float invDt) { return invDt * m_Impulse; }

        internal override void InitVelocityConstraints(float dt)
        {
            invDt = 1f / dt;
            Prepare();
            m_AxialMass = iA + iB > 0 ? 1f / (iA + iB) : 0f;
            if (!LimitEnabled)
                m_LowerImpulse = m_UpperImpulse = 0;
            ApplyImpulse(m_Impulse);
            float axial = m_LowerImpulse - m_UpperImpulse;
            BodyA.AngularVelocity -= iA * axial;
            BodyB.AngularVelocity += iB * axial;
        }

        internal override void SolveVelocityConstraints()
        {
            if (LimitEnabled)
            {
                float angle = JointAngle;
                float old = m_LowerImpulse;
                float cdot = BodyB.AngularVelocity - BodyA.AngularVelocity;
                m_LowerImpulse = Math.Max(0, old - m_AxialMass * (cdot + Math.Max(0, angle - LowerLimit) * invDt));
                ApplyAngular(m_LowerImpulse - old);

                old = m_UpperImpulse;
                cdot = BodyA.AngularVelocity - BodyB.AngularVelocity;
                m_UpperImpulse = Math.Max(0, old - m_AxialMass * (cdot + Math.Max(0, UpperLimit - angle) * invDt));
                ApplyAngular(old - m_UpperImpulse);
            }

            Vector2 impulse = Solve(-RelativeVelocity());
            m_Impulse += impulse;
            ApplyImpulse(impulse);
        }

        private void ApplyAngular(float impulse)
        {
            BodyA.AngularVelocity -= iA * impulse;
            BodyB.AngularVelocity += iB * impulse;
        }

        /// <summary>
        /// Only the pinned point is pushed back into place here. Farseer's revolute joint also
        /// corrects the angle back within its limits in this phase.
        /// </summary>
        internal override void SolvePositionConstraints()
        {
            Prepare();
            Vector2 c = Separation();
            if (c.Length() > MaxCorrection)
                c = Vector2.Normalize(c) * MaxCorrection;
            ApplyCorrection(Solve(-c));
        }

        /// <summary>Solves K x = b for the 2x2 effective mass matrix of the pinned point.</summary>
        private Vector2 Solve(Vector2 b)
        {
            float k11 = mA + mB + rA.Y * rA.Y * iA + rB.Y * rB.Y * iB;
            float k12 = -rA.Y * rA.X * iA - rB.Y * rB.X * iB;
            float k22 = mA + mB + rA.X * rA.X * iA + rB.X * rB.X * iB;
            float det = k11 * k22 - k12 * k12;
            if (det == 0)
                return Vector2.Zero;
            det = 1f / det;
            return new Vector2(det * (k22 * b.X - k12 * b.Y), det * (k11 * b.Y - k12 * b.X));
        }
    }
}
