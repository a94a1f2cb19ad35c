// A stand-in for SQL Server, not SQL Server itself: it speaks the TDS 7.4 protocol that
// System.Data.SqlClient uses, without encryption, on 127.0.0.1 at the port given, and hands every
// statement on to PostgreSQL. Usage: SqlServerStandIn <port> <PostgreSQL connection string>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace Encore.Stubs
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => new Session(client.GetStream(), args[1]).Run()) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>
	/// One client connection and the PostgreSQL connection that serves it.
	/// </summary>
	internal class Session
	{
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly string[] Levels = { "READ COMMITTED", "READ UNCOMMITTED", "READ COMMITTED", "REPEATABLE READ", "SERIALIZABLE", "REPEATABLE READ" };
		private readonly Stream _net;
		private readonly string _server;
		private readonly MemoryStream _out = new MemoryStream();
		private readonly BinaryWriter _w;
		private string _user, _password, _database;
		private NpgsqlConnection _db;
		private NpgsqlCommand _cmd;
		private volatile bool _cancelled;
		private long _transaction;

		public Session(Stream net, string server)
		{
			_net = net;
			_server = server;
			_w = new BinaryWriter(_out);
		}

		public void Run()
		{
			Task request = Task.CompletedTask;
			try
			{
				while (true)
				{
					byte[] header = new byte[8];
					MemoryStream message = new MemoryStream();
					int type = -1, status = 0;
					do
					{
						_net.ReadExactly(header);
						byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
						_net.ReadExactly(body);
						message.Write(body);
						type = type < 0 ? header[0] : type;
						status |= header[1];
					}
					while ((header[1] & 1) == 0);
					if (type == 6)
					{
						// Attention: stop the running statement and acknowledge.
						_cancelled = true;
						_cmd?.Cancel();
						request.Wait();
						Done(0xFD, 0x20, 0, 0);
						Send();
						_cancelled = false;
						continue;
					}
					request.Wait();
					byte[] data = message.ToArray();
					if (type == 0x12)
					{
						// Pre-login: version 16, encryption not supported.
						_w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
						Send();
					}
					else if (type == 0x10)
					{
						Login(data);
					}
					else
					{
						request = Task.Run(() => Request(type, status, data));
					}
				}
			}
			catch (System.Exception)
			{
				_net.Dispose();
				_db?.Dispose();
			}
		}

		private void Login(byte[] data)
		{
			string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
			byte[] password = new byte[BitConverter.ToUInt16(data, 46) * 2];
			for (int i = 0; i < password.Length; i++)
			{
				int b = data[BitConverter.ToUInt16(data, 44) + i] ^ 0xA5;
				password[i] = (byte)(b << 4 | b >> 4);
			}
			_user = Field(40);
			_password = Encoding.Unicode.GetString(password);
			_database = Field(68);
			try
			{
				// Unlike SQL Server, the password is checked by PostgreSQL, not here, and any
				// failure to open the PostgreSQL connection, not only a bad password, is reported
				// as login error 18456.
				_db = Open(_database);
			}
			catch (System.Exception e)
			{
				Error(18456, "Login failed for user '" + _user + "'. " + e.Message, 14);
				Done(0xFD, 2, 0, 0);
				Send();
				throw;
			}
			// Login ack: TDS 7.4, program "stand-in" version 16.
			_w.Write(new byte[] { 0xAD, 26, 0, 1, 0x74, 0, 0, 4, 8 });
			_w.Write(U("stand-in"));
			_w.Write(new byte[] { 16, 0, 0, 0 });
			EnvChange(1, U(_database), U(""), 2);
			EnvChange(7, Collation, new byte[0], 1);
			Done(0xFD, 0, 0, 0);
			Send();
		}

		private NpgsqlConnection Open(string database)
		{
			NpgsqlConnectionStringBuilder settings = new NpgsqlConnectionStringBuilder(_server) { Username = _user, Password = _password, Database = database };
			NpgsqlConnection connection = new NpgsqlConnection(settings.ConnectionString);
			connection.Open();
			return connection;
		}

		private void Request(int type, int status, byte[] data)
		{
			byte done = (byte)(type == 3 ? 0xFE : 0xFD);
			try
			{
				// A pooled connection's reset returns it to the login's database.
				if ((status & 0x18) != 0 && _db.Database != _database)
				{
					Use(_database);
				}
				BinaryReader r = new BinaryReader(new MemoryStream(data));
				r.ReadBytes(r.ReadInt32() - 4);
				if (type == 1)
				{
					Batch(Encoding.Unicode.GetString(r.ReadBytes(data.Length)));
				}
				else if (type == 3)
				{
					Rpc(r);
				}
				else
				{
					Transaction(r.ReadUInt16(), r.ReadByte());
				}
			}
			catch (System.Exception e)
			{
				PostgresException pg = e as PostgresException;
				// Only two PostgreSQL states get SQL Server error numbers; every other failure
				// reaches the client as 50000, where SQL Server would send its own number.
				int number = pg?.SqlState == "23505" ? 2601 : pg?.SqlState == "40P01" ? 1205 : 50000;
				Error(number, pg?.MessageText ?? e.Message, 16);
				Done(done, 2, 0, 0);
			}
			if (_cancelled)
			{
				_out.SetLength(0);
			}
			else
			{
				Send();
			}
		}

		private void Use(string database)
		{
			NpgsqlConnection next = Open(database);
			_db.Dispose();
			_db = next;
		}

		private void Batch(string sql)
		{
			Match use = Regex.Match(sql, @"^\s*use\s+\[(.*)\]\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (use.Success)
			{
				string old = _db.Database;
				Use(use.Groups[1].Value.Replace("]]", "]"));
				EnvChange(1, U(_db.Database), U(old), 2);
				Done(0xFD, 0, 0, 0);
				return;
			}
			Query(new NpgsqlCommand(sql, _db), 0xFD);
		}

		private void Rpc(BinaryReader r)
		{
			// The client sends sp_executesql as a procedure id.
			ushort length = r.ReadUInt16();
			string name = length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length * 2));
			r.ReadBytes(length == 0xFFFF ? 4 : 2);
			List<(string Name, bool Out, object Value)> ps = new List<(string, bool, object)>();
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				string parameter = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
				ps.Add((parameter, (r.ReadByte() & 1) == 1, Value(r)));
			}
			var inputs = ps.Where(p => !p.Out).ToList();
			NpgsqlCommand command = name == null
				? new NpgsqlCommand((string)ps[0].Value, _db)
				: new NpgsqlCommand("select * from " + name + "(" + string.Join(",", inputs.Select((p, i) => "$" + (i + 1))) + ")", _db);
			command.Parameters.AddRange((name == null ? ps.Skip(2) : inputs).Select(p => new NpgsqlParameter(name == null ? p.Name : null, p.Value)).ToArray());
			Query(command, 0xFE, name == null ? null : ps);
		}

		private object Value(BinaryReader r)
		{
			byte type = r.ReadByte();
			if (type == 0x26)
			{
				r.ReadByte();
				int n = r.ReadByte();
				return n == 0 ? DBNull.Value : n == 8 ? (object)r.ReadInt64() : r.ReadInt32();
			}
			if (type != 0xE7)
			{
				// Only the two parameter encodings read here are accepted. Any other, a
				// table-valued parameter among them, throws NotSupportedException and comes back
				// as error 50000, where SQL Server would take it.
				throw new NotSupportedException("The SQL Server stand-in does not take " + (type == 0xF3 ? "a table-valued parameter." : "parameter type " + type + "."));
			}
			ushort max = r.ReadUInt16();
			r.ReadBytes(5);
			if (max != 0xFFFF)
			{
				ushort length = r.ReadUInt16();
				return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
			}
			if (r.ReadUInt64() == ulong.MaxValue)
			{
				return DBNull.Value;
			}
			MemoryStream text = new MemoryStream();
			for (int chunk; (chunk = r.ReadInt32()) != 0;)
			{
				text.Write(r.ReadBytes(chunk));
			}
			return Encoding.Unicode.GetString(text.ToArray());
		}

		/// <summary>
		/// Sends each result set, or with output parameters in ps, the first row's same-named columns.
		/// </summary>
		private void Query(NpgsqlCommand command, byte done, List<(string Name, bool Out, object Value)> ps = null)
		{
			_cmd = command;
			using (NpgsqlDataReader reader = command.ExecuteReader())
			{
				do
				{
					if (reader.FieldCount == 0)
					{
						continue;
					}
					if (ps?.Any(p => p.Out) == true && reader.Read())
					{
						for (int i = 0; i < ps.Count; i++)
						{
							if (ps[i].Out)
							{
								int column = reader.GetOrdinal(ps[i].Name.TrimStart('@'));
								_w.Write((byte)0xAC);
								_w.Write((ushort)i);
								BVarChar(ps[i].Name);
								_w.Write(new byte[] { 1, 0, 0, 0, 0, 1, 0 });
								_w.Write(TypeInfo(reader.GetFieldType(column)));
								Value(reader.GetFieldType(column), reader.GetValue(column));
							}
						}
						continue;
					}
					_w.Write((byte)0x81);
					_w.Write((ushort)reader.FieldCount);
					for (int i = 0; i < reader.FieldCount; i++)
					{
						_w.Write(0);
						_w.Write((ushort)1);
						_w.Write(TypeInfo(reader.GetFieldType(i)));
						BVarChar(reader.GetName(i));
					}
					long rows = 0;
					for (; reader.Read(); rows++)
					{
						_w.Write((byte)0xD1);
						for (int i = 0; i < reader.FieldCount; i++)
						{
							Value(reader.GetFieldType(i), reader.GetValue(i));
						}
					}
					Done((byte)(done == 0xFE ? 0xFF : 0xFD), 0x11, 0xC1, rows);
				}
				while (reader.NextResult());
				reader.Close();
				int count = Math.Max(reader.RecordsAffected, 0);
				if (done == 0xFE)
				{
					Done(0xFF, 0x11, 0, count);
				}
				Done(done, done == 0xFE || reader.RecordsAffected < 0 ? 0 : 0x10, 0, count);
			}
		}

		private void Transaction(ushort request, byte isolation)
		{
			// Each isolation level is run as the PostgreSQL level that Levels gives for its
			// number, which need not behave like SQL Server's level of that name.
			using (NpgsqlCommand command = new NpgsqlCommand(request == 5 ? "BEGIN ISOLATION LEVEL " + Levels[isolation] : request == 7 ? "COMMIT" : "ROLLBACK", _db))
			{
				command.ExecuteNonQuery();
			}
			byte[] id = BitConverter.GetBytes(request == 5 ? ++_transaction : _transaction);
			EnvChange((byte)(request == 5 ? 8 : request == 7 ? 9 : 10), request == 5 ? id : new byte[0], request == 5 ? new byte[0] : id, 1);
			Done(0xFD, 0, 0, 0);
		}

		private static byte[] TypeInfo(Type type)
		{
			// Columns of any type other than these numeric and bool types are sent as Unicode text
			// made by Convert.ToString. Dates or decimals therefore reach the client as strings,
			// unlike SQL Server, which sends each column in its own type.
			return type == typeof(int) || type == typeof(short) ? new byte[] { 0x26, 4 }
				: type == typeof(long) ? new byte[] { 0x26, 8 }
				: type == typeof(bool) ? new byte[] { 0x68, 1 }
				: type == typeof(double) || type == typeof(float) ? new byte[] { 0x6D, 8 }
				: new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray();
		}

		private void Value(Type type, object value)
		{
			byte[] info = TypeInfo(type);
			if (info[0] == 0xE7)
			{
				byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
				_w.Write(text == null ? ulong.MaxValue : (ulong)text.Length);
				if (text?.Length > 0)
				{
					_w.Write(text.Length);
					_w.Write(text);
				}
				if (text != null)
				{
					_w.Write(0);
				}
			}
			else if (value is DBNull)
			{
				_w.Write((byte)0);
			}
			else
			{
				_w.Write(info[1]);
				_w.Write(info[0] == 0x68 ? BitConverter.GetBytes(Convert.ToBoolean(value))
					: info[0] == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(value))
					: info[1] == 8 ? BitConverter.GetBytes(Convert.ToInt64(value))
					: BitConverter.GetBytes(Convert.ToInt32(value)));
			}
		}

		private static byte[] U(string text)
		{
			return Encoding.Unicode.GetBytes(text);
		}

		private void BVarChar(string text)
		{
			_w.Write((byte)text.Length);
			_w.Write(U(text));
		}

		private void EnvChange(byte type, byte[] value, byte[] old, int unit)
		{
			_w.Write((byte)0xE3);
			_w.Write((ushort)(3 + value.Length + old.Length));
			_w.Write(type);
			_w.Write((byte)(value.Length / unit));
			_w.Write(value);
			_w.Write((byte)(old.Length / unit));
			_w.Write(old);
		}

		private void Error(int number, string message, byte severity)
		{
			byte[] text = U(message);
			_w.Write((byte)0xAA);
			_w.Write((ushort)(14 + text.Length));
			_w.Write(number);
			_w.Write(new byte[] { 1, severity });
			_w.Write((ushort)message.Length);
			_w.Write(text);
			_w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
		}

		private void Done(byte token, int status, int command, long rows)
		{
			_w.Write(token);
			_w.Write((ushort)status);
			_w.Write((ushort)command);
			_w.Write(rows);
		}

		/// <summary>
		/// Sends what was written as a response message, in packets of at most 4096 bytes.
		/// </summary>
		private void Send()
		{
			byte[] data = _out.ToArray();
			_out.SetLength(0);
			for (int at = 0; at < data.Length; at += 4088)
			{
				int n = Math.Min(4088, data.Length - at);
				byte[] packet = new byte[n + 8];
				packet[0] = 4;
				packet[1] = (byte)(at + n == data.Length ? 1 : 0);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				Array.Copy(data, at, packet, 8, n);
				_net.Write(packet);
			}
		}
	}
}
