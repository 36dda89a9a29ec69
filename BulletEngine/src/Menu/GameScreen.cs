using Microsoft.Xna.Framework;
using System;

namespace BulletEngine.Menu
{
    /// <summary>
    /// Order of a screen's life: slide on, stay active, slide off, then stay hidden while covered.
    /// </summary>
    public enum ScreenState
    {
        TransitionOn,
        Active,
        TransitionOff,
        Hidden,
    }

    /// <summary>
    /// TransitionPosition runs from 1 (fully off) to 0 (fully on), and Update moves it each frame
    /// toward the target for the current state.
    /// </summary>
    public abstract class GameScreen
    {
        #region Properties

        private bool isPopup = false;
        public bool IsPopup
        {
            get { return isPopup; }
            protected set { isPopup = value; }
        }

        // How long will it take to transition in and out?
        private TimeSpan transitionOnTime = TimeSpan.Zero;
        public TimeSpan TransitionOnTime
        {
            get { return transitionOnTime; }
            protected set { transitionOnTime = value; }
        }
        private TimeSpan transitionOffTime = TimeSpan.Zero;
        public TimeSpan TransitionOffTime
        {
            get { return transitionOffTime; }
            protected set { transitionOffTime = value; }
        }

        // What fraction of the total, ie. 0.0f or 0.5f or 1.0f
        private float transitionPosition = 1.0f;
        /// <summary>
        /// This starts at 1, so a new screen begins fully off and transitions on.
        /// </summary>
        public float TransitionPosition
        {
            get { return transitionPosition; }
            protected set { transitionPosition = value; }
        }

        // If we are still moving one way or another
        private bool isAnimating = false;
        public byte TransitionAlpha
        {
            // Position 0 gives 255 (opaque), position 1 gives 0. Position 0.5 gives 127, because
            // the cast truncates 127.5.
            get { return (byte)(255 - (TransitionPosition * 255)); }
        }
        public bool IsAnimating
        {
            // Either transition state counts as animating, whatever the flag holds.
            get { return screenState == ScreenState.TransitionOn || screenState == ScreenState.TransitionOff || isAnimating; }
            protected set { isAnimating = value; }
        }
        
        // Whether we are currently transiting or not
        private ScreenState screenState = ScreenState.TransitionOn;
        public ScreenState ScreenState
        {
            get { return screenState; }
            protected set { screenState = value; }
        }

        private bool isExiting = false;
        public bool IsExiting
        {
            get { return isExiting; }
            protected internal set { isExiting = value; }
        }

        private bool otherScreenHasFocus;

        public bool IsActive
        {
            // A screen that is still transitioning on already counts as active, so it takes input
            // while sliding in.
            get { return !otherScreenHasFocus && (screenState == ScreenState.TransitionOn || screenState == ScreenState.Active); }
        }

        public ScreenManager ScreenManager
        {
            get { return screenManager; }
            internal set { screenManager = value; }
        }
        private ScreenManager screenManager;

        public PlayerIndex? ControllingPlayer
        {
            get { return controllingPlayer; }
            internal set { controllingPlayer = value; }
        }
        private PlayerIndex? controllingPlayer;

        #endregion

        #region Operations

        public virtual void LoadContent() { }
        public virtual void UnloadContent() { }
        public virtual void OnAddScreen() { }
        public virtual void OnRemoveScreen() { }

        public virtual void Update(DualGameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            this.otherScreenHasFocus = otherScreenHasFocus;

            if (isExiting)
            {
                // If the screen is going away to die, it should transition off.
                screenState = ScreenState.TransitionOff;

                // Removal waits until the off transition has reached 1.
                if (!UpdateTransition(gameTime, transitionOffTime, 1))
                {
                    // When the transition finishes, remove the screen
                    ScreenManager.RemoveScreen(this);
                }
            }
            else if (coveredByOtherScreen)
            {
                // If the screen is covered by another, it should transition off.
                // If (when) the transition finishes, it should be considered hidden.
                if (UpdateTransition(gameTime, transitionOffTime, 1))
                {
                    // Still busy transitioning
                    screenState = ScreenState.TransitionOff;
                }
                else
                {
                    // Transition finished
                    screenState = ScreenState.Hidden;
                }
            }
            else
            {
                // Otherwise the screen should transition on and become active.
                if (UpdateTransition(gameTime, transitionOnTime, -1))
                {
                    // Still busy transitioning.
                    screenState = ScreenState.TransitionOn;
                }
                else
                {
                    // Transition finished.
                    screenState = ScreenState.Active;
                }
            }
        }

        /// <summary>
        /// Direction +1 moves toward 1 (off) and -1 toward 0 (on). Returns true while still moving.
        /// Real elapsed time is used: a 500 ms transition at 16 ms per frame advances 0.032 per
        /// frame.
        /// </summary>
        private bool UpdateTransition(DualGameTime gameTime, TimeSpan time, int direction)
        {
            // How much should we move by?
            Single transitionDelta = 1.0f;
            // A zero duration covers the whole range in a single step.
            if (time == TimeSpan.Zero)
            {
                transitionDelta = 1.0f;
            }
            else
            {
                // This is a hack because the frame rate fluctates when left idle for a period of time, perhaps because the camera moves
                // It causes dialogs to move at different speeds at various times
                transitionDelta = (Single)(gameTime.ElapsedRealTime.TotalMilliseconds / time.TotalMilliseconds);
            }

            // Update the transition position.
            transitionPosition += transitionDelta * direction;

            // Did we reach the end of the transition?
            if (((direction < 0) && (transitionPosition <= 0)) ||
                ((direction > 0) && (transitionPosition >= 1)))
            {
                // Clamp any overshoot, so 1.02 becomes 1 and -0.03 becomes 0.
                transitionPosition = MathHelper.Clamp(transitionPosition, 0, 1);
                return false;
            }

            // Otherwise we are still busy transitioning.
            return true;
        }

        public virtual void HandleInput(InputState input) { }
        public virtual void Draw(DualGameTime gameTime) { }

        public void ExitScreen()
        {
            // With no off transition the screen is removed now, without waiting for another
            // Update.
            if (TransitionOffTime == TimeSpan.Zero)
            {
                // If the screen has a zero transition time, remove it immediately.
                ScreenManager.RemoveScreen(this);
            }
            else
            {
                // Otherwise flag that it should transition off and then exit.
                isExiting = true;
            }
        }

        #endregion
    }
}
