// Stand-in for the U8 database server (Microsoft SQL Server), which cannot run on this machine.
// A small TDS 7.4 server on 127.0.0.1 that answers exactly the statements VIsionBomTool sends through
// System.Data.SqlClient, computed from a JSON data file (logins, databases and each database's
// Inventory rows). A wrong login gets error 18456, an unknown database 4060, and any other
// statement an error, never an invented answer. No encryption: PRELOGIN answers "not supported".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace U8SqlServer
{
    public sealed class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;

        private const string CountSql = "SELECT COUNT(*) FROM Inventory";

        private const string InventorySql = "SELECT i.cInvCode, i.cInvName, i.cInvStd, ISNULL(i.cInvDefine9, '') AS cSpecNote, "
            + "ISNULL(i.cInvDefine1, '') AS cBrand, i.iInvNCost FROM Inventory i WITH (NOLOCK) "
            + "WHERE i.dEDate IS NULL OR i.dEDate > GETDATE() ORDER BY i.cInvCode";

        private const string DatabasesSql = "SELECT name FROM sys.databases WHERE name LIKE @p ESCAPE '\\' ORDER BY name";

        // Latin1_General_CI_AS: LCID 1033, case-insensitive, sort id 52.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener _listener;
        private readonly ServerData _data;

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one (see Port).</summary>
        public TdsServer(string dataFile, int port)
        {
            _data = ServerData.Load(dataFile);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public int Port { get; }

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                string database = null;
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] payload = ReadMessage(stream, out type);
                        if (payload == null) return;
                        if (type == 0x12)
                        {
                            Send(stream, PreLoginResponse());
                        }
                        else if (type == 0x10)
                        {
                            var response = new TokenWriter();
                            database = Login(payload, response);
                            Send(stream, response.ToArray());
                            if (database == null) return;
                        }
                        else if ((type == 0x01 || type == 0x03) && database != null)
                        {
                            Send(stream, Execute(payload, type == 0x03, database));
                        }
                        else
                        {
                            // Any other message type ends the connection here, including an
                            // attention (cancel) message, which SQL Server answers with a DONE
                            // token carrying the attention flag; a batch or RPC sent before a
                            // successful login ends it too.
                            return;
                        }
                    }
                }
                catch (IOException)
                {
                    // client went away
                }
            }
        }

        // ---------------- packets ----------------

        private static byte[] ReadMessage(Stream stream, out byte type)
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
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>Sends a tabular response (type 0x04), split into packets of PacketSize.</summary>
        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + chunk >= data.Length;
                int length = chunk + 8;
                var packet = new byte[length];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(length >> 8);
                packet[3] = (byte)length;
                // The session id is always 51 in this stub, whereas SQL Server puts the
                // connection's own SPID in each response header.
                packet[5] = 51; // SPID
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, chunk);
                stream.Write(packet, 0, length);
                offset += chunk;
            }
            while (offset < data.Length);
            stream.Flush();
        }

        private static byte[] PreLoginResponse()
        {
            // Option table (token, offset, length), 0xFF, then the data: VERSION 15.0.2000,
            // ENCRYPTION 0x02 (not supported), INSTOPT 0 (instance matches), THREADID, MARS off.
            byte[][] options =
            {
                new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[] { 0x00, 0x00, 0x00, 0x00 },
                new byte[] { 0x00 }
            };
            var table = new MemoryStream();
            var data = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                table.WriteByte((byte)i);
                table.WriteByte((byte)((offset + data.Length) >> 8));
                table.WriteByte((byte)(offset + data.Length));
                table.WriteByte(0);
                table.WriteByte((byte)options[i].Length);
                data.Write(options[i], 0, options[i].Length);
            }
            table.WriteByte(0xFF);
            data.WriteTo(table);
            return table.ToArray();
        }

        // ---------------- login ----------------

        /// <summary>Returns the session's database, or null after writing the login error.</summary>
        private string Login(byte[] login, TokenWriter response)
        {
            string user = LoginString(login, 40, false);
            string password = LoginString(login, 44, true);
            string database = LoginString(login, 68, false);
            // An empty database name always means master in this stub, whereas SQL Server opens
            // the login's default database.
            if (database.Length == 0) database = "master";

            if (!_data.Logins.Any(l => string.Equals(l.Name, user, StringComparison.OrdinalIgnoreCase) && l.Password == password))
            {
                response.Error(18456, 14, "用户 '" + user + "' 登录失败。");
                response.Done(0x0002, 0, 0, 0xFD);
                return null;
            }
            if (FindDatabase(database) == null && !string.Equals(database, "master", StringComparison.OrdinalIgnoreCase))
            {
                response.Error(4060, 11, "无法打开登录所请求的数据库 \"" + database + "\"。登录失败。");
                response.Done(0x0002, 0, 0, 0xFD);
                return null;
            }

            response.EnvChange(1, database, "master");
            // The default collation, which SqlClient uses when it sends string parameters.
            response.Byte(0xE3).UShort(1 + 1 + Collation.Length + 1).Byte(7).Byte((byte)Collation.Length).Bytes(Collation).Byte(0);
            string program = "U8SqlServer";
            response.Byte(0xAD).UShort(1 + 4 + 1 + program.Length * 2 + 4)
                .Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).BVarChar(program).Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            // Always announces PacketSize and never reads the size the client asked for in LOGIN7,
            // whereas SQL Server normally grants the requested size; the client then frames its
            // packets to the announced value.
            response.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            response.Done(0, 0, 0, 0xFD);
            return database;
        }

        /// <summary>
        /// Reads an (offset, length) pair of the LOGIN7 table; a password's bytes are XORed with
        /// 0xA5 and nibble-swapped on the wire.
        /// </summary>
        private static string LoginString(byte[] login, int position, bool password)
        {
            int offset = login[position] | (login[position + 1] << 8);
            int chars = login[position + 2] | (login[position + 3] << 8);
            var bytes = new byte[chars * 2];
            Buffer.BlockCopy(login, offset, bytes, 0, bytes.Length);
            if (password)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)(((b << 4) & 0xF0) | (b >> 4));
                }
            }
            return Encoding.Unicode.GetString(bytes);
        }

        // ---------------- statements ----------------

        private byte[] Execute(byte[] payload, bool rpc, string database)
        {
            var response = new TokenWriter();
            byte doneToken = rpc ? (byte)0xFE : (byte)0xFD;
            try
            {
                var reader = new PayloadReader(payload);
                reader.Skip((int)reader.UInt() - 4); // ALL_HEADERS; its length counts itself
                string sql;
                var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (rpc)
                {
                    if (reader.UShort() != 0xFFFF || reader.UShort() != 10)
                        throw new SqlError(2812, "替身只支持 sp_executesql。");
                    reader.UShort(); // option flags
                    sql = reader.Parameter().Value;
                    reader.Parameter(); // the @params declaration
                    while (!reader.AtEnd)
                    {
                        Parameter parameter = reader.Parameter();
                        parameters[parameter.Name] = parameter.Value;
                    }
                }
                else
                {
                    sql = reader.Rest();
                }

                string statement = Regex.Replace(sql.Trim(), @"\s+", " ");
                if (string.Equals(statement, CountSql, StringComparison.OrdinalIgnoreCase))
                {
                    Database db = InventoryDatabase(database);
                    response.Columns(new[] { "" }, "i").Row(new object[] { db.Inventory.Count });
                    response.Done(0x0010, 0xC1, 1, doneToken);
                }
                else if (string.Equals(statement, InventorySql, StringComparison.OrdinalIgnoreCase))
                {
                    Database db = InventoryDatabase(database);
                    // Sorts by ordinal, case-insensitive code order, whereas SQL Server orders by
                    // the column's collation, so codes with punctuation or accented letters can
                    // come back in a different order than from a real server.
                    List<InventoryRow> live = db.Inventory
                        .Where(r => r.DEDate == null || r.DEDate > DateTime.Now)
                        .OrderBy(r => r.CInvCode, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    response.Columns(new[] { "cInvCode", "cInvName", "cInvStd", "cSpecNote", "cBrand", "iInvNCost" }, "sssssf");
                    foreach (InventoryRow r in live)
                    {
                        response.Row(new object[] { r.CInvCode, r.CInvName, r.CInvStd, r.CInvDefine9 ?? "", r.CInvDefine1 ?? "", r.IInvNCost });
                    }
                    response.Done(0x0010, 0xC1, live.Count, doneToken);
                }
                else if (string.Equals(statement, DatabasesSql, StringComparison.OrdinalIgnoreCase) && parameters.ContainsKey("@p"))
                {
                    // Only master and the data file's databases are candidates; a real
                    // sys.databases also holds tempdb, model and msdb, so a broad pattern such as
                    // % returns fewer names here.
                    List<string> names = new[] { "master" }.Concat(_data.Databases.Select(d => d.Name))
                        .Where(n => Like(n, parameters["@p"] ?? "", '\\'))
                        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    response.Columns(new[] { "name" }, "s");
                    foreach (string name in names) response.Row(new object[] { name });
                    response.Done(0x0010, 0xC1, names.Count, doneToken);
                }
                else
                {
                    throw new SqlError(50000, "U8SqlServer 替身不支持该语句：" + statement);
                }
            }
            catch (SqlError ex)
            {
                response = new TokenWriter();
                response.Error(ex.Number, 16, ex.Message);
                response.Done(0x0002, 0xC1, 0, doneToken);
            }
            return response.ToArray();
        }

        private Database FindDatabase(string name)
        {
            return _data.Databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private Database InventoryDatabase(string name)
        {
            Database db = FindDatabase(name);
            if (db == null) throw new SqlError(208, "对象名 'Inventory' 无效。");
            return db;
        }

        /// <summary>SQL LIKE with % and _ wildcards and an escape character, ignoring case.</summary>
        private static bool Like(string value, string pattern, char escape)
        {
            // Square-bracket classes such as [a-c] or [^x] are not supported and their brackets
            // match as plain characters, unlike LIKE in SQL Server.
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == escape && i + 1 < pattern.Length) regex.Append(Regex.Escape(pattern[++i].ToString()));
                else if (c == '%') regex.Append(".*");
                else if (c == '_') regex.Append('.');
                else regex.Append(Regex.Escape(c.ToString()));
            }
            return Regex.IsMatch(value, regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private sealed class SqlError : Exception
        {
            public SqlError(int number, string message) : base(message)
            {
                Number = number;
            }

            public int Number { get; }
        }

        private sealed class Parameter
        {
            public string Name;
            public string Value;
        }

        /// <summary>Reads the little-endian fields of a request.</summary>
        private sealed class PayloadReader
        {
            private readonly byte[] _data;
            private int _position;

            public PayloadReader(byte[] data)
            {
                _data = data;
            }

            public bool AtEnd => _position >= _data.Length;

            public void Skip(int count) => _position += count;

            public byte Byte() => _data[_position++];

            public int UShort()
            {
                int value = _data[_position] | (_data[_position + 1] << 8);
                _position += 2;
                return value;
            }

            public uint UInt()
            {
                uint value = BitConverter.ToUInt32(_data, _position);
                _position += 4;
                return value;
            }

            public string Unicode(int bytes)
            {
                string value = Encoding.Unicode.GetString(_data, _position, bytes);
                _position += bytes;
                return value;
            }

            public string Rest() => Unicode(_data.Length - _position);

            /// <summary>An RPC parameter; (n)varchar and (n)char values only, the types this code binds.</summary>
            public Parameter Parameter()
            {
                var parameter = new Parameter { Name = Unicode(Byte() * 2) };
                Byte(); // status flags
                byte type = Byte();
                if (type != 0xE7 && type != 0xEF && type != 0xA7 && type != 0xAF)
                    throw new SqlError(8016, "替身不支持参数类型 0x" + type.ToString("X2") + "。");
                int maxLength = UShort();
                Skip(5); // collation
                Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.ASCII;
                var value = new MemoryStream();
                if (maxLength == 0xFFFF)
                {
                    // PLP: total length, then chunks up to a zero-length terminator.
                    ulong total = BitConverter.ToUInt64(_data, _position);
                    _position += 8;
                    if (total == ulong.MaxValue) return parameter;
                    for (uint chunk = UInt(); chunk > 0; chunk = UInt())
                    {
                        value.Write(_data, _position, (int)chunk);
                        _position += (int)chunk;
                    }
                }
                else
                {
                    int length = UShort();
                    if (length == 0xFFFF) return parameter;
                    value.Write(_data, _position, length);
                    _position += length;
                }
                parameter.Value = encoding.GetString(value.ToArray());
                return parameter;
            }
        }

        /// <summary>Builds the tokens of a tabular response.</summary>
        private sealed class TokenWriter
        {
            private readonly MemoryStream _stream = new MemoryStream();
            private string _kinds;

            public TokenWriter Byte(byte value)
            {
                _stream.WriteByte(value);
                return this;
            }

            public TokenWriter Bytes(byte[] value)
            {
                _stream.Write(value, 0, value.Length);
                return this;
            }

            public TokenWriter UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));

            public TokenWriter BVarChar(string value) => Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));

            public TokenWriter EnvChange(byte type, string newValue, string oldValue)
            {
                return Byte(0xE3).UShort(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2)
                    .Byte(type).BVarChar(newValue).BVarChar(oldValue);
            }

            public TokenWriter Error(int number, byte severity, string message)
            {
                string server = "U8SqlServer";
                Byte(0xAA).UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
                Bytes(BitConverter.GetBytes(number)).Byte(1).Byte(severity);
                UShort(message.Length).Bytes(Encoding.Unicode.GetBytes(message));
                return BVarChar(server).BVarChar("").Bytes(BitConverter.GetBytes(1));
            }

            /// <summary>kinds: one letter a column, s = nvarchar(4000), i = int, f = float.</summary>
            public TokenWriter Columns(string[] names, string kinds)
            {
                _kinds = kinds;
                Byte(0x81).UShort(names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    Bytes(new byte[4]).UShort(0x0001); // user type, flags: nullable
                    if (kinds[i] == 's') Byte(0xE7).UShort(8000).Bytes(Collation);
                    else if (kinds[i] == 'i') Byte(0x26).Byte(4);
                    else Byte(0x6D).Byte(8);
                    BVarChar(names[i]);
                }
                return this;
            }

            public TokenWriter Row(object[] values)
            {
                Byte(0xD1);
                for (int i = 0; i < values.Length; i++)
                {
                    object value = values[i];
                    if (_kinds[i] == 's')
                    {
                        if (value == null) UShort(0xFFFF);
                        else
                        {
                            byte[] text = Encoding.Unicode.GetBytes((string)value);
                            UShort(text.Length).Bytes(text);
                        }
                    }
                    else if (value == null) Byte(0);
                    else if (_kinds[i] == 'i') Byte(4).Bytes(BitConverter.GetBytes(Convert.ToInt32(value)));
                    else Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                }
                return this;
            }

            /// <summary>DONE (0xFD) or DONEPROC (0xFE): status, current command, row count.</summary>
            public TokenWriter Done(int status, int command, long rows, byte token)
            {
                return Byte(token).UShort(status).UShort(command).Bytes(BitConverter.GetBytes(rows));
            }

            public byte[] ToArray() => _stream.ToArray();
        }
    }
}
