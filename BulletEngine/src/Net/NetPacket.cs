/*
 * Serializes game data into network packets in either direction. Each SerializeReadWrite overload
 * lets one serialize routine serve both sending and receiving: it checks IsWriter and casts this
 * to NetPacketWrite or NetPacketRead, so IsWriter must agree with the object's actual type or the
 * cast throws. NetPacketWrite appends primitives, vectors, length-prefixed strings and delta
 * fields to a PacketWriter. The accumulated bytes are then sent through a local gamer or copied to
 * a stream, and Reset rewinds the buffer so it can be reused.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

namespace BulletEngine.Net
{
	public abstract class NetPacket
	{
		/// <summary>
		/// Fixed at construction and picks the write or read branch in every SerializeReadWrite
		/// overload.
		/// </summary>
		public readonly bool IsWriter;

		protected NetPacket(bool isWriter)
		{
			IsWriter = isWriter;
		}

		/// <summary>
		/// The packet's direction decides whether delta is only read from (writing) or filled in by
		/// reference (reading). The reader is also handed the owning object.
		/// </summary>
		public void SerializeReadWrite(ref NetworkObject.DeltaField<bool> delta, bool fullUpdate, NetworkObject ownerThis)
		{
			if (IsWriter)
				((NetPacketWrite)this).WriteDelta(delta, fullUpdate);
			else
				((NetPacketRead)this).ReadDelta(ref delta, fullUpdate, ownerThis);
		}

		public void SerializeReadWrite(ref NetworkObject.DeltaField<byte> delta, bool fullUpdate, NetworkObject ownerThis)
		{
			if (IsWriter)
				((NetPacketWrite)this).WriteDelta(delta, fullUpdate);
			else
				((NetPacketRead)this).ReadDelta(ref delta, fullUpdate, ownerThis);
		}

		public void SerializeReadWrite(ref NetworkObject.DeltaField<short> delta, bool fullUpdate, NetworkObject ownerThis)
		{
			if (IsWriter)
				((NetPacketWrite)this).WriteDelta(delta, fullUpdate);
			else
				((NetPacketRead)this).ReadDelta(ref delta, fullUpdate, ownerThis);
		}

		public void SerializeReadWrite(ref NetworkObject.DeltaField<int> delta, bool fullUpdate, NetworkObject ownerThis)
		{
			if (IsWriter)
				((NetPacketWrite)this).WriteDelta(delta, fullUpdate);
			else
				((NetPacketRead)this).ReadDelta(ref delta, fullUpdate, ownerThis);
		}

		public void SerializeReadWrite(ref NetworkObject.DeltaField<float> delta, bool fullUpdate, NetworkObject ownerThis)
		{
			if (IsWriter)
				((NetPacketWrite)this).WriteDelta(delta, fullUpdate);
			else
				((NetPacketRead)this).ReadDelta(ref delta, fullUpdate, ownerThis);
		}

		public void SerializeReadWrite(ref NetworkObject.DeltaField<Vector3> delta, bool fullUpdate, NetworkObject ownerThis)
		{
			if (IsWriter)
				((NetPacketWrite)this).WriteDelta(delta, fullUpdate);
			else
				((NetPacketRead)this).ReadDelta(ref delta, fullUpdate, ownerThis);
		}

		public void SerializeReadWrite(ref NetworkObject.DeltaField<Vector3Int> delta, bool fullUpdate, NetworkObject ownerThis)
		{
			if (IsWriter)
				((NetPacketWrite)this).WriteDelta(delta, fullUpdate);
			else
				((NetPacketRead)this).ReadDelta(ref delta, fullUpdate, ownerThis);
		}
	}

	public sealed class NetPacketWrite : NetPacket
	{
		/// <summary>
		/// Holds every byte written through this packet, and Length reports its size.
		/// </summary>
		private PacketWriter m_NetBuffer = new PacketWriter();

		public NetPacketWrite()
		: base(true)
		{
		}

		public int Length { get { return m_NetBuffer.Length; } }

		public void WriteBool(bool val)
		{
			m_NetBuffer.Write(val);
		}
		public void WriteByte(byte val)
		{
			m_NetBuffer.Write(val);
		}
		/// <summary>
		/// Each char goes out as a 16-bit value, so every character costs two bytes.
		/// </summary>
		public void WriteChar(char val)
		{
			WriteInt16((short)val);
		}
		public void WriteInt16(short val)
		{
			m_NetBuffer.Write(val);
		}
		public void WriteInt32(int val)
		{
			m_NetBuffer.Write(val);
		}
		public void WriteFloat(float val)
		{
			m_NetBuffer.Write(val);
		}
		public void WriteVector2(Vector2 val)
		{
			WriteFloat(val.X);
			WriteFloat(val.Y);
		}
		public void WriteVector3(Vector3 val)
		{
			WriteFloat(val.X);
			WriteFloat(val.Y);
			WriteFloat(val.Z);
		}
		public void WriteVector3Int(Vector3Int val)
		{
			WriteInt32(val.X);
			WriteInt32(val.Y);
			WriteInt32(val.Z);
		}
		/// <summary>
		/// Layout is an Int16 character count followed by one Int16 per character. For example,
		/// "abc" takes 2 + 3×2 = 8 bytes.
		/// </summary>
		public void WriteString(string val)
		{
			Int16 realVal = (Int16)val.Length;
			this.WriteInt16(realVal);
			for (int i = 0; i < realVal; i++)
				this.WriteChar(val[i]);
		}
		public void WriteString(StringBuilderNG val)
		{
			Int16 realVal = (Int16)val.Length;
			this.WriteInt16(realVal);
			for (int i = 0; i < realVal; i++)
				this.WriteChar(val[i]);
		}
		public void WriteString(PartialArray<char> val)
		{
			Int16 realVal = (Int16)val.Length;
			this.WriteInt16(realVal);
			for (int i = 0; i < realVal; i++)
				this.WriteChar(val[i]);
		}
		/// <summary>
		/// Bool fields ignore fullUpdate. Only the one-byte value is written, with no separate
		/// updated flag.
		/// </summary>
		public void WriteDelta(NetworkObject.DeltaField<bool> delta, bool fullUpdate)
		{
			//don't need to write bool fields, as both the opt-in receive and write
			//behavior exists in the packet serialization method
			WriteBool(delta.Data);
		}
		/// <summary>
		/// In a delta update, a bool updated flag comes first and the value follows only when the
		/// flag is true. A full update writes the value with no flag. For an int, that is 1 byte if
		/// unchanged, 5 if changed, and 4 in a full update. The reader must be given the same
		/// fullUpdate value to parse the data.
		/// </summary>
		public void WriteDelta(NetworkObject.DeltaField<byte> delta, bool fullUpdate)
		{
			if (!fullUpdate)
				WriteBool(delta.Updated);

			if (fullUpdate || delta.Updated)
				WriteByte(delta.Data);
		}
		public void WriteDelta(NetworkObject.DeltaField<short> delta, bool fullUpdate)
		{
			if (!fullUpdate)
				WriteBool(delta.Updated);

			if (fullUpdate || delta.Updated)
				WriteInt16(delta.Data);
		}
		public void WriteDelta(NetworkObject.DeltaField<int> delta, bool fullUpdate)
		{
			if (!fullUpdate)
				WriteBool(delta.Updated);

			if (fullUpdate || delta.Updated)
				WriteInt32(delta.Data);
		}
		public void WriteDelta(NetworkObject.DeltaField<float> delta, bool fullUpdate)
		{
			if (!fullUpdate)
				WriteBool(delta.Updated);

			if (fullUpdate || delta.Updated)
				WriteFloat(delta.Data);
		}
		public void WriteDelta(NetworkObject.DeltaField<Vector3> delta, bool fullUpdate)
		{
			if (!fullUpdate)
				WriteBool(delta.Updated);

			if (fullUpdate || delta.Updated)
				WriteVector3(delta.Data);
		}
		public void WriteDelta(NetworkObject.DeltaField<Vector3Int> delta, bool fullUpdate)
		{
			if (!fullUpdate)
				WriteBool(delta.Updated);

			if (fullUpdate || delta.Updated)
				WriteVector3Int(delta.Data);
		}

		/// <summary>
		/// A null target uses the SendData overload without a recipient, which sends to every gamer
		/// in the session.
		/// </summary>
		public void SendMessage(LocalNetworkGamer localGamer, NetworkGamer target, SendDataOptions options)
		{
			if (target != null)
				localGamer.SendData(m_NetBuffer, options, target);
			else
				localGamer.SendData(m_NetBuffer, options);
		}

		/// <summary>
		/// Expects the writer's base stream to be a MemoryStream. GetBuffer exposes the whole
		/// backing array, so only the first Length bytes are copied.
		/// </summary>
		internal void CopyTo(System.IO.Stream stream)
		{
			stream.Write(((System.IO.MemoryStream)m_NetBuffer.BaseStream).GetBuffer(), 0, Length);
		}

		/// <summary>
		/// Moves the write position back to the start so the next writes begin at offset zero.
		/// </summary>
		public void Reset()
		{
			m_NetBuffer.Seek(0, System.IO.SeekOrigin.Begin);
		}
	}
}
