using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Factories;
using FarseerPhysics.Collision;

namespace Bridge
{
    /// <summary>
    /// Class designated to geometric considerations of points
    /// </summary>
    public partial class GameLevel
    {
        /// <summary>
        /// Check if the point is within model bounds and within the ground curve
        /// </summary>
        private bool TestValidPoint(int x, int y, out bool isGroundHeight)
        {
            isGroundHeight = false;
            if (x < 0 || y < 0 || x >= m_LevelData.Dimensions.X || y >= m_LevelData.Dimensions.Y)
                return false;

            {
                int groundHeight = x >= m_LevelData.GroundHeights.Length ? m_LevelData.GroundHeights[m_LevelData.GroundHeights.Length-1] : m_LevelData.GroundHeights[x];
                // Points strictly below the ground surface are rejected. A point exactly on it is
                // flagged so callers can restrict new ground contacts.
                if (y < groundHeight)
                    return false;
                if (y == groundHeight)
                    isGroundHeight = true;
            }
            return true;
        }
    }
}
