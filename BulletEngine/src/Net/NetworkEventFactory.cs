/*
 * Singleton registry of network event decoders, keyed by event ID, that decodes an incoming event
 * only when its kind matches whether this side is hosting.
 */
using System;

namespace BulletEngine.Net
{
    public sealed class NetworkEventFactory : Factory<NetworkEventBase, NetworkEventBase.DecodeNetworkEventDelegate>
    {
        #region Singleton

        /// <summary>
        /// The constructor runs when the class is initialized, and that run scans this assembly for
        /// event types.
        /// </summary>
        private static NetworkEventFactory _instance = new NetworkEventFactory();

        public static NetworkEventFactory Instance
        {
            get
            {
                return _instance;
            }
        }

        #endregion

        #region Constructor

        private NetworkEventFactory()
            : base("DecodeNetEvent")
        {
        }

        #endregion

        #region Public Methods


        public void DecodeNetEvent(int eventId, NetworkClient client, NetPacketRead eventPacket, byte ownerId, bool asHost)
        {
            // look up event record: decode method and event type
            Type type;
            NetworkEventBase.DecodeNetworkEventDelegate factoryMethod = GetFactoryMethod(eventId, out type);
            // An unknown event ID gives a null delegate, and the event is dropped without error;
            // events of neither expected base type are dropped the same way.
            if (factoryMethod == null || type == null)
            {
                return;
            }

            // if hosting, only client request events are decoded.
            // if not hosting, only host events are decoded.
            if ((!asHost && TypeHelpers.GetBaseType(type) == typeof(NetworkHostEventBase)) ||
                (asHost && TypeHelpers.GetBaseType(type) == typeof(NetworkClientRequestBase)))
            {
                factoryMethod(
                    client,
                    eventPacket,
                    ownerId);
            }
        }

        #endregion
    }
}
