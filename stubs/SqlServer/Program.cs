// Stand-in for SQL Server, not SQL Server itself: SQL Server can't run on these machines, so this
// console program listens on 127.0.0.1:1433, speaks the part of TDS that System.Data.SqlClient
// uses under EF6 (prelogin without TLS, login without checking the password, SQL batches,
// sp_executesql, transaction manager requests) and hands every statement to MariaDB, one MariaDB
// connection per TDS connection, in sql_mode MSSQL so [bracketed] names stay as they are; the
// MariaDB database dbo holds the tables. Rewrites: TOP (n) becomes LIMIT n, DELETE gets FROM,
// UNIQUEIDENTIFIER becomes CHAR(36).
// Isolation is kept lock-based as in SQL Server: read uncommitted, read committed and
// serializable map to MariaDB's levels of those names; repeatable read runs as read committed
// with every SELECT a locking read (LOCK IN SHARE MODE), so the rows read stay locked to the end
// while rows that others insert still appear. InnoDB's own repeatable read would read one
// snapshot and hide them.
// Arguments: the MariaDB connection string, then the schema file to run once at start.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

static MySqlConnection Open(string connectionString)
{
    var db = new MySqlConnection(connectionString);
    db.Open();
    new MySqlCommand("SET sql_mode = 'MSSQL'", db).ExecuteNonQuery();
    return db;
}

using (var db = Open(args[0]))
{
    new MySqlCommand(Session.Rewrite(File.ReadAllText(args[1])), db).ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("listening on 127.0.0.1:1433");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, Open(args[0])).Serve()).Start();
}

class Session(TcpClient client, MySqlConnection db)
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static long lastTransaction;
    readonly Stream stream = client.GetStream();
    readonly MemoryStream reply = new();
    BinaryWriter W => new(reply, Encoding.Unicode, true);
    bool lockingReads;
    long transaction;

    public static string Rewrite(string sql)
    {
        var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\((\d+)\)", RegexOptions.IgnoreCase);
        if (top.Success)
        {
            sql = "SELECT" + sql[top.Length..] + " LIMIT " + top.Groups[1].Value;
        }
        sql = Regex.Replace(sql, @"^\s*DELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"\bUNIQUEIDENTIFIER\b", "CHAR(36)", RegexOptions.IgnoreCase);
    }

    public void Serve()
    {
        using (client)
        using (db)
        {
            try
            {
                while (true)
                {
                    var (type, data) = Read();
                    Handle(type, new BinaryReader(new MemoryStream(data), Encoding.Unicode));
                    Send();
                }
            }
            catch (IOException) // also EndOfStreamException: the client has gone
            {
            }
        }
    }

    (byte, byte[]) Read()
    {
        var header = new byte[8];
        var body = new MemoryStream();
        do
        {
            stream.ReadExactly(header);
            var part = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(part);
            body.Write(part);
        } while ((header[1] & 0x01) == 0);
        return (header[0], body.ToArray());
    }

    void Send()
    {
        var data = reply.ToArray();
        reply.SetLength(0);
        byte packet = 1;
        for (int at = 0; at < data.Length || at == 0; at += 4088)
        {
            int size = Math.Min(4088, data.Length - at);
            var header = new byte[8] { 0x04, (byte)(at + size == data.Length ? 1 : 0), 0, 0, 0, 0, packet++, 0 };
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(size + 8));
            stream.Write(header);
            stream.Write(data, at, size);
        }
    }

    void Handle(byte type, BinaryReader r)
    {
        switch (type)
        {
            case 0x12: // PRELOGIN: VERSION, then ENCRYPTION = not supported
                W.Write([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02]);
                return;
            case 0x10: // LOGIN7: default collation, LOGINACK, DONE
                EnvChange(7, Collation, []);
                Token(0xAD, w =>
                {
                    w.Write((byte)1);
                    w.Write(new byte[] { 0x74, 0, 0, 0x04 });
                    BVarChar(w, "SqlServer stand-in");
                    w.Write(new byte[] { 15, 0, 0, 0 });
                });
                Done(0xFD, 0, 0);
                return;
        }
        r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
        if (type == 0x01)
        {
            Execute(Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))), [], 0xFD);
        }
        else if (type == 0x03)
        {
            // Both fields are skipped without checking, so every RPC request is run as
            // sp_executesql. SQL Server runs whichever procedure the request names.
            r.ReadUInt32(); // 0xFFFF, then proc id 10: sp_executesql
            r.ReadUInt16(); // option flags
            var parameters = new List<MySqlParameter>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                parameters.Add(new MySqlParameter(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), ReadValue(r)));
            }
            // The first parameter is taken as the statement. The second, the parameter
            // declarations, is dropped, so parameter types come only from each value's TDS type.
            // SQL Server types the parameters from that declaration string.
            Execute((string)parameters[0].Value!, parameters.Skip(2), 0xFE);
        }
        else if (type == 0x0E)
        {
            TransactionRequest(r.ReadUInt16(), r);
        }
    }

    static object ReadValue(BinaryReader r)
    {
        r.ReadByte(); // status flags
        switch (r.ReadByte())
        {
            case 0x24: // GUIDN
                r.ReadByte();
                int guidLength = r.ReadByte();
                return guidLength == 0 ? DBNull.Value : new Guid(r.ReadBytes(16));
            case 0x26: // INTN
                r.ReadByte();
                return r.ReadByte() == 0 ? DBNull.Value : r.ReadInt32();
            case 0xE7: // NVARCHAR
                r.ReadBytes(2 + 5);
                int length = r.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
            default:
                // Only GUIDN, INTN and NVARCHAR parameters are read here. Any other type ends the
                // whole connection, because Serve leaves its loop on IOException. SQL Server
                // accepts the other parameter types.
                throw new IOException("parameter type not served");
        }
    }

    void TransactionRequest(ushort request, BinaryReader r)
    {
        var old = BitConverter.GetBytes(transaction);
        if (request == 5)
        {
            byte isolation = r.ReadByte();
            lockingReads = isolation == 3;
            // Snapshot (5) and "no change" (0) also start a read committed transaction here. SQL
            // Server runs snapshot transactions with row versioning.
            var level = isolation switch { 1 => "READ UNCOMMITTED", 4 => "SERIALIZABLE", _ => "READ COMMITTED" };
            if (Run("SET TRANSACTION ISOLATION LEVEL " + level) && Run("START TRANSACTION"))
            {
                transaction = Interlocked.Increment(ref lastTransaction);
                EnvChange(8, BitConverter.GetBytes(transaction), []);
                Done(0xFD, 0, 0);
            }
        }
        else if (Run(request == 7 ? "COMMIT" : "ROLLBACK"))
        {
            lockingReads = false;
            EnvChange(request == 7 ? (byte)9 : (byte)10, [], old);
            Done(0xFD, 0, 0);
        }
    }

    bool Run(string sql)
    {
        try
        {
            new MySqlCommand(sql, db).ExecuteNonQuery();
            return true;
        }
        catch (MySqlException e)
        {
            Error(e, 0xFD);
            return false;
        }
    }

    void Execute(string sql, IEnumerable<MySqlParameter> parameters, byte done)
    {
        sql = Rewrite(sql);
        if (lockingReads && Regex.IsMatch(sql, @"^\s*SELECT\b", RegexOptions.IgnoreCase))
        {
            sql += " LOCK IN SHARE MODE";
        }
        Console.WriteLine(sql);
        var command = new MySqlCommand(sql, db);
        command.Parameters.AddRange(parameters.ToArray());
        try
        {
            using var reader = command.ExecuteReader();
            long count = reader.RecordsAffected;
            if (reader.FieldCount > 0)
            {
                // Each column that is neither Guid nor string is described as a nullable 4-byte
                // int, and its values go through Convert.ToInt32. SQL Server describes every
                // column by its own type and size.
                var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
                var w = W;
                w.Write((byte)0x81);
                w.Write((ushort)types.Length);
                for (int i = 0; i < types.Length; i++)
                {
                    w.Write(0);
                    w.Write((ushort)0x0001); // nullable
                    if (types[i] == typeof(Guid))
                    {
                        w.Write(new byte[] { 0x24, 16 });
                    }
                    else if (types[i] == typeof(string))
                    {
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(Collation);
                    }
                    else
                    {
                        w.Write(new byte[] { 0x26, 4 });
                    }
                    BVarChar(w, reader.GetName(i));
                }
                for (count = 0; reader.Read(); count++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++)
                    {
                        bool isNull = reader.IsDBNull(i);
                        if (types[i] == typeof(Guid))
                        {
                            w.Write((byte)(isNull ? 0 : 16));
                            if (!isNull) w.Write(reader.GetGuid(i).ToByteArray());
                        }
                        else if (types[i] == typeof(string))
                        {
                            var text = isNull ? [] : Encoding.Unicode.GetBytes(reader.GetString(i));
                            w.Write(isNull ? (ushort)0xFFFF : (ushort)text.Length);
                            w.Write(text);
                        }
                        else
                        {
                            w.Write((byte)(isNull ? 0 : 4));
                            if (!isNull) w.Write(Convert.ToInt32(reader.GetValue(i)));
                        }
                    }
                }
            }
            Done(done, 0x10, count);
        }
        catch (MySqlException e)
        {
            Error(e, done);
        }
    }

    void Error(MySqlException e, byte done)
    {
        Console.WriteLine(e.Message);
        Token(0xAA, w =>
        {
            // This is MariaDB's error number and message, with a fixed state and severity. SQL
            // Server sends its own error numbers and varies state and severity by error.
            w.Write(e.Number);
            w.Write((byte)1); // state
            w.Write((byte)16); // class
            w.Write((ushort)e.Message.Length);
            w.Write(Encoding.Unicode.GetBytes(e.Message));
            w.Write((short)0); // server and procedure names, both empty
            w.Write(0); // line
        });
        Done(done, 0x02, 0);
    }

    void Done(byte token, ushort status, long count)
    {
        var w = W;
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    void EnvChange(byte type, byte[] value, byte[] old) => Token(0xE3, w =>
    {
        w.Write(type);
        w.Write((byte)value.Length);
        w.Write(value);
        w.Write((byte)old.Length);
        w.Write(old);
    });

    void Token(byte token, Action<BinaryWriter> body)
    {
        var part = new MemoryStream();
        body(new BinaryWriter(part, Encoding.Unicode));
        var w = W;
        w.Write(token);
        w.Write((ushort)part.Length);
        w.Write(part.ToArray());
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
