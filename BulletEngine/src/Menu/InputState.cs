using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace BulletEngine.Menu
{
	/// <summary>
	/// Helper for reading input from keyboards, gamepads, and mice
	/// </summary>
    public class InputState
    {
        /// <summary>
        /// The number of inputs supported by inputState
        /// </summary>
        public const int MaxInputs = 4;

        /// <summary>
        /// Each array holds one entry per PlayerIndex, so index i here is always the value of
        /// (PlayerIndex)i, from 0 to MaxInputs - 1.
        /// </summary>
        public readonly KeyboardState[] CurrentKeyboardStates;
        public readonly GamePadState[] CurrentGamePadStates;

        /// <summary>
        /// Snapshots from the previous Update; a press counts as new only when the key or button is
        /// down now and was up here.
        /// </summary>
        public readonly KeyboardState[] LastKeyboardStates;
        public readonly GamePadState[] LastGamePadStates;

        /// <summary>
        /// Set to true once and never cleared, so a false here means the pad has not been seen
        /// connected since construction.
        /// </summary>
        public readonly bool[] GamePadWasConnected;

        public readonly BulletEngine.Input.InputHandler InputHandler;

        public enum eInputMode
        {
        	None,
        	Keyboard,
        	Mouse,
        	Gamepad,
        };
        
        /// <summary>
        /// Records the device that last produced a detected press or mouse activity. It changes
        /// only when one of the query methods is called, not inside Update.
        /// </summary>
        public eInputMode LastInputMode { get; private set; }

        public Point MousePos { get; private set; }
        
        #region Initialization

        /// <summary>
        /// Constructs a new input state.
        /// </summary>
        public InputState(BulletEngine.Input.InputHandler inputHandler)
        {
        	// Stays None until the first detected key press, button press or mouse activity.
        	LastInputMode = eInputMode.None;
        	
            CurrentKeyboardStates = new KeyboardState[MaxInputs];
            CurrentGamePadStates = new GamePadState[MaxInputs];

            LastKeyboardStates = new KeyboardState[MaxInputs];
            LastGamePadStates = new GamePadState[MaxInputs];

            GamePadWasConnected = new bool[MaxInputs];

            InputHandler = inputHandler;
        }

        #endregion

        #region Public Methods


        /// <summary>
        /// Reads the latest state of the keyboard and gamepad.
        /// </summary>
        public void Update()
        {
            // The last states must be copied before the current ones are overwritten, or every
            // press would compare against itself and never read as new.
            for (int i = 0; i < MaxInputs; i++)
            {
                LastKeyboardStates[i] = CurrentKeyboardStates[i];
                LastGamePadStates[i] = CurrentGamePadStates[i];

                CurrentKeyboardStates[i] = Keyboard.GetState((PlayerIndex)i);
                CurrentGamePadStates[i] = GamePad.GetState((PlayerIndex)i);

                // Keep track of whether a gamepad has ever been
                // connected, so we can detect if it is unplugged.
                if (CurrentGamePadStates[i].IsConnected)
                {
                    GamePadWasConnected[i] = true;
                }
            }
            
            // Mouse input is read through the shared handler with a null player, so the mouse
            // position is not tied to any PlayerIndex.
            BulletEngine.Input.InputHandler.PlayerState ps = InputHandler.GetPlayerState(null);
            MousePos = ps.mouseClientPos;
        }


        /// <summary>
        /// Helper for checking if a key was newly pressed during this update. The
        /// controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When a keypress
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public bool IsNewKeyPress(Keys key, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            // The controllingPlayer value is used as an array index, so it must lie in One to
            // Four.
            if (controllingPlayer.HasValue)
            {
                // Read input from the specified player
                playerIndex = controllingPlayer.Value;

                int i = (int)playerIndex;
                
                // A key held across several updates reports true only on the first update in which
                // it is down.
                bool retVal = (CurrentKeyboardStates[i].IsKeyDown(key) && LastKeyboardStates[i].IsKeyUp(key));
                if ( retVal ) LastInputMode = eInputMode.Keyboard;
                
                return retVal;
            }
            else
            {
                // Accept input from any player
                return (IsNewKeyPress(key, PlayerIndex.One, out playerIndex) ||
                        IsNewKeyPress(key, PlayerIndex.Two, out playerIndex) ||
                        IsNewKeyPress(key, PlayerIndex.Three, out playerIndex) ||
                        IsNewKeyPress(key, PlayerIndex.Four, out playerIndex));
            }
        }


        /// <summary>
        /// Helper for checking if a button was newly pressed during this update.
        /// The controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When a button press
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public bool IsNewButtonPress(Buttons button, PlayerIndex? controllingPlayer,
                                                   out PlayerIndex playerIndex)
        {
            if (controllingPlayer.HasValue)
            {
                // Read input from the specified player
                playerIndex = controllingPlayer.Value;

                int i = (int)playerIndex;
                
                bool retVal = (CurrentGamePadStates[i].IsButtonDown(button) && LastGamePadStates[i].IsButtonUp(button));
                if ( retVal ) LastInputMode = eInputMode.Gamepad;
                
                return retVal;
            }
            else
            {
                // Accept input from any player
                return (IsNewButtonPress(button, PlayerIndex.One, out playerIndex) ||
                        IsNewButtonPress(button, PlayerIndex.Two, out playerIndex) ||
                        IsNewButtonPress(button, PlayerIndex.Three, out playerIndex) ||
                        IsNewButtonPress(button, PlayerIndex.Four, out playerIndex));
            }
        }


        /// <summary>
        /// Checks for a "menu select" input action.
        /// The controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When the action
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public bool IsMenuSelect(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            // Evaluation stops at the first true term, so playerIndex keeps the player from the
            // matching check, and LastInputMode is set by that check alone.
            return IsNewKeyPress(Keys.Space, controllingPlayer, out playerIndex) ||
                   IsNewKeyPress(Keys.Enter, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.A, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex);
        }


        /// <summary>
        /// Checks for a "menu cancel" input action.
        /// The controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When the action
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public bool IsMenuCancel(PlayerIndex? controllingPlayer,
                                                  out PlayerIndex playerIndex)
        {
            // Escape both cancels here and pauses in IsPauseGame, so one key press can satisfy
            // both checks in the same update.
            return IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.B, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex);
        }


        /// <summary>
        /// Checks for a "menu up" input action.
        /// The controllingPlayer parameter specifies which player to read
        /// input for.
        /// If this is null, it will accept input from any player.
        /// </summary>
        public bool IsMenuUp(PlayerIndex? controllingPlayer)
        {
            PlayerIndex unused;

            return IsNewKeyPress(Keys.Up, controllingPlayer, out unused) ||
                   IsNewButtonPress(Buttons.DPadUp, controllingPlayer, out unused) ||
                   IsNewButtonPress(Buttons.LeftThumbstickUp, controllingPlayer, out unused);
        }


        /// <summary>
        /// Checks for a "menu down" input action.
        /// The controllingPlayer parameter specifies which player to read
        /// input for.
        /// If this is null, it will accept input from any player.
        /// </summary>
        public bool IsMenuDown(PlayerIndex? controllingPlayer)
        {
            PlayerIndex unused;

            return IsNewKeyPress(Keys.Down, controllingPlayer, out unused) ||
                   IsNewButtonPress(Buttons.DPadDown, controllingPlayer, out unused) ||
                   IsNewButtonPress(Buttons.LeftThumbstickDown, controllingPlayer, out unused);
        }


        /// <summary>
        /// Checks for a "menu right" input action.
        /// The controllingPlayer parameter specifies which player to read
        /// input for.
        /// If this is null, it will accept input from any player.
        /// </summary>
        public bool IsMenuRight(PlayerIndex? controllingPlayer)
        {
            PlayerIndex unused;

            return IsNewKeyPress(Keys.Right, controllingPlayer, out unused) ||
                   IsNewButtonPress(Buttons.DPadRight, controllingPlayer, out unused) ||
                   IsNewButtonPress(Buttons.LeftThumbstickRight, controllingPlayer, out unused);
        }


        /// <summary>
        /// Checks for a "menu left" input action.
        /// The controllingPlayer parameter specifies which player to read
        /// input for.
        /// If this is null, it will accept input from any player.
        /// </summary>
        public bool IsMenuLeft(PlayerIndex? controllingPlayer)
        {
            PlayerIndex unused;

            return IsNewKeyPress(Keys.Left, controllingPlayer, out unused) ||
                   IsNewButtonPress(Buttons.DPadLeft, controllingPlayer, out unused) ||
                   IsNewButtonPress(Buttons.LeftThumbstickLeft, controllingPlayer, out unused);
        }


        /// <summary>
        /// Checks for a "pause the game" input action.
        /// The controllingPlayer parameter specifies which player to read
        /// input for.
        /// If this is null, it will accept input from any player.
        /// </summary>
        public bool IsPauseGame(PlayerIndex? controllingPlayer)
        {
            PlayerIndex unused;

            // Start both pauses here and selects in IsMenuSelect.
            return IsNewKeyPress(Keys.Escape, controllingPlayer, out unused) ||
                   IsNewButtonPress(Buttons.Start, controllingPlayer, out unused);
        }
        
        
        /// <summary>
        /// Reports true on the update the left button goes down and again on the update it goes up;
        /// mouseButtonState tells the two apart. playerIndex is always One.
        /// </summary>
        public bool IsMouseClick( out PlayerIndex playerIndex, out ButtonState mouseButtonState)
        {
        	playerIndex = PlayerIndex.One;
        	
        	Input.InputHandler.PlayerState ps = InputHandler.GetPlayerState(null);
        	
        	bool bMouseDown = ps.WasMouseButtonPressed( Input.InputHandler.MouseButton.Left );
        	bool bMouseUp = ps.WasMouseButtonReleased( Input.InputHandler.MouseButton.Left );
        	
        	mouseButtonState = ps.IsMouseButtonDown( Input.InputHandler.MouseButton.Left ) ? ButtonState.Pressed : ButtonState.Released;
        	
        	bool bRetVal = bMouseDown || bMouseUp;
        	
        	// Mouse movement alone, with no click, still switches LastInputMode to Mouse.
        	if ( bRetVal || ps.mouseDelta != Vector2.Zero )
        	{
        		LastInputMode = eInputMode.Mouse;
        	}
        	
        	return bRetVal;
        }
        
        
        public bool IsMouseLeftDown()
        {
        	Input.InputHandler.PlayerState ps = InputHandler.GetPlayerState(null);
        	
        	return ps.IsMouseButtonDown( Input.InputHandler.MouseButton.Left );        
        }

        #endregion
    }
}
