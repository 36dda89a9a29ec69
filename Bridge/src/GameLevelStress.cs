/*
 * Measures load on every player joint each simulation step. It reports each joint's force as a
 * fraction of its breakpoint, applies buoyancy to buoyant beams below the water line and removes
 * bodies whose position became NaN. SimUpdate also hands the broken joints queued by JointBroke to
 * the caller. SimReset clears the per-joint readings before a new run.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Factories;
using FarseerPhysics.Collision;
using BulletEngine;

namespace Bridge
{
    /// <summary>
    /// Class designated to geometric considerations of stress and testing stress values
    /// </summary>
    public partial class GameLevel
    {
        /// <summary>
        /// Reset the Sim via playerjoint stress, etc
        /// </summary>
        public void SimReset()
        {
            // Clears the stored readings of every live joint, so peakForce starts fresh for a new
            // run.
            foreach (PlayerJoint jnt in ActiveRepresentation.m_PlayerJoints)
            {
                jnt.currentForcePct = 0f;
                jnt.peakForce = 0f;
            }
        }

        /// <summary>
        /// Update the Sim's joints
        /// </summary>
        internal void SimUpdate(float dt, World physicsWorld, PartialArray<Joint> newBrokenJoints, bool recordPeakForces, out float outPeakJointForce)
        {
            // Highest force fraction seen this step across all joints; it stays 0 when dt is not
            // positive.
            float crisis = 0.0f;

            // With dt of zero or less, no forces are read and no buoyancy is applied, but queued
            // broken joints are still handed over.
            if (dt > 0)
            {
                float waterHeight = this.m_LevelData.WaterHeight;
                Vector2 gravityDir = Vector2.Normalize(physicsWorld.Gravity);
                float invDt = 1.0f/dt;
                foreach (PlayerJoint pj in ActiveRepresentation.m_PlayerJoints)
                {
                    Joint joint = pj.physicsJoint;
                    // A joint with no physics joint is a roadway plank, whose load is read from
                    // the revolute joints on its body.
                    if(joint == null)// rectangular bridge piece joint type
                    {
                        FarseerPhysics.Dynamics.Body body = pj.physicsBody;
                        
                        if(body == null)
                        {// neither. cheating doesn't work. 
                            pj.peakForce = 0;
                            pj.currentForcePct = 0;
                        }
                        else
                        {
                            float bodyPeakForce = 0;
                            // Takes the worst ratio of force to breakpoint over the body's enabled
                            // joints; peakForce records the raw force, not the ratio.
                            for (JointEdge je = body.JointList; je!=null; je = je.Next)
                            {
                                if (je.Joint.Enabled)
                                {
                                    Vector2 bodyForce = je.Joint.GetReactionForce(invDt);
                                    float bodyForceMag = bodyForce.Length();

                                    float critPct = bodyForceMag / je.Joint.Breakpoint;
                                    if (critPct > bodyPeakForce)
                                        bodyPeakForce = critPct;
                                    if (recordPeakForces)
                                        pj.peakForce = Math.Max(bodyForceMag, pj.peakForce);
                                }
                            }
                            pj.currentForcePct = bodyPeakForce;
                            crisis = Math.Max(bodyPeakForce, crisis);
                        }
                    }
                    else
                    {
                        // A disabled joint counts as infinite force, so its fraction and the
                        // crisis value both become infinity.
                        float force = joint.Enabled ? joint.GetReactionForce(invDt).Length() : float.PositiveInfinity;
                        pj.currentForcePct = force / joint.Breakpoint;
                        if (recordPeakForces)
                            pj.peakForce = Math.Max(force, pj.peakForce);
                        crisis = Math.Max(pj.currentForcePct, crisis);

                        if (pj.material == BuildingMaterial.BuoyantBeam && joint.Enabled)
                        {
                            // Buoyancy scales with the beam's length times 1/2000 and applies only
                            // while an end is below the water line.
                            const float simHackBuoyForce = (1f/2000f);
                            // exert large upward forces on bodies close to the water line
                            float deltaLen = (pj.end - pj.start).AsVector2().Length();
                            float weightRatio = simHackBuoyForce * deltaLen;
                            float maxHeight = Math.Max(waterHeight, Math.Max(joint.WorldAnchorA.Y, joint.WorldAnchorB.Y));
                            float minHeight = Math.Min(joint.WorldAnchorA.Y, joint.WorldAnchorB.Y);
                            if (minHeight < waterHeight)
                            {
                                // The top height is at least the water height, and the lower end
                                // is below it, so the divisor is never zero. For example, water at
                                // 8 with ends at y 6 and 10 gives 0.5; with a 4-unit beam, each
                                // body is pushed against gravity by 20 * 0.5 * 0.002 = 0.02.
                                float ratioUnderWater = (waterHeight - minHeight) / (maxHeight - minHeight);
                                float buoyantForce = -20f * ratioUnderWater;
                                joint.BodyA.ApplyForce(gravityDir * buoyantForce * weightRatio);
                                joint.BodyB.ApplyForce(gravityDir * buoyantForce * weightRatio);
                            }
                        }
                    }
                }
                // Bodies whose position became NaN are disposed so they cannot spread invalid
                // values through the world.
                foreach (Body bd in physicsWorld.BodyList)
                {// if the physics go to hell... thisll stop it!
                    if (float.IsNaN(bd.Position.X) || float.IsNaN(bd.Position.Y))
                        bd.Dispose();
                }
            }

            // Queued broken joints are appended to the caller's list, then the queue is cleared,
            // so each joint is reported once.
            foreach(Joint joint in ActiveRepresentation.m_NewBrokenJoints)
            {
                newBrokenJoints.AppendWithResize(joint);
            }
            ActiveRepresentation.m_NewBrokenJoints.ClearToNull();
            outPeakJointForce = crisis;
        }

    }
}
