// Stand-in for Microsoft SQL Server: a small TDS server on loopback, with the SQL Browser's instance lookup,
// that keeps each database in one SQLite file of its data folder and hands storage and SQL to SQLite.
// It answers only what the BRIDARIX installer's SqlClient calls send.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

int port = 1433;
string instance = "BRIDARIX", folder = "data";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--instance": instance = args[i + 1]; break;
        case "--data": folder = args[i + 1]; break;
        default: Console.Error.WriteLine("usage: SqlServer [--port 1433] [--instance BRIDARIX] [--data folder]"); return 2;
    }
}
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
Directory.CreateDirectory(folder);
// master is created as an empty SQLite file with none of SQL Server's system tables; only
// sysdatabases is imitated, in Query.
Session.Create(folder, "master");
TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
_ = Task.Run(() => Browser(instance, port));
Console.WriteLine($"SQL Server stand-in: instance {instance} on 127.0.0.1,{port}, data in {Path.GetFullPath(folder)}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client, folder).Run());
}

// SQL Browser (UDP 1434): answers a lookup of this instance's name with its TCP port
static async Task Browser(string instance, int port)
{
    using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
    while (true)
    {
        UdpReceiveResult request = await udp.ReceiveAsync();
        string name = Encoding.ASCII.GetString(request.Buffer, 1, request.Buffer.Length - 1).TrimEnd('\0');
        // Only the unicast instance request (0x04) for this instance gets an answer, whereas SQL
        // Server Browser also answers the instance enumeration requests.
        if (request.Buffer[0] != 0x04 || !name.Equals(instance, StringComparison.OrdinalIgnoreCase))
        {
            continue;
        }
        byte[] text = Encoding.ASCII.GetBytes($"ServerName;{Dns.GetHostName()};InstanceName;{instance};IsClustered;No;Version;16.0.1000.6;tcp;{port};;");
        byte[] response = [0x05, (byte)text.Length, (byte)(text.Length >> 8), .. text];
        await udp.SendAsync(response, request.RemoteEndPoint);
    }
}

class Session(TcpClient client, string folder)
{
    // SQL_Latin1_General_CP1_CI_AS: LCID 1033 with its flags, sort id 52 (code page 1252)
    static readonly byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    readonly NetworkStream stream = client.GetStream();
    readonly MemoryStream output = new MemoryStream();
    BinaryWriter writer;
    SqliteConnection db;
    string database;
    long transaction;

    public static string Find(string folder, string name)
    {
        return Directory.GetFiles(folder, "*.db").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public static void Create(string folder, string name)
    {
        if (Find(folder, name) == null)
        {
            File.Create(Path.Combine(folder, name + ".db")).Dispose();
        }
    }

    public void Run()
    {
        writer = new BinaryWriter(output, Encoding.Unicode);
        try
        {
            while (true)
            {
                (byte type, byte[] message) = Read();
                int start = type == 0x01 || type == 0x03 || type == 0x0E ? BitConverter.ToInt32(message, 0) : 0; // past ALL_HEADERS
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(message); break;
                    case 0x01: Execute(Encoding.Unicode.GetString(message, start, message.Length - start), []); break;
                    case 0x03: Rpc(message, start); break;
                    case 0x0E: TransactionRequest(BitConverter.ToUInt16(message, start)); break;
                    case 0x06: Done(0x20, 0); break;
                }
                Flush();
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    (byte, byte[]) Read()
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(data);
            message.Write(data);
        }
        while ((header[1] & 0x01) == 0);
        return (header[0], message.ToArray());
    }

    // Sends what was written as tabular result packets
    void Flush()
    {
        byte[] data = output.ToArray();
        const int size = 4096 - 8;
        for (int offset = 0, id = 1; offset < data.Length; offset += size, id++)
        {
            int length = Math.Min(size, data.Length - offset);
            byte last = (byte)(offset + length == data.Length ? 0x01 : 0x00);
            stream.Write([0x04, last, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0]);
            stream.Write(data, offset, length);
        }
        output.SetLength(0);
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
        writer.Write([0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF]);
        writer.Write([16, 0, 0x03, 0xE8, 0, 0, 0x02, 0x00, 0x00]);
    }

    // LOGIN7, with a SQL login or integrated security alike: no password is checked
    void Login(byte[] login)
    {
        int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
        // An empty database name in the login means master here, where SQL Server would use the
        // login's default database.
        string name = length == 0 ? "master" : Encoding.Unicode.GetString(login, offset, length * 2);
        if (!Open(name))
        {
            Error(4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
            return;
        }
        EnvChange(1, database, "master");
        EnvChange(7, collation, []);
        const string program = "Microsoft SQL Server";
        writer.Write((byte)0xAD);
        writer.Write((ushort)(10 + program.Length * 2));
        writer.Write([1, 0x74, 0x00, 0x00, 0x04, (byte)program.Length]);
        writer.Write(program.ToCharArray());
        writer.Write([16, 0, 0x03, 0xE8]);
        Done(0, 0);
    }

    bool Open(string name)
    {
        string file = Find(folder, name);
        if (file == null)
        {
            return false;
        }
        db?.Dispose();
        db = new SqliteConnection($"Data Source={file};Pooling=False");
        db.Open();
        database = Path.GetFileNameWithoutExtension(file);
        return true;
    }

    // sp_executesql: the statement, its parameter declarations, then the parameters' values
    void Rpc(byte[] message, int position)
    {
        BinaryReader reader = new BinaryReader(new MemoryStream(message, position, message.Length - position), Encoding.Unicode);
        ushort nameLength = reader.ReadUInt16();
        string procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString() : new string(reader.ReadChars(nameLength));
        reader.ReadUInt16();
        List<(string, object)> parameters = new List<(string, object)>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            string name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte();
            parameters.Add((name, ReadValue(reader)));
        }
        if (procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Error(2812, 16, $"Could not find stored procedure '{procedure}'.");
            return;
        }
        // The declarations parameter is skipped unread, so each parameter's type comes only from
        // the value that was sent.
        Execute((string)parameters[0].Item2, parameters.Skip(2));
    }

    // A parameter's value of the types that SqlClient sends for NVarChar, Int and Text
    static object ReadValue(BinaryReader reader)
    {
        byte type = reader.ReadByte();
        switch (type)
        {
            case 0x26: // INTN
                reader.ReadByte();
                byte size = reader.ReadByte();
                return size == 0 ? null : size == 8 ? reader.ReadInt64() : size == 4 ? reader.ReadInt32() : size == 2 ? reader.ReadInt16() : reader.ReadByte();
            case 0xE7: // NVARCHAR
            case 0xA7: // VARCHAR
                ushort maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                byte[] bytes;
                if (maxLength == 0xFFFF)
                {
                    if (reader.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    MemoryStream chunks = new MemoryStream();
                    for (int chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
                    {
                        chunks.Write(reader.ReadBytes(chunk));
                    }
                    bytes = chunks.ToArray();
                }
                else
                {
                    ushort length = reader.ReadUInt16();
                    if (length == 0xFFFF)
                    {
                        return null;
                    }
                    bytes = reader.ReadBytes(length);
                }
                return Decode(type == 0xE7, bytes);
            case 0x23: // TEXT
            case 0x63: // NTEXT
                reader.ReadInt32();
                reader.ReadBytes(5);
                int textLength = reader.ReadInt32();
                return textLength == -1 ? null : Decode(type == 0x63, reader.ReadBytes(textLength));
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
    }

    static string Decode(bool unicode, byte[] bytes)
    {
        return (unicode ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(bytes);
    }

    void Execute(string sql, IEnumerable<(string, object)> parameters)
    {
        Match use = Regex.Match(sql, @"^\s*use\s+\[?([^\]\s;]+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
        // USE, CREATE DATABASE and DROP DATABASE are recognised only when they make up the whole
        // batch; creating a database that exists or dropping one that does not succeeds silently,
        // where SQL Server raises an error.
        Match create = Regex.Match(sql, @"^\s*(create|drop)\s+database\s+(if\s+exists\s+)?\[?([^\]\s;]+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
        string old = database;
        if (use.Success && !Open(use.Groups[1].Value))
        {
            Error(911, 16, $"Database '{use.Groups[1].Value}' does not exist. Make sure that the name is entered correctly.");
        }
        else if (use.Success)
        {
            EnvChange(1, database, old);
            Done(0, 0);
        }
        else if (create.Success && create.Groups[1].Value.Equals("create", StringComparison.OrdinalIgnoreCase))
        {
            Create(folder, create.Groups[3].Value);
            Done(0, 0);
        }
        else if (create.Success)
        {
            string file = Find(folder, create.Groups[3].Value);
            if (file != null)
            {
                File.Delete(file);
            }
            Done(0, 0);
        }
        else
        {
            // Everything else runs as SQLite SQL once the master. and dbo. prefixes are removed,
            // so T-SQL-only syntax fails here.
            Query(Regex.Replace(sql, @"(\[?master\]?\.)?\[?dbo\]?\.", "", RegexOptions.IgnoreCase), parameters);
        }
    }

    void Query(string sql, IEnumerable<(string, object)> parameters)
    {
        try
        {
            using SqliteCommand command = db.CreateCommand();
            if (Regex.IsMatch(sql, @"\bsysdatabases\b", RegexOptions.IgnoreCase))
            {
                // master.dbo.sysdatabases: the databases of the data folder
                command.CommandText = "CREATE TEMP TABLE IF NOT EXISTS sysdatabases (name TEXT COLLATE NOCASE); DELETE FROM temp.sysdatabases";
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO temp.sysdatabases VALUES (@name)";
                foreach (string file in Directory.GetFiles(folder, "*.db"))
                {
                    command.Parameters.AddWithValue("@name", Path.GetFileNameWithoutExtension(file));
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }
            }
            command.CommandText = sql;
            foreach ((string name, object value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            using SqliteDataReader reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                {
                    Result(reader);
                }
            }
            while (reader.NextResult());
            Done(reader.RecordsAffected >= 0 ? (ushort)0x10 : (ushort)0, Math.Max(reader.RecordsAffected, 0));
        }
        catch (SqliteException ex)
        {
            // Every SQLite failure comes back as error 50000 with severity 16 and SQLite's
            // message, not with SQL Server's own error numbers.
            Error(50000, 16, ex.Message);
        }
    }

    // COLMETADATA and ROWs: a column of integers as int (bigint where a value needs it), the rest as nvarchar(max)
    void Result(SqliteDataReader reader)
    {
        int count = reader.FieldCount;
        bool[] declaredInt = Enumerable.Range(0, count).Select(i => reader.GetDataTypeName(i).Contains("INT", StringComparison.OrdinalIgnoreCase)).ToArray();
        List<object[]> rows = new List<object[]>();
        while (reader.Read())
        {
            object[] row = new object[count];
            reader.GetValues(row);
            rows.Add(row);
        }
        int[] size = new int[count];
        writer.Write((byte)0x81);
        writer.Write((ushort)count);
        for (int i = 0; i < count; i++)
        {
            bool integer = rows.All(r => r[i] is long || r[i] is DBNull) && (declaredInt[i] || rows.Any(r => r[i] is long));
            size[i] = !integer ? 0 : rows.All(r => r[i] is DBNull || (long)r[i] == (int)(long)r[i]) ? 4 : 8;
            writer.Write(0);
            writer.Write((ushort)0x0001);
            // Dates, decimals, binary data and the like all arrive as nvarchar(max) text, not as
            // the types SQL Server would send.
            writer.Write(integer ? [0x26, (byte)size[i]] : [0xE7, 0xFF, 0xFF, .. collation]);
            BVarChar(reader.GetName(i));
        }
        foreach (object[] row in rows)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < count; i++)
            {
                if (size[i] > 0)
                {
                    writer.Write((byte)(row[i] is DBNull ? 0 : size[i]));
                    if (row[i] is long value && size[i] == 4)
                        writer.Write((int)value);
                    else if (row[i] is long)
                        writer.Write((long)row[i]);
                }
                else if (row[i] is DBNull)
                {
                    writer.Write(ulong.MaxValue);
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                    writer.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        writer.Write(text.Length);
                        writer.Write(text);
                    }
                    writer.Write(0);
                }
            }
        }
        Done(0x11, rows.Count, 0xC1);
    }

    // Transaction manager requests: begin (5), commit (7), rollback (8) run a SQLite transaction
    void TransactionRequest(ushort request)
    {
        // Only begin, commit and rollback are served; other transaction manager requests, such as
        // a savepoint, get an error here although SQL Server supports them.
        string statement = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
        try
        {
            using SqliteCommand command = db.CreateCommand();
            command.CommandText = statement ?? throw new NotSupportedException($"transaction request {request}");
            command.ExecuteNonQuery();
        }
        catch (Exception ex) when (ex is SqliteException || ex is NotSupportedException)
        {
            Error(50000, 16, ex.Message);
            return;
        }
        byte[] descriptor = BitConverter.GetBytes(request == 5 ? ++transaction : transaction);
        if (request == 5)
            EnvChange(8, descriptor, []);
        else
            EnvChange((byte)(request + 2), [], descriptor);
        Done(0, 0);
    }

    void EnvChange(byte type, string value, string old)
    {
        writer.Write((byte)0xE3);
        writer.Write((ushort)(3 + (value.Length + old.Length) * 2));
        writer.Write(type);
        BVarChar(value);
        BVarChar(old);
    }

    void EnvChange(byte type, byte[] value, byte[] old)
    {
        writer.Write((byte)0xE3);
        writer.Write((ushort)(3 + value.Length + old.Length));
        writer.Write([type, (byte)value.Length, .. value, (byte)old.Length, .. old]);
    }

    void Error(int number, byte severity, string message)
    {
        writer.Write((byte)0xAA);
        writer.Write((ushort)(14 + message.Length * 2));
        writer.Write(number);
        writer.Write([1, severity]);
        writer.Write((ushort)message.Length);
        writer.Write(message.ToCharArray());
        writer.Write([0, 0]);
        writer.Write(1);
        Done(0x02, 0);
    }

    void Done(ushort status, long count, ushort command = 0)
    {
        writer.Write((byte)0xFD);
        writer.Write(status);
        writer.Write(command);
        writer.Write(count);
    }

    void BVarChar(string text)
    {
        writer.Write((byte)text.Length);
        writer.Write(text.ToCharArray());
    }
}
