/*
 * Provides a vertical menu screen that screens like ListSelectScreen fill through MenuEntries.
 * HandleInput moves selectedEntry with up/down, wrapping at both ends and skipping entries that
 * are disabled or unselectable. It then handles, in priority order, one of: select, cancel, a
 * mouse click or mouse movement. Update and Draw walk the same entry list and mark an entry as
 * selected only while the screen is active. Draw slides the entries and the title according to
 * TransitionPosition and fades the title with TransitionAlpha. A selectedEntry of -1 means nothing
 * is selected; the mouse handlers set it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;

namespace BulletEngine.Menu
{
    public abstract class MenuScreen : GameScreen
    {
        private List<MenuEntry> menuEntries = new List<MenuEntry>();
        /// <summary>
        /// This is the top-left of the first entry before any transition offset; the title is
        /// centered on titlePosition.
        /// </summary>
        private Vector2 menuItemsOrigin = new Vector2(100, 150);
        private Vector2 titlePosition= new Vector2(426, 80);
        /// <summary>
        /// Ranges from -1 (nothing selected) to Count - 1. The mouse code writes the field directly
        /// and bypasses the setter's check.
        /// </summary>
        int selectedEntry = 0;
        string menuTitle;

        protected SoundEffect SelectionSoundEffect
        {
            get;
            private set;
        }

        public Vector2 MenuItemsOrigin
        {
            get { return menuItemsOrigin; }
            protected set { menuItemsOrigin = value; }
        }

        protected Vector2 TitlePosition
        {
            get { return titlePosition; }
            set { titlePosition = value; }
        }
        protected IList<MenuEntry> MenuEntries
        {
            get { return menuEntries; }
        }

        protected int SelectedEntry
        {
            get { return selectedEntry; }
            set
            {
                // Only the upper bound is checked, so -1 can still be set to mean no selection.
                if (value >= menuEntries.Count)
                    throw new ArgumentOutOfRangeException();
                selectedEntry = value;
            }
        }

        protected MenuScreen(string menuTitle)
        {
            this.menuTitle = menuTitle;
            // For GameScreen's transition this means each frame advances by elapsed milliseconds /
            // 500. A 16 ms frame moves 0.032, so a full slide takes about 31 frames.
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }

        public override void LoadContent()
        {
            try
            {
                // When no sound file is configured, SelectionSoundEffect stays null and
                // OnSelectEntry plays nothing.
                String selectionSoundFile = ScreenManager.SelectionSoundFilename;
                if (selectionSoundFile != null)
                    SelectionSoundEffect = ScreenManager.Game.Content.Load<SoundEffect>(selectionSoundFile);
            }
            catch (ContentLoadException e)
            {
                // A missing or broken sound asset is only logged. The screen still loads and works
                // without sound.
                Logger.Instance.WriteLine(Logger.eLogLevel.Error, e.ToString());
            }

            base.LoadContent();
        }

        public override void HandleInput(InputState input)
        {
            if (input.IsMenuUp(ControllingPlayer))
            {
                // find first selectable entry above selected entry
                // or loop back to bottom
                MenuEntry selectedMenuEntry = null;
                // Starting from -1, the first step reaches -2 and wraps to the last entry. The
                // loop repeats until an entry is both enabled and selectable.
                do
                {
                    selectedEntry--;

                    if (selectedEntry < 0)
                        selectedEntry = menuEntries.Count - 1;

                    selectedMenuEntry = menuEntries[selectedEntry];
                }
                while (!selectedMenuEntry.Enabled || !selectedMenuEntry.Selectable);
                    
            }

            if (input.IsMenuDown(ControllingPlayer))
            {
                // find first selectable entry below selected entry
                // or loop back to top
                MenuEntry selectedMenuEntry = null;
                // Starting from -1, the first step gives 0, so the top entry is tried first.
                do
                {
                    selectedEntry++;

                    if (selectedEntry >= menuEntries.Count)
                        selectedEntry = 0;

                    selectedMenuEntry = menuEntries[selectedEntry];
                }
                while (!selectedMenuEntry.Enabled || !selectedMenuEntry.Selectable);
            }

            PlayerIndex playerIndex;
            ButtonState mouseButtonState;
            // The checks form an else-if chain, so at most one of select, cancel, click or move is
            // handled per call.
            if (input.IsMenuSelect(ControllingPlayer, out playerIndex) && selectedEntry >= 0)
            {
                OnSelectEntry(selectedEntry, playerIndex, true);
            }
            else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
            {
                OnCancel(playerIndex);
            }
            else if (TransitionPosition == 0 && input.IsMouseClick(out playerIndex, out mouseButtonState))
            {
                // Clicks are only handled once the screen has fully transitioned on (position 0),
                // so a sliding menu cannot be clicked.
                OnMouseClick(input.MousePos, mouseButtonState, playerIndex);
            }
            else if (input.LastInputMode == InputState.eInputMode.Mouse)
            {
                // playerIndex here comes from the out parameter of the failed IsMouseClick call
                // just above.
                OnMouseMove(input.MousePos, playerIndex);
            }
        }

        /// <summary>
        /// Sound plays first, then the entry raises its own selection, for example
        /// ListSelectScreen's callback and exit.
        /// </summary>
        protected virtual void OnSelectEntry(int entryIndex, PlayerIndex playerIndex, bool playSound)
        {
            if (playSound && SelectionSoundEffect != null)
            {
                SoundManager soundManager = GameShellBase.TheGameShell.SoundManager;
                soundManager.PlayEffectAmbient(SelectionSoundEffect, 100, false, true, false);
            }
            menuEntries[entryIndex].OnSelectEntry(playerIndex);
        }

        protected virtual void OnCancel(PlayerIndex playerIndex)
        {
            ExitScreen();
        }

        /// <summary>
        /// Adapts the Selected event signature so an entry, such as ListSelectScreen's cancel
        /// entry, can trigger the virtual OnCancel.
        /// </summary>
        protected void OnCancel(object sender, PlayerIndexEventArgs e)
        {
            OnCancel(e.PlayerIndex);
        }

        /// <summary>
        /// Selection by mouse takes two phases: the press highlights the entry under the cursor,
        /// and the release activates it only if it is still over that same entry.
        /// </summary>
        private void OnMouseClick(Point mousePos, ButtonState mouseButtonState, PlayerIndex playerIndex)
        {
            Int32 mouseHoveredItem;
            if (FindMouseHoveredItem(mousePos, out mouseHoveredItem))
            {
                if (mouseButtonState == ButtonState.Pressed)
                {
                    // select the hovered item
                    selectedEntry = mouseHoveredItem;
                }
                else
                {
                    // Every release clears the selection to -1, whether or not an entry is then
                    // activated.
                    Int32 oldSelectedEntry = selectedEntry;
                    selectedEntry = -1;

                    // activate the newly hovered over entry, but only if it was already selected
                    if (mouseHoveredItem == oldSelectedEntry)
                        OnSelectEntry(oldSelectedEntry, playerIndex, true);
                }
            }
            else
            {
                // A click outside every selectable entry also clears the selection.
                selectedEntry = -1;
            }
        }

        private void OnMouseMove(Point mousePos, PlayerIndex playerIndex)
        {
            Int32 mouseHoveredItem;
            if (FindMouseHoveredItem(mousePos, out mouseHoveredItem))
            {
                selectedEntry = mouseHoveredItem;
            }
        }

        /// <summary>
        /// On failure hoveredItem is 0, so callers must check the return value before using it.
        /// </summary>
        private Boolean FindMouseHoveredItem(Point mousePos, out Int32 hoveredItem)
        {
            hoveredItem = 0;

            Vector2 position = MenuItemsOrigin;
            Boolean found = false;
            for (Int32 i = 0; i < menuEntries.Count; i++)
            {
                MenuEntry menuEntry = menuEntries[i];
                position.Y += (menuEntry.PrecedingBlankLines * menuEntry.GetHeight(this));
                // The hit test uses the position the entry itself reports, which replaces the
                // position built up by the loop.
                position = menuEntry.DrawnPosition; // allow menu entry to alter position to draw 

                // Disabled or unselectable entries are skipped, so a click falls through to
                // whatever lies behind them.
                if (menuEntry.Enabled && menuEntry.Selectable)
                {
                    if (menuEntry.GetSelectionArea(this, position).Contains(mousePos))
                    {
                        found = true;
                        hoveredItem = i;
                        break;
                    }
                }

                position.Y += menuEntry.GetHeight(this);
            }

            return found;
        }

        public override void Update(DualGameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Update each nested MenuEntry object.
            for (int i = 0; i < menuEntries.Count; i++)
            {
                // Entries of a screen that is covered or transitioning off are never updated as
                // selected.
                bool isSelected = IsActive && (i == selectedEntry);
                menuEntries[i].Update(this, isSelected, gameTime);
            }
        }

        /// <summary>
        /// Every entry, and then the title, is drawn inside one Begin/End sprite batch.
        /// </summary>
        public override void Draw(DualGameTime gameTime)
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            SpriteFont font = ScreenManager.Font;

            Vector2 position = MenuItemsOrigin;

            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            // The offset is TransitionPosition squared. At 0.5 it is 0.25, so entries start 64 px
            // to the left while coming on, or 128 px to the right while going off.
            if (ScreenState == ScreenState.TransitionOn)
                position.X -= transitionOffset * 256;
            else
                position.X += transitionOffset * 512;

            // Draw each menu entry in turn.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            for (int i = 0; i < menuEntries.Count; i++)
            {
                MenuEntry menuEntry = menuEntries[i];
                // Blank lines before an entry are measured in that entry's own height.
                position.Y += (menuEntry.PrecedingBlankLines * menuEntry.GetHeight(this));
                bool isSelected = IsActive && (i == selectedEntry);

                // Disabled entries are not drawn but still take up their space, so the entries
                // below them keep their places.
                if (menuEntry.Enabled)
                {
                    menuEntry.Draw(this, position, isSelected, gameTime);
                }

                position.Y += menuEntry.GetHeight(this);
            }

            // Half the measured size is used as the origin, so the title is centered on
            // TitlePosition.
            Vector2 titleOrigin = font.MeasureString(menuTitle) / 2;
            Vector2 titlePosition = TitlePosition;
            // At TransitionPosition 0.5, TransitionAlpha is 127, so the gray is scaled by about
            // 0.5.
            Color titleColor = new Color(192, 192, 192) * (TransitionAlpha / 255f);
            float titleScale = 1.25f;

            // Using the same squared offset, the title rises by up to 100 px as the screen
            // transitions.
            titlePosition.Y -= transitionOffset * 100;

            // Draw the menu title.
            spriteBatch.DrawString(font, menuTitle, titlePosition, titleColor, 0,
                                   titleOrigin, titleScale, 0, 0);

            spriteBatch.End();
        }
    }
}
