using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BulletEngine;

namespace BulletEngine.Menu
{
    /// <summary>
    /// This screen implements the actual game logic.
    /// </summary>
    public abstract class GameplayScreen : GameScreen
    {
        #region Fields

        /// <summary>
        /// This screen gets its own ContentManager, so UnloadContent frees only what this screen
        /// loaded.
        /// </summary>
        ContentManager content;

        #endregion

        #region Initialization

        /// <summary>
        /// Constructor.
        /// </summary>
        public GameplayScreen()
        {
            TransitionOnTime = TimeSpan.FromSeconds(1.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }


        
        public override void LoadContent()
        {
            if (content == null)
                content = new Microsoft.Xna.Framework.Content.ContentManager(ScreenManager.Game.Services, "Content");

            // Stops the time spent loading from showing up as one long first frame.
            ScreenManager.Game.ResetElapsedTime();
        }

        /// <summary>
        /// Called when pause is pressed or the gamepad is unplugged; subclasses decide what the
        /// pause screen is.
        /// </summary>
        public abstract void EnablePauseScreen();

        #endregion

        #region Update

        /// <summary>
        /// Unload graphics content used by the game.
        /// </summary>
        public override void UnloadContent()
        {
            // Throws if LoadContent never ran, because content is still null.
            content.Unload();
        }


        /// <summary>
        /// Updates the state of the game.
        /// </summary>
        public override void Update(DualGameTime gameTime, bool otherScreenHasFocus,
                                                       bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        #endregion

        #region Handle Input

        /// <summary>
        /// Lets the game respond to player input. Unlike the Update method,
        /// this will only be called when the gameplay screen is active.
        /// </summary>
        public override void HandleInput(InputState input)
        {
            if (input == null)
                throw new ArgumentNullException("input");

            // Look up inputs for the active player profile.
            int playerIndex = (int)ControllingPlayer.Value;

            KeyboardState keyboardState = input.CurrentKeyboardStates[playerIndex];
            GamePadState gamePadState = input.CurrentGamePadStates[playerIndex];

            // The game pauses either if the user presses the pause button, or if
            // they unplug the active gamepad. This requires us to keep track of
            // whether a gamepad was ever plugged in, because we don't want to pause
            // on PC if they are playing with a keyboard and have no gamepad at all!
            bool gamePadDisconnected = !gamePadState.IsConnected &&
                                       input.GamePadWasConnected[playerIndex];

            if (input.IsPauseGame(ControllingPlayer) || gamePadDisconnected)
            {
                EnablePauseScreen();
            }
        }
        #endregion

        #region Draw

        /// <summary>
        /// Draws the gameplay screen.
        /// </summary>
        public override void Draw(DualGameTime gameTime)
        {
            // If the game is running but partially transitioned, fade it out.
            if (TransitionPosition > 0)
                ScreenManager.FadeBackBufferToBlack(255 - TransitionAlpha);
        }


        #endregion
    }
}
