/*
 * Shows a frame-rate and memory readout in the lower right of the viewport and draws a graph of
 * recent frame times along the bottom. Update pushes each update's real elapsed seconds into a
 * LineGraph. Draw reads that graph's min, max and mean to derive the rates, and keeps its own
 * count of Draw calls per wall-clock second. The graph and its SpriteBatch are created in
 * LoadContent, so Update and Draw depend on content having been loaded first. The text is built in
 * one reused StringBuilderNG that is cleared on every Draw.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine
{
    /// <summary>
    /// Displays frame rate and memory use at bottom right of screen, with a frame time graph along the bottom
    /// </summary>
    public class FramerateGraph : GameObjectBase
    {
        private GameShellBase m_GameShell;

        /// <summary>
        /// Created in LoadContent from the device it receives; used only between Begin and End
        /// inside Draw.
        /// </summary>
        private SpriteBatch m_SpriteBatch;
        private LineGraph m_Graph;

        /// <summary>
        /// Draw calls counted during the last completed whole second of real time, which is the
        /// figure shown as drawfps.
        /// </summary>
        private int m_DrawFramesLastSecond;
        private int m_DrawFramesThisSecond;
        /// <summary>
        /// Integer second of total real time that m_DrawFramesThisSecond is counting for; a change
        /// in it closes the count.
        /// </summary>
        private int m_DrawFrameSecondVal;

        private StringBuilderNG m_StrBuilder = new StringBuilderNG(1024);

        public FramerateGraph(GameShellBase shell)
            : base(shell)
        {
            m_GameShell = shell;
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent(GraphicsDevice device)
        {
            m_SpriteBatch = new SpriteBatch(device);
            m_Graph = new LineGraph(100, device);

            base.LoadContent(device);
        }

        public override void Update(DualGameTime gameTime)
        {
            // Samples real (not game) elapsed time per Update, so the graph tracks update timing
            // and not Draw timing.
            float dt = (float)gameTime.ElapsedRealTime.TotalSeconds;
            m_Graph.AddValue(dt);

            base.Update(gameTime);
        }

        public override void Draw(DualGameTime gameTime, GraphicsDevice device)
        {

            float t = (float)gameTime.TotalRealTime.TotalSeconds;
            // Rolls the counter when the whole-second part changes: if t goes from 3.98 to 4.01,
            // the calls counted during second 3 become drawfps and counting restarts for second 4.
            if ((int)t != m_DrawFrameSecondVal)
            {
                m_DrawFrameSecondVal = (int)t;
                m_DrawFramesLastSecond = m_DrawFramesThisSecond;
                m_DrawFramesThisSecond = 0;
            }
            ++m_DrawFramesThisSecond;

            float ft;
            float fmin, fmax;
            m_Graph.GetMinMaxMean(out fmin, out fmax, out ft);

            float fps = 1.0f / ft;
            // The longest frame gives the lowest rate: a max frame time of 0.05 s reads as 20 fps
            // min, and the shortest frame gives the max.
            float fpsMin = 1.0f / fmax;
            float fpsMax = 1.0f / fmin;

            // GetTotalMemory returns bytes, and false asks for the current figure without forcing
            // a collection first.
            int mem = (int)System.GC.GetTotalMemory(false);

            // print fps
            m_SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            m_StrBuilder.Clear();
            m_StrBuilder.AppendFloat(mem / (1024.0f * 1024.0f), 3);
            m_StrBuilder.Append(" MB\n");
            m_StrBuilder.AppendInt(m_DrawFramesLastSecond, 2);
            m_StrBuilder.Append(" drawfps\n");
            m_StrBuilder.AppendFloat(fps, 2);
            m_StrBuilder.Append(" fps\n");
            m_StrBuilder.AppendFloat(fpsMin, 4);
            m_StrBuilder.Append(" min\n");
            m_StrBuilder.AppendFloat(fpsMax, 4);
            m_StrBuilder.Append(" max\n");
            GameShellBase.DrawText(m_StrBuilder, new Vector2(device.Viewport.Width - 200, device.Viewport.Height - 200), m_SpriteBatch);


            // The graph spans the bottom edge, 100 pixels above the bottom and 90 tall, and stops
            // 200 pixels short of the right edge, which keeps it clear of the text column.
            Rectangle graphRect = new Rectangle(0, device.Viewport.Height - 100, device.Viewport.Width - 200, 90);
            m_Graph.Draw(device, graphRect, Color.Red, -0.01f, 0.1f, false);

            m_SpriteBatch.End();


            base.Draw(gameTime, device);
        }
    }
}
