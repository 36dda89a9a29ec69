using System;
using System.IO;
using BulletEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One engine game for the tests that need a GameBase (it opens an SDL window, so the tests run
    /// under Xvfb). Player files go to a fresh folder.
    /// </summary>
    public sealed class TestGame : GameBase
    {
        public static readonly TestGame Instance;

        static TestGame()
        {
            string data = Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Instance = new TestGame();
        }

        private TestGame() : base("BulletEngineTests") { }
    }
}
