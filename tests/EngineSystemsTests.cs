/*
 * Exercises engine subsystems one fact at a time, each building its own objects around the shared
 * TestGame.Game instance. The subsystems are a host replicating objects to its in-process client,
 * keys and characters routed to commands and a text screen, particle emission, sound state
 * changes, pools with thread-local data and a spin lock, a list menu, and ray queries on an object
 * grid. Ball and Watcher give the networking fact concrete replicated types, with Create methods
 * of one shape for the object factory. Item, Picker and Box are small helper types that implement
 * or expose only what their facts need.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BulletEngine;
using BulletEngine.Input;
using BulletEngine.Menu;
using BulletEngine.Net;
using BulletEngine.Performance;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Engine parts the game does not call: networking, input binding, particles, sound, pools and
    /// spatial queries.
    /// </summary>
    public class EngineSystemsTests
    {
        /// <summary>
        /// A minimal replicated world object: the networking fact sets Position and Velocity on the
        /// host's Ball and reads them back from the client's copy.
        /// </summary>
        public class Ball : NetworkWorldObject
        {
            public Ball(int id, byte owner, NetworkClient client) : base(TestGame.Game, id, owner, client) { }

            /// <summary>
            /// Builds the object with the given id, owner and client, and reads the initial packet
            /// into it only when one is supplied, so a null packet yields an object with its
            /// constructed state.
            /// </summary>
            public static NetworkObject Create(int netId, NetPacketRead initialUpdate, byte ownerId, NetworkClient client)
            {
                Ball ball = new Ball(netId, ownerId, client);
                if (initialUpdate != null)
                    ball.NetSerialize(initialUpdate, true, client);
                return ball;
            }

            public override string GetLocalTypeName() { return "Ball"; }
        }

        /// <summary>Lets its player see every object.</summary>
        public class Watcher : NetPlayerController
        {
            public Watcher(int id, byte owner, NetworkClient client) : base(TestGame.Game, id, owner, client) { }

            public static NetworkObject Create(int netId, NetPacketRead initialUpdate, byte ownerId, NetworkClient client)
            {
                Watcher watcher = new Watcher(netId, ownerId, client);
                if (initialUpdate != null)
                    watcher.NetSerialize(initialUpdate, true, client);
                return watcher;
            }

            /// <summary>
            /// Ignores netObj and gives the same answer for every object, inner true and outer
            /// false, so no object is ever filtered out for this player.
            /// </summary>
            public override void IsObjectRelevant(NetworkObject netObj, out bool isRelevantInner, out bool isRelevantOuter)
            {
                isRelevantInner = true;
                isRelevantOuter = false;
            }

            public override string GetLocalTypeName() { return "Watcher"; }
        }

        [Fact]
        public void HostReplicatesObjectsToItsLocalClientAndRemovesThemOnDestroy()
        {
            // The type ids looked up below come from the factory after it has registered the
            // assembly that declares Ball and Watcher.
            NetworkObjectFactory.Instance.RegisterAssemblyTypes(typeof(Ball).Assembly);
            int ballType = NetworkObjectFactory.Instance.GetTypeId(typeof(Ball));
            NetworkLocalClient client;
            // The local client handed back through the out parameter is where the replicated
            // copies are read from in the rest of the fact.
            var host = new NetworkHost(NetworkHost.AcceptedConnections.Public, typeof(Ball), 0, "test", null, true, out client);
            var time = new DualGameTime(TimeSpan.FromSeconds(1), TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);

            // The Watcher is created before the Ball, so a player controller whose relevance check
            // accepts the Ball already exists when it is first sent.
            host.CreateHostObject(NetworkObjectFactory.Instance.GetTypeId(typeof(Watcher)), 0);
            Ball ball = (Ball)host.CreateHostObject(ballType, 0);
            ball.Position = new Vector3(1, 2, 3);
            host.UpdateHost_Send(time);                     // first sight: a full update
            // The copy is read straight after the send with no client update in between, so the
            // send alone is expected to apply the update on the client.
            Ball copy = (Ball)client.GetObject(ball.NetworkId);
            Assert.Equal(new Vector3(1, 2, 3), copy.Position);

            ball.Velocity = new Vector3(0, 5, 0);
            host.UpdateHost_Send(time);                     // a delta update
            Assert.Equal(new Vector3(0, 5, 0), copy.Velocity);
            // Position did not change since the first send, yet the copy still holds it after the
            // delta, so a delta must leave unsent fields as they were.
            Assert.Equal(new Vector3(1, 2, 3), copy.Position);

            ball.DestroyNetObject();
            host.UpdateHost_Send(time);                     // sends the destroyed event
            // The destroyed event marks the copy at once, but the object only leaves the client's
            // lookup after UpdateClient runs; the host has already dropped it.
            Assert.True(copy.IsDestroyed);
            client.UpdateClient();
            Assert.Null(client.TryGetObject(ball.NetworkId));
            Assert.Null(host.TryGetObject(ball.NetworkId));

            // A separate round trip of raw packet I/O: 42 is sent reliably through one local
            // gamer, received by the same gamer and read back as an Int32.
            var gamer = new Microsoft.Xna.Framework.Net.LocalNetworkGamer();
            var packetOut = new NetPacketWrite();
            packetOut.WriteInt32(42);
            packetOut.SendMessage(gamer, null, Microsoft.Xna.Framework.Net.SendDataOptions.Reliable);
            var packetIn = new NetPacketRead();
            packetIn.ReceiveData(gamer, out _);
            Assert.Equal(42, packetIn.ReadInt32());
        }

        [Fact]
        public void KeysReachTheirBoundCommandsAndCharactersReachTextEntry()
        {
            var input = new InputHandler(TestGame.Game);
            var keyMap = new InputCommandMap();
            var commands = new CommandMap();
            int jumps = 0;
            // Space and gamepad A are both mapped to Jump, and the Jump command only counts how
            // often it runs.
            keyMap.AddMapping(new NameId("Jump"), Keys.Space);
            keyMap.AddMapping(new NameId("Jump"), InputHandler.eGamepadButtons.A);
            commands.AddCommand(new NameId("Jump"), t => jumps++);

            // The null player argument is used both here and when the state is read back, so press
            // and query refer to the same player state.
            input.OnKeyDown((int)Keys.Space, null);
            InputHandler.PlayerState keys = input.GetPlayerState(null);
            // Walks every button mapped to Jump and runs the command for each one pressed; only
            // Space was pressed, so A adds nothing and jumps ends at 1.
            foreach (InputHandler.GenericButton button in keyMap.GetMappedCommandKey(new NameId("Jump")))
                if (keys.WasGenericButtonPressed(button))
                    commands.ExecuteMappedCommand(keyMap.GetMappedKeyCommand(button).Value, new DualGameTime());
            Assert.Equal(1, jumps);

            var space = new InputHandler.GenericButton(Keys.Space);
            // After its mapping is removed, Space looks up to null, and mapping it to Duck next
            // shows a key can be bound to a new command.
            keyMap.RemoveKeyMapping(space);
            Assert.Null(keyMap.GetMappedKeyCommand(space));
            keyMap.AddMapping(new NameId("Duck"), Keys.Space);
            Assert.Equal(new NameId("Duck"), keyMap.GetMappedKeyCommand(space));

            // A wheel step of 1 is expected to queue a pressed event in the player's mouse press
            // events.
            input.OnMouseWheel(1, null);
            Assert.Equal(ButtonState.Pressed, input.GetPlayerState(null).mousePressEvents.Peek().Pressed);

            string typed = null;
            // The buffer starts with A, and the callback copies the buffer's final text into
            // typed.
            var screen = new TextEntryScreen("Name", 2, 8, buffer => typed = buffer.StringBuilder.ToString(),
                                             new StringBuilderNG(8).Append("A"), TestGame.Game.Content.Load<SpriteFont>("DefaultFont"));
            foreach (char c in "b\u00e9\bc\r")            // é is not in the font; backspace erases the b
                input.OnCharacter(c, null);
            // Queued characters reach the screen only through this HandleInput call; the buffer
            // goes A, Ab, Ab with é skipped, A, then Ac.
            screen.HandleInput(new InputState(input));
            Assert.Equal("Ac", typed);
        }

        [Fact]
        public void ParticleEmitterFeedsEvenlySpacedParticlesAsItMoves()
        {
            var settings = new ParticleSettings { MaxParticles = 50, Duration = TimeSpan.FromSeconds(2) };
            var system = new ParticleSystem(settings);
            // The emitter is built with a rate of 10 at the origin, feeding a system whose
            // particles live 2 seconds, with room for 50.
            var emitter = new ParticleEmitter(system, 10, Vector3.Zero);

            // Moving from the origin to x=10.5 over 1.05 s at 10 per second emits 10 particles 0.1
            // s apart, so particle i is placed at x = i + 1 and each carries the emitter speed
            // 10.5 / 1.05 = 10.
            emitter.Update(1.05, new Vector3(10.5f, 0, 0));
            Assert.Equal(10, system.Particles.Length);
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal(i + 1, system.Particles.Peek(i).Position.X, 3);
                Assert.Equal(10, system.Particles.Peek(i).Velocity.X, 3);
            }

            // 2.5 s is past the 2 s duration, so every particle has expired and the queue is
            // empty.
            system.Update(2.5f);
            Assert.True(system.Particles.IsEmpty);
        }

        [Fact]
        public void SoundManagerPlaysPansAndStopsAnEffect()
        {
            SoundManager sound = TestGame.Game.SoundManager;
            SoundEffect effect = TestGame.Game.Content.Load<SoundEffect>("Sound/Menu1");
            sound.ListenerPosition = Vector3.Zero;
            sound.ListenerForward = Vector3.Forward;

            // The effect plays 10 units to the right of a listener at the origin facing forward,
            // and is expected to be Playing as soon as PlayEffect returns.
            SoundManager.SoundEffectPlayState state = sound.PlayEffect(effect, new Vector3(10, 0, 0), 100, true, true, false);
            Assert.Equal(SoundState.Playing, state.State);

            // State changes are requested through DesiredState and checked after one Update each,
            // first Paused and then Stopped.
            state.DesiredState = SoundState.Paused;
            sound.Update(new DualGameTime());
            Assert.Equal(SoundState.Paused, state.State);

            state.DesiredState = SoundState.Stopped;
            sound.Update(new DualGameTime());
            Assert.Equal(SoundState.Stopped, state.State);
        }

        /// <summary>
        /// Reset clears Uses, which lets the fact tell that an item taken back out of the pool was
        /// reset.
        /// </summary>
        class Item : IResetable
        {
            public int Uses;
            public void Reset() { Uses = 0; }
        }

        [Fact]
        public void PoolsThreadLocalsAndSpinLockHoldUpUnderConcurrentUse()
        {
            var pool = new Pool<Item>(4);
            var item = pool.Get();
            item.Uses = 3;
            pool.Return(item);
            Assert.Equal(0, pool.Get().Uses);          // a reused item comes back reset

            // The untyped pool hands items back by type, so Get<Item> finds the Item returned just
            // before.
            var typed = new Pool();
            typed.Return(new Item());
            Assert.NotNull(typed.Get<Item>());

            int made = 0;
            // The factory counts how many per-thread values it builds; with up to four workers
            // over eight iterations and a free at the end of each, the fact accepts anything from
            // 1 to 8.
            var perThread = new BulletEngine.ThreadLocal<object>(() => { Interlocked.Increment(ref made); return new object(); });
            var spin = new BulletEngine.Performance.SpinLock();
            int counter = 0;
            Parallel.For(0, 8, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i =>
            {
                // Two reads on the same thread must give the same object.
                Assert.Same(perThread.Data, perThread.Data);
                for (int k = 0; k < 1000; k++)
                {
                    // Every increment of the shared counter is guarded by the spin lock, so 8
                    // iterations of 1000 must give exactly 8000.
                    spin.Enter();
                    counter++;
                    spin.Exit();
                }
                // Freeing at the end of an iteration lets a later iteration on the same thread
                // build a fresh value, which is why made can exceed the number of workers.
                perThread.FreeData();
            });
            Assert.Equal(8000, counter);
            Assert.InRange(made, 1, 8);

            // A thread making its first entry while another frees every container's data.
            var entered = new ManualResetEventSlim();
            // The factory signals entry and then sleeps 200 ms, holding the first thread inside
            // its first GetData while the global free runs.
            var slow = new BulletEngine.ThreadLocal<object>(() => { entered.Set(); Thread.Sleep(200); return new object(); });
            // One creation and free happen on the test thread first, and entered is reset
            // afterwards so the wait below only sees the new thread's entry.
            Assert.NotNull(slow.Data);
            slow.FreeData();
            entered.Reset();
            var first = new Thread(() => slow.GetData(Thread.CurrentThread)) { IsBackground = true };
            var free = new Thread(() => ThreadLocalManager.FreeData()) { IsBackground = true };
            first.Start();
            // The free starts only once the factory has been entered, so the two calls overlap on
            // every run.
            entered.Wait();
            free.Start();
            // Both threads must finish within 5 s each; as background threads, a hung one does not
            // keep the process alive.
            Assert.True(first.Join(5000) && free.Join(5000));
        }

        /// <summary>
        /// Exposes the protected MenuEntries and lets the fact clear the selection by setting
        /// SelectedEntry to -1.
        /// </summary>
        public class Picker : ListSelectScreen<string>
        {
            public Picker(SelectionList<string> items) : base("Pick", items, s => s, null, (i, screen) => { }, null, null) { }
            public System.Collections.Generic.IList<MenuEntry> Entries { get { return MenuEntries; } }
            public void SelectNone() { SelectedEntry = -1; }
        }

        [Fact]
        public void ListScreenShowsTheLiveListAndSelectNeedsASelectedEntry()
        {
            string[] items = { "Oak", "Elm" };
            var screen = new Picker(new SelectionList<string>(0, items));
            // The screen is given the array itself, so reordering it before OnAddScreen shows the
            // entries are built from the current contents, with a Cancel entry added last.
            items[0] = "Elm"; items[1] = "Oak";                // the live list is reordered
            screen.OnAddScreen();
            Assert.Equal(new[] { "Elm", "Oak", "<Cancel>" }, screen.Entries.Select(e => e.Text));

            var input = new InputState(new InputHandler(TestGame.Game));
            // Enter is held on the first keyboard state while no entry is selected, and the screen
            // must stay open.
            input.CurrentKeyboardStates[0] = new KeyboardState(Keys.Enter);
            screen.SelectNone();                               // as a click outside the entries leaves it
            screen.HandleInput(input);
            Assert.False(screen.IsExiting);
        }

        /// <summary>
        /// A solid grid object that tests rays against its local box offset by Position and reports
        /// whether the ray hit.
        /// </summary>
        class Box : IGridObject
        {
            public Vector3 Position { get; set; }
            public BoundingBox LocalAABB { get; set; }
            public PartialArray<int> GridNodes { get; } = new PartialArray<int>(8);
            public bool IsSolidObject { get { return true; } }

            public bool CollisionTest(ref CollisionInput collideInput, out CollisionOutput collideOutput)
            {
                Collision.RayAABBCollision(ref collideInput, Position, LocalAABB, this, out collideOutput);
                return collideOutput.CollisionHit;
            }
        }

        [Fact]
        public void GridRayQueriesFindTheNearestObjectInTheirPath()
        {
            // The grid covers a 16-unit cube centred on the origin, -8 to 8 on each axis.
            var grid = new FixedObjectGrid<Box>(new BoundingBox(Vector3.One * -8, Vector3.One * 8), 4, defaultObjectCapacity: 4);
            var near = new Box { Position = new Vector3(2, 0, 0), LocalAABB = new BoundingBox(-Vector3.One * 0.5f, Vector3.One * 0.5f) };
            var far = new Box { Position = new Vector3(6, 0, 0), LocalAABB = near.LocalAABB };
            var aside = new Box { Position = new Vector3(2, 5, 0), LocalAABB = near.LocalAABB };
            grid.InsertObject(near); grid.InsertObject(far); grid.InsertObject(aside);

            // A ray from x=-4 along +X with length 20 crosses near (x 1.5 to 2.5) and far (x 5.5
            // to 6.5) and misses aside, which sits at y=5.
            var ray = new CollisionInput(new Ray(new Vector3(-4, 0, 0), Vector3.UnitX), 20, CollisionInput.CollideFlags.All, null, null);
            CollisionOutput hit;
            Assert.True(grid.CollisionTest(ref ray, out hit));
            Assert.Same(near, hit.HitObject);
            // The move distance runs from the ray start at -4 to near's face at 1.5: 1.5 - (-4) =
            // 5.5.
            Assert.Equal(5.5f, hit.CollisionMoveDist, 3);

            near.Position = new Vector3(2, -5, 0);
            // Once near is moved to y=-5 and the grid is told through MoveObject, the path is
            // clear and far becomes the first hit.
            grid.MoveObject(near);
            Assert.True(grid.CollisionTest(ref ray, out hit));
            Assert.Same(far, hit.HitObject);
        }
    }
}
