using System;
using System.Collections.Generic;


namespace BulletEngine.Net
{
    /// <summary>
    /// This is the start of all network objects, it contains a very small amount of data. The engine guarantees that the client will
    /// destroy and remove all NetObjCommon over the network when the object is Destroyed.
    /// </summary>
    public abstract class NetworkObject : GameObjectBase
    {
        /// <summary>
        /// The sign tells which side created the object: positive ids are made by the host and
        /// negative ids by a client, so the two never collide.
        /// </summary>
        private readonly int m_NetworkId;           // unique ID for every network object (positive values created by host, negative values created by client)
        private readonly int m_NetTypeId;           // GUID for the NetworkObject type, so it can be factory built
        /// <summary>
        /// byte.MaxValue marks an object owned by the server.
        /// </summary>
        private readonly byte m_OwnerConnectionId;  // which connection is the owner of this object? (who CAN write to it) byte.MaxValue if the server owns this object
        private bool m_IsDestroyed;
        private readonly NetworkClient m_NetClient;
        protected readonly bool m_IsServerObject;        // is this object we're on the server?

        /// <summary>
        /// Starts true in the constructor, so every new object is sent at least once.
        /// </summary>
        protected bool m_DataHasChanged;            // if this is true, this object gets sent over the network - IMPORTANT: Should only be set true from update functions or NetSerialize reading

        public abstract string GetLocalTypeName();                      // used for network factory creation debugging
        public int NetworkId { get { return m_NetworkId; } }
        public bool DataHasChanged { get { return m_DataHasChanged; } } // if true, this object's propertise have changed
        public byte OwnerConnectionId { get { return m_OwnerConnectionId; } }
        public bool IsDestroyed { get { return m_IsDestroyed; } }
        protected NetworkClient NetClient { get { return m_NetClient; } }

        /// <summary>
        /// Id for the network type, differs depending on host / peer rules for type ID creation
        /// </summary>
        public int NetObjTypeId { get { return m_NetTypeId; } }

        /// <summary>
        /// Time since only full data updates were sent regard this object (everything but the last timestamps)
        /// </summary>
        public double LastFullUpdateTime { get; set; }


        /// <summary>
        /// GetType() returns the most derived type, so the factory type id matches the concrete
        /// class even when read from this base constructor.
        /// </summary>
        protected NetworkObject(GameBase game, int remoteId, byte ownerId, NetworkClient localClient)
            : base(game)
        {
            m_NetworkId = remoteId;
            m_NetTypeId = NetworkObjectFactory.Instance.GetTypeId(GetType());
            m_OwnerConnectionId = ownerId;
            m_IsDestroyed = false;
            m_NetClient = localClient;
            // A new object counts as changed so its first state goes out on the next send.
            m_DataHasChanged = true;
            // -1 means no full update has been sent yet.
            LastFullUpdateTime = -1;
            // The host side is told apart by the client's runtime type, NetworkHost.
            m_IsServerObject = localClient is NetworkHost;
        }
        public void DestroyNetObject()
        {
            // Guarded so RemoveFromGame runs at most once however often this is called.
            if (!m_IsDestroyed)
            {
                m_IsDestroyed = true;
                RemoveFromGame();   // starts the destroying process on the server
            }
        }


        /// <summary>
        /// Virtual function to Write/Read the data in this packet
        /// </summary>
        /// <param name="dataBuffer">which data structure is being read/written to (NetPacketWrite/NetPacketRead)</param>
        /// <param name="fullUpdate">should we send EVERYTHING? or only the minimal timestamped data</param>
        /// <param name="clientConnection">which client send/receives this data?</param>
        public virtual void NetSerialize(NetPacket dataBuffer, bool fullUpdate, NetworkClient clientConnection)
        {
            ///// NetObject these properties must be declared first - - - - - - - - 
            if (dataBuffer.IsWriter)
                (dataBuffer as NetPacketWrite).WriteByte(m_OwnerConnectionId);
            else
            {
                (dataBuffer as NetPacketRead).ReadByte();     // ignore this param, it allows us to filter packets we shouldn't read from client a while OnNetworkDataUpdate is activated
                // Called on read only, after the base fields are consumed; derived fields are
                // already read because overrides serialize before calling base.
                OnNetworkDataUpdate(clientConnection);
            }
        }

        /// <summary>
        /// This clears the updated flags all the way through derived classes. This isn't exactly defined by NetworkObject.cs, it's
        /// defined in the derived classes - they decide which variables are updated and which aren't.
        /// Useful for clearing update bits after a packet has been sent so it doesn't resend it again
        /// </summary>
        public virtual void ClearObjectUpdatedBit()
        {
            // Overrides clear their own DeltaFields first and then call this, so the whole chain
            // is reset.
            m_DataHasChanged = false;
        }

        protected virtual void OnNetworkDataUpdate(NetworkClient clientConnection)
        {
        }


        // This encapsulates a variable of data that is setup for Net Serialization. Use setData over the .Data variable (this lets the net lib know when the NetworkObject needs a resync)
        // Use .Data to get the actual data of the object
        // IMPORTANT: Override Data.Equals!!!! Must be in order for the network update system to work (in derived class)
        public struct DeltaField<T> where T: IEquatable<T>
        {
            public bool Updated { get; private set; }
            private T m_Val;
            public T Data { get { return m_Val; } }

            /// <summary>
            /// Only a changed value marks the field and owner dirty, so setting the same value adds
            /// no network traffic.
            /// </summary>
            public void SetData(T val, NetworkObject owner)
            {
                if (!EqualityComparer<T>.Default.Equals(m_Val, val))
                    ForceSetData(val, owner);
            }

            /// <summary>
            /// Marks the field and owner dirty even when the value is unchanged, to force a resend.
            /// </summary>
            public void ForceSetData(T val, NetworkObject owner)
            {
                m_Val = val;
                Updated = true;
                // A struct method may write the outer class's private field because DeltaField is
                // nested in NetworkObject.
                owner.m_DataHasChanged = true;
            }

            public void ClearUpdatedBit()
            {
                Updated = false;
            }
        }
    }
}
