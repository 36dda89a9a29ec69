/*
 * Wraps an XNA PacketReader so network data can be read in the order it was written. Data arrives
 * either from a network gamer through ReceiveData or from a local NetPacketWrite through
 * FromPacketWriter. Strings are read as an Int16 count followed by that many 16-bit chars. The
 * ReadDelta overloads decode optional fields. Each caller must read fields in exactly the order
 * and with the same full-update flag the writer used, or every later value is misread.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using System;

namespace BulletEngine.Net
{
    public sealed class NetPacketRead : NetPacket
    {
        private PacketReader m_NetBuffer = new PacketReader();

        public NetPacketRead()
            : base(false)
        { }

        public Int32 LengthRemaining
        {
            // Bytes left between the read position and the end of the buffer.
            get { return m_NetBuffer.Length - m_NetBuffer.Position; }
        }

        public void Reset()
        {
            m_NetBuffer.BaseStream.SetLength(0);
        }

        /// <summary>
        /// Appends what the writer holds and rewinds to read it from the start.
        /// </summary>
        public void FromPacketWriter(NetPacketWrite packet)
        {
            // Reading restarts at the first appended byte, so any unread bytes from before the
            // append are skipped.
            long start = m_NetBuffer.BaseStream.Length;
            m_NetBuffer.BaseStream.Position = start;
            packet.CopyTo(m_NetBuffer.BaseStream);
            m_NetBuffer.BaseStream.Position = start;
        }

        // Pass-Through
        public void ReceiveData(LocalNetworkGamer localGamer, out NetworkGamer sender)
        {
            localGamer.ReceiveData(m_NetBuffer, out sender);
        }

        #region Primitive Read Operations

        public bool ReadBool()
        {
            return m_NetBuffer.ReadBoolean();
        }

        public Byte ReadByte()
        {
            return m_NetBuffer.ReadByte();
        }

        public Char ReadChar()
        {
            // Chars are sent as 16-bit values, so one char takes two bytes.
            return (Char)ReadInt16();
        }

        public Int16 PeekInt16()
        {
            Int16 val = ReadInt16();
            // Steps back over the two bytes just read, so the next read returns the same value
            // again.
            m_NetBuffer.Position -= 2;
            return val;
        }

        public Int16 ReadInt16()
        {
            return m_NetBuffer.ReadInt16();
        }

        public Int32 ReadInt32()
        {
            return m_NetBuffer.ReadInt32();
        }

        public Single ReadFloat()
        {
            return m_NetBuffer.ReadSingle();
        }

        public Vector2 ReadVector2()
        {
            // C# evaluates arguments from left to right, so the first float read is X and the
            // second is Y.
            return new Vector2(ReadFloat(), ReadFloat());
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        }

        public Vector3Int ReadVector3Int()
        {
            return new Vector3Int(ReadInt32(), ReadInt32(), ReadInt32());
        }

        public void ReadString(StringBuilderNG builder)
        {
            builder.Clear();

            // If the count is zero or negative, the loop does not run and the builder is left
            // empty.
            Int16 numChars = ReadInt16();
            for (Int32 i = 0; i < numChars; i++)
            {
                Char oneChar = ReadChar();
                builder.Append(oneChar);
            }
        }

        public void ReadString(PartialArray<Char> builder)
        {
            builder.Clear();

            Int16 numChars = ReadInt16();
            for (Int32 i = 0; i < numChars; i++)
            {
                Char oneChar = ReadChar();
                builder.Append(oneChar);
            }
        }

        #endregion

        #region Delta Read Operations

        public void ReadDelta(ref NetworkObject.DeltaField<bool> delta, bool fullUpdate, NetworkObject owner)
        {
            // A bool has no separate changed flag: its single byte is the value itself, read
            // whether or not the update is full.
            delta.SetData(ReadBool(), owner);
        }

        public void ReadDelta(ref NetworkObject.DeltaField<byte> delta, bool fullUpdate, NetworkObject owner)
        {
            // In a full update every field is present with no flag in front. Otherwise a bool flag
            // comes first, and a false flag means one byte is consumed and the field keeps its
            // value.
            bool wasChanged = fullUpdate || ReadBool();
            if (wasChanged)
            {
                delta.SetData(ReadByte(), owner);
            }
        }

        public void ReadDelta(ref NetworkObject.DeltaField<short> delta, bool fullUpdate, NetworkObject owner)
        {
            bool wasChanged = fullUpdate || ReadBool();
            if (wasChanged)
            {
                delta.SetData(ReadInt16(), owner);
            }
        }

        public void ReadDelta(ref NetworkObject.DeltaField<int> delta, bool fullUpdate, NetworkObject owner)
        {
            bool wasChanged = fullUpdate || ReadBool();
            if (wasChanged)
            {
                delta.SetData(ReadInt32(), owner);
            }
        }

        public void ReadDelta(ref NetworkObject.DeltaField<float> delta, bool fullUpdate, NetworkObject owner)
        {
            bool wasChanged = fullUpdate || ReadBool();
            if (wasChanged)
            {
                delta.SetData(ReadFloat(), owner);
            }
        }

        public void ReadDelta(ref NetworkObject.DeltaField<Vector3> delta, bool fullUpdate, NetworkObject owner)
        {
            bool wasChanged = fullUpdate || ReadBool();
            if (wasChanged)
            {
                delta.SetData(ReadVector3(), owner);
            }
        }

        public void ReadDelta(ref NetworkObject.DeltaField<Vector3Int> delta, bool fullUpdate, NetworkObject owner)
        {
            bool wasChanged = fullUpdate || ReadBool();
            if (wasChanged)
            {
                delta.SetData(ReadVector3Int(), owner);
            }
        }

        #endregion
    }

}
