using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#if RUN_AS_AZURE
using Microsoft.Xna.Framework.GamerServices;
#endif // RUN_AS_AZURE

using BulletEngine;
using BulletEngine.Menu;

namespace Bridge.Menu
{
	class CreditsMenuScreen : MenuScreen
	{
        StringBuilderNG m_StringBuilder;

        string[][] m_ScreenText = 
        {
            new string[] { "Norvenex Games" },
            new string[] { "Production", "Sam Porter" },
            new string[] { "Design", "Sam Porter" },
            new string[] { "Programming", "Sam Porter" },
            new string[] { "Sound Design", "Sam Porter" },
            new string[] { "Art", "Sam Porter" },
            new string[] { " " },
            new string[] { "Contributors" },
            new string[] { "Art", "Dana Whitfield" },
            new string[] { "Voice", "Morgan Ellery" },
            new string[] { "Tech", "Farseer Physics" },
            new string[] { "Music", "musopen.com" },
        };

        public CreditsMenuScreen(bool isPopup)
            : base("Bridge Physics\nCredits")
        {
            m_StringBuilder = new StringBuilderNG(1024);

			// Flag that there is no need for the game to transition off when the menu is exited.
			IsPopup = isPopup;

			// Create our menu entries.
			MenuEntry back = new MenuEntry("Back");
            back.Selected += base.OnCancel;
			MenuEntries.Add(back);
            back.OnDraw += delegate(MenuEntry sender, ref Vector2 origin, ref float alpha, Vector2 textSize)
			{
				Rectangle titleSafeArea = ScreenManager.Game.GraphicsDevice.Viewport.TitleSafeArea;
				origin = new Vector2(titleSafeArea.Left + 100, titleSafeArea.Bottom - 50 - textSize.Y);
			};
		}

        public override void HandleInput(InputState input)
        {
            PlayerIndex playerIndex;

            if (input.IsMenuSelect(ControllingPlayer, out playerIndex) ||
                input.IsMenuCancel(ControllingPlayer, out playerIndex))
            {
                OnCancel(playerIndex);
            }

            base.HandleInput(input);
        }

        public override void Draw(DualGameTime gameTime)
        {
            if (IsPopup)
            {
                ScreenManager.FadeBackBufferToBlack((TransitionAlpha * 2) / 3);
            }
            else
            {
                ScreenManager.FadeBackBufferToBlack(TransitionAlpha / 2);
            }

            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            Color tintColor = Color.White * ((float)TransitionAlpha / 255);
            Viewport viewport = ScreenManager.Game.GraphicsDevice.Viewport;
            Vector2 buttonPos = new Vector2(100, viewport.TitleSafeArea.Bottom-60);

            Vector2 textSize;
            Vector2 pos = new Vector2(400, 150);
            Vector2 nextPos = pos;
            for (int i = 0; i < m_ScreenText.Length; ++i)
            {
                string lhsText = m_ScreenText[i][0];
                Vector2 secondPos = nextPos + new Vector2(30, 0);

                m_StringBuilder.Clear(); 
                m_StringBuilder.Append(lhsText);
                GameBase.eTextJustify justify = GameBase.eTextJustify.LeftMid;
                Vector2 lhsAnchor = nextPos;
                if (m_ScreenText[i].Length == 1)
                {
                    lhsAnchor += new Vector2(15, 0);
                    justify = GameBase.eTextJustify.Center;
                }
                textSize = GameShellBase.DrawJustifiedText(m_StringBuilder, lhsAnchor,
                    justify, tintColor, spriteBatch);

                if (m_ScreenText[i].Length > 1)
                {

                    string rhsText = m_ScreenText[i][1];

                    m_StringBuilder.Clear();
                    m_StringBuilder.Append(rhsText);
                    textSize = GameShellBase.DrawJustifiedText(m_StringBuilder, secondPos,
                        GameBase.eTextJustify.Left, tintColor, spriteBatch);
                }
                nextPos.Y += textSize.Y;
            }

            // Draw the BACK button instructions.
            pos = buttonPos;
            textSize = BridgeGame.DrawButtonText(ButtonText.Buttons.B, pos,
                GameBase.eTextJustify.LeftBottom, tintColor, spriteBatch);
            pos.X += textSize.X+5;

            spriteBatch.End();

            base.Draw(gameTime);
        }
	}
}
