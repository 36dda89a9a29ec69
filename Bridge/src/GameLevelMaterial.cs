using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Factories;
using FarseerPhysics.Collision;
using BulletEngine;

namespace Bridge
{
    /// <summary>
    /// Class designated to game engine considerations of materials, cost, construction, deconstruction, etc
    /// </summary>
    public partial class GameLevel
    {
        /// <summary>
        /// Return whether material usage is permitted in the present level
        /// </summary>
        public bool IsMaterialAllowed(BuildingMaterial material)
        {
            // A linear search; the list holds at most _Count entries.
            for (int i = 0; i < m_LevelData.AllowedMaterials.Length; ++i)
            {
                if (m_LevelData.AllowedMaterials[i] == material)
                    return true;
            }
            return false;
        }
    }
}
