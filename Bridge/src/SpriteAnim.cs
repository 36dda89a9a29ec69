/*
 * Plays a looping animation from a vertical strip of square frames, optionally drawn over a static
 * background texture. Update only adds elapsed seconds to FrameTime, and each Draw works out the
 * current frame from that time, so the frame shown depends only on total time and FrameRate.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using BulletEngine;

namespace Bridge
{
    class SpriteAnim
    {
        Texture2D BackgroundTex = null;
        Texture2D AnimTex = null;

        int NumFrames = 0;
        Vector2Int FrameSize = Vector2Int.Zero;
        float FrameTime = 0;
        float FrameRate;

        public SpriteAnim(string bgTexName, string fgTexName, float frameRate, ContentManager contentMgr, System.Random randGen)
        {
            if (bgTexName != null)
            {
                BackgroundTex = contentMgr.Load<Texture2D>(bgTexName);
            }
            // Square frames are stacked top to bottom, each as wide as the texture. For example, a
            // strip 64 pixels wide and 256 high gives 4 frames. Integer division drops any partial
            // frame at the bottom.
            AnimTex = contentMgr.Load<Texture2D>(fgTexName);

            FrameRate = frameRate;
            FrameSize = new Vector2Int(AnimTex.Width, AnimTex.Width);
            NumFrames = AnimTex.Height / FrameSize.Y;
            // Starts at a random whole frame so that several copies don't animate in step. For
            // example, a pick of 2 at 10 frames per second gives a FrameTime of 0.2 seconds.
            FrameTime = randGen.Next(NumFrames) / FrameRate;
        }

        public void Update(DualGameTime gameTime)
        {
            FrameTime += gameTime.ElapsedGameTimeSeconds;
        }

        public void Draw(Rectangle destRect, SpriteBatch batch)
        {
            // Time times rate gives the frame count so far, and the modulo wraps it into range.
            // For example, 1.2 s at 10 fps gives 12, and 12 % 4 gives frame 0.
            int frameNum = (FrameTime * FrameRate).Round_fast() % NumFrames;
            Rectangle sourceRect = new Rectangle(0, FrameSize.Y * frameNum, FrameSize.X, FrameSize.Y);

            if (BackgroundTex != null)
                batch.Draw(BackgroundTex, destRect, null, Color.White);
            batch.Draw(AnimTex, destRect, sourceRect, Color.White);
        }

        public void Draw(Vector2 position, Vector2 origin, float scale, SpriteBatch batch)
        {
            int frameNum = (FrameTime * FrameRate).Round_fast() % NumFrames;
            Vector2 size = FrameSize.AsVector2();
            // The origin is given in frame units relative to the frame's centre. For a 64-pixel
            // frame, (-0.5,-0.5) becomes (-32,-32) and then (0,0) after the half-size is added,
            // which is the top-left corner.
            origin = origin * size;
            origin += size * 0.5f;
            Rectangle sourceRect = new Rectangle(0, FrameSize.Y * frameNum, FrameSize.X, FrameSize.Y);

            if (BackgroundTex != null)
                batch.Draw(BackgroundTex, position, null, Color.White,
                    0.0f, origin, scale / FrameSize.X, SpriteEffects.None, 0.1f);

            // Dividing scale by FrameSize.X turns scale into a target width in pixels. For
            // example, 128 with a 64-pixel frame draws at twice size.
            batch.Draw(AnimTex, position, sourceRect, Color.White,
                0.0f, origin, scale / FrameSize.X, SpriteEffects.None, 0.0f);
        }
    }
}
