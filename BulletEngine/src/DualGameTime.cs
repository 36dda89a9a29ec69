using System;
using Microsoft.Xna.Framework;

namespace BulletEngine
{
    /// <summary>
    /// Snapshot of the game timing state expressed in terms of two values
    /// <para>Real-time is independant of anything the game/developer does, it's just the 'world' time</para>
    /// <para>Game-time is a variable, per-game, thing that can be changed to simulate anything the developer wants...</para>
    /// </summary>
    public struct DualGameTime
    {
        /// <summary>
        /// ElapsedGameTimeSeconds is computed once in the constructor from ElapsedGameTime, so
        /// per-frame code can read a float without converting.
        /// </summary>
        public TimeSpan ElapsedGameTime { get; private set; }
        public float ElapsedGameTimeSeconds { get; private set; }
        public TimeSpan ElapsedRealTime { get; private set; }
        public bool IsRunningSlowly { get; private set; }
        public TimeSpan TotalGameTime { get; private set; }
        public TimeSpan TotalRealTime { get; private set; }

        public DualGameTime(TimeSpan totalRealTime, TimeSpan elapsedRealTime, TimeSpan totalGameTime, TimeSpan elapsedGameTime)
        {
            // A struct constructor must fully assign the struct before auto-property setters can
            // be called; clearing it first satisfies that rule.
            this = new DualGameTime();
            this.TotalRealTime = totalRealTime;
            this.ElapsedRealTime = elapsedRealTime;
            this.TotalGameTime = totalGameTime;
            this.ElapsedGameTime = elapsedGameTime;
            this.IsRunningSlowly = false;
            // The float is cached, so later values never change it. For example, 16.667 ms becomes
            // about 0.016667f.
            this.ElapsedGameTimeSeconds = (float)ElapsedGameTime.TotalSeconds;
        }
        public DualGameTime(TimeSpan totalRealTime, TimeSpan elapsedRealTime, TimeSpan totalGameTime, TimeSpan elapsedGameTime, bool isRunningSlowly)
        {
            this = new DualGameTime();
            this.TotalRealTime = totalRealTime;
            this.ElapsedRealTime = elapsedRealTime;
            this.TotalGameTime = totalGameTime;
            this.ElapsedGameTime = elapsedGameTime;
            this.IsRunningSlowly = isRunningSlowly;
            this.ElapsedGameTimeSeconds = (float)ElapsedGameTime.TotalSeconds;
        }
    }
}
