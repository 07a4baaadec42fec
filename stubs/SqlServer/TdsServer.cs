// Stand-in for SQL Server: listens on 127.0.0.1 and speaks the part of TDS 7.4 that SqlClient sends for the project
// (PRELOGIN without encryption, LOGIN7, SQL batches, RPC sp_executesql), and runs each statement on a SQLite file with
// foreign keys on. A failed statement answers with SQL Server's number: 547 foreign key, 2627 unique key, else 50000.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	public class TdsServer
	{
		/// <summary>
		/// Code page of the collation announced at login, in which the client sends varchar values.
		/// </summary>
		private static Encoding varcharEncoding = Encoding.GetEncoding(1252);
		private TcpListener listener;
		private SqliteConnection database;

		public TdsServer(int port, string databasePath)
		{
			database = new SqliteConnection("Data Source=" + databasePath);
			database.Open();
			Execute(new BinaryWriter(new MemoryStream()), "PRAGMA foreign_keys = ON", new List<SqliteParameter>());
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public static void Main(string[] args)
		{
			TdsServer server = new TdsServer(int.Parse(args[0]), args[1]);
			Console.WriteLine("Listening on 127.0.0.1:{0}", server.Port);
			server.Run();
		}

		public void Run()
		{
			while (true)
			{
				Thread thread = new Thread(Serve);
				thread.IsBackground = true;
				thread.Start(listener.AcceptTcpClient());
			}
		}

		private void Serve(object client)
		{
			using (TcpClient tcp = (TcpClient)client)
			{
				NetworkStream stream = tcp.GetStream();
				BinaryReader reader = new BinaryReader(stream);
				byte type;
				byte[] message;
				try
				{
					while ((message = ReadMessage(reader, out type)) != null)
					{
						MemoryStream reply = new MemoryStream();
						BinaryWriter writer = new BinaryWriter(reply);
						try
						{
							switch (type)
							{
								case 0x12:	// PRELOGIN: version, and encryption not supported
									writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 });
									break;
								case 0x10:	// LOGIN7
									WriteLoginAck(writer);
									break;
								case 0x01:	// SQL batch: ALL_HEADERS, then the text
									int headers = BitConverter.ToInt32(message, 0);
									Execute(writer, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>());
									break;
								case 0x03:	// RPC
									ExecuteRpc(writer, new BinaryReader(new MemoryStream(message)));
									break;
								default:
									throw new NotSupportedException(string.Format("TDS message type {0} is not served.", type));
							}
						}
						catch (System.Exception ex)
						{
							int number = 50000;
							if (ex.Message.Contains("FOREIGN KEY"))
							{
								number = 547;
							}
							else if (ex.Message.Contains("UNIQUE") || ex.Message.Contains("PRIMARY KEY"))
							{
								number = 2627;
							}
							WriteError(writer, number, ex.Message);
							WriteDone(writer, 2, 0);
						}
						byte[] payload = reply.ToArray();
						int length = payload.Length + 8;
						stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
						stream.Write(payload, 0, payload.Length);
					}
				}
				catch (IOException)
				{
					// the client has gone
				}
			}
		}

		/// <summary>
		/// The payload of the client's next message, joined from its packets, or null when the client has gone.
		/// </summary>
		private static byte[] ReadMessage(BinaryReader reader, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header;
			do
			{
				header = reader.ReadBytes(8);
				if (header.Length < 8)
				{
					type = 0;
					return null;
				}
				byte[] data = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
				message.Write(data, 0, data.Length);
			}
			while ((header[1] & 1) == 0);
			type = header[0];
			return message.ToArray();
		}

		private static void WriteLoginAck(BinaryWriter writer)
		{
			// ENVCHANGE collation: Latin1_General, sort id 52 (code page 1252)
			writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
			byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
			writer.Write((byte)0xAD);
			writer.Write((ushort)(name.Length + 10));
			// SQL interface, TDS 7.4, program name and version
			writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
			writer.Write(name);
			writer.Write(new byte[] { 11, 0, 0, 0 });
			WriteDone(writer, 0, 0);
		}

		private static void WriteError(BinaryWriter writer, int number, string text)
		{
			byte[] message = Encoding.Unicode.GetBytes(text);
			writer.Write((byte)0xAA);
			writer.Write((ushort)(message.Length + 14));
			writer.Write(number);
			// state 1, class 16, the message, no server or procedure name, line 1
			writer.Write(new byte[] { 1, 16 });
			writer.Write((ushort)text.Length);
			writer.Write(message);
			writer.Write(new byte[] { 0, 0 });
			writer.Write(1);
		}

		private static void WriteDone(BinaryWriter writer, ushort status, long count)
		{
			writer.Write((byte)0xFD);
			writer.Write(status);
			writer.Write((ushort)0);
			writer.Write(count);
		}

		/// <summary>
		/// sp_executesql: its parameters are the statement, the parameter declarations, then the statement's parameters.
		/// </summary>
		private void ExecuteRpc(BinaryWriter writer, BinaryReader reader)
		{
			reader.ReadBytes(reader.ReadInt32() - 4);
			if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
			{
				throw new NotSupportedException("Only sp_executesql is served.");
			}
			reader.ReadUInt16();
			List<SqliteParameter> parameters = new List<SqliteParameter>();
			while (reader.BaseStream.Position < reader.BaseStream.Length)
			{
				string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
				reader.ReadByte();
				parameters.Add(new SqliteParameter(name, ReadValue(reader)));
			}
			Execute(writer, (string)parameters[0].Value, parameters.GetRange(2, parameters.Count - 2));
		}

		private static object ReadValue(BinaryReader reader)
		{
			byte type = reader.ReadByte();
			int length;
			switch (type)
			{
				case 0x26:	// INTN
					reader.ReadByte();
					length = reader.ReadByte();
					if (length == 0)
					{
						return DBNull.Value;
					}
					return length == 8 ? reader.ReadInt64() : length == 4 ? reader.ReadInt32() : length == 2 ? reader.ReadInt16() : reader.ReadByte();
				case 0x6F:	// DATETIMN: days since 1900 and 1/300 seconds
					reader.ReadByte();
					if (reader.ReadByte() == 0)
					{
						return DBNull.Value;
					}
					DateTime day = new DateTime(1900, 1, 1).AddDays(reader.ReadInt32());
					return day.AddMilliseconds(Math.Round(reader.ReadUInt32() * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss.fff");
				case 0xA7:	// BIGVARCHAR
				case 0xE7:	// NVARCHAR
					reader.ReadBytes(7);
					length = reader.ReadUInt16();
					break;
				case 0x23:	// TEXT
				case 0x63:	// NTEXT
					reader.ReadBytes(9);
					length = reader.ReadInt32();
					break;
				default:
					throw new NotSupportedException(string.Format("TDS type {0:X2} is not served.", type));
			}
			if (length == 0xFFFF || length == -1)
			{
				return DBNull.Value;
			}
			byte[] data = reader.ReadBytes(length);
			return (type == 0xE7 || type == 0x63 ? Encoding.Unicode : varcharEncoding).GetString(data);
		}

		private void Execute(BinaryWriter writer, string sql, List<SqliteParameter> parameters)
		{
			int count;
			lock (database)
			{
				using (SqliteCommand command = database.CreateCommand())
				{
					command.CommandText = sql;
					command.Parameters.AddRange(parameters.ToArray());
					count = command.ExecuteNonQuery();
				}
			}
			WriteDone(writer, 0x10, count);
		}
	}
}
