// Stand-in for Microsoft SQL Server, for the tests and the example only: it listens on 127.0.0.1,
// speaks the part of the TDS 7.4 wire protocol that SqlClient uses, and runs each statement on one
// in-memory SQLite database made fresh from the schema at every start.
// Usage: dotnet SqlServer.dll PORT SCHEMA.sql
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

var db = new SqliteConnection("Data Source=:memory:");
db.Open();
db.CreateFunction("newid", () => Guid.NewGuid().ToString());
using (var schema = db.CreateCommand())
{
    // Statements run in SQLite's dialect, with newid added as the only extra function; SQL Server
    // runs T-SQL, so T-SQL-only syntax fails here.
    schema.CommandText = File.ReadAllText(args[1]);
    schema.ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    new Thread(() => new Session(client.GetStream(), db).Serve()) { IsBackground = true }.Start();
}

class Session(NetworkStream stream, SqliteConnection db)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    int packetSize = 4096;
    byte packetId;

    public void Serve()
    {
        try
        {
            while (true)
            {
                var (type, data) = Receive();
                var reply = new BinaryWriter(new MemoryStream());
                switch (type)
                {
                    case 0x12: PreLogin(reply); break;
                    case 0x10: Login(reply, data); break;
                    case 0x01: Execute(reply, Batch(data), new List<(string, string)>()); break;
                    case 0x03:
                        var values = Rpc(data);
                        Execute(reply, values[0].Value, values.Skip(2).ToList());
                        break;
                    case 0x06: Done(reply, 0x20, 0, 0); break;
                    default: throw new NotSupportedException("TDS packet type " + type);
                }
                Send(((MemoryStream)reply.BaseStream).ToArray());
            }
        }
        catch (IOException) { }
        catch (NotSupportedException e) { Console.Error.WriteLine(e.Message); }
        finally { stream.Dispose(); }
    }

    (byte, byte[]) Receive()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        byte type;
        do
        {
            stream.ReadExactly(header);
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (type, message.ToArray());
    }

    void Send(byte[] payload)
    {
        int offset = 0;
        do
        {
            int length = Math.Min(packetSize - 8, payload.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = ++packetId;
            Array.Copy(payload, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        } while (offset < payload.Length);
    }

    static void PreLogin(BinaryWriter w)
    {
        // Option table (token, big-endian offset and length): VERSION at 11, ENCRYPTION at 17, end.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
        w.Write(new byte[] { 16, 0, 0, 0, 0, 0 });
        w.Write((byte)0x02); // encryption not supported
    }

    /// <summary>
    /// Reads only the packet size at offset 8 and acknowledges every login, whereas SQL Server
    /// checks the login's credentials and can refuse them.
    /// </summary>
    void Login(BinaryWriter w, byte[] login)
    {
        w.Write((byte)0xE3); // ENVCHANGE: collation
        w.Write((ushort)(3 + Collation.Length));
        w.Write((byte)7);
        w.Write((byte)Collation.Length);
        w.Write(Collation);
        w.Write((byte)0);
        packetSize = BitConverter.ToInt32(login, 8); // the login reply is smaller than any packet size
        var size = packetSize.ToString(CultureInfo.InvariantCulture);
        w.Write((byte)0xE3); // ENVCHANGE: packet size, as the client asked
        w.Write((ushort)(3 + size.Length * 2));
        w.Write((byte)4);
        BVarChar(w, size);
        w.Write((byte)0);
        const string name = "SQL Server stand-in";
        w.Write((byte)0xAD); // LOGINACK
        w.Write((ushort)(10 + name.Length * 2));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(w, name);
        w.Write(new byte[] { 16, 0, 0, 0 });
        Done(w, 0, 0, 0);
    }

    static string Batch(byte[] data)
    {
        int headers = BitConverter.ToInt32(data, 0);
        return Encoding.Unicode.GetString(data, headers, data.Length - headers);
    }

    // sp_executesql: the statement, its declarations, then the named values, all nvarchar.
    static List<(string Name, string Value)> Rpc(byte[] d)
    {
        int p = BitConverter.ToInt32(d, 0);
        p += BitConverter.ToUInt16(d, p) == 0xFFFF ? 4 : 2 + 2 * BitConverter.ToUInt16(d, p);
        p += 2; // option flags
        var values = new List<(string, string)>();
        while (p < d.Length)
        {
            string name = Encoding.Unicode.GetString(d, p + 1, 2 * d[p]);
            p += 1 + 2 * d[p] + 1; // name, status
            // Only nvarchar parameters are read; any other type ends the session, while SQL Server
            // accepts all its parameter types.
            if (d[p] != 0xE7) throw new NotSupportedException("parameter type " + d[p]);
            int maxLength = BitConverter.ToUInt16(d, p + 1);
            p += 1 + 2 + Collation.Length;
            string value = null;
            if (maxLength == 0xFFFF)
            {
                bool isNull = BitConverter.ToUInt64(d, p) == ulong.MaxValue;
                p += 8;
                var chunks = new MemoryStream();
                for (int chunk; !isNull && (chunk = BitConverter.ToInt32(d, p)) != 0; p += chunk)
                    chunks.Write(d, p += 4, chunk);
                if (!isNull) { value = Encoding.Unicode.GetString(chunks.ToArray()); p += 4; }
            }
            else
            {
                int length = BitConverter.ToUInt16(d, p);
                p += 2;
                if (length != 0xFFFF) { value = Encoding.Unicode.GetString(d, p, length); p += length; }
            }
            values.Add((name, value));
        }
        return values;
    }

    void Execute(BinaryWriter w, string sql, List<(string Name, string Value)> parameters)
    {
        lock (db)
        {
            try
            {
                using var command = db.CreateCommand();
                command.CommandText = sql;
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0) continue;
                    w.Write((byte)0x81); // COLMETADATA: every column as nullable nvarchar(4000)
                    w.Write((ushort)reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        w.Write(0);
                        w.Write((ushort)0x0001);
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(Collation);
                        BVarChar(w, reader.GetName(i));
                    }
                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        w.Write((byte)0xD1); // ROW
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (reader.IsDBNull(i)) { w.Write((ushort)0xFFFF); continue; }
                            // Numbers and dates go out as invariant-culture text, whereas SQL
                            // Server sends each column in its own type, so the client always reads
                            // strings here.
                            var bytes = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                            w.Write((ushort)bytes.Length);
                            w.Write(bytes);
                        }
                    }
                    Done(w, 0x11, 0xC1, rows);
                } while (reader.NextResult());
                reader.Close();
                Done(w, reader.RecordsAffected >= 0 ? 0x10 : 0, 0, Math.Max(reader.RecordsAffected, 0));
            }
            catch (Exception e)
            {
                // Any failure, a SQLite syntax error included, replaces the partial reply with one
                // error numbered 50000 at class 16; SQL Server sends its own error numbers and
                // severities.
                w.BaseStream.SetLength(0);
                w.Write((byte)0xAA); // ERROR, class 16
                w.Write((ushort)(4 + 1 + 1 + 2 + e.Message.Length * 2 + 1 + 1 + 4));
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write((ushort)0); // server and procedure names, empty
                w.Write(1);
                Done(w, 0x02, 0, 0);
            }
        }
    }

    static void Done(BinaryWriter w, int status, int command, long rows)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(rows);
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }
}
