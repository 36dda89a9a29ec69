/*
 * Shows a title screen with a single "Press Start" entry; choosing it adds the main menu screen
 * for the player who pressed it, and cancelling has no effect.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using BulletEngine;
using BulletEngine.Menu;

namespace Bridge.Menu
{
	class TitleScreen : MenuScreen
	{
		public TitleScreen()
			: base("Bridge Physics")
		{
			MenuEntry pressStartMenuEntry = new MenuEntry("Press Start");
			pressStartMenuEntry.Selected += new System.EventHandler<BulletEngine.Menu.PlayerIndexEventArgs>( PressStartMenuEntrySelected );

			this.MenuEntries.Add( pressStartMenuEntry );
		}

		public override void OnAddScreen()
		{
			base.OnAddScreen();
		}

		void PressStartMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			ScreenManager.AddScreen(new MainMenuScreen(), e.PlayerIndex);
		}

		/// <summary>
		/// Empty override, so the base cancel handling never runs and the back button leaves the
		/// title screen open.
		/// </summary>
		protected override void OnCancel(PlayerIndex playerIndex)
		{
		}
	}
}
