using BulletEngine;

namespace BulletEngine.Net
{
	public abstract class NetworkEventBase
	{
		/// <summary>
		/// The kind determines which direction the event travels: from the host, or as a request
		/// from a client.
		/// </summary>
		public enum eType : byte
		{
			/// <summary>
			/// Used for events run on the host and received from clients (actual changes made to game state)
			/// </summary>
			HostEvent,
			/// <summary>
			/// Used for events sent from the client which function as data creation events on the host
			/// </summary>
			ClientRequest
		};

		public readonly eType EventType;

		protected NetworkEventBase(eType inType)
		{
			EventType = inType;
		}

		/// <summary>
		/// ownerId is the connection id of the sender, used when decoding a request from a client.
		/// </summary>
		public delegate void DecodeNetworkEventDelegate(NetworkClient client, NetPacketRead eventPacket, byte ownerId);
	}

	public abstract class NetworkClientRequestBase : NetworkEventBase
	{
		public NetworkClientRequestBase()
		: base(eType.ClientRequest)
		{
		}

	}

	public abstract class NetworkHostEventBase : NetworkEventBase
	{
		public NetworkHostEventBase()
		: base(eType.HostEvent)
		{
		}


	}
}
