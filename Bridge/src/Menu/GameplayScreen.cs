using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BulletEngine;
using BulletEngine.Menu;

namespace Bridge.Menu
{
    class GameplayScreen : BulletEngine.Menu.GameplayScreen
    {
        #region Fields

        protected GameInstance m_Game;
        protected readonly GameInstance.GameSettings m_InstanceSettings;

        #endregion

        #region Initialization

        /// <summary>
        /// The game instance is not built here. It needs ControllingPlayer, which is only read in
        /// OnAddScreen.
        /// </summary>
        public GameplayScreen(GameInstance.GameSettings instanceSettings)
        {
            m_Game = null;

            m_InstanceSettings = instanceSettings;

            TransitionOnTime = TimeSpan.FromSeconds(0.5);
        }


        /// <summary>
        /// Load graphics content for the game.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Updates the state of the game. This method checks the GameScreen.IsActive
        /// property, so the game will stop updating when the pause menu is active,
        /// or if you tab away to a different application.
        /// </summary>
        public override void Update(DualGameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // The game pauses whenever this screen loses focus, for example behind the pause menu.
            // This runs after base.Update so IsActive reflects this frame's transition. m_Game is
            // null before OnAddScreen and after OnRemoveScreen.
            if (!IsExiting && m_Game != null)
            {
                m_Game.IsPaused = !IsActive;
            }
        }

        public override void OnAddScreen()
        {
            // ControllingPlayer.Value throws InvalidOperationException if the screen was added
            // without a controlling player.
            m_Game = new GameInstance(BridgeGame.GetTheGame(), m_InstanceSettings, ControllingPlayer.Value);
            BridgeGame.GetTheGame().SetActiveGame(m_Game);

            if (m_Game != null)
            {
                m_Game.Initialize();
            }

            base.OnAddScreen();
        }

        public override void OnRemoveScreen()
        {
            // Assumes OnAddScreen has run. Clearing m_Game stops Update from touching the removed
            // instance.
            m_Game.RemoveFromGame();
            m_Game = null;

            BridgeGame.GetTheGame().SetActiveGame(null);

            base.OnRemoveScreen();
        }

        /// <summary>
        /// Shows the pause menu screen.
        /// </summary>
        public override void EnablePauseScreen()
        {
            ScreenManager.AddScreen(new PauseMenuScreen(), ControllingPlayer);
        }

        #endregion
    }
}
