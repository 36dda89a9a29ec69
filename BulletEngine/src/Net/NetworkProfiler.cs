/*
 * Collects network traffic counts in one-second intervals and draws them as text. Callers report
 * traffic through LogSend, LogRecv and LogObjectWriteBandwidth, and Update counts frames. Once
 * more than a second has passed on the stopwatch, Update moves the running totals into a
 * last-interval snapshot and clears the bandwidth tables. DrawStats calls Update itself, so each
 * draw counts as one frame. The send and receive lines show the finished previous interval, while
 * the per-connection and per-type columns show totals gathered so far in the current one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using BulletEngine;

namespace BulletEngine.Net
{
    public static class NetworkProfiler
    {
        #region Timer

        /// <summary>
        /// Started when the type is first used; intervals are measured against its wall-clock
        /// elapsed time, not against game time.
        /// </summary>
        private static System.Diagnostics.Stopwatch s_Timer;
        private static TimeSpan s_LastUpdateTime;

        static NetworkProfiler()
        {
            s_Timer = new System.Diagnostics.Stopwatch();
            s_Timer.Start();

            s_StrBuilder = new StringBuilderNG(1024);

            BandwidthPerConnection = new Dictionary<int, int>(256);
            BandwidthPerObjectType = new Dictionary<string, int>(1024);
        }

        public static void Update()
        {
            TimeSpan elapsedTime = s_Timer.Elapsed;
            float elapsedSeconds = (float)(elapsedTime - s_LastUpdateTime).TotalSeconds;
            statsCurrent.numFrames++;

            // Log stats and clear
            if (elapsedSeconds > 1.0f)
            {
                // Stats is a struct, so this copies the totals; the fresh Stats below restarts
                // every count, numFrames included, at zero.
                statsLastInterval = statsCurrent;
                statsCurrent = new Stats();
                // The bandwidth tables belong to the current interval, so they are emptied at the
                // same moment the counters restart.
                ResetBandwidthStats();

                s_LastUpdateTime = elapsedTime;
            }
        }

        #endregion

        #region Drawing

        public static void DrawStats(Vector2 screenPos, GraphicsDevice device, SpriteBatch spriteBatch, SpriteFont font)
        {
            Update();

            var pos = screenPos;

            spriteBatch.Begin();

            s_StrBuilder.Clear();

            s_StrBuilder.Append("Send Bytes: ");
            s_StrBuilder.AppendInt(statsLastInterval.sendBytes);
            s_StrBuilder.Append(" (");
            s_StrBuilder.AppendInt(statsLastInterval.numSend);
            s_StrBuilder.Append(")");

            spriteBatch.DrawString(font, s_StrBuilder.StringBuilderValue, pos, Color.White);
            var strSize = font.MeasureString(s_StrBuilder.StringBuilderValue);
            pos.Y += strSize.Y;


            s_StrBuilder.Clear();

            s_StrBuilder.Append("Recv Bytes: ");
            s_StrBuilder.AppendInt(statsLastInterval.recvBytes);
            s_StrBuilder.Append(" (");
            s_StrBuilder.AppendInt(statsLastInterval.numRecv);
            s_StrBuilder.Append(")");

            spriteBatch.DrawString(font, s_StrBuilder.StringBuilderValue, pos, Color.White);
            strSize = font.MeasureString(s_StrBuilder.StringBuilderValue);
            // Per-connection lines form a second column 175 pixels to the right, starting again at
            // the top row.
            pos = new Vector2(screenPos.X + 175, screenPos.Y);

            foreach (var pair in BandwidthPerConnection)
            {
                s_StrBuilder.Clear();

                s_StrBuilder.Append("Cnxn(");
                s_StrBuilder.AppendInt(pair.Key);
                s_StrBuilder.Append(") bytes: ");
                s_StrBuilder.AppendInt(pair.Value);

                spriteBatch.DrawString(font, s_StrBuilder.StringBuilderValue, pos, Color.White);
                strSize = font.MeasureString(s_StrBuilder.StringBuilderValue);
                pos.Y += strSize.Y;
            }

            pos = new Vector2(screenPos.X + 350, screenPos.Y);

            foreach (var pair in BandwidthPerObjectType)
            {
                s_StrBuilder.Clear();

                s_StrBuilder.Append("Type(");
                s_StrBuilder.Append(pair.Key);
                s_StrBuilder.Append(") bytes: ");
                s_StrBuilder.AppendInt(pair.Value);

                s_StrBuilder.Append(" (");
                // Integer average per counted frame in the current interval, for example 3000
                // bytes over 30 frames gives 100. numFrames is zero only just after a roll, and
                // the table has been cleared then, so this line is not reached with a zero
                // divisor.
                s_StrBuilder.AppendInt(pair.Value / statsCurrent.numFrames);
                s_StrBuilder.Append(" avg)");

                spriteBatch.DrawString(font, s_StrBuilder.StringBuilderValue, pos, Color.White);
                strSize = font.MeasureString(s_StrBuilder.StringBuilderValue);
                pos.Y += strSize.Y;
            }

            spriteBatch.End();
        }

        #endregion

        #region Bandwidth Logging

        private static StringBuilderNG s_StrBuilder;
        private static Dictionary<int, int> BandwidthPerConnection;
        private static Dictionary<string, int> BandwidthPerObjectType;

        private static void ResetBandwidthStats()
        {
            BandwidthPerConnection.Clear();
            BandwidthPerObjectType.Clear();
        }
        
        /// <summary>
        /// Adds the bytes to both the connection's total and the object type's total, creating an
        /// entry the first time a key is seen; entries last until the next interval roll clears
        /// them.
        /// </summary>
        public static void LogObjectWriteBandwidth(int bytes, int connectionIndex, string objectType)
        {
            if (!BandwidthPerConnection.ContainsKey(connectionIndex))
            {
                BandwidthPerConnection.Add(connectionIndex, bytes);
            }
            else
            {
                BandwidthPerConnection[connectionIndex] += bytes;
            }

            if (!BandwidthPerObjectType.ContainsKey(objectType))
            {
                BandwidthPerObjectType.Add(objectType, bytes);
            }
            else
            {
                BandwidthPerObjectType[objectType] += bytes;
            }
        }

        #endregion

        #region Profiling

        private struct Stats
        {
            public int numSend;
            public int numRecv;
            public int sendBytes;
            public int recvBytes;

            public int numFrames;
        }

        /// <summary>
        /// statsCurrent gathers the running interval; statsLastInterval holds the last finished
        /// one, which DrawStats shows.
        /// </summary>
        private static Stats statsCurrent;
        private static Stats statsLastInterval;

        public static void LogSend(int bytes)
        {
            statsCurrent.numSend++;
            statsCurrent.sendBytes += bytes;
        }

        public static void LogRecv(int bytes)
        {
            statsCurrent.numRecv++;
            statsCurrent.recvBytes += bytes;
        }

        #endregion        
    }
}
