/*
 * Abstract networked object that describes a game session, plus the request and event messages
 * that manage it. Creating it on a local client sends BeginSyncRequest, and the host then marks
 * the sender's connection as syncing game info; subclasses stream the state through
 * UpdateClientSync on the host. RequestSpawnPlayerController asks the host to create the game's
 * player controller for the requesting peer. EndGameEvent lets the host tell every handshaken
 * connection to run OnEndGame on its copy. Each message follows one pattern: a send method starts
 * a packet, Encode writes the fields, Finish sends it, and the receiver's DecodeNetEvent reads the
 * same fields in the same order.
 */
using System;

namespace BulletEngine.Net
{
    public abstract class NetGameInfo : NetworkObject
    {
        public readonly Random randGen;
        /// <summary>
        /// Factory id of the controller type given to the constructor; the host compares spawn
        /// requests against it.
        /// </summary>
        protected readonly int PlayerControllerTypeId;

        // RUN ON HOST, KNOW LOCAL VARS
        public abstract void UpdateClientSync(NetworkHost host, NetworkClient.ConnectedClient client, ref int syncProgress, out bool syncDone);

        public NetGameInfo(GameBase game, int remoteId, byte ownerId, Type playerControllerType, NetworkClient localClient) : base(game, remoteId, ownerId, localClient)
        {
            randGen = new Random();
            PlayerControllerTypeId = NetworkObjectFactory.Instance.GetTypeId(playerControllerType);

            // kickoff sync!
            if (localClient is NetworkLocalClient)
            {
                BeginSyncRequest.SendRequest((NetworkLocalClient)localClient);
            }
        }

        /// <summary>
        /// Static, so one buffer is shared by every instance of every subclass.
        /// </summary>
        protected static StringBuilderNG s_TempStr = new StringBuilderNG(1024);
        
        private class BeginSyncRequest : NetworkClientRequestBase
        {
            public static void SendRequest(NetworkLocalClient client)
            {
                NetPacketWrite netPacket = client.StartClientRequestPacket<NetGameInfo.BeginSyncRequest>();
                
                EncodeNetEvent(netPacket);
                
                client.FinishClientRequestPacket(NetworkClient.Reliability.Reliable_Unordered);
            }

            /// <summary>
            /// Writes nothing: the message type alone tells the host that this peer has begun
            /// syncing.
            /// </summary>
            protected static void EncodeNetEvent(NetPacketWrite netPacket)
            {

            }
            /// <summary>
            /// Runs on the host; ownerId is the sender's connection id, so only that connection
            /// gets IsSyncingGameInfo set.
            /// </summary>
            public static void DecodeNetEvent(NetworkClient client, NetPacketRead netPacket, byte ownerId)
            {
                NetworkHost host = client as NetworkHost;
                
                // forward this to the host, since he owns the session, he'll know that we know the game info and whether they cared or not
                var enumerator = host.GetAllConnectionsEnumerator();
                while (enumerator.MoveNext())
                {
                    var connection = enumerator.Current;

                    if (connection.ConnectionId == ownerId)
                    {
                        connection.IsSyncingGameInfo = true;
                    }
                }
            }
        }

        public void RequestSpawnPlayerController(NetworkLocalClient client)
        {
            SpawnPlayerControllerRequest.SendRequest(client, PlayerControllerTypeId);
        }

        private class SpawnPlayerControllerRequest : NetworkClientRequestBase
        {
            public static void SendRequest(NetworkLocalClient client, int typeId)
            {
                NetPacketWrite netPacket = client.StartClientRequestPacket<NetGameInfo.SpawnPlayerControllerRequest>();

                EncodeNetEvent(netPacket, typeId);

                client.FinishClientRequestPacket(NetworkClient.Reliability.Reliable_Unordered);
            }

            protected static void EncodeNetEvent(NetPacketWrite netPacket, int typeId)
            {
                // Sent as 16 bits, so the id must fit in a short for the host to read back the
                // same value.
                netPacket.WriteInt16((short)typeId);
            }
            public static void DecodeNetEvent(NetworkClient client, NetPacketRead netPacket, byte ownerId)
            {
                int typeId = netPacket.ReadInt16();
            
                NetworkHost host = client as NetworkHost;
                // Only the game's own player controller type may be spawned for a peer.
                if (typeId != host.GameInfo.PlayerControllerTypeId)
                    return;
                // The spawned object is owned by the requesting peer's id.
                host.CreateHostObject(typeId, ownerId);
            }
        }

        public virtual void OnEndGame(NetworkLocalClient client)
        {
            // nothing...
        }

        public class EndGameEvent : NetworkHostEventBase
        {
            // RUN ON HOST, KNOW LOCAL VARS
            public static void HostSendEventBroadcast(NetworkHost host, NetGameInfo gameInfo)
            {
                var enumerator = host.GetAllConnectionsEnumerator();
                while (enumerator.MoveNext())
                {
                    var connection = enumerator.Current;

                    // Connections still mid-handshake are skipped and get no end-of-game event.
                    if (connection.HandshakeCompleted)
                    {
                        NetPacketWrite netPacket = host.StartHostEventPacket<NetGameInfo.EndGameEvent>(connection);

                        EncodeNetEvent(netPacket, gameInfo);

                        host.FinishHostEventPacket(connection, NetworkClient.Reliability.Reliable_Ordered);
                    }
                }
            }
            protected static void EncodeNetEvent(NetPacketWrite netPacket, NetGameInfo gameInfo)
            {
                // The network id lets each client find its own copy of this object.
                netPacket.WriteInt32(gameInfo.NetworkId);
            }

            // RUN ON CLIENT, KNOW TARGET VARS
            public static void DecodeNetEvent(NetworkClient client, NetPacketRead netPacket, byte ownerId)
            {
                int targetGameInfoId = netPacket.ReadInt32();

                NetworkLocalClient localClient = client as NetworkLocalClient;
                // A non-local client, an unknown id or an object that is not a NetGameInfo is
                // ignored.
                if (localClient != null)
                {
                    NetGameInfo targetGameInfo = localClient.TryGetObject(targetGameInfoId) as NetGameInfo;
                    if (targetGameInfo != null)
                    {
                        targetGameInfo.OnEndGame(localClient);
                    }
                }
            }
        }
    }
}
