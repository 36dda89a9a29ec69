/*
 * Shows the level grid for the bridge game, with one column per world and one row per level, plus
 * a preview pane and the best score for the highlighted level. Static state is shared by every
 * instance: the selection list, the high-score table and the textures. OnAddScreen rebuilds the
 * score table from saved scores, refreshes unlocks and picks the starting level before the base
 * screen creates its entries. The base list screen calls back into IsMapLocked, OnMapnameSelect
 * and the two draw hooks. HandleInput remaps the arrow keys so they move across the grid. Update
 * eases the scroll offset back into range.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Content;
using BulletEngine;
using BulletEngine.Menu;

namespace Bridge.Menu
{
	class LevelSelectScreen : ListSelectScreen<LevelManager.MapEntry, LevelSelectScreen.MapMenuEntry>
	{
		/// <summary>
		/// Filled in OnAddScreen, keyed by level filename, and holding only scores above zero.
		/// Levels with no entry here are drawn without stars.
		/// </summary>
		static Dictionary<string, HighScores.BridgeGameHighScore> m_HighScores = new Dictionary<string, HighScores.BridgeGameHighScore>();
		static Texture2D m_StarTexture;
		static Texture2D m_LockTexture;

		/// <summary>
		/// Records the trial state when the screen is built. Update rebuilds the menu if this stops
		/// matching.
		/// </summary>
		bool m_bCreatedInTrialMode;

		/// <summary>
		/// Index of the highlighted level, set by the draw hook and by selection. It stays -1 until
		/// then, which hides the label and stars in DrawHighScores.
		/// </summary>
		private int selectedLevelIndex = -1;

		/// <summary>
		/// Static, so the chosen level is kept when a new screen instance is created.
		/// </summary>
		static SelectionList<LevelManager.MapEntry> mapNamesSelection = new SelectionList<LevelManager.MapEntry>(0, LevelManager.AllLevels);
		StringBuilderNG str = new StringBuilderNG(1024);

		float m_ScrollOrigin;
		float m_ScrollVelocity;

		SoundEffect m_LevelSelectionSoundEffect;

		bool activeGesture;

		float MaxScrollVal
		{
			get
			{
				// Horizontally aligned
				float deviceScaleFactor = GameShellBase.TheGameShell.DeviceScaleFactor;
				LevelManager.MapEntry lastEntry = LevelManager.AllLevels[LevelManager.AllLevels.Length - 1];
				// Counts scroll steps as two per world plus one per full five levels of the last
				// world. For example, a last entry of world 3, level 10 gives 2*2 + 9/5 = 5 steps,
				// reduced to 4, which yields 800 pixels times the device scale.
				int listLength = 2 * (lastEntry.WorldId - 1) + ((lastEntry.LevelId - 1) / 5);
				listLength = Math.Max(0, listLength - 1);
				return (listLength * 200) * deviceScaleFactor;
			}
		}


		/// <summary>
		/// Passes the callbacks that the base list screen uses to name, lock, start and draw each
		/// map entry.
		/// </summary>
		public LevelSelectScreen() : base("Bridge Physics", mapNamesSelection,
			LevelManager.FriendlyMapName,
			IsMapLocked,
			OnMapnameSelect,
			OnDrawHighlightedItem,
			OnDrawNormalItem)
		{
			m_bCreatedInTrialMode = GameBase.IsTrialMode;

			MenuEntry backEntry;

			// The last entry the base constructor added is used as the Back entry and gets its own
			// placement.
			backEntry = MenuEntries[MenuEntries.Count - 1];
			backEntry.Text = "Back";
			backEntry.OnDraw = backEntry_OnDraw;

			goMenuEntry = new MenuEntry("Go >>>");

			if (m_bCreatedInTrialMode)
			{
				MenuEntry menuEntry = new MenuEntry("Buy Full Game");
				menuEntry.Selected += MainMenuScreen.BuyGameMenuEntrySelected;
				menuEntry.OnDraw = buyFullGameEntry_OnDraw;
				MenuEntries.Add(menuEntry);

				// Inactivate "Random Challenge"
				if (MenuEntries.Count > 3)
				{
					MenuEntry trialEntry = MenuEntries[MenuEntries.Count - 3];
					if (trialEntry.Text == "Random Challenge")
						trialEntry.Enabled = false;
				}
			}
		}

		public override void LoadContent()
		{
			base.LoadContent();

			try
			{
				// A missing asset is logged instead of thrown. The star texture stays null in that
				// case, so the draw code that reads its size would fail.
				m_StarTexture = ScreenManager.Game.Content.Load<Texture2D>("Texture/Star");
				m_LockTexture = ScreenManager.Game.Content.Load<Texture2D>("Texture/Padlock");

				m_LevelSelectionSoundEffect = ScreenManager.Game.Content.Load<SoundEffect>("Sound/Menu2");
			}
			catch (Microsoft.Xna.Framework.Content.ContentLoadException e)
			{
				Logger.Instance.WriteLine(Logger.eLogLevel.fatalerror, e.ToString());
			}
		}

		public override void HandleInput(InputState input)
		{
			bool bCallBase = true;

			// Go Left
			if (input.IsMenuLeft(ControllingPlayer))
			{
				int entry = SelectedEntry;
				if (entry >= 0 && entry < mapNamesSelection.Length)
				{
					// Skip steps from right to left
					LevelManager.MapEntry levelEntry = mapNamesSelection[entry];
					// Find next one on left side
					for (int i = entry - 1; i >= 0; i--)
					{
						LevelManager.MapEntry otherLevelEntry = mapNamesSelection[i];
						if (otherLevelEntry.WorldId == levelEntry.WorldId - 1 && otherLevelEntry.LevelId <= levelEntry.LevelId)
						{
							SelectedEntry = i;
							break;
						}
					}
				}
				else if (entry >= mapNamesSelection.Length && entry > 0)
				{
					// We're on "Go >>>"; jump to last map
					SelectedEntry = entry - 1;
					// A map the trial hides, the random challenge, is passed over.
					while (!MenuEntries[SelectedEntry].Enabled)
						SelectedEntry--;
				}
			}

			// Go Right
			if (input.IsMenuRight(ControllingPlayer))
			{
				int entry = SelectedEntry;
				if (entry >= 0 && entry < mapNamesSelection.Length)
				{
					LevelManager.MapEntry levelEntry = mapNamesSelection[entry];
					// Find next one on right side
					for (int i = entry + 1; i < mapNamesSelection.Length; i++)
					{
						LevelManager.MapEntry otherLevelEntry = mapNamesSelection[i];
						if (otherLevelEntry.WorldId == levelEntry.WorldId + 1 && otherLevelEntry.LevelId <= levelEntry.LevelId)
						{
							SelectedEntry = i;
						}
					}
				}
				else if (entry + 1 < MenuEntries.Count)
				{
					SelectedEntry = entry + 1;
				}
			}

			// Go down
			if (input.IsMenuDown(ControllingPlayer))
			{
				int entry = SelectedEntry;
				if (entry >= 0 && entry < mapNamesSelection.Length)
				{
					LevelManager.MapEntry levelEntry = mapNamesSelection[entry];
					// Skip to next line
					if (entry + 1 < mapNamesSelection.Length)
					{
						LevelManager.MapEntry otherLevelEntry = mapNamesSelection[entry + 1];
						// A jump in WorldId means the current entry is the bottom of its column,
						// so Down leaves the grid for the first non-map entry.
						if (otherLevelEntry.WorldId > levelEntry.WorldId)
						{
							SelectedEntry = mapNamesSelection.Length;
							bCallBase = false;
						}
					}
					else
					{
						SelectedEntry = mapNamesSelection.Length;
						bCallBase = false;
					}
				}
				else
				{
					// From a non-map entry, Down returns to the first level. Base handling is
					// suppressed so it cannot move the selection again.
					SelectedEntry = 0;
					// Jump to first level item (no regular Down input handling)
					bCallBase = false;
				}
			}

			// Go up
			if (input.IsMenuUp(ControllingPlayer))
			{
				int entry = SelectedEntry;
				if (entry >= 0 && entry < mapNamesSelection.Length)
				{
					LevelManager.MapEntry levelEntry = mapNamesSelection[entry];
					// Level 1 is the top row, so Up wraps to the first entry below the grid.
					if (levelEntry.LevelId == 1)
					{
						SelectedEntry = mapNamesSelection.Length;
						bCallBase = false;
					}
				}
				else
				{
					// Find first world
					for (int i = 0; i < mapNamesSelection.Length; i++)
					{
						if (mapNamesSelection[i].WorldId == 1)
						{
							SelectedEntry = i;
							bCallBase = false;
						}
					}
				}
			}

			if (bCallBase)
				base.HandleInput(input);
		}

		/// <summary>
		/// In trial mode, world 1 levels 1 to 5 and world 2 level 1 stay open. For example, (1,6),
		/// (2,2) and (3,1) are all locked.
		/// </summary>
		static bool IsMapTrialLocked(ref LevelManager.MapEntry listValue)
		{
			if (GameBase.IsTrialMode)
			{
				if (listValue.WorldId > 2)
					return true;
				if (listValue.WorldId > 1 && listValue.LevelId > 1)
					return true;
				if (listValue.WorldId == 1 && listValue.LevelId > 5)
					return true;
			}

			return false;
		}

		static bool IsMapLocked(LevelManager.MapEntry listValue)
		{
			if (IsMapTrialLocked(ref listValue))
				return true;

			// Outside the trial limits, locking follows the unlock state kept by LevelManager.
			return !LevelManager.IsLevelUnlocked(ref listValue);
		}

		static void OnMapnameSelect(int nameIndex, MenuScreen screen)
		{
			mapNamesSelection.SetSelectedItem(nameIndex);

			// Create copy to prevent reference to changing list
			GameInstance.GameSettings settings;
			LevelManager.MapEntry mapEntry = mapNamesSelection.GetSelectedItem();
			settings.LevelName = mapEntry.Filename;
			// Entries with LevelId 0 start with their level data reset.
			settings.ResetLevelData = mapEntry.LevelId == 0;
			// Casting the tick count to int keeps only its low 32 bits.
			settings.RandomSeed = (int)DateTime.Now.Ticks;

			// Preload assets for next screen (needed as soon as window is gone)
			ScreenManager sm = screen.ScreenManager;
			const bool kbAllPlayerLoadingScreen = true;
			PlayerIndex? loadingPlayerIndex = screen.ControllingPlayer;

			LoadingScreen.Load(sm, kbAllPlayerLoadingScreen, loadingPlayerIndex, new GameplayScreen(settings));
		}

		static Vector2 CalcEntryPosition(LevelManager.MapEntry entry, Vector2 textSize, ListSelectScreen<LevelManager.MapEntry, MapMenuEntry> listScreen)
		{
			// The world picks a 200-pixel column and the level picks a row one text line high,
			// both relative to the menu origin. For example, world 2, level 3 with a 30-pixel line
			// lands at (400, 90) plus the origin.
			Vector2 pos = new Vector2(
				entry.WorldId * 200 * 1f,
				entry.LevelId * textSize.Y) + listScreen.MenuItemsOrigin;
			return pos;
		}

		static void OnDrawNormalItem(LevelManager.MapEntry entry, ref Vector2 pos, ref float alpha, Vector2 textSize, ListSelectScreen<LevelManager.MapEntry, MapMenuEntry> listScreen)
		{
			pos = CalcEntryPosition(entry, textSize, listScreen);

			HighScores.BridgeGameHighScore hs;
			if (m_HighScores.TryGetValue(entry.Filename, out hs))
			{
				for (int score = 0; score < hs.Score; score++)
				{
					// Stars are laid out to the left of the entry text. With a 32-pixel star,
					// scores 0 to 2 start at -101, -69 and -37, so the last one ends 5 pixels
					// before the text.
					Vector2 starPos = new Vector2(m_StarTexture.Width * (-3 + score) - 5, m_StarTexture.Height / -2);
					Vector2 pos2 = pos + starPos;

					listScreen.ScreenManager.SpriteBatch.Draw(m_StarTexture,
						pos2,
						null,
						Color.White * alpha,
						0, Vector2.Zero, 1, SpriteEffects.None, 0);
				}
			}
			else if (IsMapLocked(entry))
			{
				Vector2 lockPos = pos - new Vector2((m_LockTexture.Width + 5), m_LockTexture.Height / 2);
				bool trialLocked = IsMapTrialLocked(ref entry);
				Color color = trialLocked ? Color.DarkRed : Color.White;
				listScreen.ScreenManager.SpriteBatch.Draw(m_LockTexture,
					lockPos,
					null,
					color * alpha,
					0, Vector2.Zero, 1, SpriteEffects.None, 0);
			}
		}

		public class MapMenuEntry : MenuEntry
		{
			/// <summary>
			/// Optional hit rectangle relative to the entry position. It is set in OnAddScreen for
			/// scored levels so clicks on the stars also select the entry.
			/// </summary>
			internal Rectangle? m_SelectionArea = null;

			public MapMenuEntry() { }

			public override Rectangle GetSelectionArea(MenuScreen screen, Vector2 position)
			{
				if (!m_SelectionArea.HasValue)
					return base.GetSelectionArea(screen, position);

				Rectangle rc = m_SelectionArea.Value;
				rc.X += (int)position.X;
				rc.Y += (int)position.Y;
				return rc;
			}
		}

		static void OnDrawHighlightedItem(LevelManager.MapEntry entry, int listIndex, MenuScreen screen, GraphicsDevice device)
		{
			// Remembers which level is highlighted so Draw can show its preview.
			LevelSelectScreen lsscreen = screen as LevelSelectScreen;
			if (lsscreen != null)
				lsscreen.selectedLevelIndex = listIndex;
		}



		public override void OnAddScreen()
		{
			// Parse highscores
			List<Vector2Int> completedLevels = new List<Vector2Int>(LevelManager.AllLevels.Length);
			{
				m_HighScores.Clear();

				List<HighScores.BridgeGameHighScore> highScores;
				HighScores hs = BridgeGame.GetTheGame().HighScores;
				hs.GetHighScores(HighScores.eBridgeGameType.CrossWater, ControllingPlayer.Value, out highScores);
				if (highScores != null)
				{
					foreach (HighScores.BridgeGameHighScore score in highScores)
					{
						if (score.Score > 0)
						{
							m_HighScores.Add(score.LevelName, score);
							LevelManager.MapEntry? mapEntry = LevelManager.GetMapEntry(score.LevelName);
							if (mapEntry.HasValue)
								completedLevels.Add(new Vector2Int(mapEntry.Value.WorldId, 1 + mapEntry.Value.LevelId));
						}
					}
				}
			}

			LevelManager.RefreshUnlocks(ControllingPlayer.Value);

			// Try to select new unlocked level
			for (int i = 1; i < mapNamesSelection.Length; i++)
			{
				LevelManager.MapEntry entry = mapNamesSelection[i];
				if (!LevelManager.IsLevelUnlocked(ref entry) && !IsMapLocked(mapNamesSelection[i - 1]))
				{
					mapNamesSelection.SetSelectedItem(i - 1);
					break;
				}
			}

			// Set data
			selectedLevelIndex = mapNamesSelection.Selection;
			// Runs before base.OnAddScreen so the starting index and the Go entry's lock state are
			// ready when the entries are built.
			goMenuEntry.Locked = IsMapLocked(mapNamesSelection[selectedLevelIndex]);

			// The menu entries exist only after this call, which is why the selection-area loop
			// below comes after it.
			base.OnAddScreen();

			// Select levels completed
			for (int entryIndex = 0; entryIndex < mapNamesSelection.Length; entryIndex++)
			{
				LevelManager.MapEntry mapEntry = mapNamesSelection[entryIndex];
				HighScores.BridgeGameHighScore score;
				if (m_HighScores.TryGetValue(mapEntry.Filename, out score))
				{
					if (MenuEntries.Count > entryIndex)
					{
						MapMenuEntry mapMenuEntry = MenuEntries[entryIndex] as MapMenuEntry;
						if (mapMenuEntry != null)
						{
							str.Clear().Append(mapMenuEntry.Text);
							GameShellBase.MeasureText(str, ScreenManager.Font);
							// Widens the hit area leftwards by the width of three stars plus the
							// 5-pixel gap. With 32-pixel stars that is 101 pixels.
							int right = 5 + m_StarTexture.Width * 3;

							// Arrange selection area
							Rectangle rc = mapMenuEntry.GetSelectionArea(this, Vector2.Zero);
							rc.X -= right;
							rc.Width += right;
							mapMenuEntry.m_SelectionArea = rc;
						}
					}
				}
			}
		}

		protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex, bool playSound)
		{
			bool hasMapSelected = false;
			if (entryIndex >= 0 && entryIndex < mapNamesSelection.Length)
			{
				selectedLevelIndex = entryIndex;
				hasMapSelected = true;

				// Play sound
				if (playSound && m_LevelSelectionSoundEffect != null)
				{
					BulletEngine.SoundManager sm = BulletEngine.GameShellBase.TheGameShell.SoundManager;
					sm.PlayEffectAmbient(m_LevelSelectionSoundEffect, 100, false, true, false);
				}
			}
			// The base class is told not to play its sound when a level was chosen, so only the
			// level-selection effect is heard.
			base.OnSelectEntry(entryIndex, playerIndex, playSound && !hasMapSelected);
		}

		public override void Update(DualGameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			// Check trial mode
			if (m_bCreatedInTrialMode != GameBase.IsTrialMode)
			{
				ExitScreen();
				ScreenManager.AddScreen(new MainMenuScreen(), ControllingPlayer);
			}

			IsAnimating = true;

			// Scroll active?
			if (!activeGesture)
			{
				float maxScrollVal = MaxScrollVal;
				// Too far down
				if (m_ScrollOrigin < 0)
				{
					// Gentle down-scroll
					m_ScrollVelocity = 0;
					// Eases a negative offset toward zero. For an offset of -100 at 60 fps, this
					// adds 1 + 100*5*0.0167 ≈ 9.3, and the final step is clamped to 0.
					m_ScrollOrigin += 1 - m_ScrollOrigin * 5.0f * (float)gameTime.ElapsedRealTime.TotalSeconds;
					if (m_ScrollOrigin > 0)
					{
						m_ScrollOrigin = 0;
						m_ScrollVelocity = 0;
					}
				}
				else if (m_ScrollOrigin > maxScrollVal)
				{
					// Gentle up-scroll
					m_ScrollVelocity = 0;
					float diff = m_ScrollOrigin - maxScrollVal;
					// Mirrors the lower bound, with a step of one pixel plus five times the
					// overshoot per second.
					m_ScrollOrigin -= 1 + diff * 5.0f * (float)gameTime.ElapsedRealTime.TotalSeconds;
					if (m_ScrollOrigin < maxScrollVal)
					{
						m_ScrollOrigin = maxScrollVal;
						m_ScrollVelocity = 0;
					}
				}
				else if (m_ScrollVelocity != 0)
				{
					// Momentum decays by a factor of 1.5 each frame and stops once it falls below
					// one pixel.
					m_ScrollVelocity /= 1.5f;
					if (m_ScrollVelocity > -1 && m_ScrollVelocity < 1)
						m_ScrollVelocity = 0;
					m_ScrollOrigin += m_ScrollVelocity;
				}
				else
					IsAnimating = false;
			}

			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
		}

		public override void Draw(DualGameTime gameTime)
		{
			ScreenManager.FadeBackBufferToBlack(TransitionAlpha / 2);

			base.Draw(gameTime);
			// Level preview
			if (selectedLevelIndex >= 0)
			{
				// Calculate preview texture
				LevelManager.MapEntry mapEntry = mapNamesSelection[selectedLevelIndex];
				// The preview texture is fetched every frame for the current highlight and cached
				// for DrawHighScores.
				Texture2D previewTexture = LevelManager.GetPreviewTexture(mapEntry.Filename, ScreenManager.Game.GraphicsDevice);
				m_CurrentPreviewTexture = previewTexture;
			}
			ScreenManager.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
			DrawHighScores();
			ScreenManager.SpriteBatch.End();

		}

		Texture2D m_CurrentPreviewTexture;

		void DrawHighScores()
		{
			Texture2D preview = m_CurrentPreviewTexture;
			// Falls back to a plain white texture when nothing is highlighted or no preview is
			// available.
			if (selectedLevelIndex < 0 || preview == null)
				preview = GameShellBase.TheGameShell.whiteTex;

			// Texture Pos left of Menu and align with menu top
			Viewport viewport = ScreenManager.Game.GraphicsDevice.Viewport;
			float devScale = 1;
			// The pane sits 800 pixels right of the title-safe left edge, slightly below the menu
			// top.
			Vector2 pos = new Vector2(viewport.TitleSafeArea.Left + 800, MenuItemsOrigin.Y + 20);
			float transitionAlpha = TransitionAlpha / 255.0f;

			// Draw Texture Preview
			ScreenManager.SpriteBatch.Draw(preview,
				new Rectangle((int)pos.X, (int)pos.Y, (int)(LevelManager.PreviewWidth * 3 * devScale), (int)(LevelManager.PreviewHeight * 3 * devScale)),
				null,
				Color.White * transitionAlpha, 0,
				Vector2.Zero, SpriteEffects.FlipVertically, 0);

			// Draw Level Name & Stars
			if (selectedLevelIndex >= 0 && selectedLevelIndex < mapNamesSelection.Length)
			{
				LevelManager.MapEntry mapEntry = mapNamesSelection[selectedLevelIndex];

				str.Clear().AppendInt(mapEntry.WorldId).Append("-").AppendInt(mapEntry.LevelId);
				// The world-level label is right-aligned at two star widths plus 5 pixels, which
				// is past the end of a row of three half-size stars.
				GameShellBase.DrawJustifiedText(str, pos + new Vector2(5 + m_StarTexture.Width * devScale / 2.0f * 4, 0), GameBase.eTextJustify.RightMid, Color.White * transitionAlpha, ScreenManager.SpriteBatch);

				HighScores.BridgeGameHighScore hs;
				if (m_HighScores.TryGetValue(mapEntry.Filename, out hs))
				{
					// Draw stars
					for (int score = 0; score < hs.Score; score++)
					{
						Vector2 pos2 = pos;
						// Stars are drawn at half scale, so each one advances half a texture
						// width.
						pos2.X += m_StarTexture.Width * devScale * score / 2.0f;

						ScreenManager.SpriteBatch.Draw(m_StarTexture,
							pos2,
							null,
							Color.White * transitionAlpha,
							0,
							Vector2.Zero,
							0.5f * devScale,
							SpriteEffects.None,
							0);
					}

					// Budget
					str.Clear().Append("$").AppendInt(hs.BudgetUsed);
					GameShellBase.DrawJustifiedText(str, pos + new Vector2(0, m_StarTexture.Height * devScale / 2.0f), GameBase.eTextJustify.RightMid, Color.White * transitionAlpha, ScreenManager.SpriteBatch);
				}
			}
		}

		MenuEntry goMenuEntry;

		void backEntry_OnDraw(MenuEntry sender, ref Vector2 origin, ref float alpha, Vector2 textSize)
		{
			// Places Back on the twelfth text row under the grid origin.
			origin = MenuItemsOrigin + new Vector2(0, 12f * textSize.Y);
		}

		void buyFullGameEntry_OnDraw(MenuEntry sender, ref Vector2 origin, ref float alpha, Vector2 textSize)
		{
			// Places the trial purchase entry on the same row as Back, one 200-pixel column to the
			// right.
			origin = MenuItemsOrigin + new Vector2(200, 12f * textSize.Y);
		}
	}
}
