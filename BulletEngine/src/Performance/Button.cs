/*
 * A text-only clickable label that polls the mouse on each Update and fires Clicked when the left
 * button is released over its Area after being pressed there.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;


namespace BulletEngine.Performance
{
    public class Button
    {
        public string Text { get; set; }
        public Rectangle Area { get; set; }
        public Action Clicked;

        private bool mouseDown;
        private bool mouseOver;

        private SpriteFont font;

        public Button(SpriteFont font)
        {
            this.font = font;
        }

        public void Update()
        {
            var ms = Mouse.GetState();

            // A press inside sets mouseDown, and a later frame that finds the button released
            // while still inside fires the click. Leaving the area clears mouseDown, so dragging
            // off cancels the click.
            mouseOver = Area.Contains(ms.X, ms.Y);
            if (mouseOver)
            {
                if (ms.LeftButton == ButtonState.Pressed)
                    mouseDown = true;
                else if (mouseDown)
                    OnClicked();

                if (ms.LeftButton == ButtonState.Released)
                    mouseDown = false;
            }
            else
                mouseDown = false;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // The label is yellow while hovered and not held, and white otherwise, including while
            // it is pressed.
            spriteBatch.DrawString(font, Text, new Vector2(Area.X, Area.Y), (mouseOver && !mouseDown) ? Color.Yellow : Color.White);
        }

        private void OnClicked()
        {
            if (Clicked != null) Clicked();
        }
    }
}
