// Stand-in for Microsoft SQL Server: listens on 127.0.0.1:<port>, speaks the part of TDS that
// SqlClient uses and runs each statement on SQLite; database <name> is the file <folder>/<name>.db.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
var folder = Directory.CreateDirectory(args[1]).FullName;
File.Open(Path.Combine(folder, "master.db"), FileMode.OpenOrCreate).Dispose();
byte[] collation = { 9, 4, 0xD0, 0, 0x34 };
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    new Thread(() => Serve(client.GetStream())).Start();
}

void Serve(NetworkStream s)
{
    SqliteConnection db = null;
    var header = new byte[8];
    while (true)
    {
        var m = new MemoryStream();
        do
        {
            if (s.ReadAtLeast(header, 8, false) < 8)
            {
                db?.Dispose();
                return;
            }
            var packet = new byte[(header[2] << 8 | header[3]) - 8];
            s.ReadExactly(packet);
            m.Write(packet);
        }
        while ((header[1] & 1) == 0);
        var d = m.ToArray();
        int At(int i) => BitConverter.ToUInt16(d, i);
        var o = new BinaryWriter(new MemoryStream());
        if (header[0] == 0x12)
            o.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 9, 0, 0, 0, 0, 0, 2 });
        else if (header[0] == 0x10)
        {
            // Only the database name is read from the login, and an empty one opens master; user
            // and password go unchecked, unlike SQL Server, which rejects a bad login.
            var name = Encoding.Unicode.GetString(d, At(68), At(70) * 2);
            var file = Path.Combine(folder, (name == "" ? "master" : name) + ".db");
            if (!File.Exists(file))
                Error(o, 4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
            else
            {
                db = new SqliteConnection("Data Source=" + file);
                db.Open();
                o.Write([0xAD, 10, 0, 1, 0x72, 9, 0, 2, 0, 9, 0, 0, 0, 0xE3, 8, 0, 7, 5, .. collation, 0]);
                Done(o, 0);
            }
        }
        else if (header[0] == 1)
            Run(o, db, Encoding.Unicode.GetString(d, At(0), d.Length - At(0)), []);
        else if (header[0] == 3)
        {
            // sp_executesql: its statement, its declarations, then the NVARCHAR values by name.
            var i = At(0) + (At(At(0)) == 0xFFFF ? 4 : 2 + At(At(0)) * 2) + 2;
            var values = new List<(string, object)>();
            while (i < d.Length)
            {
                var pname = Encoding.Unicode.GetString(d, i + 1, d[i] * 2);
                i += d[i] * 2 + 10;
                var n = At(i);
                values.Add((pname, n == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(d, i + 2, n)));
                i += n == 0xFFFF ? 2 : n + 2;
            }
            Run(o, db, (string)values[0].Item2, values.Skip(2));
        }
        var r = ((MemoryStream)o.BaseStream).ToArray();
        for (var i = 0; i < r.Length; i += 4088)
        {
            var n = Math.Min(4088, r.Length - i) + 8;
            s.Write([4, (byte)(i + n - 8 == r.Length ? 1 : 0), (byte)(n >> 8), (byte)n, 0, 0, 1, 0]);
            s.Write(r, i, n - 8);
        }
    }
}

void Run(BinaryWriter o, SqliteConnection db, string sql, IEnumerable<(string, object)> values)
{
    try
    {
        var c = db.CreateCommand();
        // master..sysdatabases is answered from a temporary table of the folder's .db files with
        // just dbid, name and crdate, unlike SQL Server's fuller view.
        if (sql.Contains("master..sysdatabases"))
        {
            c.CommandText = "drop table if exists temp.sysdatabases; create temp table sysdatabases(dbid integer primary key, name, crdate)";
            c.ExecuteNonQuery();
            c.CommandText = "insert into sysdatabases(name, crdate) values(@name, @crdate)";
            foreach (var f in Directory.GetFiles(folder, "*.db"))
            {
                c.Parameters.Clear();
                c.Parameters.AddWithValue("@name", Path.GetFileNameWithoutExtension(f));
                c.Parameters.AddWithValue("@crdate", File.GetCreationTime(f));
                c.ExecuteNonQuery();
            }
            c.Parameters.Clear();
            sql = sql.Replace("master..sysdatabases", "sysdatabases");
        }
        c.CommandText = sql;
        foreach (var (name, value) in values)
            c.Parameters.AddWithValue(name, value);
        using var r = c.ExecuteReader();
        do
        {
            if (r.FieldCount == 0)
                continue;
            o.Write((byte)0x81);
            o.Write((short)r.FieldCount);
            for (var k = 0; k < r.FieldCount; k++)
            {
                o.Write([0, 0, 0, 0, 1, 0, 0xE7, 0xFF, 0xFF, .. collation]);
                o.Write((byte)r.GetName(k).Length);
                o.Write(Encoding.Unicode.GetBytes(r.GetName(k)));
            }
            while (r.Read())
            {
                o.Write((byte)0xD1);
                for (var k = 0; k < r.FieldCount; k++)
                {
                    // Each value goes out as Unicode text from GetString, whereas SQL Server sends
                    // each column in its own type.
                    var b = r.IsDBNull(k) ? null : Encoding.Unicode.GetBytes(r.GetString(k));
                    o.Write(b == null ? -1L : b.Length);
                    if (b?.Length > 0)
                    {
                        o.Write(b.Length);
                        o.Write(b);
                    }
                    if (b != null)
                        o.Write(0);
                }
            }
            Done(o, 1);
        }
        while (r.NextResult());
        Done(o, 0);
    }
    catch (Exception e)
    {
        // Every failure returns error 50000 with SQLite's message, where SQL Server gives its own
        // number and wording.
        Error(o, 50000, 16, e.Message);
    }
}

void Error(BinaryWriter o, int number, int severity, string message)
{
    o.Write((byte)0xAA);
    o.Write((short)(message.Length * 2 + 14));
    o.Write(number);
    o.Write([1, (byte)severity]);
    o.Write((short)message.Length);
    o.Write(Encoding.Unicode.GetBytes(message));
    o.Write([0, 0, 1, 0, 0, 0]);
    Done(o, 2);
}

void Done(BinaryWriter o, int status)
{
    o.Write((byte)0xFD);
    o.Write(status);
    o.Write(0L);
}
