using System.Collections.Generic;

namespace Bridge
{
    public partial class GameLevel
    {
        /// <summary>
        /// The player's joints as they stand now, for the game to draw and pick them.
        /// </summary>
        internal IEnumerable<PlayerJoint> PlayerJoints
        {
            get { return ActiveRepresentation.m_PlayerJoints; }
        }
    }
}
