using System;
using System.IO;
using Bridge;
using BulletEngine;
using Microsoft.Xna.Framework;

namespace Tests
{
    /// <summary>
    /// The one game of the test run: the real BridgeGame after its first frame, so its device,
    /// content and screens exist (it opens an SDL window, so the tests run under Xvfb). Player
    /// files go to a fresh folder.
    /// </summary>
    public static class TestGame
    {
        public static readonly BridgeGame Game;

        static TestGame()
        {
            string data = Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Game = new BridgeGame();
            Game.RunOneFrame();
        }

        /// <summary>Signs the player in and opens their storage, as the main menu does.</summary>
        public static GamePlayerData SignIn(PlayerIndex player)
        {
            for (int i = 0; i < 5; i++)
                if (Game.GetPlayerData(player).WaitForSelectStorageDevice() == GameSaveData.DeviceSelectGuideState.Opened)
                    break;
            return Game.GetPlayerData(player);
        }
    }
}
