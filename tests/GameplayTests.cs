/*
 * Drives whole levels through GameInstance: each fact starts a level for a signed-in
 * PlayerIndex.One, edits joints by grid point and material, and checks costs, undo, point moves,
 * simulation results, scores, unlocks and saved designs. Start, BuildTruss, RunTest and
 * WithFullGame are shared helpers. The facts depend on level data such as allowed materials,
 * budgets and anchor points, noted beside them. WithFullGame turns trial mode off only for its
 * action and turns it back on afterwards, which the trial check at the end relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bridge;
using BulletEngine;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;
using M = Bridge.GameLevel.BuildingMaterial;

namespace Tests
{
    /// <summary>
    /// Building, undoing, testing and scoring a bridge through GameInstance, as the gameplay screen
    /// creates it.
    /// </summary>
    public class GameplayTests
    {
        static GameInstance Start(string levelName, bool reset = true)
        {
            TestGame.SignIn(PlayerIndex.One);
            // ResetLevelData true starts from an empty design, while false lets a saved design
            // load, in the full game only.
            var game = new GameInstance(TestGame.Game, new GameInstance.GameSettings { LevelName = levelName, ResetLevelData = reset, RandomSeed = 7 }, PlayerIndex.One);
            game.Initialize();
            return game;
        }

        static Vector2Int P(int x, int y) { return new Vector2Int(x, y); }

        /// <summary>The steel truss over the 12-wide gap of level 1-4 (banks at 11).</summary>
        static void BuildTruss(GameInstance game)
        {
            // Two roadway spans run along y=11, from 10 to 16 and 16 to 22, with steel from both
            // ends up to a top point at (16,8) and a steel post down to the roadway's middle.
            Assert.True(game.TryAddJoint(P(10, 11), P(16, 11), M.Roadway));
            Assert.True(game.TryAddJoint(P(16, 11), P(22, 11), M.Roadway));
            Assert.True(game.TryAddJoint(P(10, 11), P(16, 8), M.SteelBeam));
            Assert.True(game.TryAddJoint(P(16, 8), P(22, 11), M.SteelBeam));
            Assert.True(game.TryAddJoint(P(16, 8), P(16, 11), M.SteelBeam));
        }

        static bool? RunTest(GameInstance game)
        {
            // UpdateSim returns null while the run is undecided and then true or false, so the
            // loop stops at the first result.
            game.StartSim();
            bool? result = null;
            // 60 steps a second for 40 seconds is 2400 steps of 1/60 s; a run still undecided
            // after that returns null.
            for (int i = 0; i < 60 * 40 && result == null; i++)
                result = game.UpdateSim(1 / 60f);
            return result;
        }

        static T WithFullGame<T>(Func<T> action)
        {
            // The finally block restores trial mode even when the action throws.
            Guide.IsTrialMode = false;
            try { return action(); }
            finally { Guide.IsTrialMode = true; }
        }

        [Fact]
        public void TheVehicleWheelAnimatesWithOrWithoutABackground()
        {
            // The null first argument is the no-background case; both Draw overloads run in one
            // batch, and the fact passes if none throws.
            var anim = new SpriteAnim(null, "Texture/VehicleWheel", 8f, TestGame.Game.Content, new Random(1));
            var batch = new Microsoft.Xna.Framework.Graphics.SpriteBatch(TestGame.Game.GraphicsDevice);
            batch.Begin();
            anim.Draw(new Rectangle(0, 0, 32, 32), batch);
            anim.Draw(Vector2.Zero, Vector2.Zero, 32, batch);
            batch.End();
        }

        [Fact]
        public void JointsCostMoneyWithinBudgetAndAllowedMaterials()
        {
            var game = Start("World01_Level01");               // roadway and wood, budget 880
            Assert.True(game.TryAddJoint(P(10, 11), P(13, 11), M.Roadway));
            Assert.Equal(150, game.Level.TotalMaterialsCost);

            Assert.False(game.TryAddJoint(P(13, 11), P(16, 11), M.SteelBeam));        // not allowed here
            Assert.False(game.TryAddJoint(P(13, 11), P(13, 11), M.WoodBeam));         // no length
            // Rejected joints leave the cost at 150.
            Assert.Equal(150, game.Level.TotalMaterialsCost);

            Assert.True(game.TryAddJoint(P(13, 11), P(16, 11), M.Roadway));
            Assert.True(game.TryAddJoint(P(10, 11), P(13, 16), M.Roadway));           // 5.8 long: 250
            Assert.True(game.TryAddJoint(P(16, 11), P(13, 16), M.WoodBeam));
            Assert.True(game.TryAddJoint(P(13, 11), P(13, 16), M.WoodBeam));
            // Two roadways at 150, the long roadway at 250 and two wood beams at 50 each: 150 +
            // 150 + 250 + 50 + 50 = 650.
            Assert.Equal(650, game.Level.TotalMaterialsCost);
            Assert.True(game.TryAddJoint(P(16, 11), P(13, 16), M.Roadway));          // replaces its beam: 650 - 50 + 250
            Assert.False(game.TryAddJoint(P(13, 11), P(13, 16), M.Roadway));          // would make 1050 > 880
            Assert.Equal(850, game.Level.TotalMaterialsCost);
            // The replacement kept the joint count at five.
            Assert.Equal(5, game.Level.PlayerJoints.Count());
        }

        [Fact]
        public void UndoRestoresTheDesignBeforeTheLastEdit()
        {
            var game = Start("World01_Level01");
            Assert.True(game.TryAddJoint(P(10, 11), P(13, 12), M.WoodBeam));
            Assert.True(game.TryAddJoint(P(13, 12), P(16, 11), M.WoodBeam));
            game.RemoveAt(new Vector2(13, 12));                 // removes the point and both beams
            Assert.Empty(game.Level.PlayerJoints);
            Assert.False(game.TryAddJoint(P(10, 11), P(20, 11), M.WoodBeam));   // too long

            game.Undo();
            Assert.Equal(2, game.Level.PlayerJoints.Count());
            // Undo brings back both beams and their cost of 60, so the failed long joint in
            // between did not count as an edit.
            Assert.Equal(60, game.Level.TotalMaterialsCost);

            Assert.True(game.TryAddJoint(P(10, 11), P(12, 14), M.WoodBeam));
            Assert.False(game.MovePoint(P(12, 14), P(25, 14)));                 // out of the wood's reach
            game.Undo();
            // The failed move was not recorded, so this undo removes the beam just added and the
            // count and cost return to 2 and 60.
            Assert.Equal(2, game.Level.PlayerJoints.Count());
            Assert.Equal(60, game.Level.TotalMaterialsCost);
        }

        [Fact]
        public void MovingOrRemovingAPointDetachesItsJointsFromTheFarEnd()
        {
            var game = Start("World01_Level01");
            Assert.True(game.TryAddJoint(P(10, 11), P(12, 14), M.WoodBeam));
            Assert.True(game.MovePoint(P(12, 14), P(8, 14)));
            Assert.Null(game.Level.FindRelatedPoint(P(10, 11), new Vector2(1, 1)));
            // FindRelatedPoint looks from (10,11) in a direction; after the move nothing lies
            // toward (+1,+1), and the beam's far end (8,14) lies toward (-1,+1).
            Assert.Equal(P(8, 14), game.Level.FindRelatedPoint(P(10, 11), new Vector2(-1, 1)));

            game.RemoveAt(new Vector2(8, 14));
            // Removing the point also drops the beam, so nothing is found from (10,11) in that
            // direction any more.
            Assert.Null(game.Level.FindRelatedPoint(P(10, 11), new Vector2(-1, 1)));
        }

        [Fact]
        public void AFlatJointBetweenAnchorsNeedsAirUnderItEitherWay()
        {
            var game = Start("World01_Level01");               // anchors (6,11) (10,11) (16,11) (20,11)
            Assert.True(game.TryAddJoint(P(16, 11), P(10, 11), M.WoodBeam));          // over the gap, drawn right to left
            Assert.False(game.TryAddJoint(P(10, 11), P(6, 11), M.WoodBeam));          // along the bank
            // Drawn left to right, the bank joint fails too, so direction does not decide the
            // check.
            Assert.False(game.TryAddJoint(P(6, 11), P(10, 11), M.WoodBeam));
        }

        [Fact]
        public void ATrussPassesAndAHalfBridgeFails()
        {
            var truss = Start("World01_Level04");
            BuildTruss(truss);
            // The full truss holds and the run ends true, while a single roadway span from the
            // left bank ends false.
            Assert.True(RunTest(truss));

            var half = Start("World01_Level04");
            Assert.True(half.TryAddJoint(P(10, 11), P(16, 11), M.Roadway));
            Assert.False(RunTest(half));
        }

        [Fact]
        public void APassSavesStarsAndUnlocksTheNextLevel()
        {
            WithFullGame(() =>
            {
                var game = Start("World01_Level04");
                BuildTruss(game);
                Assert.True(RunTest(game));
                bool wasNewUnlock;
                // Passing true scores the passed run, and wasNewUnlock reports whether it unlocked
                // something new.
                HighScores.BridgeGameHighScore score = game.CompleteRun(true, out wasNewUnlock);
                Assert.Equal(2, score.Score);              // crossed, nothing broke, cost 1050 of 1360
                Assert.Equal(100f, score.PercentIntegrity);

                List<HighScores.BridgeGameHighScore> saved;
                TestGame.Game.HighScores.GetHighScores(HighScores.eBridgeGameType.CrossWater, PlayerIndex.One, out saved);
                // The saved score is read back by game type and player, and has to carry the
                // level, the score and the budget used.
                Assert.Contains(saved, hs => hs.LevelName == "World01_Level04" && hs.Score == 2 && hs.BudgetUsed == 1050);

                // Unlocks are refreshed before the next level is checked.
                LevelManager.RefreshUnlocks(PlayerIndex.One);
                var next = LevelManager.GetMapEntry("World01_Level05").Value;
                Assert.True(LevelManager.IsLevelUnlocked(ref next));

                // Completing as a failure scores 0 and unlocks nothing new.
                Assert.Equal(0, game.CompleteRun(false, out wasNewUnlock).Score);
                Assert.False(wasNewUnlock);
                return true;
            });
        }

        [Fact]
        public void ASavedDesignLoadsAgainOnlyInTheFullGame()
        {
            WithFullGame(() =>
            {
                var game = Start("World01_Level02");
                Assert.True(game.TryAddJoint(P(10, 12), P(14, 14), M.WoodBeam));
                game.SaveProgress();

                // Starting again without reset loads the one saved joint, while starting with
                // reset gives an empty design.
                Assert.Single(Start("World01_Level02", reset: false).Level.PlayerJoints);
                Assert.Empty(Start("World01_Level02", reset: true).Level.PlayerJoints);
                return true;
            });
            Assert.Empty(Start("World01_Level02", reset: false).Level.PlayerJoints);      // trial: not loaded
        }
    }
}
