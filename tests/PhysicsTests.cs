/*
 * Loads shipped levels into a fresh FarseerPhysics world with downward gravity, adds player beams
 * through AddPlayerJoint, then runs fixed 1/60 s steps to check loads, breaking, falling, buoyancy
 * and edit-mode bodies. Load builds the edit-mode physics, and Run rebuilds it for simulation
 * before stepping. Within each step, world.Step comes before SimUpdate, so SimUpdate reads the
 * state that step just produced.
 */
using System;
using System.Linq;
using Bridge;
using BulletEngine;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using Microsoft.Xna.Framework;
using Xunit;
using M = Bridge.GameLevel.BuildingMaterial;

namespace Tests
{
    /// <summary>
    /// The FarseerPhysics replacement as GameLevel drives it: CreatePhysics, then world steps and
    /// SimUpdate, on the shipped levels.
    /// </summary>
    public class PhysicsTests
    {
        /// <summary>
        /// With true, CreatePhysics builds only pick bodies and no joints, as the last test checks.
        /// </summary>
        internal static GameLevel Load(string name, out World world)
        {
            GameLevel level = GameLevel.LoadLevelFile(name, TestGame.Game.Content);
            world = new World(new Vector2(0, -9.8f));
            level.CreatePhysics(world, true);
            return level;
        }

        internal static GameLevel.PlayerJoint Add(GameLevel level, World world, M m, int x1, int y1, int x2, int y2)
        {
            GameLevel.PlayerJoint pj;
            // Fails the test at once if the level rejects the beam.
            Assert.True(level.AddPlayerJoint(new Vector2Int(x1, y1), new Vector2Int(x2, y2), m, world, out pj));
            return pj;
        }

        /// <summary>
        /// Resets the simulation and rebuilds it with CreatePhysics(world, false). It steps for
        /// seconds * 60 frames (2 s gives 120) and returns the largest force percentage SimUpdate
        /// reported, while broken collects joints that failed.
        /// </summary>
        static float Run(GameLevel level, World world, float seconds, PartialArray<Joint> broken)
        {
            level.SimReset();
            level.CreatePhysics(world, false);
            // Starts at 0, so the result is never negative.
            float peak = 0;
            for (int i = 0; i < seconds * 60; i++)
            {
                world.Step(1 / 60f);
                float p;
                level.SimUpdate(1 / 60f, world, broken, true, out p);
                peak = Math.Max(peak, p);
            }
            return peak;
        }

        [Fact]
        public void ShortSteelTrussHolds()
        {
            World world;
            GameLevel level = Load("World01_Level04", out world);
            int s = 10, e = 22, m = 16, h = 11;
            Add(level, world, M.Roadway, s, h, m, h);
            Add(level, world, M.Roadway, m, h, e, h);
            // The apex (16, 8) lies below the deck because y points up, so this forms an
            // under-deck steel truss.
            Add(level, world, M.SteelBeam, s, h, m, h - 3);
            Add(level, world, M.SteelBeam, m, h - 3, e, h);
            Add(level, world, M.SteelBeam, m, h - 3, m, h);

            var broken = new PartialArray<Joint>(8);
            float peak = Run(level, world, 3, broken);
            Assert.Equal(0, broken.Length);
            // The load is above zero yet stays below the 1 bound.
            Assert.InRange(peak, 0.001f, 1f);
        }

        [Fact]
        public void LongShallowWoodSpanUnderRoadwayBreaks()
        {
            World world;
            GameLevel level = Load("World01_Level10", out world);
            int s = 10, e = 34, h = 11;
            int brokeEvents = 0;
            // Six panels at x = 10, 14, …, 30; each is a roadway with two wood beams dipping one
            // unit at its middle.
            for (int x = s; x < e; x += 4)
            {
                Add(level, world, M.Roadway, x, h, x + 4, h);
                Add(level, world, M.WoodBeam, x, h, x + 2, h - 1);
                Add(level, world, M.WoodBeam, x + 2, h - 1, x + 4, h);
            }
            // Joints exist only after this call, so the Broke handlers below can be attached. The
            // loop is written out instead of calling Run, which would call SimReset and
            // CreatePhysics again after the handlers are attached.
            level.CreatePhysics(world, false);
            foreach (Joint j in world.JointList)
                j.Broke += (joint, force) => { Assert.False(joint.Enabled); Assert.True(force > joint.Breakpoint); brokeEvents++; };

            var broken = new PartialArray<Joint>(8);
            for (int i = 0; i < 180; i++)
            {
                world.Step(1 / 60f);
                float p;
                level.SimUpdate(1 / 60f, world, broken, true, out p);
            }

            Assert.True(broken.Length > 0);
            // Each Broke event must match exactly one entry in broken.
            Assert.Equal(brokeEvents, broken.Length);
            // A broken player joint reports an infinite force percentage.
            Assert.Contains(level.PlayerJoints, pj => pj.physicsJoint != null && !pj.physicsJoint.Enabled && float.IsPositiveInfinity(pj.currentForcePct));
        }

        /// <summary>
        /// The second endpoint of the beam in world coordinates.
        /// </summary>
        static Vector2 End(GameLevel.PlayerJoint pj) { return pj.physicsJoint.WorldAnchorB; }

        [Fact]
        public void FreePointsFallAndRestOnGroundWhileAnchorsStay()
        {
            World world;
            GameLevel level = Load("World01_Level01", out world);     // banks at 11 up to x=10 and from x=16, floor 3
            var overGap = Add(level, world, M.WoodBeam, 12, 9, 14, 9);
            var onBank = Add(level, world, M.WoodBeam, 19, 12, 21, 12);
            var fromAnchor = Add(level, world, M.WoodBeam, 20, 11, 22, 13);   // (20,11) is an anchor

            Run(level, world, 2, new PartialArray<Joint>(8));

            Assert.True(End(overGap).Y < 4f);                                   // fell to the gap floor
            Assert.InRange(End(onBank).Y, 10.9f, 11.3f);                        // dropped onto the bank and stayed
            // The end fixed at the anchor stays within 0.05 of it.
            Assert.True(Vector2.Distance(fromAnchor.physicsJoint.WorldAnchorA, new Vector2(20, 11)) < 0.05f);
        }

        [Fact]
        public void BuoyantBeamBelowWaterIsPushedUp()
        {
            World world;
            GameLevel level = Load("World03_Level01", out world);     // water at 6 or 7 over a floor at 2 or 3
            // Taken from the level so the beams sit relative to whatever water height it ships
            // with.
            int water = level.m_LevelData.WaterHeight;
            var below = Add(level, world, M.BuoyantBeam, 12, water - 1, 14, water - 1);
            var above = Add(level, world, M.BuoyantBeam, 17, water + 3, 19, water + 3);

            Run(level, world, 0.3f, new PartialArray<Joint>(8));

            // The below beam should rise over 0.3 s, while the above beam falls under gravity.
            float riseBelow = End(below).Y - (water - 1);
            float riseAbove = End(above).Y - (water + 3);
            Assert.True(riseBelow > 0);
            Assert.True(riseAbove < 0);
        }

        [Fact]
        public void EditModeBuildsPickBodiesOnly()
        {
            World world;
            GameLevel level = Load("World01_Level01", out world);
            // The beam runs from (10, 11) to (13, 13), so its midpoint is (11.5, 12) and its
            // direction is dx = 3, dy = 2.
            var pj = Add(level, world, M.Roadway, 10, 11, 13, 13);
            level.CreatePhysics(world, true);

            Assert.Empty(world.JointList);
            Assert.Null(pj.physicsJoint);
            // The body sits 0.05 below the midpoint.
            Assert.Equal(new Vector2(11.5f, 12f - 0.05f), pj.physicsBody.Position);
            // The rotation matches atan2(2, 3), compared to four decimal places.
            Assert.Equal(Math.Atan2(2, 3), pj.physicsBody.Rotation, 4);
        }
    }
}
