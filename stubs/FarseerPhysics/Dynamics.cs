// Part of the small 2D physics replacement for FarseerPhysics (not served by any registry),
// written from the game's calls: the world, its step, and rigid bodies.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;

namespace FarseerPhysics.Dynamics
{
    [Flags]
    public enum Category
    {
        None = 0,
        Cat1 = 1,
        Cat2 = 2,
        Cat3 = 4,
        All = int.MaxValue,
    }

    public enum BodyType
    {
        /// <summary>
        /// Only Static and Dynamic here; Farseer also has a Kinematic type.
        /// </summary>
        Static,
        Dynamic,
    }

    /// <summary>
    /// Steps its bodies with a sequential-impulse solver: forces and gravity, then joint and
    /// contact impulses over several iterations, then positions, then joint position correction.
    /// A joint whose reaction force passes its Breakpoint is disabled and raises Broke.
    /// </summary>
    public class World
    {
        public const int VelocityIterations = 20;
        public const int PositionIterations = 4;

        public Vector2 Gravity { get; set; }
        public List<Body> BodyList { get; } = new List<Body>();
        public List<Joint> JointList { get; } = new List<Joint>();

        private readonly List<Body> m_BodiesToRemove = new List<Body>();
        private readonly List<Contact> m_Contacts = new List<Contact>();

        public World(Vector2 gravity)
        {
            Gravity = gravity;
        }

        internal void AddBody(Body body) { BodyList.Add(body); }

        public void AddJoint(Joint joint)
        {
            JointList.Add(joint);
            joint.Link();
        }

        /// <summary>Removes the joint now; an edge list being walked stays walkable.</summary>
        public void RemoveJoint(Joint joint)
        {
            if (JointList.Remove(joint))
                joint.Unlink();
        }

        /// <summary>A disposed body leaves the body list at the next step, so it can be disposed while the list is walked.</summary>
        internal void RemoveBody(Body body)
        {
            for (JointEdge je = body.JointList; je != null; je = je.Next)
                RemoveJoint(je.Joint);
            m_BodiesToRemove.Add(body);
        }

        public void Clear()
        {
            foreach (Joint joint in JointList.ToArray())
                RemoveJoint(joint);
            foreach (Body body in BodyList)
                body.IsDisposed = true;
            BodyList.Clear();
            m_BodiesToRemove.Clear();
        }

        public void Step(float dt)
        {
            foreach (Body body in m_BodiesToRemove)
                BodyList.Remove(body);
            m_BodiesToRemove.Clear();
            if (dt <= 0)
                return;
            float invDt = 1f / dt;

            foreach (Body b in BodyList)
            {
                if (b.BodyType == BodyType.Dynamic && !b.IsDisposed)
                {
                    b.LinearVelocity += dt * (Gravity + b.InvMass * b.Force);
                    b.AngularVelocity += dt * b.InvI * b.Torque;
                }
                b.Force = Vector2.Zero;
                b.Torque = 0;
            }

            Collide(dt);
            List<Joint> joints = JointList.FindAll(j => j.Enabled);
            foreach (Joint j in joints)
                j.InitVelocityConstraints(dt);
            foreach (Contact c in m_Contacts)
                c.InitVelocityConstraints(invDt);

            for (int i = 0; i < VelocityIterations; i++)
            {
                foreach (Joint j in joints)
                    j.SolveVelocityConstraints();
                foreach (Contact c in m_Contacts)
                    c.SolveVelocityConstraints();
            }

            foreach (Body b in BodyList)
            {
                if (b.BodyType == BodyType.Dynamic)
                {
                    b.m_Position += dt * b.LinearVelocity;
                    b.m_Rotation += dt * b.AngularVelocity;
                }
            }

            for (int i = 0; i < PositionIterations; i++)
                foreach (Joint j in joints)
                    j.SolvePositionConstraints();

            foreach (Joint j in joints)
            {
                if (j.Breakpoint < float.MaxValue)
                {
                    float force = j.GetReactionForce(invDt).Length();
                    if (force > j.Breakpoint)
                        j.Break(force);
                }
            }
        }

        private void Collide(float dt)
        {
            m_Contacts.Clear();
            // Every pair of bodies is tested on each step and contacts are rebuilt from scratch,
            // with no broad phase; Farseer keeps a dynamic-tree broad phase and contacts that last
            // from step to step.
            for (int i = 0; i < BodyList.Count; i++)
            {
                Body a = BodyList[i];
                for (int k = i + 1; k < BodyList.Count; k++)
                {
                    Body b = BodyList[k];
                    if (a.BodyType == BodyType.Static && b.BodyType == BodyType.Static)
                        continue;
                    if ((a.CollidesWith & b.CollisionCategories) == 0 || (b.CollidesWith & a.CollisionCategories) == 0)
                        continue;
                    if (a.IsDisposed || b.IsDisposed || a.IsJoinedTo(b))
                        continue;

                    // How far the two may close in this step.
                    float margin = (a.LinearVelocity - b.LinearVelocity).Length() * dt + 0.01f;
                    Vector2 normal, point;
                    float separation;
                    // Fast bodies are caught only by the widened margin; Farseer can also run
                    // time-of-impact continuous collision.
                    if (Collider.Collide(a, b, margin, out normal, out point, out separation))
                        m_Contacts.Add(new Contact(a, b, normal, point, separation));
                    else if (Collider.Collide(b, a, margin, out normal, out point, out separation))
                        m_Contacts.Add(new Contact(b, a, normal, point, separation));
                }
            }
        }
    }

    /// <summary>
    /// One shape per body, with no fixtures and no sleeping; in Farseer a body holds fixtures, each
    /// with its own shape, and resting bodies can sleep.
    /// </summary>
    public class Body : IDisposable
    {
        private readonly World m_World;
        private BodyType m_BodyType = BodyType.Static;
        private float m_Mass;
        internal Vector2 m_Position;
        internal float m_Rotation;

        internal readonly Shape Shape;
        internal float InvMass, InvI;
        internal Vector2 Force;
        internal float Torque;
        internal bool IsDisposed;

        public Category CollisionCategories { get; set; } = Category.Cat1;
        public Category CollidesWith { get; set; } = Category.All;
        public float Friction { get; set; } = 0.2f;
        public object UserData { get; set; }
        public Vector2 LinearVelocity { get; set; }
        /// <summary>
        /// Internal here, though public in Farseer.
        /// </summary>
        internal float AngularVelocity { get; set; }
        public JointEdge JointList { get; internal set; }

        internal Body(World world, Shape shape, float density, Vector2 position)
        {
            m_World = world;
            Shape = shape;
            m_Position = position;
            m_Mass = density * shape.Area;
            world.AddBody(this);
            UpdateMass();
        }

        public BodyType BodyType
        {
            get { return m_BodyType; }
            set { m_BodyType = value; UpdateMass(); }
        }

        /// <summary>Setting the mass keeps the shape's spread of it, so the inertia follows.</summary>
        public float Mass
        {
            get { return m_Mass; }
            set { m_Mass = value; UpdateMass(); }
        }

        private float Inertia { get { return m_Mass * Shape.InertiaPerMass; } }

        public Vector2 Position
        {
            get { return m_Position; }
            set { m_Position = value; }
        }

        public float Rotation
        {
            get { return m_Rotation; }
            set { m_Rotation = value; }
        }

        private void UpdateMass()
        {
            bool moves = m_BodyType == BodyType.Dynamic && m_Mass > 0;
            InvMass = moves ? 1f / m_Mass : 0f;
            InvI = moves && Inertia > 0 ? 1f / Inertia : 0f;
        }

        public void ApplyForce(Vector2 force)
        {
            Force += force;
        }

        public Vector2 GetWorldPoint(Vector2 localPoint)
        {
            return m_Position + MathUtils.Rotate(m_Rotation, localPoint);
        }

        public Vector2 GetLocalPoint(Vector2 worldPoint)
        {
            return MathUtils.Rotate(-m_Rotation, worldPoint - m_Position);
        }

        internal bool IsJoinedTo(Body other)
        {
            for (JointEdge je = JointList; je != null; je = je.Next)
                if (je.Other == other)
                    return true;
            return false;
        }

        /// <summary>Takes the body and its joints out of the world.</summary>
        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            m_World.RemoveBody(this);
        }
    }
}
