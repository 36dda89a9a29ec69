using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BulletEngine.Input;

namespace BulletEngine.Menu
{
    /// <summary>
    /// The stack of screens: the top active screen gets the input, screens under a non-popup are
    /// told they are covered, and every screen that is not hidden is drawn, bottom first.
    /// </summary>
    public class ScreenManager : GameObjectBase
    {
        private readonly List<GameScreen> screens = new List<GameScreen>();
        private readonly List<GameScreen> screensToUpdate = new List<GameScreen>();
        private readonly InputState input;
        private bool isInitialized;

        public SpriteBatch SpriteBatch { get; private set; }
        public SpriteFont Font { get; private set; }
        public string SelectionSoundFilename { get; private set; }

        public ScreenManager(GameShellBase game, InputHandler inputHandler, string menuSelectSoundFilename)
            : base(game)
        {
            input = new InputState(inputHandler);
            SelectionSoundFilename = menuSelectSoundFilename;
        }

        protected override void LoadContent(GraphicsDevice graphicsDevice)
        {
            SpriteBatch = new SpriteBatch(graphicsDevice);
            Font = Game.Content.Load<SpriteFont>("DefaultFont");
            isInitialized = true;

            foreach (GameScreen screen in screens)
                screen.LoadContent();
        }

        protected override void UnloadContent()
        {
            foreach (GameScreen screen in screens)
                screen.UnloadContent();
        }

        public override void Update(DualGameTime gameTime)
        {
            input.Update();

            // Screens may add or remove screens while updating, so walk a copy.
            screensToUpdate.Clear();
            screensToUpdate.AddRange(screens);

            bool otherScreenHasFocus = !Game.IsActive;
            bool coveredByOtherScreen = false;

            for (int i = screensToUpdate.Count - 1; i >= 0; i--)
            {
                GameScreen screen = screensToUpdate[i];
                screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

                if (screen.ScreenState == ScreenState.TransitionOn || screen.ScreenState == ScreenState.Active)
                {
                    // The first active screen takes the input; the ones below it do not.
                    if (!otherScreenHasFocus)
                    {
                        screen.HandleInput(input);
                        otherScreenHasFocus = true;
                    }

                    if (!screen.IsPopup)
                        coveredByOtherScreen = true;
                }
            }

            base.Update(gameTime);
        }

        public override void Draw(DualGameTime gameTime, GraphicsDevice graphicsDevice)
        {
            foreach (GameScreen screen in screens)
            {
                if (screen.ScreenState != ScreenState.Hidden)
                    screen.Draw(gameTime);
            }

            base.Draw(gameTime, graphicsDevice);
        }

        public void AddScreen(GameScreen screen, PlayerIndex? controllingPlayer)
        {
            screen.ControllingPlayer = controllingPlayer;
            screen.ScreenManager = this;
            screen.IsExiting = false;

            if (isInitialized)
                screen.LoadContent();

            screens.Add(screen);
            screen.OnAddScreen();
        }

        /// <summary>
        /// Removes at once, with no transition; ExitScreen is the way to let a screen slide off.
        /// </summary>
        public void RemoveScreen(GameScreen screen)
        {
            if (!screens.Remove(screen))
                return;
            screensToUpdate.Remove(screen);

            if (isInitialized)
                screen.UnloadContent();
            screen.OnRemoveScreen();
        }

        public GameScreen GetTopScreen()
        {
            return screens.Count > 0 ? screens[screens.Count - 1] : null;
        }

        public GameScreen[] GetScreens()
        {
            return screens.ToArray();
        }

        /// <summary>
        /// Darkens everything drawn so far; alpha runs from 0 (no change) to 255 (black).
        /// </summary>
        public void FadeBackBufferToBlack(int alpha)
        {
            Viewport viewport = Game.GraphicsDevice.Viewport;

            SpriteBatch.Begin();
            SpriteBatch.Draw(((GameShellBase)Game).whiteTex, new Rectangle(0, 0, viewport.Width, viewport.Height),
                             Color.Black * (alpha / 255f));
            SpriteBatch.End();
        }
    }
}
