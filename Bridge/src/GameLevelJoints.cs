using System.Collections.Generic;
using FarseerPhysics.Dynamics;

namespace Bridge
{
    public partial class GameLevel
    {
        /// <summary>
        /// The undo snapshot that the last SaveUndoPoint replaced.
        /// </summary>
        LevelRepresentation m_ReplacedUndoPoint;

        /// <summary>
        /// The player's joints as they stand now, for the game to draw and pick them.
        /// </summary>
        internal IEnumerable<PlayerJoint> PlayerJoints
        {
            get { return ActiveRepresentation.m_PlayerJoints; }
        }

        /// <summary>
        /// After a refused edit, puts back the design saved by the last SaveUndoPoint and the undo
        /// snapshot that it replaced.
        /// </summary>
        internal void RevertRefusedEdit(World physicsWorld)
        {
            UndoSwap(physicsWorld);
            m_ActiveData[1] = m_ReplacedUndoPoint;
        }
    }
}
