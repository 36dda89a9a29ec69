/*
 * Represents a networked player: a living object with a controller id, ping, a name and smoothed
 * copies of its position and velocity. Serialization handles the controller id, ping and name
 * before the NetLivingObject fields; delta updates precede the name with a flag and send it only
 * when it changed. After each network update the controller reference is rebuilt from the id if
 * needed and the predicted values are blended toward the received ones. Kill and revive switch the
 * alive flag and run overridable hooks.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace BulletEngine.Net
{
    /// <summary>
    /// Network object which represents the player in a net game of bullet. Contains the controller ID and a string name as well as health. Contains some predicted positional data
    /// to attempt to overcome simulation latency.
    /// </summary>
    public abstract class NetPlayer : NetLivingObject 
    {
        protected NetworkObject.DeltaField<int> m_ControllerId;
        protected NetworkObject.DeltaField<short> m_Ping;
        protected NetworkObject.DeltaField<bool> m_NameChange;
        protected readonly StringBuilderNG m_Name = new StringBuilderNG(32);
        /// <summary>
        /// Smoothed copies of Position and Velocity, changed only in OnNetworkDataUpdate.
        /// </summary>
        protected Vector3 m_PredictedPosition;
        protected Vector3 m_PredictedVelocity;

        NetPlayerController m_Controller;

        // properties
        public NetPlayerController  Controller { get { return m_Controller; } }
        public int ControllerId { get { return m_ControllerId.Data; } }
        public StringBuilderNG Name { get { return m_Name; } }
        public Int16 Ping { get { return m_Ping.Data; } set { m_Ping.SetData(value, this); } }
        public Vector3 PredictedPosition { get { return m_PredictedPosition; } }
        
        public NetPlayer(GameBase game, int remoteId, byte ownerId, NetworkClient localClient) 
            : base(game, remoteId, ownerId, localClient, "Texture/Icon/Player")
        {
            this.Orientation = new Vector3(0, 0, -1);
            this.SetTeamId(byte.MaxValue);        // 255 teams = ffa
            // Health zero here does not call SetAlive, since the base constructor already left the
            // object dead.
            this.SetHealth(0x0);                  // start off not visible
            this.m_NameChange.ForceSetData(true, this);
            this.m_Name.Append("Player".ToCharArray());
        }

        // Network serialization
        public override void NetSerialize(NetPacket dataBuffer, bool fullUpdate, NetworkClient clientConnection)
        {
            dataBuffer.SerializeReadWrite(ref m_ControllerId, fullUpdate, this);
            dataBuffer.SerializeReadWrite(ref m_Ping, fullUpdate, this);
            if (dataBuffer.IsWriter == true)
            {
                NetPacketWrite wpkt = dataBuffer as NetPacketWrite;
                // Full updates always carry the name without a flag; delta updates carry the flag
                // first and the name only when it is set, and the reader below mirrors this.
                if (fullUpdate == false)
                    wpkt.WriteBool(m_NameChange.Updated);
                if (fullUpdate == true || m_NameChange.Updated == true)
                    wpkt.WriteString(m_Name);
            }
            else
            {
                NetPacketRead rpkt = dataBuffer as NetPacketRead;
                bool readName = fullUpdate;
                if(fullUpdate == false)
                    readName = rpkt.ReadBool();

                if (readName == true)
                    rpkt.ReadString(m_Name);
            }

            // base serialize
            base.NetSerialize(dataBuffer, fullUpdate, clientConnection);
        }

        public override void ClearObjectUpdatedBit()
        {
            m_ControllerId.ClearUpdatedBit();
            m_Ping.ClearUpdatedBit();
            m_NameChange.ClearUpdatedBit();
            base.ClearObjectUpdatedBit();
        }

        protected override void OnNetworkDataUpdate(NetworkClient clientConnection)
        {
            // Check for Invalid controller ids
            CheckControllerId();

            // Set Predicted stuff
            float factor = 0.25f;
            // If the prediction is more than 2 units off (squared length over 4) it snaps to the
            // received position, otherwise it moves a quarter of the way. Example: predicted 0 and
            // received 1 give 0.25; received 3 gives 3.
            if ((this.Position - m_PredictedPosition).LengthSquared() > 2 * 2)
                factor = 1.0f;

            m_PredictedPosition = factor * this.Position + ((1 - factor) * m_PredictedPosition);
            // Velocity uses the same factor, so it snaps whenever position does.
            m_PredictedVelocity = factor * this.Velocity + ((1 - factor) * m_PredictedVelocity);

            base.OnNetworkDataUpdate(clientConnection);
        }

        public override string GetLocalTypeName()
        {
            return "Player";
        }

        // Controller
        public void SetController(NetPlayerController controller)
        {
            m_Controller = controller;
            m_ControllerId.SetData(controller.NetworkId, this);
        }

        // Bad state checks
        void CheckControllerId()
        {
            // go through the controller id stuff
            if (m_Controller == null || m_Controller.NetworkId != m_ControllerId.Data)
            {
                // Read controller id from deserialize
                if (m_ControllerId.Data > 0)
                {
                    // Reached only when the cached controller is missing or its id differs; ids of
                    // zero or less and failed lookups leave the old reference in place.
                    NetPlayerController playerCont = NetClient.TryGetObject(m_ControllerId.Data) as NetPlayerController;
                    if (playerCont != null)
                        m_Controller = playerCont;
                }
            }
        }

        // Name
        public void SetName(StringBuilderNG newName)
        {
            // filter non alphanumeric names, so we don't get evil log in stuff happening!
            m_Name.Clear();
            // Keeps only letters and digits, so "Bob_1!" becomes "Bob1", and a name with neither
            // becomes empty.
            for (int i = 0; i < newName.Length; i++)
            {
                char ch = newName[i];
                if (char.IsLetterOrDigit(ch))
                    m_Name.Append(ch);
            }

            // Marks the name changed so the next delta update sends it.
            m_NameChange.ForceSetData(true, this);
        }

        // Kill & Revive
        public void KillPlayer(bool totalReset)
        {
            // The kill hook runs only for a living player unless totalReset forces it; the player
            // ends dead either way.
            if(IsAlive == true || totalReset == true)
                OnPlayerKill(totalReset);

            this.SetAlive(false);
        }

        public void RevivePlayer(bool callOnSpawn)
        {
            // Set alive first so the spawn hook sees a living player.
            this.SetAlive(true);

            if (callOnSpawn == true)
                OnPlayerSpawn();
        }

        protected virtual void OnPlayerSpawn() { }
        protected virtual void OnPlayerKill(bool totalReset) { }

        // Filters
        static public bool CollisionFilterPlayers(ICollideable input)
        {
            // Filter for ObjectCallback that accepts only NetPlayer instances.
            return input as NetPlayer != null;
        }
    }
}
