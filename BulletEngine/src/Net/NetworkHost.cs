/*
 * Runs the authoritative side of a session. It issues network and connection ids, creates objects,
 * records each connection's player controllers and the objects that connection has been sent, and
 * streams object state to every connection. UpdateHost_Receive drains packets queued on the local
 * connection and tears down disconnected connections. UpdateHost_Send walks every object and
 * decides per connection whether to send a full or delta update or to tell the connection to
 * forget it. It then advances game-info syncing and broadcasts and removes destroyed objects. A
 * local client is connected in memory through a HostConnectedClient kept in RemoteClients, so its
 * traffic passes through InternalPacketTransfer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using BulletEngine;

namespace BulletEngine.Net
{
	public class NetworkHost : NetworkClient, IDisposable
	{
		/// <summary>
		/// Also used as the initial capacity of the connection lists.
		/// </summary>
		public const int MAX_CLIENTS = 16;

		public enum AcceptedConnections
		{
			Public,
			Friend,
			InviteOnly
		}

		#region Member Variables

		/// <summary>
		/// Includes the local connection when one was requested. Slots may hold null, which every
		/// loop over it checks.
		/// </summary>
		private readonly PartialArrayList<HostConnectedClient> RemoteClients;
		private readonly HostConnectedClient LocalClientConnection;
		private readonly PartialArrayList<HostConnectedClient> HostDeadClients;
		/// <summary>
		/// Collects objects found destroyed during the object pass. They are removed from ObjectMap
		/// only after that enumeration finishes.
		/// </summary>
		private readonly PartialArray<NetworkObject> HostDestroyedObjects;

		private readonly AcceptedConnections acceptedConnectionTypes;
		private readonly int listenPort;
		private readonly int gameInfoTypeId;
		private readonly NetTeamManager teamManager;

		private NetGameInfo gameInfoObj;
		public NetGameInfo GameInfo { get { return gameInfoObj; } }

		/// <summary>
		/// Starts at 1, so network id 0 is never issued.
		/// </summary>
		private int latestNetworkId;
		private byte latestConnectionId;

		#endregion Member Variables

		#region Member Classes

		/// <summary>
		/// The constructor always passes connection id 0 and a host, so these connections count as
		/// host clients with their handshake already completed.
		/// </summary>
		public class HostConnectedClient : ConnectedClient
		{
			public bool IsSyncingGameInfo;
			public int SyncProgress;
			public NetworkLocalClient LocalClient;
			public readonly PartialArray<NetPlayerController> PlayerControllers = new PartialArray<NetPlayerController>(2);
			/// <summary>
			/// Ids this connection has been sent. A first entry triggers a full update, and removal
			/// goes with an ObjectDestroyedEvent.
			/// </summary>
			public readonly Dictionary<int, NetworkObject> KnownObjects = new Dictionary<int, NetworkObject>(1024);

			public HostConnectedClient(NetworkLocalClient hostLocalClient, NetworkHost host)
				: base(null, 0, host)
			{
				LocalClient = hostLocalClient;
				HandshakeCompleted = true;
				IsSyncingGameInfo = false;
			}

			/// <summary>
			/// Returns true only when the id was not yet known, which is the signal to send a full
			/// update.
			/// </summary>
			public bool LearnRelevantObject(NetworkObject newObj)
			{
				bool isNew = false;
				int netId = newObj.NetworkId;
				if (!KnownObjects.ContainsKey(netId))
				{
					KnownObjects.Add(netId, newObj);
					isNew = true;
				}

				return isNew;
			}
			public void ForgetRelevantObject(NetworkObject oldObj)
			{
				int netId = oldObj.NetworkId;
				if (KnownObjects.ContainsKey(netId))
				{
					KnownObjects.Remove(netId);
				}
			}
			public bool KnowsRelevantObject(NetworkObject oldObj)
			{
				int netId = oldObj.NetworkId;
				return KnownObjects.ContainsKey(netId);
			}
		}

		public class FullObjectUpdateRequest : NetworkClientRequestBase
		{
			/// <summary>
			/// The client request payload is just the object id as an Int32, written after the
			/// header from StartClientRequestPacket.
			/// </summary>
			public static void SendRequest(NetworkLocalClient client, int objectNetId)
			{
				NetPacketWrite packet = client.StartClientRequestPacket<FullObjectUpdateRequest>();
				EncodeNetEvent(packet, objectNetId);
				client.FinishClientRequestPacket(NetworkClient.Reliability.Unreliable_Unordered);
			}

			protected static void EncodeNetEvent(NetPacketWrite netPacket, int objectNetId)
			{
				netPacket.WriteInt32(objectNetId);
			}

			public static void DecodeNetEvent(NetworkClient client, NetPacketRead netPacket, byte ownerId)
			{
			}
		}

		public class ObjectDestroyedEvent : NetworkHostEventBase
		{
			/// <summary>
			/// Goes through every entry in RemoteClients, and HostSendEventSingle skips any
			/// connection without a completed handshake.
			/// </summary>
			public static void HostSendEventBroadcast(NetworkHost host, int objectNetId)
			{
				PartialArray<HostConnectedClient>.PAEnumerator enumerator = host.GetAllConnectionsEnumerator();
				while (enumerator.MoveNext())
				{
					HostConnectedClient client = enumerator.Current;
					HostSendEventSingle(host, client, objectNetId);
				}
			}

			/// <summary>
			/// StartHostEventPacket rewinds the connection's writer before writing the header, and
			/// the event is flushed right away through SendClientData.
			/// </summary>
			public static void HostSendEventSingle(NetworkHost host, HostConnectedClient client, int objectNetId)
			{
				if (client.HandshakeCompleted)
				{
					NetPacketWrite packet = host.StartHostEventPacket<ObjectDestroyedEvent>(client);
					EncodeNetEvent(packet, objectNetId);
					host.FinishHostEventPacket(client, NetworkClient.Reliability.Reliable_Unordered);
				}
			}

			protected static void EncodeNetEvent(NetPacketWrite netPacket, int objectNetId)
			{
				netPacket.WriteInt32(objectNetId);
			}

			/// <summary>
			/// Ids the receiver does not have are ignored.
			/// </summary>
			public static void DecodeNetEvent(NetworkClient client, NetPacketRead netPacket, byte ownerId)
			{
				int objectNetId = netPacket.ReadInt32();
				NetworkObject netObj = client.TryGetObject(objectNetId);
				if (netObj != null)
					netObj.DestroyNetObject();
			}
		}

		#endregion Member Classes

		#region Constructors and Destructor

		/// <summary>
		/// When wantLocalClient is true, a NetworkLocalClient and its in-memory connection are
		/// created and the connection is appended to RemoteClients. Otherwise localClient comes
		/// back null.
		/// </summary>
		public NetworkHost(AcceptedConnections _acceptedConnectionTypes, Type gameInfoType, int _listenPort, string appName, GameObjectBase inOwnerGameObject, bool wantLocalClient, out NetworkLocalClient localClient)
			: base(true, inOwnerGameObject)
		{
			acceptedConnectionTypes = _acceptedConnectionTypes;
			gameInfoTypeId = NetworkObjectFactory.Instance.GetTypeId(gameInfoType);
			listenPort=_listenPort;
			latestNetworkId = 1;
			latestConnectionId = 0;

			RemoteClients = new PartialArrayList<HostConnectedClient>(MAX_CLIENTS);
			HostDeadClients = new PartialArrayList<HostConnectedClient>(MAX_CLIENTS);
			HostDestroyedObjects = new PartialArray<NetworkObject>(256);
			teamManager = new NetTeamManager(this);

			if (wantLocalClient)
			{
				localClient = new NetworkLocalClient(this, inOwnerGameObject);
				LocalClientConnection = new HostConnectedClient(localClient, this);
				RemoteClients.Append(LocalClientConnection);
			}
			else
			{
				localClient = null;
				LocalClientConnection = null;
			}
		}

		#endregion Constructors and Destructor

		/// <summary>
		/// The end event is broadcast while gameInfoObj is still set. Each connection then forgets
		/// its known objects and controllers and restarts game-info syncing at progress 0.
		/// Non-player objects are only flagged as destroyed here, and the next UpdateHost_Send
		/// removes them.
		/// </summary>
		public void EndGame()
		{
			//tell everybody that the game's over
			NetGameInfo.EndGameEvent.HostSendEventBroadcast(this, gameInfoObj);

			foreach (HostConnectedClient client in RemoteClients)
			{
				client.KnownObjects.Clear();
				client.PlayerControllers.ClearToNull();
				client.SyncProgress = 0;
				client.IsSyncingGameInfo = true;
			}

			//then destroy everything
			foreach (var item in ObjectMap)
			{
				if (!(item.Value is NetPlayer))
					item.Value.DestroyNetObject();
			}
			//don't need to flag NetPlayers because it happens elsewhere and they aren't destroyed anyway

			gameInfoObj = null;
		}

		/// <summary>
		/// A fresh game-info object is created with owner 0, the id reserved for the server.
		/// </summary>
		public void StartNewGameRound()
		{
			foreach (var item in ObjectMap)
			{
				if (item.Value is NetPlayer)
					item.Value.DestroyNetObject();
			}

			gameInfoObj = CreateHostObject(gameInfoTypeId, 0) as NetGameInfo;

			//do an update of the server now, so that new player make controllers have access to the game info
			//so that their collision mesh reflects this game configuration
			UpdateHost_Receive();
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		public void UpdateHost_Receive()
		{
			if (LocalClientConnection != null)
			{
				if (LocalClientConnection.DataReaders.Length > 0)
					ReceiveClientData(null, LocalClientConnection, ProcessPacketFromClient);
			}

			// After RemoveAt, i is decremented so the element that shifted into slot i is still
			// checked.
			for (int i = 0; i < RemoteClients.Length; i++)
			{
				HostConnectedClient client = RemoteClients[i];
				if (client != null && !client.IsHostClient)
				{
					if (client.IsDisconnected)
					{
						client.Close("disconnected"); //probably a redundant close, but whatever
						HostDeadClients.Append(client);
						RemoteClients.RemoveAt(i, true);
						i--;
					}
				}
			}

			if (HostDeadClients.Length > 0)
			{
				foreach (HostConnectedClient client in HostDeadClients)
				{
					foreach (NetPlayerController pc in client.PlayerControllers)
					{
						if (pc != null)
						{
							NetPlayer ply = pc.Player;
							if (ply != null)
							{
								// The player is killed before it and its controller are destroyed.
								ply.KillPlayer(true);
								ply.DestroyNetObject();
							}
							pc.DestroyNetObject();
						}
					}
				}

				HostDeadClients.ClearToNull();
			}
		}

		/// <summary>
		/// Relevance rules: a controller goes only to its owning connection, and other connections
		/// skip it entirely. A player owned by the connection and any NetGameInfo are always
		/// relevant. Other objects are relevant if any of the connection's controllers says so. A
		/// controller reporting markForgettable keeps an already-known object flowing and stops it
		/// from being forgotten.
		/// </summary>
		public void UpdateHost_Send(DualGameTime gameTime)
		{
			foreach (var keyValPair in ObjectMap)
			{
				NetworkObject netObj = keyValPair.Value;

				if (netObj.IsDestroyed)
				//if the object was destroyed this step
				{
					HostDestroyedObjects.AppendWithResize(netObj);
				}
				else
				//deal with send side first to avoid bug where the new object is sent before the creation event
				{
					for (int c = 0; c < RemoteClients.Length; c++)
					{
						HostConnectedClient client = RemoteClients[c];

						if (client != null && client.HandshakeCompleted)
						{
							bool alwaysRelevantIsOwnPlayer = false;

							if (netObj is NetPlayerController)
							//controllers are the objects that must always be relevant to the relevant player
							{
								if (client.ConnectionId != netObj.OwnerConnectionId)
									continue;

								alwaysRelevantIsOwnPlayer = true;
							}

							bool forgetIfIrrelevant = true;
							if (netObj is NetPlayer && netObj.OwnerConnectionId == client.ConnectionId)
								alwaysRelevantIsOwnPlayer = true;

							//for player controllers, the only object that the controller doesn't know about is the PC itself
							bool objIsRelevant = (netObj is NetGameInfo);
							if (!objIsRelevant)
								objIsRelevant = alwaysRelevantIsOwnPlayer;

							if (!objIsRelevant)
								for (int i = 0; i < client.PlayerControllers.Length; i++)
								{
									bool isObjRelevant;
									bool markForgettable;
									client.PlayerControllers[i].IsObjectRelevant(netObj, out isObjRelevant, out markForgettable);
									if (isObjRelevant)
									{
										objIsRelevant = true;
										break;
									}
									else if (markForgettable)
									{
										forgetIfIrrelevant = false;
										if (client.KnowsRelevantObject(netObj))
											objIsRelevant = true;
									}
								}

							if (objIsRelevant)
							{
								bool isNewlyLearned = client.LearnRelevantObject(netObj);

								double now = gameTime.TotalRealTime.TotalSeconds;
								// For example, with a last full update at 10.0 s and now at 15.2
								// s, 5.2 > 5, so a full update is sent.
								bool isFullUpdate =
									isNewlyLearned
									||
									(now - netObj.LastFullUpdateTime) > 5; //send full update at least once every n seconds
								// Full updates go unreliable unordered. Deltas go unreliable
								// sequenced, so a stale delta cannot overwrite a newer one.
								NetworkClient.Reliability updateReliability;
								if (isFullUpdate)
									updateReliability = NetworkClient.Reliability.Unreliable_Unordered;
								else
									updateReliability = NetworkClient.Reliability.Unreliable_Sequenced;

								CreateObjectUpdatePacket(client, netObj, isFullUpdate);
								SendClientData(client, updateReliability);

								if (isFullUpdate)
									netObj.LastFullUpdateTime = now;
							}
							else
							{
								// The connection drops the object from KnownObjects and is told to
								// destroy its copy. If the object becomes relevant again, it is
								// re-learned with a full update.
								if (forgetIfIrrelevant)
								{
									client.ForgetRelevantObject(netObj);
									ObjectDestroyedEvent.HostSendEventSingle(this, client, netObj.NetworkId);
								}
							}
						}
					}
				}

				// Cleared only after every connection has been handled, so each connection sees
				// the same changed-data state.
				netObj.ClearObjectUpdatedBit();
			}

			{
				{
					{
						if (gameInfoObj != null)
						{
							for (int i = 0; i < RemoteClients.Length; i++)
							{
								HostConnectedClient client = RemoteClients[i];
								if (client != null && client.HandshakeCompleted && client.IsSyncingGameInfo)
								{
									bool isFinished;
									// SyncProgress is passed by reference so syncing can continue
									// across frames until isFinished is reported.
									gameInfoObj.UpdateClientSync(this, client, ref client.SyncProgress, out isFinished);
									if (isFinished)
										client.IsSyncingGameInfo = false;
								}
							}
						}

						if (HostDestroyedObjects.Length > 0)
						{
							foreach (NetworkObject removedObj in HostDestroyedObjects)
							//destroy object - do this AFTER processing packets or we might get messages referring to removed objects
							{
								// Destroyed players are removed from team tracking before the
								// destroy broadcast and map removal.
								NetPlayer ply = removedObj as NetPlayer;
								if (ply != null)
									teamManager.RemovePlayer(ply);

								ObjectDestroyedEvent.HostSendEventBroadcast(this, removedObj.NetworkId);
								ObjectMap.RemoveObject(removedObj);
							}

							HostDestroyedObjects.ClearToNull();
						}
					}
				}
			}
		}

		/// <summary>
		/// The lock keeps concurrent callers from receiving the same id. Ids run 1, 2, 3 and so on.
		/// </summary>
		protected int GetNewNetworkId()
		{
			int ret;

			lock (this)
			{
				ret = latestNetworkId;
				latestNetworkId++;
			}

			return ret;
		}

		/// <summary>
		/// The byte counter wraps from 255 to 0. Zero is skipped, as is any id already held by a
		/// connection in RemoteClients. For example, with the counter at 255, it goes to 0
		/// (skipped) and then to 1 if 1 is free.
		/// </summary>
		protected byte GetNewConnectionId()
		{
			byte ret;

			lock (this)
			{
				while (true)
				{
					bool idIsUnique = true;
					latestConnectionId++;
					if (latestConnectionId == 0)
						continue; //don't allow id 0, which means 'server'

					for (int i = 0; i < RemoteClients.Length; i++)
					{
						if (RemoteClients[i] != null && RemoteClients[i].ConnectionId == latestConnectionId)
						{
							idIsUnique = false;
							break;
						}
					}

					if (idIsUnique)
						break;
				}

				ret = latestConnectionId;
			}

			return ret;
		}

		#region Packet Transmission
		/// <summary>
		/// Data for the local connection is copied into a pooled reader, handed at once to the
		/// local client's ProcessPacketFromServer, and then returned to the pool. Data from any
		/// other connection is queued on the local connection's DataReaders for UpdateHost_Receive
		/// to drain.
		/// </summary>
		internal void InternalPacketTransfer(NetPacketWrite dataPacket, ConnectedClient client)
		{
			int length = dataPacket.Length;
			if (length > 0)
			{
				NetPacketRead dataPacketIn;
				if (client == LocalClientConnection)
				{
					dataPacketIn = LocalClientConnection.IdleDataReaders.GetClaim();
					dataPacketIn.Reset();
					dataPacketIn.FromPacketWriter(dataPacket);
					LocalClientConnection.LocalClient.ProcessPacketFromServer(dataPacketIn, LocalClientConnection);
					LocalClientConnection.IdleDataReaders.ReleaseClaim(dataPacketIn);
				}
				else
				{
					dataPacketIn = LocalClientConnection.IdleDataReaders.GetClaim(); //even if remote client, these don't use a length-prefix
					dataPacketIn.Reset();
					dataPacketIn.FromPacketWriter(dataPacket);
					LocalClientConnection.DataReaders.AppendWithResize(dataPacketIn);
				}
			}
		}

		/// <summary>
		/// Only ClientRequest is handled. It reads an Int16 event type id and decodes the event
		/// with the sender's connection id. Other event bytes are ignored.
		/// </summary>
		protected void ProcessPacketFromClient(NetPacketRead packet, ConnectedClient client)
		{
			NetEvent eventId = (NetEvent)packet.ReadByte();
			switch (eventId)
			{
				case NetEvent.ClientRequest:
					{
						int innerTypeId = packet.ReadInt16();
						NetworkEventFactory.Instance.DecodeNetEvent(innerTypeId, this, packet, client.ConnectionId, true);
					}
					break;
			}
		}

		/// <summary>
		/// Writes nothing unless the update is full or the object's data has changed. The header is
		/// the event byte and an Int32 id, plus an Int16 type id and an owner byte for full
		/// updates, giving 8 header bytes for a full update and 5 for a delta. The data is appended
		/// to the connection's writer, so several updates can accumulate before a send.
		/// </summary>
		public void CreateObjectUpdatePacket(HostConnectedClient client, NetworkObject netObj, bool fullUpdate)
		{
			if (fullUpdate || netObj.DataHasChanged) 
			{
				NetPacketWrite packet = client.DataWriter;
				int bytesBefore = packet.Length;
				packet.WriteByte((byte)(fullUpdate ? NetEvent.FullObjectUpdate : NetEvent.DeltaObjectUpdate));
				packet.WriteInt32(netObj.NetworkId);

				if (fullUpdate)
				{
					Type objType = netObj.GetType();
					int typeId = NetworkObjectFactory.Instance.GetTypeId(objType);
					packet.WriteInt16((Int16)typeId);
					packet.WriteByte(netObj.OwnerConnectionId);
				}

				netObj.NetSerialize(packet, fullUpdate, this);

				int bytesAfter = packet.Length;

				if (!client.IsHostClient)
					NetworkProfiler.LogObjectWriteBandwidth(bytesAfter - bytesBefore, netObj.OwnerConnectionId, netObj.GetLocalTypeName());
			}
		}

		#endregion

		#region Player Controller
		/// <summary>
		/// The new object is only added to ObjectMap. Connections receive it on a later
		/// UpdateHost_Send.
		/// </summary>
		public NetworkObject CreateHostObject(int typeId, byte ownerId)
		{
			int netId = GetNewNetworkId();
			NetworkObject netObj = NetworkObjectFactory.Instance.CreateObject(typeId, netId, null, ownerId, this);
			ObjectMap.AddObject(netObj);
			return netObj;
		}

		/// <summary>
		/// Appends the controller to every connection whose id matches its owner, unless that
		/// connection already lists it.
		/// </summary>
		public void RegisterPlayerController(NetPlayerController controller)
		{
			foreach (HostConnectedClient client in RemoteClients)
			{
				if (client.ConnectionId == controller.OwnerConnectionId)
				{
					//make sure it's not already in the array
					bool isNew = true;
					for (int i = 0; i < client.PlayerControllers.Length; i++)
						if (client.PlayerControllers[i] == controller)
						{
							isNew = false;
							break;
						}

					if (isNew)
						client.PlayerControllers.AppendWithResize(controller);
				}
			}
		}

		/// <summary>
		/// If the name is taken, two digits are appended, trying ij from 00 upward. Each failed
		/// digit is removed with Length--. For example, "Bob" becomes "Bob00" if that is free. If
		/// all 100 suffixes are taken, the name ends up unchanged.
		/// </summary>
		public NetPlayer CreateHostPlayerObject(int typeId, byte ownerId, NetPlayerController controller)
		{
			NetworkObject netObj = CreateHostObject(typeId, ownerId);

			NetPlayer returnVal = netObj as NetPlayer;
			if (returnVal != null)
			{
				if (IsPlayerNameDuplicate(returnVal.Name))
				{
					for (int i = 0; i < 10; i++)
					{
						returnVal.Name.AppendInt(i);
						for (int j = 0; j < 10; j++)
						{
							returnVal.Name.AppendInt(j);
							if (!IsPlayerNameDuplicate(returnVal.Name))
								break;
							returnVal.Name.Length--;
						}
						if (!IsPlayerNameDuplicate(returnVal.Name))
							break;
						returnVal.Name.Length--;
					}
				}

				controller.SetPlayer(returnVal);
				returnVal.SetController(controller);
			}

			return returnVal;
		}

		/// <summary>
		/// A negative teamId joins any team, 0 to 254 targets that team, and 255 or more is
		/// rejected, as is the player's current team. denyReason is null only on success, and on
		/// success the player is killed so they cannot respawn at once.
		/// </summary>
		public bool PlayerJoinTeam(NetPlayerController controller, int teamId, out string denyReason)
		{
			bool retVal = false;

			NetPlayer player = controller.Player;
			if (player != null)
			{
				if (teamId == player.TeamId)
					denyReason = "already on team";
				else
				{
					if (teamId < 0)
						retVal = teamManager.TryJoinAnyTeam(player, out denyReason);
					else if (teamId < 255)
						retVal = teamManager.TryJoinTeam(player, (byte)teamId, out denyReason);
					else
						denyReason = "invalid team id";
				}

				if (retVal)
				{
					retVal = teamManager.AddPlayer(player);
					if (retVal)
					{
						player.KillPlayer(true); //don't let the player immediately respawn after switching teams
						denyReason = null;
					}
					else
						denyReason = "unknown failure in team join";
				}
			}
			else
				denyReason = "null player";

			return retVal;
		}

		/// <summary>
		/// Compares the name against the player of every controller on every connection, skipping
		/// controllers that have no player.
		/// </summary>
		public bool IsPlayerNameDuplicate(StringBuilderNG playerName)
		{
			foreach (HostConnectedClient client in RemoteClients)
			{
				foreach (NetPlayerController controller in client.PlayerControllers)
				{
					if (controller.Player != null &&
						playerName.StrEquals(controller.Player.Name, false))
						return true;
				}
			}

			return false;
		}
		public PartialArray<HostConnectedClient>.PAEnumerator GetAllConnectionsEnumerator()
		{
			return RemoteClients.GetEnumerator();
		}

		#endregion Player Controller
		/// <summary>
		/// Linear search that returns the first match, or null if no connection has that id.
		/// </summary>
		public HostConnectedClient FindConnectionById(byte connectionId)
		{
			foreach (HostConnectedClient client in RemoteClients)
			{
				if (client.ConnectionId == connectionId)
					return client;
			}

			return null;
		}

		/// <summary>
		/// Rewinds the writer and writes the HostEvent byte followed by the Int16 event type id.
		/// The caller appends the payload and then calls FinishHostEventPacket to send it.
		/// </summary>
		public NetPacketWrite StartHostEventPacket<T>(ConnectedClient client)
		{
			client.DataWriter.Reset();

			int eventTypeId = NetworkEventFactory.Instance.GetTypeId(typeof(T));
			client.DataWriter.WriteByte((byte)NetEvent.HostEvent);
			client.DataWriter.WriteInt16((Int16)eventTypeId);
			
			return client.DataWriter;
		}

		public void FinishHostEventPacket(ConnectedClient client, NetworkClient.Reliability reliability)
		{
			SendClientData(client, reliability);
		}
	}
}
