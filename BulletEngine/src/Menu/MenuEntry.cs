using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace BulletEngine.Menu
{
    /// <summary>
    /// Helper class represents a single entry in a MenuScreen. By default this
    /// just draws the entry text string, but it can be customized to display menu
    /// entries in different ways. This also provides an event that will be raised
    /// when the menu entry is selected.
    /// </summary>
    public class MenuEntry
    {
        /// <summary>
        /// The text rendered for this entry.
        /// </summary>
        private string text;

        /// <summary>
        /// Tracks a fading selection effect on the entry.
        /// </summary>
        /// <remarks>
        /// The entries transition out of the selection effect when they are deselected.
        /// </remarks>
        private float selectionFade;

        /// <summary>
        /// Invoked during Draw before the text is drawn, and can change the draw position and alpha
        /// by reference.
        /// </summary>
        public MenuEntry.DrawEventHandler OnDraw { get; set; }

        /// <summary>
        /// Gets or sets the text of this menu entry.
        /// </summary>
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        private bool enabled;

        /// <summary>
        /// Gets or sets whether this menu entry can be clicked    
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        private bool selectable;

        /// <summary>
        /// Gets or sets whether this menu entry is selectable
        /// </summary>
        public bool Selectable
        {
            get { return selectable; }
            set { selectable = value; }
        }

        private bool locked;

        /// <summary>
        /// Gets or sets whether the menu entry is locked.
        /// This property is used for user-defined purposes.
        /// </summary>
        public bool Locked
        {
            get { return locked; }
            set { locked = value; }
        }

        public int PrecedingBlankLines { private set; get; }

        public Vector2 DrawnPosition { private set; get; }

        /// <summary>
        /// Event raised when the menu entry is selected.
        /// </summary>
        public event EventHandler<PlayerIndexEventArgs> Selected;

        /// <summary>
        /// Method for raising the Selected event.
        /// </summary>
        protected internal virtual void OnSelectEntry(PlayerIndex playerIndex)
        {
            // Locked entries raise nothing, so their handlers never run while locked.
            if (Selected != null && !Locked)
                Selected(this, new PlayerIndexEventArgs(playerIndex));
        }

        public MenuEntry()
        {
            text = "";
            enabled = true;
            selectable = true;
            locked = false;
            PrecedingBlankLines = 0;
        }

        /// <summary>
        /// Constructs a new menu entry with the specified text.
        /// </summary>
        public MenuEntry(string text) : this()
        {
            this.text = text;
        }

        public MenuEntry(string text, int precedingBlankLines) : this()
        {
            this.text = text;
            this.PrecedingBlankLines = precedingBlankLines;
        }

        /// <summary>
        /// Updates the menu entry.
        /// </summary>
        public virtual void Update(MenuScreen screen, bool isSelected, DualGameTime gameTime)
        {
            // When the menu selection changes, entries gradually fade between
            // their selected and deselected appearance, rather than instantly
            // popping to the new state.
            float fadeSpeed = (float)gameTime.ElapsedRealTime.TotalSeconds * 4;

            // selectionFade stays clamped to the range 0 to 1.
            if (isSelected)
                selectionFade = Math.Min(selectionFade + fadeSpeed, 1f);
            else
                selectionFade = Math.Max(selectionFade - fadeSpeed, 0);
        }



        /// <summary>
        /// Draws the menu entry. This can be overridden to customize the appearance.
        /// </summary>
        public virtual void Draw(MenuScreen screen, Vector2 position,
                                 bool isSelected, DualGameTime gameTime)
        {
            // Draw the selected entry in yellow, otherwise white.
            Color color = Locked ? (isSelected ? Color.Brown : Color.Gray) : (isSelected ? Color.Yellow : Color.White);

            float pulsate = 0;
            // With pulsate fixed at 0, scale is always 1.
            float scale = 1 + pulsate * 0.05f * selectionFade;

            // Draw text, centered on the middle of each line.
            ScreenManager screenManager = screen.ScreenManager;
            SpriteBatch spriteBatch = screenManager.SpriteBatch;
            SpriteFont font = screenManager.Font;

            // The origin is half a line high, so position gives the vertical centre of the text
            // line.
            Vector2 origin = new Vector2(0, font.LineSpacing / 2);
            // TransitionAlpha is divided by 255 here, so it is expected in the 0–255 range.
            float alpha = screen.TransitionAlpha / 255f;

            if (OnDraw != null)
            {
                Vector2 textsize = font.MeasureString(Text);
                OnDraw(this, ref position, ref alpha, textsize);
            }

            // Colour is multiplied after OnDraw so the handler's change to alpha takes effect.
            color = color * alpha;
            spriteBatch.DrawString(font, text, position, color, 0,
                origin, scale, SpriteEffects.None, 0);
            
            // hack to allow dynamic menu entries
            DrawnPosition = position;
        }

        public virtual int GetHeight(MenuScreen screen)
        {
            return screen.ScreenManager.Font.LineSpacing;
        }

        public virtual Rectangle GetSelectionArea(MenuScreen screen, Vector2 position)
        {
            Rectangle result = new Rectangle();
            
            Vector2 origin = new Vector2(0, screen.ScreenManager.Font.LineSpacing / 2);
            // The rectangle uses the same half-line origin as Draw, so it matches the drawn text
            // when given the same position.
            Vector2 textsize = screen.ScreenManager.Font.MeasureString(text);

            result.X = (int)(position.X - origin.X);
            result.Y = (int)(position.Y - origin.Y);
            result.Width = (int)textsize.X;
            result.Height = (int)textsize.Y;
            return result;
        }

        public delegate void DrawEventHandler(MenuEntry sender, ref Vector2 origin, ref float alpha, Vector2 textSize);
    }
}
