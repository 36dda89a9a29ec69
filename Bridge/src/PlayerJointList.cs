using System.Collections.Generic;
using BulletEngine;

namespace Bridge
{
    /// <summary>
    /// Saving and loading of player-built joints
    /// </summary>
    public partial class GameLevel
    {
        /// <summary>
        /// Serialised form of a player's design, holding only endpoints and material, so physics is
        /// rebuilt on load.
        /// </summary>
        public struct PlayerJointList
        {
            public List<SJoint> JointList;
            
            public struct SJoint
            {
                public Vector2Int start;
                public Vector2Int end;
                public BuildingMaterial material;
            }
        }

        /// <summary>
        /// Save all player joints as part of the player's data
        /// </summary>
        public void SavePlayerJoints(string filename, Microsoft.Xna.Framework.PlayerIndex activePlayer)
        {
            PlayerJointList pjl;
            pjl.JointList = new List<PlayerJointList.SJoint>();
            foreach (PlayerJoint joint in ActiveRepresentation.m_PlayerJoints)
            {
                pjl.JointList.Add(new PlayerJointList.SJoint { start = joint.start, end = joint.end , material = joint.material });
            }
            BulletEngine.GamePlayerData gpd = BulletEngine.GameShellBase.TheGameShell.GetPlayerData(activePlayer);
            gpd.SavePlayerData<PlayerJointList>(filename, pjl);
        }

        /// <summary>
        /// Load all saved player joints for a player's session (adding them to the game like part of the map)
        /// </summary>
        public bool LoadPlayerJoints(string filename, Microsoft.Xna.Framework.PlayerIndex activePlayer, FarseerPhysics.Dynamics.World physicsWorld)
        {
            if (BulletEngine.GameBase.IsTrialMode)
                return false;

            PlayerJointList pjl;
            BulletEngine.GamePlayerData gpd = BulletEngine.GameShellBase.TheGameShell.GetPlayerData(activePlayer);
            // Joints are replayed through AddPlayerJoint in order, so invalid ones are skipped
            // silently and a later duplicate span replaces an earlier one. True means the file
            // loaded, not that every joint was placed.
            if (gpd.LoadPlayerData(filename, out pjl))
            {
                PlayerJoint pj;
                foreach (PlayerJointList.SJoint joint in pjl.JointList)
                {
                    this.AddPlayerJoint(joint.start, joint.end, joint.material, physicsWorld, out pj);
                }
                return true;
            }
            return false;
        }

    }
}
