/*
 * Event arguments that carry only which player raised an event.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace BulletEngine.Menu
{
    public class PlayerIndexEventArgs : EventArgs
    {
        private PlayerIndex playerIndex;

        /// <summary>
        /// The index is fixed at construction, and the class offers no way to change it.
        /// </summary>
        public PlayerIndexEventArgs(PlayerIndex playerIndex)
        {
            this.playerIndex = playerIndex;
        }

        public PlayerIndex PlayerIndex
        {
            get { return playerIndex; }
        }
    }
}
