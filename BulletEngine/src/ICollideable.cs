using Microsoft.Xna.Framework;

namespace BulletEngine
{
    // NOTE: If I ever add more funcs to this, I'm probably leaving the 'vtable' behind in favor of 'parallel arrays'...
    public interface ICollideable
    {
        /// <summary>
        /// collideOutput is an out parameter, so implementations must assign it on every path.
        /// </summary>
        bool CollisionTest(ref CollisionInput collideInput, out CollisionOutput collideOutput);
    }
}
