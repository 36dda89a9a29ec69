#region File Description
//-----------------------------------------------------------------------------
// MessageBoxScreen.cs
//-----------------------------------------------------------------------------
#endregion

using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine.Menu
{
    /// <summary>
    /// A popup message box screen, used to display "are you sure?"
    /// confirmation messages.
    /// </summary>
    public class MessageBoxScreen : MenuScreen
    {
        string message;
        Texture2D gradientTexture;
        bool bShowCancel;
        MenuEntry okMenuEntry;
        MenuEntry cancelMenuEntry;

        /// <summary>
        /// Shows Cancel by default.
        /// </summary>
        public MessageBoxScreen(string message) : this(message, true)
        {
        }

        /// <summary>
        /// showCancel adds a Cancel entry beside OK.
        /// </summary>
        public MessageBoxScreen(string message, bool showCancel) : base("")
        {
            this.bShowCancel = showCancel;

            this.message = message;

            IsPopup = true;

            TransitionOnTime = TimeSpan.FromSeconds(0.2);
            TransitionOffTime = TimeSpan.FromSeconds(0.2);

            
            // Counts newlines in the message so the OK entry can be offset below the message text.
            int startingLine = 0;

            for (int i = 0; i < message.Length; i++)
            {
                char c = message[i];
                if (c == '\n')
                    startingLine++;
            }

            // Create our menu entries.
            MenuEntry menuEntry = new MenuEntry(message);
            okMenuEntry = new MenuEntry("OK   ", startingLine);
            cancelMenuEntry = new MenuEntry("Cancel", 0);

            // The message is added as an entry that cannot be chosen, so it sits at index 0.
            menuEntry.Locked = true;
            menuEntry.Selectable = false;

            okMenuEntry.Selected += OnAccept;
            cancelMenuEntry.Selected += OnCancel;
            
            MenuEntries.Add(menuEntry);
            MenuEntries.Add(okMenuEntry);

            if(bShowCancel)
                MenuEntries.Add(cancelMenuEntry);

            // Index 1 is OK, so the box opens with OK selected instead of the message line.
            this.SelectedEntry = 1;
        }


        /// <summary>
        /// Loads graphics content for this screen. This uses the shared ContentManager
        /// provided by the Game class, so the content will remain loaded forever.
        /// Whenever a subsequent MessageBoxScreen tries to load this same content,
        /// it will just get back another reference to the already loaded data.
        /// </summary>
        public override void LoadContent()
        {
            ContentManager content = ScreenManager.Game.Content;

            // Loaded from the game-wide ContentManager, so unloading this screen does not free the
            // texture.
            gradientTexture = content.Load<Texture2D>("Texture/gradient");
        }


        /// <summary>
        /// Event raised when the user selects ok.
        /// </summary>
        public event EventHandler<PlayerIndexEventArgs> Accepted;

        /// <summary>
        /// Event raised when the user cancels the message box.
        /// </summary>
        public event EventHandler<PlayerIndexEventArgs> Cancelled;


        /// <summary>
        /// Event handler for when the user selects ok.
        /// </summary>
        void OnAccept(object sender, PlayerIndexEventArgs e)
        {

            if (Accepted != null)
                Accepted(sender, e);

            this.ExitScreen();
        }


        /// <summary>
        /// Event handler for when the user cancels the message box.
        /// </summary>
        protected new void OnCancel(object sender, PlayerIndexEventArgs e)
        {
            if (Cancelled != null)
                Cancelled(sender, e);

            base.OnCancel(sender, e);
        }


        /// <summary>
        /// Handles input for the MessageBox.
        /// </summary>
        public override void HandleInput(InputState input)
        {
            PlayerIndex playerIndex;

            // We pass in our ControllingPlayer, which may either be null (to
            // accept input from any player) or a specific index. If we pass a null
            // controlling player, the InputState helper returns to us which player
            // actually provided the input. We pass that through to our
            // Cancelled event, so it can tell which player triggered it.
            if (!input.IsMenuSelect(ControllingPlayer, out playerIndex) &&
                input.IsMenuCancel(ControllingPlayer, out playerIndex))
            {
                OnCancel(this, new PlayerIndexEventArgs(playerIndex));
            }
            
            base.HandleInput(input);
        }


        /// <summary>
        /// Draws the message box.
        /// </summary>
        public override void Draw(DualGameTime gameTime)
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            SpriteFont font = ScreenManager.Font;

            // Darken down any other screens that were drawn beneath the popup.
            ScreenManager.FadeBackBufferToBlack(TransitionAlpha * 2 / 3);


            // Center the message text in the viewport.
            Viewport viewport = ScreenManager.Game.GraphicsDevice.Viewport;
            Vector2 viewportSize = new Vector2(viewport.Width, viewport.Height);

            Vector2 textSize = font.MeasureString(message);

            // The width adds OK and Cancel side by side. The height adds both too, which makes the
            // box taller than one row.
            Vector2 menuSize = bShowCancel ? font.MeasureString(okMenuEntry.Text) + font.MeasureString(cancelMenuEntry.Text) :
                font.MeasureString(okMenuEntry.Text);

            Vector2 textPosition = (viewportSize - textSize) / 2;

            // The background includes a border somewhat larger than the text itself.
            const int hPad = 32;
            const int vPad = 16;
            MenuItemsOrigin = textPosition + new Vector2(0f, 16f);

            Rectangle backgroundRectangle = new Rectangle((int)textPosition.X - hPad,
                                                          (int)textPosition.Y - vPad * 1,
                                                          (int)Math.Max(textSize.X, menuSize.X) + hPad * 2,
                                                          (int)(textSize.Y + menuSize.Y) + vPad * 2);

            // Premultiplied alpha: scaling every channel fades the background in line with the
            // transition.
            Color color = Color.White * (TransitionAlpha / 255f);

            // Draw the background rectangle.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            spriteBatch.Draw(gradientTexture, backgroundRectangle, color);
            spriteBatch.End();

            base.Draw(gameTime);
        }

    }

}
