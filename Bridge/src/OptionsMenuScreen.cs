/*
 * Lets a player cycle the sound and music volume through levels 0 to 10, toggle a colour-blind
 * flag, and see the app version in the corner. The constructor loads the controlling player's
 * stored settings into static fields, builds the entries and wires up their handlers. Each handler
 * changes one static value, applies it to the audio where that applies, and rebuilds the entry
 * labels through SetMenuEntryText. When the screen is removed, the values are scaled back to the
 * stored range and written to the player's settings file.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using System.Xml.Serialization;

using BulletEngine;
using BulletEngine.Menu;
using System.Reflection;

namespace Bridge
{
	class OptionsMenuScreen : MenuScreen
	{
		MenuEntry soundVolumeMenuEntry;
		MenuEntry musicVolumeMenuEntry;
		MenuEntry colorBlindMenuEntry;
		MenuEntry debugResetMenuEntry;

		/// <summary>
		/// These are static, so the levels and the flag carry over between instances and keep their
		/// last values when no player data is found; the volume levels run from 0 to 10.
		/// </summary>
		static int currentSoundVolume = 10;
		static int currentMusicVolume = 10;
		static bool isColorBlind = false;

		private string m_AppVersionString;
		private StringBuilderNG m_StringBuilder;

		public OptionsMenuScreen(bool asPopup, PlayerIndex? playerIndex) : base("Options")
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			m_AppVersionString = assembly.GetName().Version.ToString();
			m_StringBuilder = new StringBuilderNG( 256 );

			IsPopup = asPopup;

			if ( playerIndex.HasValue )
			{
				GamePlayerData playerData = BridgeGame.GetTheGame().GetPlayerData( playerIndex.Value );
				if ( playerData != null )
				{
					// Stored volumes use ten times the menu scale, and integer division truncates,
					// so a stored 75 shows as 7 and is saved back as 70.
					currentSoundVolume	= playerData.GlobalSettings.AudioSoundEffectVolume / 10;
					currentMusicVolume	= playerData.GlobalSettings.AudioMusicVolume / 10;
					isColorBlind = playerData.GlobalSettings.IsColorBlind;
				}
			}

			soundVolumeMenuEntry	= new MenuEntry( string.Empty );
			musicVolumeMenuEntry	= new MenuEntry( string.Empty );
			colorBlindMenuEntry		= new MenuEntry( string.Empty );
			debugResetMenuEntry		= new MenuEntry( string.Empty );

			SetMenuEntryText();

			MenuEntry back = new MenuEntry("Back", 1);
			back.OnDraw = ( MenuEntry sender, ref Vector2 origin, ref float alpha, Vector2 textSize ) =>
			{
				Rectangle titleSafeArea = ScreenManager.Game.GraphicsDevice.Viewport.TitleSafeArea;
				// Places the Back entry 100 pixels in from the left edge of the title-safe area,
				// with the bottom of its text 50 pixels above the safe bottom.
				origin = new Vector2( titleSafeArea.Left + 100, titleSafeArea.Bottom - 50 - textSize.Y );
			};

			soundVolumeMenuEntry.Selected	+= new EventHandler<PlayerIndexEventArgs>(SoundVolumeMenuEntrySelected);
			musicVolumeMenuEntry.Selected	+= new EventHandler<PlayerIndexEventArgs>(MusicVolumeMenuEntrySelected);
			colorBlindMenuEntry.Selected	+= new EventHandler<PlayerIndexEventArgs>(ColorBlindMenuEntrySelected);
			debugResetMenuEntry.Selected	+= new EventHandler<PlayerIndexEventArgs>(DebugResetMenuEntrySelected);
			back.Selected					+= OnCancel;

			MenuEntries.Add( soundVolumeMenuEntry );
			MenuEntries.Add( musicVolumeMenuEntry );
			MenuEntries.Add( colorBlindMenuEntry );
			MenuEntries.Add( back );
		}

		void SetMenuEntryText()
		{
			soundVolumeMenuEntry.Text = "Sound Volume: " + currentSoundVolume.ToString();
			musicVolumeMenuEntry.Text = "Music Volume: " + currentMusicVolume.ToString();
			colorBlindMenuEntry.Text = "Color Blind: " + (isColorBlind ? "Yes" : "No");
			debugResetMenuEntry.Text = "Debug Unlock";
		}

		public override void OnAddScreen()
		{
			base.OnAddScreen();
		}

		public override void OnRemoveScreen()
		{
			SavePlayerSettings();
			base.OnRemoveScreen();
		}

		void SoundVolumeMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			// Wraps after the top level, so 10 becomes 0 and repeated selection cycles through all
			// eleven levels; the master volume is the level divided by ten.
			currentSoundVolume = (currentSoundVolume + 1) % 11;
			SoundEffect.MasterVolume = MathHelper.Clamp(currentSoundVolume / 10f, 0f, 1f);
			SetMenuEntryText();
		}

		void MusicVolumeMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			currentMusicVolume = (currentMusicVolume + 1) % 11;

			if (MediaPlayer.GameHasControl)
			{
				// Music is divided by twenty, so the top level of 10 gives a player volume of 0.5,
				// and level 0 pauses playback rather than only muting it. All of this is skipped
				// when the game lacks control of the media player, though the level and the label
				// still change.
				MediaPlayer.Volume = MathHelper.Clamp(currentMusicVolume / 20f, 0f, 1f);
				if (currentMusicVolume == 0)
				{
					MediaPlayer.Pause();
				}
				else
				{
					MediaPlayer.Resume();
				}
			}

			SetMenuEntryText();
		}

		void ColorBlindMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			isColorBlind = !isColorBlind;

			SetMenuEntryText();
		}
		void DebugResetMenuEntrySelected( object sender, PlayerIndexEventArgs e )
		{
		}

		public override void Draw(DualGameTime gameTime)
		{
			if ( IsPopup )
			{
				// Popups darken the screen behind them by two thirds of the transition alpha, and
				// full screens by half.
				ScreenManager.FadeBackBufferToBlack( TransitionAlpha * 2 / 3 );
			}
			else
			{
				ScreenManager.FadeBackBufferToBlack( TransitionAlpha / 2 );
			}

			ScreenManager.SpriteBatch.Begin();

			m_StringBuilder.Clear();
			m_StringBuilder.Append( "v" );
			m_StringBuilder.Append( m_AppVersionString );

			Viewport viewport = ScreenManager.Game.GraphicsDevice.Viewport;
			Vector2 versionStringPos = new Vector2( viewport.TitleSafeArea.Right - 10, viewport.TitleSafeArea.Bottom - 5 );
			// Dividing TransitionAlpha by 255 makes the version text fade in step with the screen
			// transition.
			Color color = Color.White * ( TransitionAlpha / (float)byte.MaxValue );

			GameShellBase.DrawJustifiedText( m_StringBuilder, versionStringPos, GameBase.eTextJustify.RightBottom, color, ScreenManager.SpriteBatch );

			ScreenManager.SpriteBatch.End();

			base.Draw( gameTime );
		}

		/// <summary>
		/// Does nothing when there is no controlling player or no data for that player. Otherwise
		/// it scales the levels back to the stored range, assigns the edited settings copy back to
		/// GlobalSettings, and then writes the settings to file.
		/// </summary>
		void SavePlayerSettings()
		{
			if ( ControllingPlayer != null )
			{
				GamePlayerData playerData = BridgeGame.GetTheGame().GetPlayerData( ControllingPlayer.Value );
				if ( playerData != null )
				{
					GamePlayerData.SGlobalSettings settings = playerData.GlobalSettings;
					settings.AudioSoundEffectVolume = 10 * currentSoundVolume;
					settings.AudioMusicVolume = 10 * currentMusicVolume;
					settings.IsColorBlind = isColorBlind;
					playerData.GlobalSettings = settings;

					playerData.SaveSettingsToFile();
				}
			}
		}
	}
}
