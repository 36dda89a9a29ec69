/*
 * Checks engine utilities one fact at a time: octree and fixed-grid placement, drawing of child
 * components and mesh bounds, run-length encoding, a fixed-size queue and list, a string builder,
 * ids and vectors compared by value, the static work pool, and saving player settings through
 * storage. Cell, Parent and Child are small helper types giving the facts an octree object and a
 * parent with one drawable child. Most facts use the shared TestGame.Game instance, and the
 * settings fact works through PlayerIndex.Four.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BulletEngine;
using BulletEngine.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Octree object whose OctNode holds the node it was placed in, which the fact compares
        /// between a moved object and a freshly inserted one.
        /// </summary>
        class Cell : IOctreeObject
        {
            public Vector3 Position { get; set; }
            public BoundingBox LocalAABB { get; set; }
            public uint OctNode { get; set; }
        }

        [Fact]
        public void FirstCommitGridAndOctreeRunsComplete()
        {
            // Runs the built-in routines of both structures; the fact passes if neither throws.
            OctreeTest.TestOctree();
            FixedObjectGridTest.Test();

            // An object that leaves its deepest cell lands where a fresh insert would put it.
            var tree = new FixedOctree(new BoundingBox(Vector3.Zero, Vector3.One * 4), 2);
            var moved = new Cell { Position = new Vector3(0.5f, 1.5f, 0.5f), LocalAABB = new BoundingBox(Vector3.One * -0.1f, Vector3.One * 0.1f) };
            tree.InsertObject(moved);
            // The move goes from (0.5,1.5,0.5) to (2.5,0.5,0.5), across the middle of the 4-unit
            // cube on x, so the object has to leave its first cell.
            moved.Position = new Vector3(2.5f, 0.5f, 0.5f);
            tree.MoveObject(moved);
            var placed = new Cell { Position = moved.Position, LocalAABB = moved.LocalAABB };
            tree.InsertObject(placed);
            // Comparing with a fresh insert at the same spot checks MoveObject's placement without
            // relying on how nodes are numbered.
            Assert.Equal(placed.OctNode, moved.OctNode);
        }

        class Parent : GameObjectBase
        {
            public Parent() : base(TestGame.Game) { }
            /// <summary>
            /// Exposes AddComponent so the fact can give the parent a child to draw.
            /// </summary>
            public void Add(GameObjectBase child) { AddComponent(child); }
        }

        class Child : GameObjectBase
        {
            public int Draws;
            public Child() : base(TestGame.Game) { }
            public override void Draw(DualGameTime gameTime, GraphicsDevice graphicsDevice) { Draws++; }
        }

        [Fact]
        public void ADisabledChildIsNotDrawnAndMeshBoundsComeFromItsVertices()
        {
            var parent = new Parent();
            var child = new Child { Enabled = false };
            parent.Add(child);
            // A disabled child is skipped by the parent's Draw; once enabled, the next Draw
            // reaches it exactly once.
            parent.Draw(new DualGameTime(), TestGame.Game.GraphicsDevice);
            Assert.Equal(0, child.Draws);
            child.Enabled = true;
            parent.Draw(new DualGameTime(), TestGame.Game.GraphicsDevice);
            Assert.Equal(1, child.Draws);

            var mesh = new MeshCustomVertex<BulletEngine.VertexPosition>(new SceneManager(TestGame.Game), (e, s, t) => false, null, 0);
            // Setting VertexData gives the mesh its bounds: vertices at x=-1 and x=3 give a centre
            // at x=1 and a radius of 2.
            mesh.VertexData = new[] { new BulletEngine.VertexPosition(new Vector3(-1, 0, 0)), new BulletEngine.VertexPosition(new Vector3(3, 0, 0)) };
            Assert.Equal(new Vector3(1, 0, 0), mesh.BoundingSphere.Center);
            Assert.Equal(2, mesh.BoundingSphere.Radius, 3);
        }

        [Fact]
        public void RunLengthEncodingRoundTripsAndSplitsLongRuns()
        {
            int[] input = new int[300];
            // The input is 299 zeros followed by a single 7.
            input[299] = 7;
            var values = new PartialArray<int>(1);
            var lengths = new PartialArray<byte>(1);
            // Each stored byte is a run length minus one, so 255 covers 256 zeros, 42 the
            // remaining 43 and 0 the single 7: 256 + 43 + 1 = 300.
            RunLengthEncoding<int>.Encode(input, values, lengths, EqualityComparer<int>.Default);
            Assert.Equal(new[] { 0, 0, 7 }, values.ToArray());
            Assert.Equal(new byte[] { 255, 42, 0 }, lengths.ToArray());

            var output = new PartialArray<int>(1);
            RunLengthEncoding<int>.Decode(values, lengths, output);
            Assert.Equal(input, output.ToArray());

            // Cutting lengths to two entries while values keeps three leaves the arrays
            // mismatched, which Decode rejects with ArgumentException.
            lengths.SetLength(2);
            Assert.Throws<ArgumentException>(() => RunLengthEncoding<int>.Decode(values, lengths, output));
        }

        [Fact]
        public void CircularArrayQueueWrapsAndRefusesOverflow()
        {
            var q = new CircularArrayQueue<int>(3);
            q.Enqueue(1); q.Enqueue(2); q.Enqueue(3);
            // With all three slots full the queue refuses a fourth item rather than growing or
            // overwriting.
            Assert.Throws<InvalidOperationException>(() => q.Enqueue(4));
            q.Pop();
            // After popping 1, the 4 wraps into the freed slot; PeekFirst gives 2, and Peek(2),
            // counted from the head, gives 4.
            q.Enqueue(4);
            Assert.Equal(2, q.PeekFirst);
            Assert.Equal(4, q.Peek(2));
            q.Pop(); q.Pop(); q.Pop();
            Assert.True(q.IsEmpty);
            // PeekFirst on an empty queue throws rather than returning a default.
            Assert.Throws<InvalidOperationException>(() => q.PeekFirst);
        }

        [Fact]
        public void PartialArrayListRemovesBySwapOrShift()
        {
            var list = new PartialArrayList<int>(2);
            list.Append(1); list.Append(2);
            // Append stays within the starting capacity of 2 and throws past it, while
            // AppendWithResize grows the array.
            Assert.ThrowsAny<IndexOutOfRangeException>(() => list.Append(3));
            list.AppendWithResize(3); list.AppendWithResize(4);

            // Swap removal moves the last item into the gap, turning 1,2,3,4 into 4,2,3; shift
            // removal then keeps order, giving 2,3.
            list.RemoveAt(0, bSwapLast: true);
            Assert.Equal(new[] { 4, 2, 3 }, list.ToArray());
            list.RemoveAt(0, bSwapLast: false);
            Assert.Equal(new[] { 2, 3 }, list.ToArray());
            // Index 2 equals the current length of 2, so it is rejected.
            Assert.Throws<ArgumentException>(() => list.RemoveAt(2, true));

            var e = list.GetEnumerator();
            list.AppendWithResize(5);
            // Appending after the enumerator was taken makes its next MoveNext throw.
            Assert.ThrowsAny<Exception>(() => e.MoveNext());
        }

        [Fact]
        public void StringBuilderNGBuildsAndCompares()
        {
            var sb = new StringBuilderNG(16);
            // AppendInt pads 7 to three digits and AppendFloat writes one decimal place; a true
            // flag makes BeginsWith and StrEquals case sensitive, so only the false calls match.
            sb.Append("Score ").AppendInt(7, 3).Append(' ').AppendFloat(2.5, 1);
            Assert.Equal("Score 007 2.5", sb.ToString());
            Assert.True(sb.BeginsWith("score", false));
            Assert.False(sb.BeginsWith("score", true));
            Assert.True(sb.StrEquals("SCORE 007 2.5", false));
        }

        [Fact]
        public void NameIdAndVectorsCompareByValue()
        {
            // Names compare without case but the number must match too, and jump is expected to
            // read back as Jump, the spelling used first.
            Assert.Equal(new NameId("Jump"), new NameId("JUMP"));
            Assert.NotEqual(new NameId("Jump"), new NameId("Jump", 1));
            Assert.Equal("Jump", new NameId("jump").GetStringVal());

            Assert.True(new Vector3Byte(1, 2, 3) == new Vector3Byte(1, 2, 3));
            var set = new HashSet<Vector2Int> { new Vector2Int(1, 2), new Vector2Int(1, 2) };
            Assert.Single(set);
            Assert.Equal(new Vector2Int(3, 1), new Vector2Int(1, 2) + new Vector2Int(2, -1));
            // Floor_fast rounds toward negative infinity: -1.5 becomes -2, 0.2 becomes 0 and 1
            // stays 1.
            Assert.Equal(new Vector3Int(-2, 0, 1), VecUtils.Floor_fast(new Vector3(-1.5f, 0.2f, 1f)));
        }

        [Fact]
        public void ThreadWorkPoolRunsEveryPriorityAndDrains()
        {
            int done = 0;
            ThreadWorkPool.NumDesiredThreads = 6;           // more than the pool's four threads
            // Each priority gets one item adding p + 1, so the total is 1 + 2 + ... + the priority
            // count; 21 means six priorities.
            for (int p = 0; p < (int)ThreadWorkPool.WorkPriority._Count; p++)
                ThreadWorkPool.AddWorkItem(o => Interlocked.Add(ref done, (int)o), p + 1, (ThreadWorkPool.WorkPriority)p);

            // Waits up to 5 s for all items to run before asserting, then FinishAndWait lets the
            // pool drain.
            SpinWait.SpinUntil(() => Volatile.Read(ref done) == 21, 5000);
            Assert.Equal(21, done);
            ThreadWorkPool.FinishAndWait();
        }

        [Fact]
        public void PlayerSettingsSaveThenLoadThroughStorage()
        {
            var data = new GamePlayerData(TestGame.Game, PlayerIndex.Four);
            Assert.False(data.SaveSettingsToFile());            // no device chosen yet

            // Waiting signs a local profile in, then chooses a device.
            var state = GameSaveData.DeviceSelectGuideState.NotActive;
            // Polls up to eight times until the guide reports Opened.
            for (int i = 0; i < 8 && state != GameSaveData.DeviceSelectGuideState.Opened; i++)
                state = data.WaitForSelectStorageDevice();
            Assert.NotNull(Gamer.SignedInGamers[PlayerIndex.Four]);
            Assert.Equal(GameSaveData.DeviceSelectGuideState.Opened, state);

            int loaded;
            // A file that does not exist loads as false.
            Assert.False(data.LoadPlayerData("missing.xml", out loaded));

            var settings = data.GlobalSettings;
            settings.AudioMusicVolume = 3;
            settings.IsColorBlind = true;
            // The changed settings are assigned back through GlobalSettings before saving.
            data.GlobalSettings = settings;
            Assert.True(data.SaveSettingsToFile());

            var again = new GamePlayerData(TestGame.Game, PlayerIndex.Four);
            // A new instance shows the default music volume of 50 until its device is selected,
            // then the saved 3 and the colour-blind flag.
            Assert.Equal(50, again.GlobalSettings.AudioMusicVolume);
            again.WaitForSelectStorageDevice();
            Assert.Equal(3, again.GlobalSettings.AudioMusicVolume);
            Assert.True(again.GlobalSettings.IsColorBlind);
        }
    }
}
