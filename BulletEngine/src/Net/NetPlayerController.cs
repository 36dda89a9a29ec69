/*
 * A networked controller tracks the player it drives by replicating that player's network ID as a
 * delta field. On the host, the constructor registers the controller, and HostSpawnPlayer creates
 * the player and puts it on a team. On each data update and each frame, CheckPlayerId resolves the
 * replicated ID back to a local NetPlayer once that object exists. The resolved player, the
 * controller itself and the game info object count as relevant to this controller.
 */
using System;

namespace BulletEngine.Net
{
    public abstract class NetPlayerController : NetworkObject
    {
        #region Member Objects

        private NetPlayer _player;

        /// <summary>
        /// Network ID of the controlled player, replicated so the other side can find the same
        /// object.
        /// </summary>
        protected NetworkObject.DeltaField<int> m_RelevanceObjectId;

        #endregion //Member Objects

        #region Properties

        public NetPlayer Player
        {
            get
            {
                return _player;
            }
            // value must be non-null, because its NetworkId is copied into the replicated field.
            private set
            {
                _player = value;
                m_RelevanceObjectId.SetData(_player.NetworkId, this);
            }
        }

        #endregion //Properties

        #region Constructor

        protected NetPlayerController(GameBase game, int remoteId, byte ownerId, NetworkClient localClient) : base(game, remoteId, ownerId, localClient)
        {
            // Only a controller created on the host side is registered with the host.
            NetworkHost host = localClient as NetworkHost;
            if (host != null)
            {
                host.RegisterPlayerController(this);
            }
        }

        #endregion //Constructor

        #region Public Methods

        public override void NetSerialize(NetPacket dataBuffer, bool fullUpdate, NetworkClient clientConnection)
        {
            // This field is handled before the base fields, so reads and writes must keep this
            // order.
            dataBuffer.SerializeReadWrite(ref m_RelevanceObjectId, fullUpdate, this);

            base.NetSerialize(dataBuffer, fullUpdate, clientConnection);
        }

        public override void ClearObjectUpdatedBit()
        {
            m_RelevanceObjectId.ClearUpdatedBit();
            base.ClearObjectUpdatedBit();
        }

        #endregion //Public Methods

        #region Internal Methods

        protected override void OnNetworkDataUpdate(NetworkClient clientConnection)
        {
            CheckPlayerId();
            base.OnNetworkDataUpdate(clientConnection);
        }

        /// <summary>
        /// Only the inner flag is set here; the outer flag stays false unless an override sets it.
        /// </summary>
        public virtual void IsObjectRelevant(NetworkObject netObj, out bool isRelevantInner, out bool isRelevantOuter)
        {
            isRelevantInner = false;
            isRelevantOuter = false;

            // Owned player controller is always relevant
            if (netObj == this)
            {
                isRelevantInner = true;
            }

            // The player object for this controller is always relevant
            if (Player != null && netObj.NetworkId == Player.NetworkId)
            {
                isRelevantInner = true;
            }

            // The game info object for this controller is always relevant
            if (netObj is NetGameInfo)
            {
                isRelevantInner = true;
            }
        }

        protected NetPlayer HostSpawnPlayer(Type objectType, NetworkHost host)
        {
            // Throws if objectType was never registered with the object factory.
            int typeId = NetworkObjectFactory.Instance.GetTypeId(objectType);
            NetPlayer netObj = host.CreateHostPlayerObject(typeId, OwnerConnectionId, this);

            string failureMessage;
            host.PlayerJoinTeam(this, -1, out failureMessage);

            return netObj;
        }

        public void SetPlayer(NetPlayer player)
        {
            Player = player;
        }

        /// <summary>
        /// Re-resolves when no player is set or its ID differs from the replicated one; an ID of
        /// zero or below is ignored. Example: with Player null and the field holding 7, object 7 is
        /// looked up and becomes the player if it is already known locally; if not, the next call
        /// tries again.
        /// </summary>
        private void CheckPlayerId()
        {
            bool playerVarChanged = (Player == null || Player.NetworkId != m_RelevanceObjectId.Data);
            if (playerVarChanged)
            {
                if (m_RelevanceObjectId.Data > 0)
                {
                    NetworkObject netObj = NetClient.TryGetObject(m_RelevanceObjectId.Data);
                    if (netObj != null)
                    {
                        NetPlayer player = netObj as NetPlayer;
                        SetPlayer(player);
                    }
                }
            }
        }

        #endregion

        #region Abstract Methods

        public override void Update(DualGameTime gameTime)
        {
            // Also checked every frame, so a player object that arrives after a data update is
            // still picked up.
            CheckPlayerId();
            base.Update(gameTime);
        }

        #endregion
    }
}
