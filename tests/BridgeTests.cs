/*
 * Runs the bridge game's level, unlock and options code as its menus use it. Each listed level
 * file is loaded and checked for a water gap between two anchored banks, and the random challenge
 * level is rebuilt from fixed seeds. Completing levels is checked against the unlocks, and options
 * set on a signed-in player are read back after an options screen is opened and closed. All tests
 * share the static TestGame.Game and its player slots, and each test that signs in uses its own
 * player index.
 */
using System;
using System.Linq;
using Bridge;
using BulletEngine;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;
using M = Bridge.GameLevel.BuildingMaterial;

namespace Tests
{
    /// <summary>
    /// Levels, unlocks and options as the game's menus use them.
    /// </summary>
    public class BridgeTests
    {
        [Fact]
        public void EveryLevelFileLoadsWithAGapBetweenAnchoredBanks()
        {
            var content = TestGame.Game.Content;                 // the game's start lists the levels
            // Only entries that name a file are loaded; an entry with an empty file name has no
            // file to read.
            foreach (LevelManager.MapEntry entry in LevelManager.AllLevels.Where(e => e.Filename != ""))
            {
                GameLevel level = GameLevel.LoadLevelFile(entry.Filename, content);
                Assert.NotNull(level);
                GameLevel.LevelData d = level.m_LevelData;
                Assert.Equal(d.Dimensions.X, d.GroundHeights.Length);
                // The bank is the ground at BridgeStart and the floor is the column just right of
                // it. With a bank of 10 and a floor of 4, the water must lie from 5 to 9.
                int bank = d.GroundHeights[d.BridgeStart], floor = d.GroundHeights[d.BridgeStart + 1];
                Assert.InRange(d.WaterHeight, floor + 1, bank - 1);
                // Both ends of the gap must be anchors: one at the bank height at BridgeStart, and
                // one at the ground height BridgeWidth columns further on.
                Assert.Contains(new Vector2Int(d.BridgeStart, bank), d.Anchors);
                Assert.Contains(new Vector2Int(d.BridgeStart + d.BridgeWidth, d.GroundHeights[d.BridgeStart + d.BridgeWidth]), d.Anchors);
                Assert.True(level.IsMaterialAllowed(M.Roadway));
                Assert.True(d.Budget > 0);
            }
        }

        [Fact]
        public void TheRandomChallengeDependsOnlyOnItsSeed()
        {
            // Two generators with seed 42 must give the same ground and anchors. Seed 43 must
            // change the ground heights.
            GameLevel.LevelData a = new GameLevel(new Random(42)).m_LevelData, b = new GameLevel(new Random(42)).m_LevelData;
            Assert.Equal(a.GroundHeights, b.GroundHeights);
            Assert.Equal(a.Anchors, b.Anchors);
            Assert.NotEqual(a.GroundHeights, new GameLevel(new Random(43)).m_LevelData.GroundHeights);
        }

        static bool Unlocked(string name)
        {
            // Value throws for a name GetMapEntry does not know, which fails the calling test.
            LevelManager.MapEntry entry = LevelManager.GetMapEntry(name).Value;
            return LevelManager.IsLevelUnlocked(ref entry);
        }

        [Fact]
        public void FinishingALevelUnlocksTheNextOnlyInTheFullGame()
        {
            TestGame.SignIn(PlayerIndex.Two);
            // Guide.IsTrialMode is static and shared by every test, so the finally block puts it
            // back to true even when an assertion fails.
            Guide.IsTrialMode = false;
            try
            {
                bool wasNewUnlock;
                // A score of 0 must count as no new unlock. The later check that World02_Level04
                // stays locked depends on this.
                LevelManager.CompleteLevel("World02_Level03", new HighScores.BridgeGameHighScore("World02_Level03", HighScores.eBridgeGameType.CrossWater) { Score = 0 }, PlayerIndex.Two, out wasNewUnlock);
                Assert.False(wasNewUnlock);

                // Past level 5 of a world the next world opens as well.
                LevelManager.CompleteLevel("World01_Level05", new HighScores.BridgeGameHighScore("World01_Level05", HighScores.eBridgeGameType.CrossWater) { Score = 1 }, PlayerIndex.Two, out wasNewUnlock);
                Assert.True(wasNewUnlock);
                LevelManager.RefreshUnlocks(PlayerIndex.Two);
                // After level 5 of world one, levels 3 and 6 of that world and the first level of
                // world two are open, but level 7 is not.
                Assert.True(Unlocked("World01_Level03") && Unlocked("World01_Level06") && Unlocked("World02_Level01"));
                Assert.False(Unlocked("World01_Level07") || Unlocked("World02_Level04"));
            }
            finally
            {
                Guide.IsTrialMode = true;
            }

            // Unpaid, a fresh start reads no saved unlocks.
            System.Collections.Generic.List<Vector2Int> unlocks;
            // Back in trial mode, a new HighScores reports no saved unlocks and an empty list,
            // even though player two's completions were just recorded.
            Assert.False(new HighScores(TestGame.Game).GetGameUnlocks(PlayerIndex.Two, out unlocks));
            Assert.Empty(unlocks);
        }

        [Fact]
        public void OptionsAreSavedWhenTheScreenClosesAndReadAtTheNextStart()
        {
            GamePlayerData player = TestGame.SignIn(PlayerIndex.Three);
            GamePlayerData.SGlobalSettings settings = player.GlobalSettings;
            settings.AudioMusicVolume = 35;
            settings.AudioSoundEffectVolume = 70;
            settings.IsColorBlind = true;
            // The changed settings reach the player only through this assignment.
            player.GlobalSettings = settings;

            // Adding and then removing the options screen is the step the saving depends on.
            // Nothing else writes the settings before the new GamePlayerData reads them.
            var options = new OptionsMenuScreen(false, PlayerIndex.Three);
            TestGame.Game.ScreenManager.AddScreen(options, PlayerIndex.Three);
            TestGame.Game.ScreenManager.RemoveScreen(options);

            var nextStart = new GamePlayerData(TestGame.Game, PlayerIndex.Three);
            Assert.Equal(GameSaveData.DeviceSelectGuideState.Opened, nextStart.WaitForSelectStorageDevice());
            // The 35 that was set comes back as 30, so the value is cut down to the step below
            // rather than rounded to the nearest, which would give 40.
            Assert.Equal(30, nextStart.GlobalSettings.AudioMusicVolume);      // kept as whole steps of ten
            Assert.Equal(70, nextStart.GlobalSettings.AudioSoundEffectVolume);
            Assert.True(nextStart.GlobalSettings.IsColorBlind);
        }
    }
}
