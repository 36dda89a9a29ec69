/*
 * Runs one session of a level: LoadContent builds the level, its physics world and the camera,
 * then Update sends each frame to the test run (while one is on) and to HandleInput. Draw renders
 * whichever mode is active. In edit mode, input becomes drags that end in TryAddJoint or
 * MovePoint, or clicks that call RemoveAt. Each of these saves an undo point before changing the
 * level, and the refusable ones revert when the change is refused. A test calls CreatePhysics with
 * false and drops a vehicle before the bridge. UpdateSim then steps the shared m_World until it
 * returns a result, and ShowResult scores the run and calls StopSim, which calls CreatePhysics
 * with true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Factories;
using BulletEngine;
using BulletEngine.Input;
using BulletEngine.Menu;
using BuildingMaterial = Bridge.GameLevel.BuildingMaterial;

namespace Bridge
{
    /// <summary>
    /// One play session of a level: the player builds a bridge in edit mode, then runs a test in
    /// which a vehicle drives from the near bank to the far one over it. A pass is scored, saved
    /// and unlocks the next level.
    /// </summary>
    public class GameInstance : GameObjectBase
    {
        /// <summary>
        /// An empty LevelName makes LoadContent generate a level from RandomSeed; the same seed
        /// also seeds the vehicle animation. ResetLevelData skips loading the saved design, so the
        /// level starts with no player joints.
        /// </summary>
        public struct GameSettings
        {
            public string LevelName;
            public bool ResetLevelData;
            public int RandomSeed;
        }

        /// <summary>
        /// Physics always advances by this fixed step, whatever the frame rate. For example, a 25
        /// ms frame runs one step and carries the remaining 8.33 ms to the next frame.
        /// </summary>
        const float SimStep = 1f / 60f;
        /// <summary>
        /// Measured in simulated time, this is 1800 steps of SimStep.
        /// </summary>
        const float SimTimeLimit = 30f;         // seconds of simulation for the vehicle to arrive
        const float VehicleRadius = 0.6f;
        const float VehicleMass = 0.03f;
        const float VehicleSpeed = 3f;          // world units per second
        /// <summary>
        /// The largest distance from a joint's segment at which FindJoint still picks that joint.
        /// </summary>
        const float PickRadius = 0.5f;
        static readonly Vector2 Gravity = new Vector2(0, -9.8f);

        readonly BridgeGame m_Game;
        readonly PlayerIndex m_Player;
        GameLevel m_Level;
        World m_World;
        WorldViewport m_View;
        BuildingMaterial m_Material;
        Texture2D m_GroundTexture, m_BackgroundTileTexture;
        SpriteAnim m_VehicleAnim;
        StringBuilderNG m_Text = new StringBuilderNG(256);

        // edit mode
        Vector2 m_Cursor;                       // world position of the mouse or pad cursor
        /// <summary>
        /// Null when no drag is in progress. A drag starts only on an existing point found by
        /// FindNearbyPoint, so pressing away from the structure leaves this null and starts
        /// nothing.
        /// </summary>
        Vector2Int? m_DragStart;                // point a new joint (or a move) starts from
        bool m_DragIsMove;
        /// <summary>
        /// Stays false until the first accepted edit, so Undo does nothing before the player has
        /// changed anything.
        /// </summary>
        bool m_CanUndo;

        // test mode
        Body m_Vehicle;
        /// <summary>
        /// m_SimTime is the simulated time of the run. m_SimTimeLeftOver is the frame time not yet
        /// spent, always less than one SimStep after the loop in UpdateSim ends normally.
        /// </summary>
        float m_SimTime, m_SimTimeLeftOver;
        /// <summary>
        /// A scratch buffer that SimUpdate fills each step. Only the running total in
        /// m_BrokenJointCount is kept.
        /// </summary>
        readonly PartialArray<Joint> m_BrokenJoints = new PartialArray<Joint>(64);
        int m_BrokenJointCount;

        public GameSettings Settings { get; private set; }
        public bool IsPaused { get; set; }
        public bool IsRunningSim { get; private set; }
        public bool IsSlowFramerateAllowed { get; private set; }
        internal GameLevel Level { get { return m_Level; } }

        public GameInstance(BridgeGame game, GameSettings settings, PlayerIndex player)
            : base(game)
        {
            m_Game = game;
            Settings = settings;
            m_Player = player;
        }

        /// <summary>
        /// The file is per level name; a generated level has an empty name, which gives
        /// "Design_.xml".
        /// </summary>
        string DesignFilename { get { return "Design_" + Settings.LevelName + ".xml"; } }

        protected override void LoadContent(GraphicsDevice graphicsDevice)
        {
            // LoadLevelFile may return null, and the check below turns that into an exception
            // naming the level.
            m_Level = Settings.LevelName == "" ? new GameLevel(new Random(Settings.RandomSeed))
                                               : GameLevel.LoadLevelFile(Settings.LevelName, Game.Content);
            if (m_Level == null)
                throw new InvalidOperationException("Level " + Settings.LevelName + " could not be loaded");

            m_Level.CreateGraphics(graphicsDevice);
            m_GroundTexture = Game.Content.Load<Texture2D>("Texture/Ground");
            if (m_Level.m_LevelData.BackgroundTileImage != null)
                m_BackgroundTileTexture = Game.Content.Load<Texture2D>(m_Level.m_LevelData.BackgroundTileImage);
            m_VehicleAnim = new SpriteAnim("Texture/Vehicle", "Texture/VehicleWheel", 8f, Game.Content, new Random(Settings.RandomSeed));

            m_World = new World(Gravity);
            // The world and level physics must exist before LoadPlayerJoints, which is handed
            // m_World.
            m_Level.CreatePhysics(m_World, true);
            if (!Settings.ResetLevelData)
                m_Level.LoadPlayerJoints(DesignFilename, m_Player, m_World);

            // AllowedMaterials must hold at least one entry; SelectMaterial also indexes into it.
            m_Material = m_Level.m_LevelData.AllowedMaterials[0];

            GameLevel.LevelData data = m_Level.m_LevelData;
            m_View.ScreenViewport = graphicsDevice.Viewport;
            // The camera frames the bridge with a 12-unit margin on each side (width BridgeWidth +
            // 24, starting at BridgeStart - 12) and shows 6 units below the water. ClampViewport
            // then fits this to the screen's aspect ratio.
            m_View.Width = data.BridgeWidth + 24;
            m_View.Left = data.BridgeStart - 12;
            m_View.Bottom = data.WaterHeight - 6;
            m_View.ClampViewport(graphicsDevice.Viewport.AspectRatio);
        }

        public void SaveProgress()
        {
            m_Level.SavePlayerJoints(DesignFilename, m_Player);
        }

        public override void RemoveFromGame()
        {
            // The physics world is emptied before the object leaves the game.
            m_World.Clear();
            base.RemoveFromGame();
        }

        #region Editing

        /// <summary>
        /// Adds a joint as one undoable edit. It is refused, keeping the undo of the last edit, when
        /// the level does not allow the material, the joint cannot be built there, or it takes the
        /// cost past the budget.
        /// </summary>
        internal bool TryAddJoint(Vector2Int start, Vector2Int end, BuildingMaterial material)
        {
            // This test comes before SaveUndoPoint, so a disallowed material leaves the undo
            // snapshot untouched.
            if (!m_Level.IsMaterialAllowed(material))
                return false;
            // The snapshot is taken before the change. On refusal, RevertRefusedEdit restores both
            // the design and the undo snapshot it replaced, so the last accepted edit can still be
            // undone.
            m_Level.SaveUndoPoint();
            GameLevel.PlayerJoint pj;
            // The budget is checked after the add, because TotalMaterialsCost then includes the
            // new joint. For example, with a budget of 1000, a cost of 950 and a new joint costing
            // 80, the total is 1030, so the edit is refused; a total of exactly 1000 is accepted.
            if (!m_Level.AddPlayerJoint(start, end, material, m_World, out pj)
                || m_Level.TotalMaterialsCost > m_Level.m_LevelData.Budget)
            {
                m_Level.RevertRefusedEdit(m_World);
                return false;
            }
            m_CanUndo = true;
            return true;
        }

        internal void RemoveAt(Vector2 worldPos)
        {
            Vector2Int? point = m_Level.FindNearbyPoint(worldPos);
            // A nearby point takes priority: joints are searched only when no point lies near the
            // cursor.
            GameLevel.PlayerJoint joint = point.HasValue ? null : FindJoint(worldPos);
            if (point == null && joint == null)
                return;
            m_Level.SaveUndoPoint();
            if (point.HasValue)
                m_Level.RemovePoint(point.Value.X, point.Value.Y, m_World);
            else
                m_Level.RemovePlayerJoint(joint, m_World);
            m_CanUndo = true;
        }

        internal bool MovePoint(Vector2Int from, Vector2Int to)
        {
            m_Level.SaveUndoPoint();
            // Moving a point can be refused, and it is rolled back the same way as a refused
            // joint.
            if (!m_Level.RepositionPoint(true, from, to, m_World))
            {
                m_Level.RevertRefusedEdit(m_World);
                return false;
            }
            m_CanUndo = true;
            return true;
        }

        internal void Undo()
        {
            if (m_CanUndo)
                m_Level.UndoSwap(m_World);
        }

        internal void SelectMaterial(int step)
        {
            BuildingMaterial[] allowed = m_Level.m_LevelData.AllowedMaterials;
            int i = Array.IndexOf(allowed, m_Material);
            // C#'s % keeps the sign of the left operand, so the length is added and % applied
            // again to wrap negative steps. For example, with 3 materials, i = 0 and step = -1: -1
            // % 3 = -1, then +3 gives 2, and 2 % 3 = 2, the last material. A material missing from
            // the list gives i = -1, so step 1 selects entry 0.
            m_Material = allowed[((i + step) % allowed.Length + allowed.Length) % allowed.Length];
        }

        GameLevel.PlayerJoint FindJoint(Vector2 worldPos)
        {
            foreach (GameLevel.PlayerJoint pj in m_Level.PlayerJoints)
            {
                Vector2 a = pj.start.AsVector2(), b = pj.end.AsVector2(), ab = b - a;
                // t is the projection of the cursor onto the joint, clamped to 0..1, so the
                // distance below is measured to the segment rather than to its infinite line.
                float t = MathHelper.Clamp(Vector2.Dot(worldPos - a, ab) / ab.LengthSquared(), 0, 1);
                if (Vector2.Distance(a + t * ab, worldPos) < PickRadius)
                    return pj;
            }
            return null;
        }

        #endregion

        #region Test run

        internal void StartSim()
        {
            // The level is reset and CreatePhysics is called again before the vehicle exists, so
            // each test starts from the current design.
            m_Level.SimReset();
            m_Level.CreatePhysics(m_World, false);
            m_BrokenJoints.Clear();
            m_BrokenJointCount = 0;
            m_SimTime = m_SimTimeLeftOver = 0;

            GameLevel.LevelData data = m_Level.m_LevelData;
            // The vehicle starts 3 units before the bridge, resting on the ground: y is the ground
            // height at that x plus the radius. With BridgeStart 10 and GroundHeights[7] = 5, it
            // starts at (7, 5.6).
            float startX = data.BridgeStart - 3;
            m_Vehicle = BodyFactory.CreateCircle(m_World, VehicleRadius, 1f, new Vector2(startX, GroundHeight(startX) + VehicleRadius), null);
            m_Vehicle.BodyType = BodyType.Dynamic;
            // Mass is set after creation, replacing whatever mass the density of 1 gave.
            m_Vehicle.Mass = VehicleMass;
            m_Vehicle.Friction = 1f;
            m_Vehicle.CollisionCategories = Category.Cat1;      // drives on the ground and the roadway (Cat2)
            IsRunningSim = true;
        }

        internal void StopSim()
        {
            IsRunningSim = false;
            // With m_Vehicle null, Draw skips the vehicle.
            m_Vehicle = null;
            m_Level.CreatePhysics(m_World, true);
        }

        int GroundHeight(float x)
        {
            int[] heights = m_Level.m_LevelData.GroundHeights;
            // x is truncated toward zero and clamped to the table, so x = -2.5 reads entry 0 and
            // any x past the end reads the last entry.
            return heights[MathHelper.Clamp((int)x, 0, heights.Length - 1)];
        }

        /// <summary>
        /// Runs whole physics steps for the time given; returns the result once the vehicle has
        /// reached the far bank (true), fallen into the water or run out of time (false).
        /// </summary>
        internal bool? UpdateSim(float elapsedSeconds)
        {
            GameLevel.LevelData data = m_Level.m_LevelData;
            m_SimTimeLeftOver += elapsedSeconds;
            // A frame may run no steps or several. An early return leaves the unspent time in
            // m_SimTimeLeftOver.
            while (m_SimTimeLeftOver >= SimStep)
            {
                m_SimTimeLeftOver -= SimStep;
                m_SimTime += SimStep;

                // The push is VehicleMass * 20 and the body's mass is VehicleMass, so the drive
                // accelerates it at 20 units/s². The push stops whenever its forward speed reaches
                // VehicleSpeed.
                if (m_Vehicle.LinearVelocity.X < VehicleSpeed)
                    m_Vehicle.ApplyForce(new Vector2(VehicleMass * 20f, 0));
                m_World.Step(SimStep);

                float peak;
                // The joints broken in this step are added to the total, and the buffer is cleared
                // so it only ever holds one step's breaks.
                m_Level.SimUpdate(SimStep, m_World, m_BrokenJoints, true, out peak);
                m_BrokenJointCount += m_BrokenJoints.Length;
                m_BrokenJoints.Clear();

                Vector2 pos = m_Vehicle.Position;
                // A pass needs the vehicle 2 units beyond the far end of the bridge and above the
                // water. It is tested before the failure checks, so if the time limit runs out on
                // the step that arrives, the run still passes.
                if (pos.X > data.BridgeStart + data.BridgeWidth + 2 && pos.Y > data.WaterHeight)
                    return true;
                if (pos.Y < data.WaterHeight || m_SimTime > SimTimeLimit)
                    return false;
            }
            return null;
        }

        /// <summary>
        /// Scores a finished run and, on a pass, saves it and unlocks the next level.
        /// Stars: one for crossing, one more if no joint broke, one more if the bridge cost at most
        /// three quarters of the budget.
        /// </summary>
        internal HighScores.BridgeGameHighScore CompleteRun(bool passed, out bool wasNewUnlock)
        {
            int jointCount = m_Level.PlayerJoints.Count();
            // The count is clamped so that intact never goes below zero.
            int intact = Math.Max(0, jointCount - m_BrokenJointCount);

            HighScores.BridgeGameHighScore score = new HighScores.BridgeGameHighScore(Settings.LevelName, HighScores.eBridgeGameType.CrossWater);
            score.BudgetUsed = m_Level.TotalMaterialsCost;
            // A design with no joints counts as 100% intact.
            score.PercentIntegrity = jointCount == 0 ? 100f : 100f * intact / jointCount;
            // For example, a pass with no breaks on a budget of 1000 at a cost of 700 scores 3
            // stars, since 2800 <= 3000. At a cost of 760, 3040 > 3000, so it scores 2 stars.
            // Comparing 4 × cost with 3 × budget keeps the test in integers.
            score.Score = !passed ? 0 : 1 + (intact == jointCount ? 1 : 0) + (4 * score.BudgetUsed <= 3 * m_Level.m_LevelData.Budget ? 1 : 0);

            wasNewUnlock = false;
            // Only a pass reaches LevelManager; on a failure, wasNewUnlock stays false.
            if (passed)
                LevelManager.CompleteLevel(Settings.LevelName, score, m_Player, out wasNewUnlock);
            return score;
        }

        void ShowResult(bool passed)
        {
            bool wasNewUnlock;
            HighScores.BridgeGameHighScore score = CompleteRun(passed, out wasNewUnlock);
            // The integrity shown is truncated to a whole percent by the int cast.
            string message = passed ? "Bridge passed!\n" + score.Score + " star(s), " + (int)score.PercentIntegrity + "% intact, $" + score.BudgetUsed
                                    : "Bridge failed.\nThe vehicle did not reach the far bank.";
            if (wasNewUnlock)
                message += "\nA new level is unlocked.";

            MessageBoxScreen box = new MessageBoxScreen(message, false);
            // IsSlowFramerateAllowed is set while the box is open, and either way of closing the
            // box clears it.
            box.Accepted += (s, e) => IsSlowFramerateAllowed = false;
            box.Cancelled += (s, e) => IsSlowFramerateAllowed = false;
            IsSlowFramerateAllowed = true;
            // Stopping the test here makes IsRunningSim false, so later Updates do not step a null
            // vehicle.
            StopSim();
            m_Game.ScreenManager.AddScreen(box, m_Player);
        }

        #endregion

        #region Update

        public override void Update(DualGameTime gameTime)
        {
            // While paused, the test and input are skipped, but base.Update still runs.
            if (!IsPaused)
            {
                if (IsRunningSim)
                {
                    m_VehicleAnim.Update(gameTime);
                    // After ShowResult, HandleInput still runs in this same Update, now in edit
                    // mode.
                    bool? result = UpdateSim(gameTime.ElapsedGameTimeSeconds);
                    if (result.HasValue)
                        ShowResult(result.Value);
                }
                HandleInput(gameTime);
            }
            base.Update(gameTime);
        }

        void HandleInput(DualGameTime gameTime)
        {
            InputHandler.PlayerState keys = m_Game.InputManager.GetPlayerState(null);
            InputHandler.PlayerState pad = m_Game.InputManager.GetPlayerState(m_Player);

            // camera: arrows or right stick pan, wheel or triggers zoom
            float dt = (float)gameTime.ElapsedRealTime.TotalSeconds;
            Vector2 pan = pad.GamepadState.ThumbSticks.Right;
            if (keys.IsKeyDown(Keys.Left)) pan.X -= 1;
            if (keys.IsKeyDown(Keys.Right)) pan.X += 1;
            if (keys.IsKeyDown(Keys.Up)) pan.Y += 1;
            if (keys.IsKeyDown(Keys.Down)) pan.Y -= 1;
            // A positive zoom widens the view (zooms out). Each wheel notch changes the width by
            // 10%, and the triggers scale with dt.
            float zoom = (pad.GamepadState.Triggers.Left - pad.GamepadState.Triggers.Right) * dt;
            if (keys.WasMouseButtonPressed(InputHandler.MouseButton.WheelUp)) zoom -= 0.1f;
            if (keys.WasMouseButtonPressed(InputHandler.MouseButton.WheelDown)) zoom += 0.1f;
            m_View.Left += pan.X * m_View.Width * dt;
            m_View.Bottom += pan.Y * m_View.Height * dt;
            float oldWidth = m_View.Width;
            m_View.Width *= 1 + zoom;
            // Shifting Left by half the change in width keeps the centre of the view fixed. For
            // example, width 40 with zoom 0.1 becomes 44, and Left moves 2 units left.
            m_View.Left -= (m_View.Width - oldWidth) / 2;
            m_View.ClampViewport(m_View.ScreenViewport.AspectRatio);

            // T or Y toggles the test and ends input handling for this frame.
            if (Pressed(keys, pad, Keys.T, InputHandler.eGamepadButtons.Y))
            {
                if (IsRunningSim)
                    StopSim();
                else
                    StartSim();
                return;
            }
            // During a test, only the camera and the toggle respond.
            if (IsRunningSim)
                return;

            if (Pressed(keys, pad, Keys.Q, InputHandler.eGamepadButtons.LeftShoulder)) SelectMaterial(-1);
            if (Pressed(keys, pad, Keys.E, InputHandler.eGamepadButtons.RightShoulder)) SelectMaterial(1);
            if (Pressed(keys, pad, Keys.Z, InputHandler.eGamepadButtons.Back)) Undo();

            // the cursor follows the mouse, or the left stick and the d-pad along the structure
            if (keys.mouseDelta != Vector2.Zero)
                m_Cursor = m_View.ConvertViewToWorld(new Vector2(keys.mouseClientPos.X, keys.mouseClientPos.Y));
            // A full stick deflection moves the cursor 10 world units per second.
            m_Cursor += pad.GamepadState.ThumbSticks.Left * 10f * dt;
            Vector2 dpad = DPad(pad);
            if (dpad != Vector2.Zero)
            {
                // The d-pad first tries to step to a point related to the one under the cursor. If
                // there is no nearby point or no related one, it searches from 0.6 units along the
                // d-pad direction. Either way, the cursor snaps to the point found.
                Vector2Int? from = m_Level.FindNearbyPoint(m_Cursor);
                Vector2Int? next = from.HasValue ? m_Level.FindRelatedPoint(from.Value, dpad) : null;
                next = next ?? m_Level.FindUnrelatedPoint(m_Cursor + dpad * 0.6f, dpad);
                if (next.HasValue)
                    m_Cursor = next.Value.AsVector2();
            }
            // The drag end and the drawn cursor use this rounded grid position, while the drag
            // start is an existing nearby point.
            Vector2Int grid = VecUtils.Round_fast(m_Cursor);

            bool movePressed = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
            // The mouse starts a drag on press and ends it on release, while the pad needs one A
            // press to start and a second to end. Passing null as keys limits this to pad A.
            if (keys.WasMouseButtonPressed(InputHandler.MouseButton.Left) || Pressed(null, pad, Keys.None, InputHandler.eGamepadButtons.A))
            {
                if (m_DragStart == null)
                {
                    m_DragStart = m_Level.FindNearbyPoint(m_Cursor);
                    // The drag is a move while either Shift key or the left stick button is held
                    // at its start.
                    m_DragIsMove = movePressed || pad.IsGamepadButtonDown(InputHandler.eGamepadButtons.LeftStick);
                }
                else
                    FinishDrag(grid);       // a second A press ends a pad drag
            }
            else if (keys.WasMouseButtonReleased(InputHandler.MouseButton.Left) && m_DragStart.HasValue)
            {
                FinishDrag(grid);
            }
            // B cancels a pending drag without an edit.
            if (Pressed(null, pad, Keys.None, InputHandler.eGamepadButtons.B))
                m_DragStart = null;
            if (keys.WasMouseButtonPressed(InputHandler.MouseButton.Right) || Pressed(keys, pad, Keys.Delete, InputHandler.eGamepadButtons.X))
                RemoveAt(m_Cursor);
        }

        void FinishDrag(Vector2Int end)
        {
            Vector2Int start = m_DragStart.Value;
            m_DragStart = null;
            // A drag that ends where it started does nothing and leaves undo unchanged.
            if (start == end)
                return;
            if (m_DragIsMove)
                MovePoint(start, end);
            else
                TryAddJoint(start, end, m_Material);
        }

        static bool Pressed(InputHandler.PlayerState keys, InputHandler.PlayerState pad, Keys key, InputHandler.eGamepadButtons button)
        {
            // A null keys state skips the keyboard and tests only the pad.
            return (keys != null && keys.WasGenericButtonPressed(new InputHandler.GenericButton(key)))
                || pad.WasGenericButtonPressed(new InputHandler.GenericButton(button));
        }

        static Vector2 DPad(InputHandler.PlayerState pad)
        {
            Vector2 dir = Vector2.Zero;
            // Only presses in this frame count, and two directions can combine into a diagonal
            // such as (1, 1).
            if (pad.WasGenericButtonPressed(new InputHandler.GenericButton(InputHandler.eGamepadButtons.DPadLeft))) dir.X -= 1;
            if (pad.WasGenericButtonPressed(new InputHandler.GenericButton(InputHandler.eGamepadButtons.DPadRight))) dir.X += 1;
            if (pad.WasGenericButtonPressed(new InputHandler.GenericButton(InputHandler.eGamepadButtons.DPadUp))) dir.Y += 1;
            if (pad.WasGenericButtonPressed(new InputHandler.GenericButton(InputHandler.eGamepadButtons.DPadDown))) dir.Y -= 1;
            return dir;
        }

        #endregion

        #region Draw

        public override void Draw(DualGameTime gameTime, GraphicsDevice device)
        {
            // The viewport is refreshed each frame so the world-to-screen conversions match the
            // current screen.
            m_View.ScreenViewport = device.Viewport;
            device.Clear(Color.CornflowerBlue);
            SpriteBatch batch = m_Game.spriteBatch;
            Texture2D white = m_Game.whiteTex;
            GameLevel.LevelData data = m_Level.m_LevelData;

            batch.Begin();
            if (m_BackgroundTileTexture != null)
                batch.Draw(m_BackgroundTileTexture, new Rectangle(0, 0, device.Viewport.Width, device.Viewport.Height), Color.White);
            m_Level.DrawBackgroundImage(batch, m_View, !IsRunningSim);
            batch.End();

            float waterTop = data.WaterHeight;
            // The water is drawn as a band from x -1000 to 1000, centred at (WaterHeight - 100) /
            // 2 with a thickness of WaterHeight + 100. It therefore spans from -100 up to
            // WaterHeight; with WaterHeight 4, it covers -100 to 4.
            m_Level.DrawLinePolygon(new Vector2(-1000, (waterTop - 100) / 2), new Vector2(1000, (waterTop - 100) / 2), waterTop + 100, white, Color.DarkBlue * 0.6f, device, m_View);
            m_Level.DrawLandscape(device, m_View, m_GroundTexture);

            bool colorBlind = m_Game.GetPlayerData(m_Player).GlobalSettings.IsColorBlind;
            // In a test, each joint is drawn at its simulated position in its stress colour. In
            // edit mode, it uses its material colour and black end markers.
            foreach (GameLevel.PlayerJoint pj in m_Level.PlayerJoints)
            {
                Vector2 a = pj.start.AsVector2(), b = pj.end.AsVector2();
                Color color = GameLevel.GetMaterialColor(pj.material);
                if (IsRunningSim)
                {
                    GetSimEnds(pj, ref a, ref b);
                    color = StressColor(pj, colorBlind);
                }
                m_Level.DrawLinePolygon(a, b, GameLevel.GetMaterialDrawThickness(pj.material), white, color, device, m_View);
                if (!IsRunningSim)
                {
                    DrawPoint(a, 0.25f, Color.Black, device);
                    DrawPoint(b, 0.25f, Color.Black, device);
                }
            }
            foreach (Vector2Int anchor in data.Anchors)
                DrawPoint(anchor.AsVector2(), 0.4f, Color.Red, device);

            if (!IsRunningSim)
            {
                Vector2Int grid = VecUtils.Round_fast(m_Cursor);
                DrawPoint(grid.AsVector2(), 0.2f, Color.Yellow, device);
                if (m_DragStart.HasValue)
                    m_Level.DrawLinePolygon(m_DragStart.Value.AsVector2(), grid.AsVector2(), GameLevel.GetMaterialDrawThickness(m_Material), white,
                                            (m_DragIsMove ? Color.Yellow : GameLevel.GetMaterialColor(m_Material)) * 0.6f, device, m_View);
            }

            batch.Begin();
            if (IsRunningSim && m_Vehicle != null)
                m_VehicleAnim.Draw(m_View.ConvertWorldToView(m_Vehicle.Position), Vector2.Zero, m_View.ConvertSize_WorldToView(VehicleRadius * 2), batch);
            DrawHud(batch);
            batch.End();

            base.Draw(gameTime, device);
        }

        void DrawPoint(Vector2 p, float size, Color color, GraphicsDevice device)
        {
            // The segment's length equals its thickness, so each point is drawn as a square
            // centred on p.
            m_Level.DrawLinePolygon(p - new Vector2(size / 2, 0), p + new Vector2(size / 2, 0), size, m_Game.whiteTex, color, device, m_View);
        }

        /// <summary>Where a joint's ends are in the running test.</summary>
        static void GetSimEnds(GameLevel.PlayerJoint pj, ref Vector2 a, ref Vector2 b)
        {
            // A joint backed by a physics joint takes its world anchors. A body-backed joint is
            // rebuilt from the body's position and rotation. Without either, the design ends are
            // left as they are.
            if (pj.physicsJoint != null)
            {
                a = pj.physicsJoint.WorldAnchorA;
                b = pj.physicsJoint.WorldAnchorB;
            }
            else if (pj.physicsBody != null)
            {
                Vector2 half = (b - a) / 2;
                // The half-length comes from the design ends and the direction from the body's
                // rotation. For example, ends (0,0) and (4,0), rotation 0, body at (2,-0.1) and
                // thickness 0.2 give a centre of (2,0) and ends (0,0) and (4,0).
                Vector2 along = new Vector2((float)Math.Cos(pj.physicsBody.Rotation), (float)Math.Sin(pj.physicsBody.Rotation)) * half.Length();
                Vector2 centre = pj.physicsBody.Position + new Vector2(0, GameLevel.GetMaterialDrawThickness(pj.material) / 2f);
                a = centre - along;
                b = centre + along;
            }
        }

        /// <summary>
        /// From unloaded to the breaking point: green to red, or blue to orange for colour-blind
        /// players. A broken joint is black.
        /// </summary>
        internal static Color StressColor(GameLevel.PlayerJoint pj, bool colorBlind)
        {
            if (pj.currentForcePct >= 1)            // SimUpdate reads a broken joint as infinite
                return Color.Black;
            // The load fraction blends the two colours; 0.5 gives the colour halfway between them.
            return colorBlind ? Color.Lerp(Color.DeepSkyBlue, Color.Orange, pj.currentForcePct)
                              : Color.Lerp(Color.LimeGreen, Color.Red, pj.currentForcePct);
        }

        void DrawHud(SpriteBatch batch)
        {
            // The HUD is laid out inside the title-safe area.
            Rectangle safe = m_View.ScreenViewport.TitleSafeArea;
            Vector2 pos = new Vector2(safe.Left + 20, safe.Top + 20);
            m_Text.Clear();
            if (IsRunningSim)
                m_Text.Append("Testing...  ").AppendInt((int)m_SimTime).Append("s");
            else
                m_Text.Append("Material: ").Append(GameStrings.Get(m_Material)).Append("   $").AppendInt(m_Level.TotalMaterialsCost)
                      .Append(" / $").AppendInt(m_Level.m_LevelData.Budget);
            GameShellBase.DrawText(m_Text, pos, batch);

            m_Text.Clear().Append(IsRunningSim ? "T: stop test" : "Drag: build  Shift+drag: move  Right click: remove  Q/E: material  Z: undo  T: test");
            GameShellBase.DrawText(m_Text, new Vector2(safe.Left + 20, safe.Bottom - 40), batch);

            pos = new Vector2(safe.Right - 20, safe.Bottom - 40);
            m_Text.Clear().Append(IsRunningSim ? " Stop" : " Test");
            // The label's drawn width is subtracted so the Y button glyph sits just left of it.
            pos.X -= GameShellBase.DrawJustifiedText(m_Text, pos, GameBase.eTextJustify.RightTop, Color.White, batch).X;
            BridgeGame.DrawButtonText(ButtonText.Buttons.Y, pos, GameBase.eTextJustify.RightTop, Color.White, batch);
        }

        #endregion
    }
}
