using Microsoft.Xna.Framework;

namespace BulletEngine.Menu
{
    // Helper enum describes the screen transition state.
    public enum ScreenState
    {
        TransitionOn,
        Active,
        TransitionOff,
        Hidden,
    }
}
