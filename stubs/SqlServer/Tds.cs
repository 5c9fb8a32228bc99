// Stand-in for SQL Server (a server no package can stand for), used by the tests and the example:
// the TDS 7.4 packets and tokens that SqlClient exchanges with it (no TLS: encryption not supported).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>
	/// Frames and parses the TDS messages of one connection: ReadMessage joins packets until the
	/// end-of-message status bit, LoginDatabase, BatchText and ReadRpc pull the login database,
	/// batch text or sp_executesql call out of a message, and Send splits a reply built by
	/// TdsWriter into packets of the negotiated size.
	/// </summary>
	internal static class Tds
	{
		public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;

		/// <summary>Reads one message (all packets up to end-of-message); null when the peer has gone.</summary>
		public static byte[] ReadMessage(Stream stream, out byte type)
		{
			type = 0;
			var message = new MemoryStream();
			var header = new byte[8];
			while (true)
			{
				if (!ReadExactly(stream, header, 8)) return null;
				type = header[0];
				int length = (header[2] << 8) | header[3];
				var body = new byte[length - 8];
				if (!ReadExactly(stream, body, body.Length)) return null;
				message.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0) return message.ToArray();
			}
		}

		private static bool ReadExactly(Stream stream, byte[] buffer, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(buffer, read, count - read);
				if (n <= 0) return false;
				read += n;
			}
			return true;
		}

		/// <summary>Sends a reply message split into packets of the negotiated size.</summary>
		public static void Send(Stream stream, byte[] payload, int packetSize)
		{
			int chunk = packetSize - 8, offset = 0;
			byte packetId = 1;
			do
			{
				int n = Math.Min(chunk, payload.Length - offset);
				bool last = offset + n >= payload.Length;
				var packet = new byte[n + 8];
				packet[0] = Reply;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				// Every packet here carries SPID 51, where a real SQL Server sends the session's
				// own process id.
				packet[4] = 0; packet[5] = 51; // SPID
				packet[6] = packetId++;
				Buffer.BlockCopy(payload, offset, packet, 8, n);
				stream.Write(packet, 0, packet.Length);
				offset += n;
			} while (offset < payload.Length);
			stream.Flush();
		}

		/// <summary>PRELOGIN answer: version, encryption NOT_SUP (so no TLS), no instance, MARS off.</summary>
		public static byte[] PreLoginResponse()
		{
			var options = new (byte token, byte[] data)[]
			{
				(0x00, new byte[] { 14, 0, 0x0C, 0x1C, 0, 0 }), // VERSION 14.0.3100
				(0x01, new byte[] { 0x02 }),                     // ENCRYPTION: NOT_SUP
				(0x02, new byte[] { 0x00 }),                     // INSTOPT
				(0x03, new byte[0]),                             // THREADID
				(0x04, new byte[] { 0x00 }),                     // MARS off
			};
			var ms = new MemoryStream();
			int offset = options.Length * 5 + 1;
			foreach (var (token, data) in options)
			{
				ms.WriteByte(token);
				ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
				ms.WriteByte((byte)(data.Length >> 8)); ms.WriteByte((byte)data.Length);
				offset += data.Length;
			}
			ms.WriteByte(0xFF);
			foreach (var (_, data) in options) ms.Write(data, 0, data.Length);
			return ms.ToArray();
		}

		/// <summary>The database named in LOGIN7 (offset/length pair at byte 68).</summary>
		public static string LoginDatabase(byte[] login)
		{
			int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
			return Encoding.Unicode.GetString(login, offset, length * 2);
		}

		private static int SkipAllHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

		public static string BatchText(byte[] message)
		{
			int start = SkipAllHeaders(message);
			return Encoding.Unicode.GetString(message, start, message.Length - start);
		}

		public sealed class RpcCall
		{
			public string Statement;
			public Dictionary<string, object> Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>Reads an sp_executesql call: @stmt, @params and the parameter values.</summary>
		public static RpcCall ReadRpc(byte[] message)
		{
			var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
			r.BaseStream.Position = SkipAllHeaders(message);
			ushort nameLength = r.ReadUInt16();
			string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?")
				: Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
			if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
				throw new TSqlBatch.SqlError(2812, "Could not find stored procedure '" + proc + "'.");
			r.ReadUInt16(); // option flags
			var call = new RpcCall();
			int index = 0;
			while (r.BaseStream.Position < message.Length)
			{
				byte next = message[r.BaseStream.Position];
				if (next == 0x80 || next == 0xFF) break; // a second RPC in the same message: not sent by DataProvider
				string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
				r.ReadByte(); // status flags
				object value = ReadValue(r);
				if (index == 0) call.Statement = (string)value;
				else if (index > 1) call.Parameters[name.StartsWith("@") ? name : "@" + name] = value;
				index++;
			}
			return call;
		}

		private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

		private static object ReadValue(BinaryReader r)
		{
			byte type = r.ReadByte();
			switch (type)
			{
				case 0x30: return (int)r.ReadByte();
				case 0x34: return (int)r.ReadInt16();
				case 0x38: return r.ReadInt32();
				case 0x7F: return r.ReadInt64();
				case 0x32: return r.ReadByte() != 0;
				case 0x3E: return r.ReadDouble();
				case 0x3D: return ReadDateTime(r, 8);
				case 0x26: // INTN
				case 0x68: // BITN
				case 0x6D: // FLTN
				case 0x6F: // DATETIMN
					r.ReadByte();
					int length = r.ReadByte();
					if (length == 0) return DBNull.Value;
					if (type == 0x6F) return ReadDateTime(r, length);
					if (type == 0x6D) return length == 4 ? (double)r.ReadSingle() : r.ReadDouble();
					if (type == 0x68) return r.ReadByte() != 0;
					return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : (object)r.ReadInt64();
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
					{
						ushort max = r.ReadUInt16();
						r.ReadBytes(5); // collation
						var encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252);
						if (max == 0xFFFF) return ReadPlp(r, encoding);
						ushort size = r.ReadUInt16();
						return size == 0xFFFF ? DBNull.Value : (object)encoding.GetString(r.ReadBytes(size));
					}
				case 0x63: case 0x23: // NTEXT, TEXT
					{
						r.ReadInt32();
						r.ReadBytes(5);
						int size = r.ReadInt32();
						if (size < 0) return DBNull.Value;
						return (type == 0x63 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(r.ReadBytes(size));
					}
				default:
					// Parameter types missing from this switch, such as decimal, binary or
					// uniqueidentifier, end the call with error 8016 here, while a real server
					// accepts them.
					throw new TSqlBatch.SqlError(8016, "The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
			}
		}

		private static object ReadPlp(BinaryReader r, Encoding encoding)
		{
			ulong total = r.ReadUInt64();
			if (total == ulong.MaxValue) return DBNull.Value;
			var ms = new MemoryStream();
			for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
			{
				var bytes = r.ReadBytes((int)chunk);
				ms.Write(bytes, 0, bytes.Length);
			}
			return encoding.GetString(ms.ToArray());
		}

		private static DateTime ReadDateTime(BinaryReader r, int length)
		{
			if (length == 4) return SqlEpoch.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
			int days = r.ReadInt32();
			uint ticks = r.ReadUInt32(); // 1/300 s since midnight
			return SqlEpoch.AddDays(days).AddMilliseconds((int)(ticks * 10.0 / 3.0 + 0.5));
		}

		public static void WriteDateTime(BinaryWriter w, DateTime value)
		{
			int days = (value.Date - SqlEpoch).Days;
			int ticks = (int)(value.TimeOfDay.Ticks / 10000.0 * 0.3 + 0.5);
			if (ticks >= 300 * 86400) { days++; ticks = 0; }
			w.Write(days);
			w.Write(ticks);
		}
	}

	/// <summary>Builds the tokens of one reply.</summary>
	internal sealed class TdsWriter
	{
		public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
		public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

		private readonly MemoryStream _ms = new MemoryStream();
		private readonly BinaryWriter _w;

		public TdsWriter() { _w = new BinaryWriter(_ms, Encoding.Unicode); }

		public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }

		private void BVarChar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

		private void UsVarChar(BinaryWriter w, string s) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

		/// <summary>Writes a token whose body is preceded by its USHORT length.</summary>
		private void Sized(byte token, Action<BinaryWriter> body)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms, Encoding.Unicode);
			body(w);
			w.Flush();
			_w.Write(token);
			_w.Write((ushort)ms.Length);
			_w.Write(ms.ToArray());
		}

		public void EnvChange(byte type, string newValue, string oldValue) =>
			Sized(0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });

		public void EnvCollation() =>
			Sized(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });

		public void LoginAck() => Sized(0xAD, w =>
		{
			w.Write((byte)1);                                  // SQL interface
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });    // TDS 7.4
			BVarChar(w, "Microsoft SQL Server");
			w.Write(new byte[] { 14, 0, 0x0C, 0x1C });         // 14.0.3100
		});

		public void Error(int number, string message) => Sized(0xAA, w =>
		{
			w.Write(number);
			w.Write((byte)1);  // state
			w.Write((byte)16); // class: user error, SqlClient throws
			UsVarChar(w, message.Length > 4000 ? message.Substring(0, 4000) : message);
			BVarChar(w, "SqlServerStandIn");
			BVarChar(w, "");
			w.Write(1); // line
		});

		public void ReturnStatus(int value) { _w.Write((byte)0x79); _w.Write(value); }

		public void Done(byte token, ushort status, long count)
		{
			_w.Write(token);
			_w.Write(status);
			_w.Write((ushort)0);
			_w.Write(count);
		}

		public void ColMetadata(IList<TSqlBatch.Column> columns)
		{
			_w.Write((byte)0x81);
			_w.Write((ushort)columns.Count);
			foreach (var c in columns)
			{
				_w.Write(0);           // user type
				// Every column is reported as nullable whatever the query, where a real server
				// sends each column's actual nullability.
				_w.Write((ushort)1);   // flags: nullable
				switch (c.Type)
				{
					case TSqlBatch.SqlType.Int: _w.Write((byte)0x26); _w.Write((byte)4); break;
					case TSqlBatch.SqlType.BigInt: _w.Write((byte)0x26); _w.Write((byte)8); break;
					case TSqlBatch.SqlType.Float: _w.Write((byte)0x6D); _w.Write((byte)8); break;
					case TSqlBatch.SqlType.DateTime: _w.Write((byte)0x6F); _w.Write((byte)8); break;
					default:
						_w.Write((byte)0xE7);
						_w.Write((ushort)(c.Length > 4000 ? 0xFFFF : c.Length * 2));
						_w.Write(Collation);
						break;
				}
				BVarChar(_w, c.Name);
			}
		}

		public void Row(IList<TSqlBatch.Column> columns, object[] values)
		{
			_w.Write((byte)0xD1);
			for (int i = 0; i < columns.Count; i++)
			{
				var c = columns[i];
				object v = values[i];
				bool isNull = v == null || v is DBNull;
				switch (c.Type)
				{
					case TSqlBatch.SqlType.Int:
						if (isNull) _w.Write((byte)0); else { _w.Write((byte)4); _w.Write((int)v); }
						break;
					case TSqlBatch.SqlType.BigInt:
						if (isNull) _w.Write((byte)0); else { _w.Write((byte)8); _w.Write((long)v); }
						break;
					case TSqlBatch.SqlType.Float:
						if (isNull) _w.Write((byte)0); else { _w.Write((byte)8); _w.Write((double)v); }
						break;
					case TSqlBatch.SqlType.DateTime:
						if (isNull) _w.Write((byte)0); else { _w.Write((byte)8); Tds.WriteDateTime(_w, (DateTime)v); }
						break;
					default:
						byte[] bytes = isNull ? null : Encoding.Unicode.GetBytes((string)v);
						if (c.Length > 4000)
						{
							if (bytes == null) { _w.Write(ulong.MaxValue); break; }
							_w.Write((ulong)bytes.Length);
							if (bytes.Length > 0) { _w.Write((uint)bytes.Length); _w.Write(bytes); }
							_w.Write((uint)0);
						}
						else if (bytes == null) _w.Write((ushort)0xFFFF);
						else { _w.Write((ushort)bytes.Length); _w.Write(bytes); }
						break;
				}
			}
		}
	}
}
