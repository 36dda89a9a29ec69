/*
 * Turns controller-button tokens such as "[A]", or values of the nested Buttons enum, into single
 * characters of a sprite font, so that button icons can be written as text. The constructor loads
 * the font and then passes every token in ButtonTextItems through the string overload of
 * GetFontText, which forwards to the enum overload. It measures the joined characters once to fix
 * FontHeight. The lookups are plain switches that keep no state, and any input they don't
 * recognise gives an empty string.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Bridge
{
    public class ButtonText
    {
        /// <summary>
        /// The string GetFontText matches these tokens exactly and with case, brackets included,
        /// and each token has its own case there.
        /// </summary>
        public const string XButton = "[X]";
        public const string YButton = "[Y]";
        public const string AButton = "[A]";
        public const string BButton = "[B]";
        public const string RightTrigger = "[RTRIGGER]";
        public const string LeftTrigger = "[LTRIGGER]";
        public const string Back = "[BACK]";
        public const string DPad = "[DPAD]";
        public const string Guide = "[GUIDE]";
        public const string LeftShoulder = "[LSHOULDER]";
        public const string LeftThumb = "[LTHUMB]";
        public const string RightShoulder = "[RSHOULDER]";
        public const string RightThumb = "[RTHUMB]";
        public const string Start = "[START]";

        /// <summary>
        /// The constructor walks this array to measure FontHeight, so a token must be listed here
        /// as well as in the string switch for its character to count in that height.
        /// </summary>
        public static string[] ButtonTextItems = new string[]
        {
            AButton,
            Back,
            BButton,
            DPad,
            Guide,
            LeftShoulder,
            LeftThumb,
            LeftTrigger,
            RightShoulder,
            RightThumb,
            RightTrigger,
            Start,
            XButton,
            YButton,
        };

        public const string ButtonFontAssetName = "XboxControllerSpriteFontHalfSize";

        /// <summary>
        /// LoadContent sets this once, from the constructor, and the ContentManager passed in owns
        /// it; every character returned below is meant to be drawn with this font.
        /// </summary>
        private SpriteFont m_Font;

        /// <summary>
        /// The height of all button characters measured together as one line; it is set once at
        /// construction and never changes.
        /// </summary>
        public readonly float FontHeight;

        public SpriteFont Font { get { return m_Font; } }

        public ButtonText(ContentManager content, string spriteFontName)
        {
            // This must run before the measuring below, which reads m_Font.
            LoadContent(content, spriteFontName);

            string[] strButtons = new string[ButtonTextItems.Length];
            for (int i = 0; i < strButtons.Length; ++i)
            {
                strButtons[i] = GetFontText(ButtonTextItems[i]);
            }
            // The characters are joined with no separator, and only the Y of the measured size is
            // kept, so the width of the joined string plays no part.
            string allStrButtons = String.Join("", strButtons);
            Vector2 textSize = m_Font.MeasureString(allStrButtons);
            FontHeight = textSize.Y;
        }

        private void LoadContent(ContentManager content, string spriteFontName)
        {
            m_Font = content.Load<SpriteFont>(spriteFontName);
        }

        /// <summary>
        /// Each listed button maps to exactly one character. Buttons.None and any value without a
        /// case leave returnText empty, so callers get "" rather than an exception.
        /// </summary>
        public string GetFontText(Buttons buttonType)
        {
            string returnText = "";

            switch (buttonType)
            {
                case Buttons.LeftThumbstick:
                    returnText = " ";
                    break;
                case Buttons.RightThumbstick:
                    returnText = "\"";
                    break;
                case Buttons.DirectionalPad:
                    returnText = "!";
                    break;
                case Buttons.Back:
                    returnText = "#";
                    break;
                case Buttons.Guide:
                    returnText = "$";
                    break;
                case Buttons.Start:
                    returnText = "%";
                    break;
                case Buttons.X:
                    returnText = "&";
                    break;
                case Buttons.A:
                    returnText = "'";
                    break;
                case Buttons.Y:
                    returnText = "(";
                    break;
                case Buttons.B:
                    returnText = ")";
                    break;
                case Buttons.LeftShoulder:
                    returnText = "-";
                    break;
                case Buttons.RightShoulder:
                    returnText = "*";
                    break;
                case Buttons.RightTrigger:
                    returnText = "+";
                    break;
                case Buttons.LeftTrigger:
                    returnText = ",";
                    break;

            }
            return returnText;
        }

        /// <summary>
        /// The match is exact and case-sensitive. For example, "[LTHUMB]" becomes
        /// Buttons.LeftThumbstick and then that button's character. "[a]", an unknown token or null
        /// matches no case and returns "".
        /// </summary>
        public string GetFontText(string theButton)
        {
            string returnText = "";

            switch (theButton)
            {
                case XButton:
                    returnText = GetFontText(Buttons.X);
                    break;
                case YButton:
                    returnText = GetFontText(Buttons.Y);
                    break;
                case AButton:
                    returnText = GetFontText(Buttons.A);
                    break;
                case BButton:
                    returnText = GetFontText(Buttons.B);
                    break;
                case RightTrigger:
                    returnText = GetFontText(Buttons.RightTrigger);
                    break;
                case LeftTrigger:
                    returnText = GetFontText(Buttons.LeftTrigger);
                    break;
                case Back:
                    returnText = GetFontText(Buttons.Back);
                    break;
                case DPad:
                    returnText = GetFontText(Buttons.DirectionalPad);
                    break;
                case Guide:
                    returnText = GetFontText(Buttons.Guide);
                    break;
                case LeftShoulder:
                    returnText = GetFontText(Buttons.LeftShoulder);
                    break;
                case LeftThumb:
                    returnText = GetFontText(Buttons.LeftThumbstick);
                    break;
                case RightShoulder:
                    returnText = GetFontText(Buttons.RightShoulder);
                    break;
                case RightThumb:
                    returnText = GetFontText(Buttons.RightThumbstick);
                    break;
                case Start:
                    returnText = GetFontText(Buttons.Start);
                    break;
            }

            return returnText;
        }

        /// <summary>
        /// The enum's order does not follow the order of the characters in the switch, so the
        /// mapping rests only on the case labels and never on the numeric enum values.
        /// </summary>
        public enum Buttons
        {
            LeftThumbstick,
            RightThumbstick,
            DirectionalPad,
            Back,
            Guide,
            Start,
            X,
            A,
            Y,
            B,
            RightShoulder,
            LeftShoulder,
            RightTrigger,
            LeftTrigger,
            None
        }
    }
}
