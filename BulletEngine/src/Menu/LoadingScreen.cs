using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine.Menu
{
    /// <summary>
    /// Moves between menus and the game: every screen is told to exit, and once they are gone the
    /// screens to load are added. A slow load shows "Loading..." meanwhile.
    /// </summary>
    public class LoadingScreen : GameScreen
    {
        private readonly bool loadingIsSlow;
        private bool otherScreensAreGone;
        private readonly GameScreen[] screensToLoad;

        private LoadingScreen(bool loadingIsSlow, GameScreen[] screensToLoad)
        {
            this.loadingIsSlow = loadingIsSlow;
            this.screensToLoad = screensToLoad;

            TransitionOnTime = TimeSpan.FromSeconds(0.5);
        }

        public static void Load(ScreenManager screenManager, bool loadingIsSlow, PlayerIndex? controllingPlayer, params GameScreen[] screensToLoad)
        {
            foreach (GameScreen screen in screenManager.GetScreens())
                screen.ExitScreen();

            screenManager.AddScreen(new LoadingScreen(loadingIsSlow, screensToLoad), controllingPlayer);
        }

        public override void Update(DualGameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (otherScreensAreGone)
            {
                ScreenManager.RemoveScreen(this);

                foreach (GameScreen screen in screensToLoad)
                {
                    if (screen != null)
                        ScreenManager.AddScreen(screen, ControllingPlayer);
                }

                // Loading may take long; that time should not count as one long frame.
                ScreenManager.Game.ResetElapsedTime();
            }
        }

        public override void Draw(DualGameTime gameTime)
        {
            // The load starts once this is the only screen left, so the previous screens have
            // finished sliding off before the new ones appear.
            if (ScreenState == ScreenState.Active && ScreenManager.GetScreens().Length == 1)
                otherScreensAreGone = true;

            if (loadingIsSlow)
            {
                const string message = "Loading...";
                Viewport viewport = ScreenManager.Game.GraphicsDevice.Viewport;
                Vector2 textSize = ScreenManager.Font.MeasureString(message);
                Vector2 textPosition = (new Vector2(viewport.Width, viewport.Height) - textSize) / 2;

                ScreenManager.SpriteBatch.Begin();
                ScreenManager.SpriteBatch.DrawString(ScreenManager.Font, message, textPosition, Color.White * (TransitionAlpha / 255f));
                ScreenManager.SpriteBatch.End();
            }
        }
    }
}
