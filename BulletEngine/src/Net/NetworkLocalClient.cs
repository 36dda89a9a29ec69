using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

#if !WINDOWS_STOREAPP
using System.Net.Sockets;
#endif

namespace BulletEngine.Net
{
	public class NetworkLocalClient : NetworkClient, IDisposable
	{
		internal NetworkClient.ConnectedClient hostConnection;
		private PartialArray<NetworkObject> ClientDestroyedObjects = new PartialArray<NetworkObject>(256);
		
		public NetworkLocalClient(string connectionString, int port ,string appName , GameObjectBase inOwnerGameObject) : base(false,inOwnerGameObject)
		{
			ConnectionFailed = false;
		}
		
		internal NetworkLocalClient(NetworkHost localHost, GameObjectBase inOwnerGameObject) : base(false, inOwnerGameObject)
		{
			ConnectionFailed = false;
			hostConnection = new NetworkClient.ConnectedClient(null,0,localHost);
		}
		
		public override void Dispose()
		{
			if (hostConnection != null)
			{
				hostConnection.Close("shutting down");
			}
			base.Dispose();
		}
        public bool ConnectionFailed { get; private set; }

        public int ConnectionId { get { return hostConnection.ConnectionId; } }

        public bool IsConnected { get { return true; } }

		public void UpdateClient()
		{
			foreach (var kv in ObjectMap)
			{
				var netObj = kv.Value;
				if (netObj.IsDestroyed == true)
				{
					ClientDestroyedObjects.AppendWithResize(netObj);
				}
			}
			
			if (ClientDestroyedObjects.Length > 0)
			{
				foreach(var netObj in ClientDestroyedObjects)
				{
					ObjectMap.RemoveObject(netObj);	
				}
				ClientDestroyedObjects.ClearToNull();
			}
		}

        private bool IsDataReadyForReceive()
        {
            CheckConnection();

            return false;
        }

        private void CheckConnection()
        {
            if (!IsConnected)
                throw new InvalidOperationException("Not connected");
        }
		
		internal void ProcessPacketFromServer(NetPacketRead packet, NetworkClient.ConnectedClient c)
		{
			var netEventId = (NetworkClient.NetEvent)packet.ReadByte();
			
			switch(netEventId)
			{
				case NetworkClient.NetEvent.HostEvent:
				{
					var typeId = packet.ReadInt16();
					NetworkEventFactory.Instance.DecodeNetEvent(typeId, this, packet, hostConnection.ConnectionId, false);
					break;
				}
				case NetworkClient.NetEvent.FullObjectUpdate:
				{
					int uniqueId = packet.ReadInt32();
					
					int typeId = packet.ReadInt16();
					byte flags = packet.ReadByte();
					if (!ObjectMap.HasObject(uniqueId))
					{
						var newObject = NetworkObjectFactory.Instance.CreateObject(typeId, uniqueId, packet, flags,this);
						ObjectMap.AddObject(newObject);
					}
					else
					{
						var netObj = ObjectMap.GetObject(uniqueId);
						netObj.NetSerialize(packet,true,this);
					}
					break;
				}
				
				case NetworkClient.NetEvent.DeltaObjectUpdate:
				{
					int uniqueId = packet.ReadInt32();
					
					
					if (!ObjectMap.HasObject(uniqueId))
					{
						NetworkHost.FullObjectUpdateRequest.SendRequest(this,uniqueId);
					}
					else
					{
						
						var netObj = ObjectMap.GetObject(uniqueId);
						netObj.NetSerialize(packet,false,this);
					}
					break;
				}
				
				case NetworkClient.NetEvent.ForgetObjects:
				{
					int forgetCount = packet.ReadInt16();
					for(int i=0;i<forgetCount;i++)
					{
						int uniqueId = packet.ReadInt32();
						
						ObjectMap.RemoveObjectById(uniqueId);
					}	
					break;
				}
				case NetworkClient.NetEvent.ClientRequest:
				{
					throw new InvalidOperationException("Not valid for client");
				}
				default:
				{
					throw new ArgumentException("eventId out of range");
				}	
			}
		}
		
		
	
		public NetPacketWrite StartClientRequestPacket<T>()
		{
			hostConnection.DataWriter.Reset();
			var typeId = NetworkEventFactory.Instance.GetTypeId(typeof(T));
			hostConnection.DataWriter.WriteByte((byte)NetworkClient.NetEvent.ClientRequest);
			hostConnection.DataWriter.WriteInt16((short)typeId);
			
			return hostConnection.DataWriter;
		}
		
		public void FinishClientRequestPacket(NetworkClient.Reliability reliability)
		{
			SendClientData(hostConnection, reliability);
		}
	}
}
