// Working replacement for Microsoft.Xna.Framework.Net, which MonoGame does not have.
// Packets are binary writers and readers over memory; LocalNetworkGamer delivers them
// in-process (loopback). No network session or server exists here.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Xna.Framework.Net
{
    public enum SendDataOptions
    {
        None,
        Reliable,
        InOrder,
        ReliableInOrder,
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }

        /// <summary>Bytes written since the start of the packet.</summary>
        public int Length { get { return (int)BaseStream.Position; } }

        internal byte[] TakeData()
        {
            byte[] data = new byte[Length];
            System.Array.Copy(((MemoryStream)BaseStream).GetBuffer(), data, data.Length);
            Seek(0, SeekOrigin.Begin);
            return data;
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }

        public int Length { get { return (int)BaseStream.Length; } }

        public int Position
        {
            get { return (int)BaseStream.Position; }
            set { BaseStream.Position = value; }
        }
    }

    public class NetworkGamer
    {
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        private readonly Queue<KeyValuePair<NetworkGamer, byte[]>> m_Inbox = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

        /// <summary>With no session, a packet for everyone reaches this gamer itself.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            SendData(data, options, this);
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            byte[] bytes = data.TakeData();
            (recipient as LocalNetworkGamer)?.m_Inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(this, bytes));
        }

        /// <summary>Loads the oldest packet into the reader and returns its size; 0 when none waits.</summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            var stream = (MemoryStream)data.BaseStream;
            stream.SetLength(0);
            sender = null;
            if (m_Inbox.Count == 0)
                return 0;
            var packet = m_Inbox.Dequeue();
            sender = packet.Key;
            stream.Write(packet.Value, 0, packet.Value.Length);
            stream.Position = 0;
            return packet.Value.Length;
        }
    }
}
