/*
 * Collects keyboard, mouse and gamepad input once per frame into per-player state that game code
 * queries. Update first clears the one-frame flags and event queues. It then polls keyboard and
 * mouse and feeds their changes through the same public OnKeyDown, OnMouseButtonDown and related
 * handlers that outside code may also call. Last, it compares each of the four gamepads with its
 * previous state. Handlers keep a held flag, a one-frame flag and a queued event, so callers can
 * ask either "is it down" or "did it change this frame". Keyboard and mouse share a fifth slot,
 * which a null player index selects.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace BulletEngine.Input
{
  public class InputHandler : GameObjectBase
  {
    public InputHandler(GameBase game)
      : base(game)
    {
      // Five slots: indexes 0 to 3 match PlayerIndex.One to Four for gamepads, and index 4 holds
      // keyboard and mouse input, which ToIntIndex picks for a null player index.
      m_PlayerStates = new PlayerState[5];
      for (int i = 0; i < m_PlayerStates.Length; i++)
        m_PlayerStates[i] = new PlayerState();
    }

    public bool IsAnyInputActive()
    {
      bool inputActive = false;
      foreach (var state in m_PlayerStates)
      {
        // Only this frame's queued events and mouse movement count. A key or button merely held
        // since an earlier frame does not make input active, because the queues are emptied at the
        // start of each Update.
        if (state.keyPressEvents.Count > 0 ||
            state.mousePressEvents.Count > 0 ||
            state.gamepadPressEvents.Count > 0 ||
            state.mouseDelta != Vector2.Zero)
        {
          inputActive = true;
          break;
        }
      }
      return inputActive;
    }

    public override void Update(DualGameTime gameTime)
    {
      // Must run before the polling below: the pressed and released flags and the queues are meant
      // to last exactly one frame, and without this they would carry into later frames.
      ClearFrameEvents();
      // The keyboard and mouse are polled every frame; OnKeyDown and OnKeyUp can also be fed from
      // outside.
      CheckAsyncKeyboardState();
      CheckAsyncMouseState();

      // Each pad is compared with last frame's snapshot, so a change is reported only on the frame
      // it happens; the circular dead zone treats each stick's X and Y together.
      for (PlayerIndex i = PlayerIndex.One; i <= PlayerIndex.Four; i++)
      {
        var state = m_PlayerStates[(int)i];
        state.prevGamepadState = state.GamepadState;
        state.GamepadState = GamePad.GetState(i, GamePadDeadZone.Circular);

        // Starts at DPadUp to skip None and stops before _Count, so every real button is checked
        // once; TranslateButton maps each one to the XNA Buttons flag.
        for (eGamepadButtons b = eGamepadButtons.DPadUp; b < eGamepadButtons._Count; b++)
        {
          Buttons xnaButton = TranslateButton(b);
          bool prevPressed = state.prevGamepadState.IsButtonDown(xnaButton);
          bool pressed = state.GamepadState.IsButtonDown(xnaButton);
          if (prevPressed != pressed)
            OnGamepadButtonPress(b, i, pressed);
        }
      }

      base.Update(gameTime);
    }

    public PlayerState GetPlayerState(PlayerIndex? playerIndex)
    {
      // A null index returns the keyboard and mouse slot, not any gamepad's.
      return m_PlayerStates[ToIntIndex(playerIndex)];
    }
    /// <summary>
    /// Held-state arrays (keysDown, mouseButtonsDown, gamepadButtonsDown) are left alone so a
    /// button held across frames stays down. Only the one-frame flags, the queues and the
    /// accumulated mouse delta are reset.
    /// </summary>
    private void ClearFrameEvents()
    {
      for (int i = 0; i < m_PlayerStates.Length; i++)
      {
        var keysPressed = m_PlayerStates[i].keysPressed;
        for (int k = 0; k < keysPressed.Length; k++)
          keysPressed[k] = false;
        var mouseButtonsPressed = m_PlayerStates[i].mouseButtonsPressed;
        for (int b = 0; b < mouseButtonsPressed.Length; b++)
          mouseButtonsPressed[b] = false;
        var mouseButtonsReleased = m_PlayerStates[i].mouseButtonsReleased;
        for (int b = 0; b < mouseButtonsReleased.Length; b++)
          mouseButtonsReleased[b] = false;
        var gamepadButtonsPressed = m_PlayerStates[i].gamepadButtonsPressed;
        for (int b = 0; b < gamepadButtonsPressed.Length; b++)
          gamepadButtonsPressed[b] = false;

        m_PlayerStates[i].charEvents.Clear();
        m_PlayerStates[i].keyPressEvents.Clear();
        m_PlayerStates[i].mousePressEvents.Clear();
        m_PlayerStates[i].gamepadPressEvents.Clear();

        m_PlayerStates[i].mouseDelta = new Vector2(0, 0);
      }
    }

    private void CheckAsyncKeyboardState()
    {
      // Polled keyboard input always goes to the keyboard and mouse slot.
      int playerIndex = ToIntIndex(null);
      var keyboard = Microsoft.Xna.Framework.Input.Keyboard.GetState();
      // Checks each of the 256 key codes against the stored held state. Only a change produces a
      // call, and OnKeyDown or OnKeyUp then updates keysDown, so the next frame compares against
      // the new value.
      for (int c = 0; c < m_PlayerStates[playerIndex].keysDown.Length; c++)
      {
        bool wasDown = m_PlayerStates[playerIndex].keysDown[c];
        bool isDown = keyboard.IsKeyDown((Keys)c);
        if (wasDown != isDown)
        {
          if (isDown)
            OnKeyDown(c, null);
          else
            OnKeyUp(c, null);
        }
      }
    }

    private void CheckAsyncMouseState()
    {
      int playerIndex = ToIntIndex(null);
      var mouse = Microsoft.Xna.Framework.Input.Mouse.GetState();

      bool hasMoved = false;
      var mouseClientPos = new Point(mouse.X, mouse.Y);

      if (!hasMoved)
      {
        // Called every frame even when the pointer has not moved, in which case it adds a zero
        // delta.
        OnMouseMove(mouseClientPos.X, mouseClientPos.Y, null);

        // Loops over every MouseButton index, including None and the two wheel entries.
        // GetMouseButtonState reports those as released, so a wheel press recorded below turns
        // into a release on the following frame.
        for (int i = 0; i < m_PlayerStates[playerIndex].mouseButtonsDown.Length; i++)
        {
          bool wasDown = m_PlayerStates[playerIndex].mouseButtonsDown[i];
          ButtonState bs = GetMouseButtonState(ref mouse, (MouseButton)i);
          bool isDown = (bs == ButtonState.Pressed);
          // The held state is written here as well as in the handlers, so the next frame's
          // comparison uses this frame's reading.
          m_PlayerStates[playerIndex].mouseButtonsDown[i] = isDown;

          if (wasDown != isDown)
          {
            if (isDown)
              OnMouseButtonDown((MouseButton)i, mouseClientPos, null);
            else
              OnMouseButtonUp((MouseButton)i, mouseClientPos, null);
          }
        }

        // On XNA, this doesn't get smoothed, so let's try doing that here.
        int mouseWheelDelta = mouse.ScrollWheelValue - m_PlayerStates[playerIndex].mouseWheelVal;
        // A wheel step is reported only once the distance from the last reported value reaches 30.
        // Smaller movements build up because mouseWheelVal is not updated until then. For example,
        // from a stored 0, readings of 20 and then 120 give no event and then one WheelUp, storing
        // 120.
        if (Math.Abs(mouseWheelDelta) >= 30)
        {
          m_PlayerStates[playerIndex].mouseWheelVal = mouse.ScrollWheelValue;
          OnMouseButtonDown(mouseWheelDelta > 0 ? MouseButton.WheelUp : MouseButton.WheelDown,
              mouseClientPos, null);
        }
      }
    }

    /// <summary>
    /// None and the wheel entries have no polled button state and fall through to Released.
    /// </summary>
    private ButtonState GetMouseButtonState(ref MouseState mouse, MouseButton button)
    {
      switch (button)
      {
        case MouseButton.Left:
          return mouse.LeftButton;
        case MouseButton.Right:
          return mouse.RightButton;
        case MouseButton.Middle:
          return mouse.MiddleButton;
        case MouseButton.XButton1:
          return mouse.XButton1;
        case MouseButton.XButton2:
          return mouse.XButton2;
        default:
          return ButtonState.Released;
      }
    }

    /// <summary>
    /// Slot 4 is the shared keyboard and mouse slot; a non-null index is used directly as 0 to 3.
    /// </summary>
    private int ToIntIndex(PlayerIndex? playerIndex)
    {
      if (playerIndex == null)
        return 4;
      else
        return (int)playerIndex;
    }

    public void OnKeyDown(int virtualKey, PlayerIndex? playerIndex)
    {
      // Codes of 256 and above are ignored because the key arrays hold 256 entries.
      if (virtualKey < 256)
      {
        int i = ToIntIndex(playerIndex);
        m_PlayerStates[i].keysDown[virtualKey] = true;
        m_PlayerStates[i].keysPressed[virtualKey] = true;
        m_PlayerStates[i].keyPressEvents.Enqueue(
            new KeyPressEvent() { Key = (Keys)virtualKey, Pressed = ButtonState.Pressed });
      }
    }

    /// <summary>
    /// Does not clear keysPressed, so a key pressed and released within one frame still reads as
    /// pressed for that frame.
    /// </summary>
    public void OnKeyUp(int virtualKey, PlayerIndex? playerIndex)
    {
      if (virtualKey < 256)
      {
        int i = ToIntIndex(playerIndex);
        m_PlayerStates[i].keysDown[virtualKey] = false;
        m_PlayerStates[i].keyPressEvents.Enqueue(
            new KeyPressEvent() { Key = (Keys)virtualKey, Pressed = ButtonState.Released });
      }
    }

    /// <summary>
    /// Characters only go into a queue. They have no held state, and the queue is emptied each
    /// frame.
    /// </summary>
    public void OnCharacter(char character, PlayerIndex? playerIndex)
    {
      int i = ToIntIndex(playerIndex);
      m_PlayerStates[i].charEvents.Enqueue(character);
    }

    /// <summary>
    /// Sets the held and one-frame flags and queues the press with the given pointer position.
    /// </summary>
    public void OnMouseButtonDown(MouseButton button, Point mouseLoc, PlayerIndex? playerIndex)
    {
      int i = ToIntIndex(playerIndex);
      m_PlayerStates[i].mouseButtonsDown[(int)button] = true;
      m_PlayerStates[i].mouseButtonsPressed[(int)button] = true;
      m_PlayerStates[i].mousePressEvents.Enqueue(
          new MousePressEvent()
          {
            Button = button,
            Pressed = ButtonState.Pressed,
            ClientPosition = mouseLoc
          });
    }

    public void OnMouseButtonUp(MouseButton button, Point mouseLoc, PlayerIndex? playerIndex)
    {
      int i = ToIntIndex(playerIndex);
      m_PlayerStates[i].mouseButtonsDown[(int)button] = false;
      // A release sets its own one-frame flag rather than clearing mouseButtonsPressed. A click
      // that starts and ends within one frame therefore reports both WasMouseButtonPressed and
      // WasMouseButtonReleased.
      m_PlayerStates[i].mouseButtonsReleased[(int)button] = true;
      m_PlayerStates[i].mousePressEvents.Enqueue(
          new MousePressEvent()
          {
            Button = button,
            Pressed = ButtonState.Released,
            ClientPosition = mouseLoc
          });
    }

    /// <summary>
    /// Movement accumulates into mouseDelta because several calls may land in one frame before it
    /// is reset; for instance, moving from (10,10) to (13,8) adds (3,-2).
    /// </summary>
    public void OnMouseMove(int x, int y, PlayerIndex? playerIndex)
    {
      int i = ToIntIndex(playerIndex);
      var newMouseDelta = new Vector2(x - m_PlayerStates[i].mouseClientPos.X,
                                    y - m_PlayerStates[i].mouseClientPos.Y);
      m_PlayerStates[i].mouseDelta += newMouseDelta;
      m_PlayerStates[i].mouseClientPos = new Point(x, y);
    }

    /// <summary>
    /// Only the sign of ticks is used, so one call records a single wheel step whatever its size.
    /// For the keyboard and mouse slot, the next poll reports the wheel entry released because
    /// wheel entries always read as released.
    /// </summary>
    public void OnMouseWheel(int ticks, PlayerIndex? playerIndex)
    {
      int i = ToIntIndex(playerIndex);
      MouseButton mb = ticks > 0 ? MouseButton.WheelUp : MouseButton.WheelDown;
      m_PlayerStates[i].mouseButtonsDown[(int)mb] = true;
      m_PlayerStates[i].mouseButtonsPressed[(int)mb] = true;
      m_PlayerStates[i].mousePressEvents.Enqueue(
          new MousePressEvent()
          {
            Button = mb,
            Pressed = ButtonState.Pressed,
            ClientPosition = m_PlayerStates[i].mouseClientPos
          });
    }

    /// <summary>
    /// Called only on a change, so pressed is the new state. Both the held flag and the one-frame
    /// flag take it, which means a release leaves gamepadButtonsPressed false for that frame.
    /// </summary>
    private void OnGamepadButtonPress(eGamepadButtons button,
        PlayerIndex playerIndex, bool pressed)
    {
      var s = m_PlayerStates[(int)playerIndex];
      s.gamepadButtonsPressed[(int)button] = pressed;
      s.gamepadButtonsDown[(int)button] = pressed;
      s.gamepadPressEvents.Enqueue(new GamepadPressEvent()
      {
        Button = button,
        Pressed = pressed ? ButtonState.Pressed : ButtonState.Released
      });
    }


    /// <summary>
    /// Maps XNA's Buttons flags to this class's enum. Any flag not listed, or a combination of
    /// flags, becomes None.
    /// </summary>
    private static eGamepadButtons TranslateButton(Buttons button)
    {
      switch (button)
      {
        case Buttons.DPadUp: return eGamepadButtons.DPadUp;
        case Buttons.DPadDown: return eGamepadButtons.DPadDown;
        case Buttons.DPadLeft: return eGamepadButtons.DPadLeft;
        case Buttons.DPadRight: return eGamepadButtons.DPadRight;
        case Buttons.Start: return eGamepadButtons.Start;
        case Buttons.Back: return eGamepadButtons.Back;
        case Buttons.LeftStick: return eGamepadButtons.LeftStick;
        case Buttons.RightStick: return eGamepadButtons.RightStick;
        case Buttons.LeftShoulder: return eGamepadButtons.LeftShoulder;
        case Buttons.RightShoulder: return eGamepadButtons.RightShoulder;
        case Buttons.LeftTrigger: return eGamepadButtons.LeftTrigger;
        case Buttons.RightTrigger: return eGamepadButtons.RightTrigger;
        case Buttons.BigButton: return eGamepadButtons.BigButton;
        case Buttons.A: return eGamepadButtons.A;
        case Buttons.B: return eGamepadButtons.B;
        case Buttons.X: return eGamepadButtons.X;
        case Buttons.Y: return eGamepadButtons.Y;
        case Buttons.RightThumbstickUp: return eGamepadButtons.RightThumbstickUp;
        case Buttons.RightThumbstickDown: return eGamepadButtons.RightThumbstickDown;
        case Buttons.RightThumbstickLeft: return eGamepadButtons.RightThumbstickLeft;
        case Buttons.RightThumbstickRight: return eGamepadButtons.RightThumbstickRight;
        case Buttons.LeftThumbstickUp: return eGamepadButtons.LeftThumbstickUp;
        case Buttons.LeftThumbstickDown: return eGamepadButtons.LeftThumbstickDown;
        case Buttons.LeftThumbstickLeft: return eGamepadButtons.LeftThumbstickLeft;
        case Buttons.LeftThumbstickRight: return eGamepadButtons.LeftThumbstickRight;
        default: return eGamepadButtons.None;
      }
    }

    /// <summary>
    /// Reverse mapping used by Update; None and _Count give zero.
    /// </summary>
    private static Buttons TranslateButton(eGamepadButtons button)
    {
      switch (button)
      {
        case eGamepadButtons.DPadUp: return Buttons.DPadUp;
        case eGamepadButtons.DPadDown: return Buttons.DPadDown;
        case eGamepadButtons.DPadLeft: return Buttons.DPadLeft;
        case eGamepadButtons.DPadRight: return Buttons.DPadRight;
        case eGamepadButtons.Start: return Buttons.Start;
        case eGamepadButtons.Back: return Buttons.Back;
        case eGamepadButtons.LeftStick: return Buttons.LeftStick;
        case eGamepadButtons.RightStick: return Buttons.RightStick;
        case eGamepadButtons.LeftShoulder: return Buttons.LeftShoulder;
        case eGamepadButtons.RightShoulder: return Buttons.RightShoulder;
        case eGamepadButtons.LeftTrigger: return Buttons.LeftTrigger;
        case eGamepadButtons.RightTrigger: return Buttons.RightTrigger;
        case eGamepadButtons.BigButton: return Buttons.BigButton;
        case eGamepadButtons.A: return Buttons.A;
        case eGamepadButtons.B: return Buttons.B;
        case eGamepadButtons.X: return Buttons.X;
        case eGamepadButtons.Y: return Buttons.Y;
        case eGamepadButtons.RightThumbstickUp: return Buttons.RightThumbstickUp;
        case eGamepadButtons.RightThumbstickDown: return Buttons.RightThumbstickDown;
        case eGamepadButtons.RightThumbstickLeft: return Buttons.RightThumbstickLeft;
        case eGamepadButtons.RightThumbstickRight: return Buttons.RightThumbstickRight;
        case eGamepadButtons.LeftThumbstickUp: return Buttons.LeftThumbstickUp;
        case eGamepadButtons.LeftThumbstickDown: return Buttons.LeftThumbstickDown;
        case eGamepadButtons.LeftThumbstickLeft: return Buttons.LeftThumbstickLeft;
        case eGamepadButtons.LeftThumbstickRight: return Buttons.LeftThumbstickRight;
        default: return (Buttons)0;
      }
    }

    /// <summary>
    /// Values index gamepadButtonsDown and gamepadButtonsPressed directly, so _Count must stay last
    /// because it sizes those arrays. None takes index 0 and is never polled.
    /// </summary>
    public enum eGamepadButtons
    {
      None,
      DPadUp, DPadDown, DPadLeft, DPadRight, Start, Back,
      LeftStick, RightStick, LeftShoulder, RightShoulder,
      LeftTrigger, RightTrigger, BigButton,
      A, B, X, Y,
      RightThumbstickUp, RightThumbstickDown,
      RightThumbstickLeft, RightThumbstickRight,
      LeftThumbstickUp, LeftThumbstickDown,
      LeftThumbstickLeft, LeftThumbstickRight,
      _Count
    }

    /// <summary>
    /// Values index the mouse arrays, so _Count must stay last. WheelUp and WheelDown are treated
    /// as buttons that go down for one frame.
    /// </summary>
    public enum MouseButton
    {
      None = 0,
      Left, Right, Middle, XButton1, XButton2, WheelUp, WheelDown,
      _Count
    }

    public struct GamepadPressEvent
    {
      public eGamepadButtons Button;
      public ButtonState Pressed;
    }

    public struct KeyPressEvent
    {
      public Keys Key;
      public ButtonState Pressed;
    }

    public struct MousePressEvent
    {
      public MouseButton Button;
      public ButtonState Pressed;
      public Point ClientPosition;
    }

    /// <summary>
    /// Lets a binding be a key, a mouse button or a gamepad button in one value. Only the field
    /// matching Source is meaningful; the others hold zero or None.
    /// </summary>
    public struct GenericButton : IComparable<GenericButton>, IEquatable<GenericButton>
    {
      public enum EventSource
      {
        KeyPress = 0, MousePress = 1, GamepadPress = 2
      }

      public readonly EventSource Source;
      public readonly Keys KeyPress;
      public readonly MouseButton MouseButton;
      public readonly eGamepadButtons GamepadButton;

      public GenericButton(Keys keyPress)
      {
        this.Source = EventSource.KeyPress;
        MouseButton = MouseButton.None;
        GamepadButton = eGamepadButtons.None;
        this.KeyPress = keyPress;
      }

      public GenericButton(MouseButton mousePress)
      {
        this.Source = EventSource.MousePress;
        KeyPress = 0;
        GamepadButton = eGamepadButtons.None;
        this.MouseButton = mousePress;
      }

      public GenericButton(eGamepadButtons gamepadPress)
      {
        this.Source = EventSource.GamepadPress;
        this.KeyPress = 0;
        MouseButton = MouseButton.None;
        this.GamepadButton = gamepadPress;
      }

      /// <summary>
      /// Orders first by source (keys, then mouse, then gamepad) and then by the value within that
      /// source.
      /// </summary>
      int IComparable<GenericButton>.CompareTo(GenericButton other)
      {
        if (this.Source == other.Source)
        {
          switch (Source)
          {
            case EventSource.KeyPress:
              return KeyPress.CompareTo(other.KeyPress);
            case EventSource.MousePress:
              return MouseButton.CompareTo(other.MouseButton);
            case EventSource.GamepadPress:
              return GamepadButton.CompareTo(other.GamepadButton);
            default:
              throw new InvalidOperationException("Unknown button event source");
          }
        }
        else
          return Source.CompareTo(other.Source);
      }

      /// <summary>
      /// Equal only when the sources match and that source's own value matches; the unused fields
      /// are not compared. Implemented explicitly, so it is reached through
      /// IEquatable&lt;GenericButton&gt;.
      /// </summary>
      bool IEquatable<GenericButton>.Equals(GenericButton other)
      {
        if (this.Source != other.Source)
          return false;

        switch (Source)
        {
          case EventSource.KeyPress:
            return KeyPress.Equals(other.KeyPress);
          case EventSource.MousePress:
            return MouseButton.Equals(other.MouseButton);
          case EventSource.GamepadPress:
            return GamepadButton.Equals(other.GamepadButton);
          default:
            throw new InvalidOperationException("Unknown button event source");
        }
      }
    }

    /// <summary>
    /// Per-slot input snapshot. Arrays ending in Down are held states that persist across frames.
    /// Those ending in Pressed or Released, the event queues and mouseDelta last one frame and are
    /// reset at the start of each Update.
    /// </summary>
    public class PlayerState
    {
      public readonly bool[] keysDown;
      public readonly bool[] keysPressed;
      public readonly bool[] mouseButtonsDown;
      public readonly bool[] mouseButtonsPressed;
      public readonly bool[] mouseButtonsReleased;
      public readonly bool[] gamepadButtonsDown;
      public readonly bool[] gamepadButtonsPressed;
      public readonly Queue<KeyPressEvent> keyPressEvents;
      public readonly Queue<char> charEvents;
      public readonly Queue<MousePressEvent> mousePressEvents;
      public readonly Queue<GamepadPressEvent> gamepadPressEvents;
      public Point mouseClientPos;
      public Vector2 mouseDelta;
      public GamePadState GamepadState, prevGamepadState;
      /// <summary>
      /// Last wheel reading that produced a wheel event; the polling threshold measures from it.
      /// </summary>
      public int mouseWheelVal;

      public PlayerState()
      {
        // 256 entries cover every key code the handlers accept.
        keysDown = new bool[256];
        keysPressed = new bool[256];
        mouseButtonsDown = new bool[(int)MouseButton._Count];
        mouseButtonsPressed = new bool[(int)MouseButton._Count];
        mouseButtonsReleased = new bool[(int)MouseButton._Count];
        gamepadButtonsDown = new bool[(int)eGamepadButtons._Count];
        gamepadButtonsPressed = new bool[(int)eGamepadButtons._Count];
        // Initial capacity only; the queues grow if more events arrive within a frame.
        keyPressEvents = new Queue<KeyPressEvent>(16);
        charEvents = new Queue<char>(16);
        mousePressEvents = new Queue<MousePressEvent>(16);
        gamepadPressEvents = new Queue<GamepadPressEvent>(16);
        mouseClientPos = new Point(-1, -1);
        mouseDelta = new Vector2(0, 0);
      }

      public bool IsKeyDown(Keys k) // indicates normal key state e.g. down, not pressed
      {
        return keysDown[(int)k];
      }

      private bool WasKeyPressed(Keys k) // like a mouse click - a one frame event
      {
        return keysPressed[(int)k];
      }

      public bool IsMouseButtonDown(MouseButton m) // indicates normal button state e.g. down, not pressed
      {
        return mouseButtonsDown[(int)m];
      }

      public bool WasMouseButtonPressed(MouseButton m) // like a mouse click -- a one frame event
      {
        return mouseButtonsPressed[(int)m];
      }

      public bool WasMouseButtonReleased(MouseButton m) // like a mouse unclick -- a one frame event
      {
        return mouseButtonsReleased[(int)m];
      }

      public bool IsGamepadButtonDown(eGamepadButtons gpb) // indicates normal button state e.g. down, not pressed
      {
        return gamepadButtonsDown[(int)gpb];
      }

      private bool WasGamepadButtonPressed(eGamepadButtons gpb) // like a mouse click --a one frame event
      {
        return gamepadButtonsPressed[(int)gpb];
      }

      public bool WasEscKeyPressed()
      {
        return WasKeyPressed(Keys.Escape);
      }


      /// <summary>
      /// Dispatches to the one-frame check for the button's source. WasKeyPressed and
      /// WasGamepadButtonPressed are private, so this is how callers reach them.
      /// </summary>
      public bool WasGenericButtonPressed(GenericButton gb)
      {
        switch (gb.Source)
        {
          case GenericButton.EventSource.KeyPress:
            return WasKeyPressed(gb.KeyPress);
          case GenericButton.EventSource.MousePress:
            return WasMouseButtonPressed(gb.MouseButton);
          case GenericButton.EventSource.GamepadPress:
            return WasGamepadButtonPressed(gb.GamepadButton);
          default:
            throw new InvalidOperationException("Unknown button event source");
        }
      }

      /// <summary>
      /// A null list counts as nothing pressed, and the first match ends the scan.
      /// </summary>
      public bool WasAnyGenericButtonPressed(PartialArray<GenericButton> buttons)
      {
        if (buttons != null)
          foreach (var b in buttons)
            if (WasGenericButtonPressed(b))
              return true;
        return false;
      }

      /// <summary>
      /// Same dispatch as WasGenericButtonPressed, but on held state, so it stays true for as long
      /// as the button is held.
      /// </summary>
      public bool IsGenericButtonDown(GenericButton gb)
      {
        switch (gb.Source)
        {
          case GenericButton.EventSource.KeyPress:
            return IsKeyDown(gb.KeyPress);
          case GenericButton.EventSource.MousePress:
            return IsMouseButtonDown(gb.MouseButton);
          case GenericButton.EventSource.GamepadPress:
            return IsGamepadButtonDown(gb.GamepadButton);
          default:
            throw new InvalidOperationException("Unknown button event source");
        }
      }

      /// <summary>
      /// A null list counts as nothing down, and the first held button ends the scan.
      /// </summary>
      public bool IsAnyGenericButtonDown(PartialArray<GenericButton> buttons)
      {
        if (buttons != null)
          foreach (var b in buttons)
            if (IsGenericButtonDown(b))
              return true;
        return false;
      }
    }

    private PlayerState[] m_PlayerStates;
  }
}
