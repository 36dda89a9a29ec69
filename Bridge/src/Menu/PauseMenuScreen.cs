/*
 * Provides the pause popup shown over gameplay, with entries to resume, open options, restart the
 * level or return to level select. Restart first opens a confirmation box, and only the box's
 * Accepted event reloads the level with reset data. Leaving for level select saves the active
 * game's progress, then loads a fresh background, main menu and level select. Cancelling the popup
 * takes that same path.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using BulletEngine;
using BulletEngine.Menu;

namespace Bridge.Menu
{
	class PauseMenuScreen : MenuScreen
	{
		public PauseMenuScreen()
			: base("Paused")
		{
			// As a popup, the gameplay underneath stays drawn and is darkened in Draw.
			IsPopup = true;

			// Create our menu entries.
			MenuEntry resumeGameMenuEntry = new MenuEntry("Resume Game");
			MenuEntry tryLevelMenuEntry = new MenuEntry("Restart Level", 0);
			MenuEntry optionsMenuEntry = new MenuEntry("Options", 0);
			MenuEntry howToPlayMenuEntry = new MenuEntry("How to Play", 0);
			MenuEntry quitLevelMenuEntry = new MenuEntry("Level Select", 0);

			// Hook up menu event handlers.
			resumeGameMenuEntry.Selected += ResumeGameMenuEntrySelected;
			tryLevelMenuEntry.Selected += RetryMenuEntrySelected;
			optionsMenuEntry.Selected += OptionsMenuEntrySelected;
			howToPlayMenuEntry.Selected += HowToPlayMenuEntrySelected;
			quitLevelMenuEntry.Selected += QuitGameMenuEntrySelected;

			// Add entries to the menu.
			MenuEntries.Add(resumeGameMenuEntry);
			MenuEntries.Add(optionsMenuEntry);
			MenuEntries.Add(tryLevelMenuEntry);
			MenuEntries.Add(quitLevelMenuEntry);
		}

		void RetryMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			const String strMessage = "Are you sure you want to restart this level?";

			MessageBoxScreen confirmQuitMessageBox = new MessageBoxScreen(strMessage);

			confirmQuitMessageBox.Accepted += ConfirmRetry;

			ScreenManager.AddScreen(confirmQuitMessageBox, ControllingPlayer);
		}
		void ConfirmRetry(object sender, PlayerIndexEventArgs e)
		{
			// GameSettings is a struct, so this changes a copy and the running game's settings are
			// left as they are.
			GameInstance.GameSettings settings = BridgeGame.GetTheGame().ActiveGame.Settings;
			settings.ResetLevelData = true;
			// Load level again
			LoadingScreen.Load(ScreenManager, true, e.PlayerIndex,
				new GameplayScreen(settings));
		}
		void OptionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			ScreenManager.AddScreen(new OptionsMenuScreen(true, e.PlayerIndex), e.PlayerIndex);
		}
		void HowToPlayMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
		}

		void ResumeGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			ExitScreen();
		}


		/// <summary>
		/// Event handler for when the Quit Game menu entry is selected.
		/// </summary>
		void QuitGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			// Autosave
			GameInstance instance = BridgeGame.GetTheGame().ActiveGame;
			// Progress is saved only when a game is active.
			if (instance != null)
			{
				instance.SaveProgress();
			}

			// Load next levels
			LoadingScreen.Load(ScreenManager, false, ControllingPlayer,
				new BackgroundScreen(),
				new MainMenuScreen(),
				new LevelSelectScreen());
		}


		void ConfirmQuitMessageBoxAccepted(object sender, PlayerIndexEventArgs e)
		{
			var confirmQuitMessageBox = new MessageBoxScreen("Are you sure you want to quit this game?");
			confirmQuitMessageBox.Accepted += ConfirmQuitMessageBoxAccepted;
			ScreenManager.AddScreen(confirmQuitMessageBox, ControllingPlayer);
		}


		/// <summary>
		/// When the user cancels the menu, save and return to level select.
		/// </summary>
		protected override void OnCancel(PlayerIndex playerIndex)
		{
			// Cancel reuses the Level Select handler, so backing out also saves and leaves the
			// level.
			QuitGameMenuEntrySelected(this, new PlayerIndexEventArgs(playerIndex));
		}

		public override void Draw(DualGameTime gameTime)
		{
			// Darken down any other screens that were drawn beneath the popup.
			ScreenManager.FadeBackBufferToBlack(TransitionAlpha * 2 / 3);

			base.Draw(gameTime);
		}

		public override void Update(DualGameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			// The mouse is forced visible after every update, after the base update has run.
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

			// Make sure mouse is enabled
			BridgeGame.GetTheGame().IsMouseVisible = true;
		}
	}
}
