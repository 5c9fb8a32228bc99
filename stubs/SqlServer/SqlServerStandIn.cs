// Stand-in for SQL Server (a server no package can stand for), used by the tests and the example:
// a plain TDS listener on loopback; each batch it receives runs on SQLite (see TSqlBatch).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>
	/// Accepts each TCP client on a thread of its own and answers its TDS messages one at a time,
	/// in order. Batches from all sessions share a single SQLite connection and run one at a time
	/// under its lock. Unlike SQL Server, the login checks no credentials.
	/// </summary>
	public class SqlServerStandIn : IDisposable
	{
		private readonly IPAddress _address;
		private readonly int _port;
		private readonly string _database;
		private readonly SqliteConnection _db;
		private readonly object _dbLock = new object();
		private readonly List<TcpClient> _clients = new List<TcpClient>();
		private TcpListener _listener;
		private volatile bool _stopped;

		public SqlServerStandIn(string connectionString, string databaseFile)
		{
			var builder = new SqlConnectionStringBuilder(connectionString);
			string source = builder.DataSource.Trim();
			if (source.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) source = source.Substring(4);
			int comma = source.IndexOf(',');
			string host = comma < 0 ? source : source.Substring(0, comma).Trim();
			_port = comma < 0 ? 1433 : int.Parse(source.Substring(comma + 1).Trim());
			if (host == "." || host == "(local)") host = "127.0.0.1";
			_address = IPAddress.TryParse(host, out var ip) ? ip
				: Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).First();
			_database = string.IsNullOrEmpty(builder.InitialCatalog) ? "master" : builder.InitialCatalog;
			_db = new SqliteConnection("Data Source=" + databaseFile + ";Version=3");
			_db.Open();
		}

		public string Endpoint => _address + "," + _port;

		public void Start()
		{
			_listener = new TcpListener(_address, _port);
			_listener.Start();
			new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept" }.Start();
		}

		private void AcceptLoop()
		{
			while (!_stopped)
			{
				TcpClient client;
				try { client = _listener.AcceptTcpClient(); }
				catch (Exception) { if (_stopped) return; continue; }
				client.NoDelay = true;
				lock (_clients) _clients.Add(client);
				new Thread(() => Serve(client)) { IsBackground = true, Name = "tds-session" }.Start();
			}
		}

		private void Serve(TcpClient client)
		{
			try
			{
				using (client)
				{
					var stream = client.GetStream();
					int packetSize = 4096;
					while (!_stopped)
					{
						var message = Tds.ReadMessage(stream, out byte type);
						if (message == null) return;
						switch (type)
						{
							case Tds.PreLogin:
								Tds.Send(stream, Tds.PreLoginResponse(), packetSize);
								break;
							case Tds.Login7:
								int requested = BitConverter.ToInt32(message, 8);
								// The database named at login is only echoed back in the
								// environment change. SQL Server would refuse a login to a
								// database that does not exist, but here every session uses the
								// same SQLite file whatever it names.
								string database = Tds.LoginDatabase(message);
								var login = new TdsWriter();
								login.EnvChange(1, string.IsNullOrEmpty(database) ? _database : database, "master");
								login.EnvCollation();
								login.LoginAck();
								if (requested >= 512 && requested <= 32767)
								{
									login.EnvChange(4, requested.ToString(), packetSize.ToString());
								}
								login.Done(TdsWriter.DoneToken, 0, 0);
								Tds.Send(stream, login.ToArray(), packetSize);
								if (requested >= 512 && requested <= 32767) packetSize = requested;
								break;
							case Tds.SqlBatch:
								Tds.Send(stream, RunBatch(Tds.BatchText(message), null, false), packetSize);
								break;
							case Tds.Rpc:
								byte[] response;
								try
								{
									var rpc = Tds.ReadRpc(message);
									response = RunBatch(rpc.Statement, rpc.Parameters, true);
								}
								catch (Exception e)
								{
									var w = new TdsWriter();
									w.Error(50000, e.Message);
									w.Done(TdsWriter.DoneProcToken, TdsWriter.DoneError, 0);
									response = w.ToArray();
								}
								Tds.Send(stream, response, packetSize);
								break;
							case Tds.Attention:
								var attention = new TdsWriter();
								attention.Done(TdsWriter.DoneToken, TdsWriter.DoneAttention, 0);
								Tds.Send(stream, attention.ToArray(), packetSize);
								break;
							default:
								return;
						}
					}
				}
			}
			catch (Exception) when (_stopped) { }
			catch (IOException) { }
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
			finally
			{
				lock (_clients) _clients.Remove(client);
			}
		}

		/// <summary>Runs one batch on SQLite and returns the response tokens.</summary>
		private byte[] RunBatch(string sql, Dictionary<string, object> parameters, bool rpc)
		{
			var results = new List<TSqlBatch.Result>();
			Exception error = null;
			lock (_dbLock)
			{
				try { TSqlBatch.Run(_db, sql, parameters, results); }
				catch (Exception e) { error = e; }
			}
			var w = new TdsWriter();
			byte done = rpc ? TdsWriter.DoneInProcToken : TdsWriter.DoneToken;
			foreach (var result in results)
			{
				if (result.Columns != null)
				{
					w.ColMetadata(result.Columns);
					foreach (var row in result.Rows) w.Row(result.Columns, row);
				}
				w.Done(done, (ushort)(TdsWriter.DoneMore | (result.Count.HasValue ? TdsWriter.DoneCount : 0)), result.Count ?? 0);
			}
			if (error != null)
			{
				w.Error(error is TSqlBatch.SqlError se ? se.Number : 50000, error.Message);
			}
			ushort status = error != null ? TdsWriter.DoneError : (ushort)0;
			if (rpc)
			{
				w.ReturnStatus(error != null ? -6 : 0);
				w.Done(TdsWriter.DoneProcToken, status, 0);
			}
			else
			{
				w.Done(TdsWriter.DoneToken, status, 0);
			}
			return w.ToArray();
		}

		public void Dispose()
		{
			_stopped = true;
			try { _listener?.Stop(); } catch (Exception) { }
			lock (_clients)
			{
				foreach (var c in _clients.ToArray()) { try { c.Close(); } catch (Exception) { } }
				_clients.Clear();
			}
			lock (_dbLock) _db.Dispose();
		}

		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: mono SqlServerStandIn.exe \"<SQL Server connection string>\" <sqlite file>");
				return 2;
			}
			var server = new SqlServerStandIn(args[0], args[1]);
			server.Start();
			Console.WriteLine("listening on " + server.Endpoint);
			Console.Out.Flush();
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
