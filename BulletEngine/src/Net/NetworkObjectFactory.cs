/*
 * Singleton registry that creates network objects from their type or type ID, calling the public
 * static method that each NetworkObject subclass exposes with the CreateNetworkObjectMethod
 * signature.
 */
using System;

namespace BulletEngine.Net
{
    public sealed class NetworkObjectFactory : Factory<NetworkObject, NetworkObjectFactory.CreateNetworkObjectMethod>
    {
        /// <summary>
        /// A subclass needs exactly one public static method with this signature: with none it is
        /// not registered, and with two the scan throws.
        /// </summary>
        public delegate NetworkObject CreateNetworkObjectMethod(int netId, NetPacketRead initialUpdate, byte ownerId, NetworkClient clientConnection);

        #region Singleton

        private static NetworkObjectFactory _instance = new NetworkObjectFactory();

        public static NetworkObjectFactory Instance
        {
            get
            {
                return _instance;
            }
        }

        #endregion

        #region Constructor

        private NetworkObjectFactory()
            : base("NetObjectFactory")
        {
        }

        #endregion

        #region Object Factory

        public NetworkObject CreateObject(Type type, int netId, NetPacketRead initialUpdate, byte ownerId, NetworkClient clientConnection)
        {
            // Throws for an unregistered type, because the ID lookup uses the dictionary indexer.
            CreateNetworkObjectMethod factoryMethod = GetFactoryMethod(type);
            return factoryMethod(
                netId,
                initialUpdate,
                ownerId,
                clientConnection);
        }

        public NetworkObject CreateObject(int typeId, int netId, NetPacketRead initialUpdate, byte ownerId, NetworkClient clientConnection)
        {
            // An out-of-range ID gives null here, so callers must check the result.
            CreateNetworkObjectMethod factoryMethod = GetFactoryMethod(typeId);
            if (factoryMethod == null)
            {
                return null;
            }
            return factoryMethod(
                netId,
                initialUpdate,
                ownerId,
                clientConnection);
        }

        #endregion
    }
}
