/*
 * Shows a one-line text field as the first menu entry with a cancel entry below it, and feeds
 * typed characters into a TextEntryBuffer while the field is selected. Pressing Enter with at
 * least the minimum length hands the buffer to the caller's callback and closes the screen.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BulletEngine.Input;
#endregion

namespace BulletEngine.Menu
{
    /// <summary>
    /// Menu screen that lets the player type a line of text, with an option to cancel.
    /// </summary>
    public class TextEntryScreen : MenuScreen
    {
        #region Fields

        int m_MinLength;
        TextEntryBuffer m_EntryBuffer;
        Action<TextEntryBuffer> m_FinishedCallback;

        MenuEntry textMenuEntry;

        #endregion

        public TextEntryScreen(string menuTitle, int minLength, int maxLength, Action<TextEntryBuffer> finishedCallback, StringBuilderNG startingValue, SpriteFont menuFont)
            : base (menuTitle)
        {
            m_MinLength = minLength;
            m_EntryBuffer = new TextEntryBuffer(maxLength);
            m_FinishedCallback = finishedCallback;
            m_EntryBuffer.AddFontCheck(menuFont);

            // The starting text goes through HandleChar one character at a time, the same path
            // typed input takes.
            for(int i = 0; i < startingValue.Length; i++)
                m_EntryBuffer.HandleChar(startingValue[i]);

            textMenuEntry = new MenuEntry(m_EntryBuffer.StringBuilder.ToString());
            MenuEntries.Add(textMenuEntry);
            
            MenuEntry cancelEntry = new MenuEntry("<Cancel>");
            cancelEntry.Selected += OnCancel;
            MenuEntries.Add(cancelEntry);

            // Starts on the text entry so typing works at once.
            SelectedEntry = 0;
        }

        public override void HandleInput(InputState input)
        {
            if (SelectedEntry == 0)
            {
                // Eat inputs for text entry unless it's the cancel option selected
                var controllerState = input.InputHandler.GetPlayerState(null);

                if (!controllerState.WasEscKeyPressed())
                {
                    foreach (char chEvent in controllerState.charEvents)
                    {
                        // Enter below the minimum length does not finish; the character then falls
                        // through to HandleChar like any other.
                        if (chEvent == '\r' || chEvent == '\n')
                        {
                            if (m_EntryBuffer.Count >= m_MinLength)
                            {
                                m_FinishedCallback(m_EntryBuffer);
                                this.ExitScreen();
                                // Stops reading further characters this frame once the screen is
                                // closing.
                                break;
                            }
                        }

                        m_EntryBuffer.HandleChar(chEvent);
                    }
                }

                // Refreshes the displayed text on every call, even when Escape skipped character
                // handling.
                this.textMenuEntry.Text = m_EntryBuffer.StringBuilder.ToString();

            }
            // Always runs, so menu navigation and the cancel entry keep working while text is
            // typed.
            base.HandleInput(input);
        }
    }
}
