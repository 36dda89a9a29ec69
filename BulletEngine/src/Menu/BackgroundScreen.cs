/*
 * Fills the screen behind the menu with a title texture over a black clear, dimmed by the screen's
 * transition alpha. A private content manager is created on the first LoadContent and released in
 * UnloadContent. If the texture fails to load, Draw still clears to black but draws nothing else.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine.Menu
{
    public class BackgroundScreen : GameScreen
    {
        ContentManager content;
        Texture2D backgroundTexture;

        public BackgroundScreen()
        {
            // A zero on-transition makes the background appear at once, while leaving takes half a
            // second.
            TransitionOnTime =
                TimeSpan.FromSeconds(0.0);

            TransitionOffTime =
                TimeSpan.FromSeconds(0.5);
        }

        public override void LoadContent()
        {
            if (content == null)
                content = new ContentManager(ScreenManager.Game.Services, "Content");

            // A ContentLoadException is swallowed and backgroundTexture stays null, which Draw
            // checks before drawing.
            try
            {
                backgroundTexture = content.Load<Texture2D>("Texture/TitleScreen");
            }
            catch (ContentLoadException)
            {
            }
        }

        public override void UnloadContent()
        {
            content.Unload();
        }

        public override void Update(DualGameTime gameTime, bool otherScreenHasFocus,
                                                       bool coveredByOtherScreen)
        {
            // False is passed in place of coveredByOtherScreen, so the base update is never told
            // that this screen is covered.
            base.Update(gameTime, otherScreenHasFocus, false);
        }


        public override void Draw(DualGameTime gameTime)
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            Viewport viewport = ScreenManager.Game.GraphicsDevice.Viewport;
            Rectangle fullscreen = new Rectangle(0, 0, viewport.Width, viewport.Height);

            byte fade = TransitionAlpha;


            // Clearing to black first gives a black screen when no texture is loaded, and gives
            // the dark base that the fade dims toward.
            ScreenManager.Game.GraphicsDevice.Clear(ClearOptions.Target, Color.Black, 1, 0);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque);

            if (backgroundTexture != null)
            {
                // The fade scales all three channels, so at a TransitionAlpha of 128 the texture
                // draws at roughly half brightness.
                Color color = new Color(fade, fade, fade);

                spriteBatch.Draw(backgroundTexture, fullscreen, color);
            }

            spriteBatch.End();

        }
    }
}
