/*
 * Adds a player owner and team to a networked world object, plus an optional icon texture. Owner
 * id and team id are DeltaFields serialized ahead of the base fields, while the NetPlayer
 * reference stays local. On a server the reference is set only through SetPlayerOwner; on a client
 * each Update looks the id up on the network client until a NetPlayer is found. The icon is loaded
 * from content during LoadContent and may stay null.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace BulletEngine.Net
{
    /// <summary>
    /// Network Object that exists and is simulated in the world
    /// </summary>
    public abstract class NetworkWorldOwnedObject : NetworkWorldObject
    {
        private DeltaField<int> m_PlayerOwnerId;
        private DeltaField<byte> m_TeamId;

        /// <summary>
        /// Not serialized; rebuilt on clients from PlayerOwnerId in Update.
        /// </summary>
        private NetPlayer m_PlayerOwner = null;

        private readonly string m_IconTextureName;
        private Texture2D m_IconTexture = null;


        /// <summary>
        /// Get the Unique ID for the owner of this object, get the NetPlayer with this ID from the client this contains the PlayerOwner
        /// if it isn't already loaded, null if none is available
        /// </summary>
        public int PlayerOwnerId { get { return m_PlayerOwnerId.Data; } }
        public byte TeamId { get { return m_TeamId.Data; } }
        public NetPlayer PlayerOwner { get { return m_PlayerOwner; } }


        protected NetworkWorldOwnedObject(GameBase game, int remoteId, byte ownerId, NetworkClient localClient, string iconTextureName)
            : base(game, remoteId, ownerId, localClient)
        {
            m_IconTextureName = iconTextureName;
        }

        /// <summary>
        /// Owner id and team id go first, then the base fields, so this type's layout is owner,
        /// team, position, orientation, velocity, owner connection byte.
        /// </summary>
        public override void NetSerialize(NetPacket dataBuffer, bool fullUpdate, NetworkClient clientConnection)
        {
            dataBuffer.SerializeReadWrite(ref m_PlayerOwnerId, fullUpdate, this);
            dataBuffer.SerializeReadWrite(ref m_TeamId, fullUpdate, this);
            base.NetSerialize(dataBuffer, fullUpdate, clientConnection);
        }
        public override void ClearObjectUpdatedBit()
        {
            m_PlayerOwnerId.ClearUpdatedBit();
            m_TeamId.ClearUpdatedBit();
            base.ClearObjectUpdatedBit();
        }

        protected override void LoadContent(GraphicsDevice graphicsDevice)
        {
            // Skips loading when no name was given or a texture is already held, so repeated
            // LoadContent calls load at most once.
            if (m_IconTexture == null && m_IconTextureName != null)
            {
                try
                {
                    m_IconTexture = Game.Content.Load<Texture2D>(m_IconTextureName);
                }
                catch (Microsoft.Xna.Framework.Content.ContentLoadException)
                {
                    // A missing asset is logged as a warning and leaves the icon null instead of
                    // failing initialization, so GetIconTexture can return null.
                    m_IconTexture = null;
                    Logger.Instance.BeginWrite(Logger.eLogLevel.Warning);
                    Logger.Instance.Write("File not found: "); Logger.Instance.Write(m_IconTextureName);
                    Logger.Instance.EndWriteLine();
                }
            }

            base.LoadContent(graphicsDevice);
        }

        public override void Update(DualGameTime gameTime)
        {
            // Until a lookup succeeds this runs every Update; an object that is not a NetPlayer
            // yields null through the as cast and is tried again next time.
            if (!m_IsServerObject && PlayerOwner == null)
            {
                NetPlayer owner = NetClient.TryGetObject(PlayerOwnerId) as NetPlayer;
                if (owner != null)
                    SetPlayerOwner(owner);
            }

            base.Update(gameTime);
        }

        public void SetPlayerOwner(NetPlayer player)
        {
            // Team is copied from the player at this moment, so later team changes on the player
            // are not followed unless SetTeamId is called.
            m_PlayerOwnerId.SetData(player.NetworkId, this);
            m_TeamId.SetData(player.TeamId, this);
            m_PlayerOwner = player;
        }
        public void SetTeamId(byte teamId)
        {
            m_TeamId.SetData(teamId, this);
        }


        public Texture2D GetIconTexture()
        {
            return m_IconTexture;
        }
        public static bool CollisionFilterNetworkWorldOwnedObject(ICollideable collideObj)
        {
            return collideObj is NetworkWorldOwnedObject;
        }
    }
}
