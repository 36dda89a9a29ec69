/*
 * Base for both ends of a networked session. It holds the id-to-object map, the per-connection
 * read and write buffers, and helpers that flush outgoing data and drain queued incoming packets.
 * The static constructor turns the executing assembly's version into handshake bytes. Each
 * instance allocates two scratch arrays of that length, and a host fills one of them with random
 * bytes. SendClientData acts only after a connection's handshake has completed and its writer
 * holds data. ReceiveClientData dispatches each queued reader to a callback and then returns it to
 * the idle pool.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Net;
using BulletEngine;

namespace BulletEngine.Net
{
	public abstract class NetworkClient : IDisposable
	{
		protected static readonly string VersionString;
		protected static readonly byte[] HandshakeStringBytes;
		protected readonly byte[] HandshakeHostTempBytes;
		protected readonly byte[] HandshakeClientTempBytes;

		public readonly GameObjectBase OwnerGameObject;

		protected readonly NetworkObjectMap ObjectMap;

		protected static readonly StringBuilderNG m_StringBuilder = new StringBuilderNG(1024);

		static NetworkClient()
		{
			Assembly assemblyInfo = Assembly.GetExecutingAssembly();
			VersionString = assemblyInfo.GetName().Version.ToString();

			byte[] versionBytes = Encoding.UTF8.GetBytes(VersionString);
			HandshakeStringBytes = versionBytes;
		}

		protected NetworkClient(bool isHost, GameObjectBase inOwnerGameObject)
		{
			OwnerGameObject = inOwnerGameObject;
			ObjectMap = new NetworkObjectMap(this);

			HandshakeHostTempBytes = new byte[HandshakeStringBytes.Length];
			HandshakeClientTempBytes = new byte[HandshakeStringBytes.Length];

			if (isHost)
			{
				using (RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider())
					rnd.GetBytes(HandshakeHostTempBytes);
			}
		}
		public NetworkObject GetObject(int netId)
		{
			return ObjectMap.GetObject(netId);
		}

		/// <summary>
		/// Checks HasObject first so that an unknown id returns null instead of going to GetObject.
		/// </summary>
		public NetworkObject TryGetObject(int netId)
		{
			if (ObjectMap.HasObject(netId))
				return ObjectMap.GetObject(netId);
			return null;
		}

		/// <summary>
		/// Iterates only the bucket for SearchType's registered type id and keeps entries that cast
		/// to SearchType. Matches are appended to results, whose existing contents are not cleared.
		/// </summary>
		public void FindObjectsByType<SearchType>(PartialArray<SearchType> results)
			where SearchType : NetworkObject
		{
			int typeId = NetworkObjectFactory.Instance.GetTypeId(typeof(SearchType));
			Dictionary<int, NetworkObject>.Enumerator enumerator = ObjectMap.GetEnumeratorForTypeId(typeId);
			
			while (enumerator.MoveNext())
			{
				SearchType searchObj = enumerator.Current.Value as SearchType;
				if (searchObj != null)
					results.AppendWithResize(searchObj);
			}

			// The enumerator is a struct used without foreach, so it is disposed explicitly.
			enumerator.Dispose();
		}

		public virtual void Dispose()
		{

		}

		public class ConnectedClient
		{
			public readonly PartialArrayList<NetPacketRead> DataReaders;
			public readonly ClaimReleaseArray<NetPacketRead> IdleDataReaders;
			public readonly NetPacketWrite DataWriter;
			public byte ConnectionId;

			public bool HandshakeCompleted;

			public readonly bool IsHostClient;
			public readonly NetworkHost Host;

			public bool IsDisconnected { get { return false; } }

			/// <summary>
			/// Passing a non-null host marks this as the in-process host connection, and its
			/// handshake is treated as already complete.
			/// </summary>
			public ConnectedClient(object dummyClient, byte connectionId, NetworkHost host)
			{
				DataReaders = new PartialArrayList<NetPacketRead>(8);
				IdleDataReaders = new ClaimReleaseArray<NetPacketRead>(8, () => { return new NetPacketRead(); });
				DataWriter = new NetPacketWrite();
				ConnectionId = connectionId;

				HandshakeCompleted = false;
				Host = host;
				IsHostClient = (host != null);
				if (IsHostClient)
					HandshakeCompleted = true;
			}

			public void Close(string reason)
			{
			}
		}

		/// <summary>
		/// When the handshake is complete and the writer has data, a host client's bytes go to the
		/// host's InternalPacketTransfer. For other clients, the size is logged to the profiler. In
		/// both cases the writer is reset afterwards. An IOException clears the handshake flag and
		/// closes the connection.
		/// </summary>
		protected void SendClientData(ConnectedClient client, Reliability reliability)
		{
			try
			{
				if (client.HandshakeCompleted)
				{
					NetPacketWrite outData = client.DataWriter;
					if (outData.Length > 0)
					{
						if (client.IsHostClient)
						{
							if (client.Host != null)
								client.Host.InternalPacketTransfer(outData, client);
						}
						else
							NetworkProfiler.LogSend(outData.Length);
						
						outData.Reset();
					}
				}
			}
			catch (IOException)
			{
				client.HandshakeCompleted = false;
				client.Close("error sending data");
			}
		}

		protected void ReceiveClientData(object o, ConnectedClient client, Action<NetPacketRead, ConnectedClient> processPacketMethod)
		{
			// Every reader goes back to the idle pool whether it was dispatched or dropped. The
			// list is then cleared, so nothing is processed twice.
			foreach (NetPacketRead packetIn in client.DataReaders)
			{
				if (client.IsHostClient)
				{
					//local data is not length-prefixed so the dependent buffer could have 0 remaining
					if (packetIn.LengthRemaining > 0)
						processPacketMethod(packetIn, client);
				}
				else if (packetIn.LengthRemaining >= sizeof(Int16))
				{
					// Remote packets start with an Int16 length. A packet whose stated length
					// exceeds the bytes after that prefix is dropped whole. A zero length is
					// consumed but not dispatched.
					int packetInnerLength = packetIn.PeekInt16();
					// For example, if 10 bytes remain and the prefix says 12, then 12 + 2 = 14 >
					// 10 and the packet is skipped.
					if (packetInnerLength + sizeof(Int16) <= packetIn.LengthRemaining)
					{
						packetIn.ReadInt16();
						if (packetInnerLength > 0)
							processPacketMethod(packetIn, client);
					}
				}

				client.IdleDataReaders.ReleaseClaim(packetIn);
			}
			client.DataReaders.ClearToNull();
		}

		/// <summary>
		/// _Count equals 4, the number of real modes before it.
		/// </summary>
		public enum Reliability : byte
		{
			Unreliable_Unordered = 0,
			Unreliable_Sequenced,
			Reliable_Unordered,
			Reliable_Ordered,
			_Count
		}

		
		/// <summary>
		/// Written as the first byte of each message and read back with ReadByte to choose the
		/// handler.
		/// </summary>
		protected enum NetEvent : byte
		{
			GlobalGameState = 0,
			HostEvent,
			ClientRequest,
			FullObjectUpdate,
			DeltaObjectUpdate,
			ForgetObjects,
		}
	}
}
