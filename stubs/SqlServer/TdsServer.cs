// Stand-in for SQL Server, for this project's tests and tries only: a small TDS listener on 127.0.0.1 that
// speaks just enough MS-TDS 7.4 (encryption off) for System.Data.SqlClient and hands every statement to one
// SQLite database file through Microsoft.Data.Sqlite, which does all the SQL work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;

        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener _listener;
        private readonly string _connectionString;
        private long _transactionCount;

        public TdsServer(int port, string databaseFile)
        {
            _connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void RunScript(string sql)
        {
            using (var db = new SqliteConnection(_connectionString))
            using (var cmd = new SqliteCommand(sql, db))
            {
                db.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Stop();

        private void Serve(TcpClient client)
        {
            using (client)
            using (var db = new SqliteConnection(_connectionString))
            {
                db.Open();
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var message = ReadMessage(stream, out var type);
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply);
                        try
                        {
                            switch (type)
                            {
                                case 18: Prelogin(w); break;
                                case 16: Login(w, message); break;
                                case 1: Execute(w, db, Encoding.Unicode.GetString(message[Headers(message)..]), new List<(string, object)>()); break;
                                case 3: Rpc(w, db, message); break;
                                case 14: Transaction(w, db, message); break;
                                // Attention (type 6), which SQL Server answers by cancelling the
                                // running request, is not handled here and gets an error reply
                                // instead.
                                default: throw new NotSupportedException("TDS packet type " + type);
                            }
                        }
                        catch (Exception e)
                        {
                            reply.SetLength(0);
                            Error(w, e.Message);
                            Done(w, DoneError, 0, 0);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException) { }
            }
        }

        // One whole message: its packets' bodies up to the one whose status has EOM (bit 0) set; the
        // RESETCONNECTION bit needs nothing more here.
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                body.Write(data);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return body.ToArray();
        }

        private static void Send(Stream stream, byte[] reply)
        {
            byte packetId = 1;
            for (var offset = 0; ; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, reply.Length - offset);
                var last = offset + length >= reply.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(reply, offset, length);
                if (last) break;
            }
        }

        // ALL_HEADERS: its total length comes first and counts itself.
        private static int Headers(byte[] message) => BitConverter.ToInt32(message, 0);

        private static void Prelogin(BinaryWriter w)
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte: ENCRYPT_NOT_SUP), terminator.
            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
        }

        private static void Login(BinaryWriter w, byte[] login)
        {
            // User name and password are never read, so every login succeeds, unlike SQL Server;
            // the requested database is only echoed back, and all of them share the one SQLite
            // file.
            var database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            EnvChange(w, 1, b => { BVarChar(b, database.Length > 0 ? database : "master"); BVarChar(b, "master"); });
            EnvChange(w, 7, b => { b.Write((byte)Collation.Length); b.Write(Collation); b.Write((byte)0); });
            EnvChange(w, 4, b => { BVarChar(b, PacketSize.ToString()); BVarChar(b, PacketSize.ToString()); });
            Token(w, 0xAD, b =>
            {
                b.Write((byte)1);
                b.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(b, "SqlServerStandIn");
                b.Write(new byte[] { 16, 0, 0, 0 });
            });
            Done(w, 0, 0, 0);
        }

        // sp_executesql: @stmt, @params, then the named parameters.
        private static void Rpc(BinaryWriter w, SqliteConnection db, byte[] message)
        {
            var pos = Headers(message);
            var nameLength = BitConverter.ToUInt16(message, pos);
            // The procedure name or ID is skipped unread and the first parameter is run as SQL, so
            // any RPC acts as sp_executesql, whereas SQL Server calls the procedure it names.
            pos += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            var parameters = new List<(string, object)>();
            while (pos < message.Length)
            {
                var name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                pos += 1 + message[pos] * 2 + 1;
                parameters.Add((name, ReadValue(message, ref pos)));
            }
            Execute(w, db, (string)parameters[0].Item2, parameters.Skip(2).ToList());
        }

        private static object ReadValue(byte[] message, ref int pos)
        {
            var type = message[pos++];
            switch (type)
            {
                case 0xE7: // NVARCHAR: max length, collation, then a USHORT length or 0xFFFF for NULL
                case 0xEF: // NCHAR
                    pos += 7;
                    var length = BitConverter.ToUInt16(message, pos);
                    pos += 2;
                    if (length == 0xFFFF) return DBNull.Value;
                    pos += length;
                    return Encoding.Unicode.GetString(message, pos - length, length);
                case 0x26: // INTN: max length, then a length byte, 0 for NULL
                    var size = message[pos + 1];
                    pos += 2 + size;
                    switch (size)
                    {
                        case 0: return DBNull.Value;
                        case 1: return message[pos - 1];
                        case 2: return BitConverter.ToInt16(message, pos - 2);
                        case 4: return BitConverter.ToInt32(message, pos - 4);
                        default: return BitConverter.ToInt64(message, pos - 8);
                    }
                default:
                    // SQL Server takes every parameter type; here anything other than NVARCHAR,
                    // NCHAR or INTN fails the whole request.
                    throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2"));
            }
        }

        private static void Execute(BinaryWriter w, SqliteConnection db, string sql, List<(string, object)> parameters)
        {
            using (var cmd = new SqliteCommand(sql, db))
            {
                foreach (var (name, value) in parameters)
                {
                    cmd.Parameters.AddWithValue(name, value);
                }
                using (var reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) Done(w, DoneMore | DoneCount, 0xC1, Rows(w, reader));
                    } while (reader.NextResult());
                    Done(w, reader.RecordsAffected >= 0 ? DoneCount : (ushort)0, 0, reader.RecordsAffected);
                }
            }
        }

        // COLMETADATA and ROW tokens: a column of integers (or NULLs) as INTN, 4 bytes where every value fits,
        // anything else as NVARCHAR.
        private static int Rows(BinaryWriter w, SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var columns = Enumerable.Range(0, reader.FieldCount).ToArray();
            // Types come from the values SQLite returns, not from the declared column types SQL
            // Server would report, so they can differ between two runs of the same query.
            var sizes = columns.Select(c => rows.All(r => r[c] is long || r[c] is DBNull)
                ? (rows.Any(r => r[c] is long v && (v < int.MinValue || v > int.MaxValue)) ? 8 : 4)
                : 0).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            foreach (var c in columns)
            {
                w.Write(0u);
                w.Write((ushort)1); // nullable
                if (sizes[c] > 0)
                {
                    w.Write((byte)0x26);
                    w.Write((byte)sizes[c]);
                }
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                BVarChar(w, reader.GetName(c));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                foreach (var c in columns)
                {
                    if (sizes[c] > 0)
                    {
                        w.Write((byte)(row[c] is long ? sizes[c] : 0));
                        if (row[c] is long v)
                        {
                            if (sizes[c] == 8) w.Write(v); else w.Write((int)v);
                        }
                    }
                    else if (row[c] is DBNull)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[c], CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            return rows.Count;
        }

        // Transaction manager requests: begin (5), commit (7) and rollback (8) a real SQLite transaction on
        // this client's connection, answered with the ENVCHANGE that carries the transaction descriptor.
        private void Transaction(BinaryWriter w, SqliteConnection db, byte[] message)
        {
            var request = BitConverter.ToUInt16(message, Headers(message));
            var (sql, envChangeType) = request switch
            {
                5 => ("BEGIN", (byte)8),
                7 => ("COMMIT", (byte)9),
                8 => ("ROLLBACK", (byte)10),
                _ => throw new NotSupportedException("transaction request " + request)
            };
            using (var cmd = new SqliteCommand(sql, db))
            {
                cmd.ExecuteNonQuery();
            }
            // A begin gets a new descriptor as its new value; a commit or rollback gives back, as its old value,
            // the one named in the descriptor header that ALL_HEADERS opens with.
            var begin = request == 5;
            var descriptor = begin ? BitConverter.GetBytes(Interlocked.Increment(ref _transactionCount)) : message[10..18];
            EnvChange(w, envChangeType, b =>
            {
                foreach (var value in begin ? new[] { descriptor, Array.Empty<byte>() } : new[] { Array.Empty<byte>(), descriptor })
                {
                    b.Write((byte)value.Length);
                    b.Write(value);
                }
            });
            Done(w, 0, 0, 0);
        }

        private static void Error(BinaryWriter w, string text)
        {
            Token(w, 0xAA, b =>
            {
                // Every error has number 50000, state 1 and class 16 whatever failed, where SQL
                // Server reports each error's own number and severity.
                b.Write(50000);
                b.Write((byte)1);
                b.Write((byte)16);
                b.Write((ushort)text.Length);
                b.Write(Encoding.Unicode.GetBytes(text));
                BVarChar(b, "SqlServerStandIn");
                BVarChar(b, "");
                b.Write(1);
            });
        }

        private static void Done(BinaryWriter w, ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private static void EnvChange(BinaryWriter w, byte type, Action<BinaryWriter> values)
        {
            Token(w, 0xE3, b =>
            {
                b.Write(type);
                values(b);
            });
        }

        // A token whose USHORT length follows its type byte.
        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
