// Stand-in for SQL Server. It speaks as much TDS on a loopback TCP port as System.Data.SqlClient under Mono needs:
// PRELOGIN (answered with no encryption), LOGIN7 (any login), SQL batches and RPC sp_executesql with NVARCHAR (PLP included)
// and DATETIME parameters. Its tables live in memory. It executes the statements that the timer job ApplicationInsightsDataImport
// sends (create a table if absent, add a column if absent, MERGE ... WHEN NOT MATCHED BY TARGET THEN INSERT) and answers any
// other statement with an error. As a program, `mono SqlServer.exe [port]` prints each table change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class Table
    {
        public Dictionary<string, string> Columns { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<Dictionary<string, object>> Rows { get; } = new List<Dictionary<string, object>>();
    }

    public class SqlServer
    {
        private readonly TcpListener _listener;
        public Dictionary<string, Table> Tables { get; } = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public Action<string> Log { get; set; } = message => { };
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            var server = new SqlServer(args.Length > 0 ? int.Parse(args[0]) : 14330) { Log = Console.WriteLine };
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public SqlServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        // A message is one or more packets: type, status (1 = last), length (big-endian), spid, id, window
                        var message = new MemoryStream();
                        byte type, status;
                        do
                        {
                            type = reader.ReadByte();
                            status = reader.ReadByte();
                            int length = reader.ReadByte() << 8 | reader.ReadByte();
                            reader.ReadBytes(4);
                            message.Write(reader.ReadBytes(length - 8), 0, length - 8);
                        } while ((status & 1) == 0);
                        var reply = new BinaryWriter(new MemoryStream());
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION and ENCRYPTION = not supported
                            reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == 0x10)
                        {
                            Token(reply, 0xE3, w => w.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }));
                            Token(reply, 0xAD, w =>
                            {
                                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                BVarChar(w, "Meldevia SQL Server stand-in");
                                w.Write(new byte[] { 16, 0, 0, 0 });
                            });
                            Done(reply, 0, 0);
                        }
                        else
                        {
                            Answer(type, message.ToArray(), reply);
                        }
                        var body = ((MemoryStream)reply.BaseStream).ToArray();
                        // The whole reply goes out as one packet marked last, rather than being
                        // split into packets of the negotiated size as SQL Server does.
                        stream.Write(new byte[] { 4, 1, (byte)((body.Length + 8) >> 8), (byte)(body.Length + 8), 0, 0x34, 1, 0 }, 0, 8);
                        stream.Write(body, 0, body.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private void Answer(byte type, byte[] message, BinaryWriter reply)
        {
            try
            {
                var reader = new BinaryReader(new MemoryStream(message));
                reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
                string sql;
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (type == 0x01)
                {
                    sql = Encoding.Unicode.GetString(reader.ReadBytes(message.Length));
                }
                else if (type == 0x03)
                {
                    int nameLength = reader.ReadUInt16();
                    string procedure = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
                    // Only sp_executesql is run, given by name or by procedure id 10; SQL Server
                    // would run any procedure that exists.
                    if (procedure != "#10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                        throw new NotSupportedException("Could not find stored procedure '" + procedure + "'.");
                    reader.ReadUInt16();
                    var values = new List<KeyValuePair<string, object>>();
                    while (reader.BaseStream.Position < message.Length)
                    {
                        string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2)).TrimStart('@');
                        reader.ReadByte();
                        values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
                    }
                    // The second value, the parameter declaration list, is ignored, so each
                    // parameter keeps the type it arrived with instead of the declared one.
                    sql = (string)values[0].Value;
                    foreach (var value in values.Skip(2))
                        parameters[value.Key] = value.Value;
                }
                else
                {
                    throw new NotSupportedException($"Packet type {type} is not supported.");
                }
                int? rowCount = Execute(Regex.Replace(sql.Trim(), @"\s+", " "), parameters);
                Done(reply, rowCount == null ? 0 : 0x10, rowCount ?? 0);
            }
            catch (Exception exception)
            {
                // Every failure gets the same fixed error number 50000, whereas SQL Server's
                // number depends on the error.
                Token(reply, 0xAA, w =>
                {
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    w.Write((ushort)exception.Message.Length);
                    w.Write(Encoding.Unicode.GetBytes(exception.Message));
                    BVarChar(w, "SqlServerStandIn");
                    BVarChar(w, "");
                    w.Write(1);
                });
                Done(reply, 2, 0);
            }
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0xE7)
            {
                // NVARCHAR: max length, collation, then the length and the text, or PLP chunks for NVARCHAR(MAX)
                int maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                if (maxLength != 0xFFFF)
                {
                    int length = reader.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                }
                if (reader.ReadUInt64() == ulong.MaxValue)
                    return null;
                var text = new MemoryStream();
                for (int chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
                    text.Write(reader.ReadBytes(chunk), 0, chunk);
                return Encoding.Unicode.GetString(text.ToArray());
            }
            if (type == 0x6F)
            {
                // DATETIME: days since 1900-01-01 and three-hundredths of a second since midnight
                reader.ReadByte();
                if (reader.ReadByte() == 0)
                    return null;
                return new DateTime(1900, 1, 1).AddDays(reader.ReadInt32()).AddMilliseconds(Math.Round(reader.ReadUInt32() * 10 / 3.0));
            }
            // Only NVARCHAR and DATETIME parameters are read; any other type, such as an integer,
            // fails the whole call, although SQL Server would accept it.
            throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
        }

        private int? Execute(string sql, Dictionary<string, object> parameters)
        {
            var match = Regex.Match(sql, @"^IF OBJECT_ID\(N'([^']+)', N'U'\) IS NULL BEGIN CREATE TABLE \1 \((.*)\) END$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                if (!Tables.ContainsKey(match.Groups[1].Value))
                {
                    var table = new Table();
                    // Each column keeps only its bracketed name and its first type word, so "[Id]
                    // uniqueidentifier NOT NULL" becomes Id UNIQUEIDENTIFIER. Sizes, nullability
                    // and keys are never enforced.
                    foreach (Match column in Regex.Matches(match.Groups[2].Value, @"\[([^\]]+)\] (\w+)"))
                        table.Columns.Add(column.Groups[1].Value, column.Groups[2].Value.ToUpperInvariant());
                    Tables.Add(match.Groups[1].Value, table);
                    Log($"Created table {match.Groups[1].Value} ({string.Join(", ", table.Columns.Select(c => c.Key + " " + c.Value))})");
                }
                return null;
            }
            match = Regex.Match(sql, @"^IF COL_LENGTH\('([^']+)', @(\w+)\) IS NULL BEGIN EXEC \('ALTER TABLE \1 ADD ' \+ QUOTENAME\(@\2\) \+ ' ([^']+)'\) END$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var table = GetTable(match.Groups[1].Value);
                string column = (string)parameters[match.Groups[2].Value];
                if (!table.Columns.ContainsKey(column))
                {
                    table.Columns.Add(column, match.Groups[3].Value.ToUpperInvariant());
                    Log($"{match.Groups[1].Value}: added column {column} {match.Groups[3].Value}");
                }
                return null;
            }
            match = Regex.Match(sql, @"^MERGE (\S+) T USING \(SELECT (.*)\) S ON \(T\.(\w+) = S\.\3\) WHEN NOT MATCHED BY TARGET THEN INSERT \((.*)\) VALUES \((.*)\);?$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var table = GetTable(match.Groups[1].Value);
                var source = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (Match column in Regex.Matches(match.Groups[2].Value, @"@(\w+) AS \[((?:[^\]]|\]\])+)\]"))
                {
                    string name = column.Groups[2].Value.Replace("]]", "]");
                    source[name] = ToColumnType(parameters[column.Groups[1].Value], table.Columns.TryGetValue(name, out string type) ? type : "");
                }
                string key = match.Groups[3].Value;
                // Keys are compared with exact .NET equality, so strings that differ only in
                // letter case count as different rows, unlike SQL Server's usual case-insensitive
                // collation.
                if (table.Rows.Any(row => Equals(row[key], source[key])))
                    return 0;
                var inserted = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (Match column in Regex.Matches(match.Groups[4].Value, @"\[((?:[^\]]|\]\])+)\]"))
                {
                    string name = column.Groups[1].Value.Replace("]]", "]");
                    if (!table.Columns.ContainsKey(name))
                        throw new InvalidOperationException($"Invalid column name '{name}'.");
                    inserted[name] = source[name];
                }
                // Columns left out of the INSERT list become null; column defaults are not
                // applied.
                foreach (var column in table.Columns.Keys.Where(c => !inserted.ContainsKey(c)))
                    inserted[column] = null;
                table.Rows.Add(inserted);
                Log($"{match.Groups[1].Value}: inserted row {key}={source[key]}");
                return 1;
            }
            throw new NotSupportedException("The SQL Server stand-in does not execute: " + sql);
        }

        private Table GetTable(string name)
        {
            if (!Tables.TryGetValue(name, out Table table))
                throw new InvalidOperationException($"Invalid object name '{name}'.");
            return table;
        }

        private static object ToColumnType(object value, string type)
        {
            if (type == "UNIQUEIDENTIFIER")
                return Guid.Parse(value.ToString());
            if (type == "DATETIME" && value is string text)
                return text == "" ? new DateTime(1900, 1, 1) : DateTime.Parse(text, CultureInfo.InvariantCulture);
            // Any other column type keeps the parameter's value unconverted, with no length or
            // type check.
            return value;
        }

        private static void Token(BinaryWriter reply, byte type, Action<BinaryWriter> write)
        {
            var body = new BinaryWriter(new MemoryStream());
            write(body);
            var bytes = ((MemoryStream)body.BaseStream).ToArray();
            reply.Write(type);
            reply.Write((ushort)bytes.Length);
            reply.Write(bytes);
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter reply, int status, long rowCount)
        {
            reply.Write((byte)0xFD);
            reply.Write((ushort)status);
            reply.Write((ushort)0);
            reply.Write(rowCount);
        }
    }
}
