// Stand-in for SQL Server, not the real server: speaks TDS 7.4 to SqlClient and hands every
// statement to PostgreSQL 15. This file: start-up, the listener and the TDS wire (packets, login).
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

static class Program
{
    public static string PgConn = Environment.GetEnvironmentVariable("STANDIN_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=standin;Database=belrabex";

    // Objects the translated SQL relies on: stored procedures, DATEDIFF(dd, ..) and string "+".
    const string Setup = @"
CREATE TABLE IF NOT EXISTS standin_procs (name text PRIMARY KEY, params text NOT NULL, body text NOT NULL);
CREATE OR REPLACE FUNCTION datediff(u text, a timestamp, b timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT b::date - a::date';
DO $$ BEGIN CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;";

    static int Main(string[] args)
    {
        int port = 1433; string init = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--init": init = args[i + 1]; break;
                default: Console.Error.WriteLine("usage: SqlServerStandIn [--port N] [--init FILE]"); return 2;
            }
        using (var c = new NpgsqlConnection(PgConn)) { c.Open(); new NpgsqlCommand(Setup, c).ExecuteNonQuery(); }
        if (init != null)
        {
            using var s = new Session();
            var batches = System.Text.RegularExpressions.Regex.Split(File.ReadAllText(init), @"^\s*GO\s*$",
                System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (var b in batches)
            {
                if (b.Trim().Length == 0) continue;
                string err = s.Run(b, null, new W(), false);
                if (err != null) { Console.Error.WriteLine("init failed: " + err + "\n--- batch:\n" + b.Trim()); return 1; }
            }
            return 0;
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        Session session = null;
        try
        {
            client.NoDelay = true;
            var net = client.GetStream();
            while (true)
            {
                var (type, data) = Recv(net);
                var w = new W();
                switch (type)
                {
                    case 0x12: // PRELOGIN: VERSION and ENCRYPTION = not supported, so the link stays plain TCP
                        w.Raw(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                        break;
                    case 0x10: // LOGIN7: accepted without checking; database name is at offset 68
                        string db = Encoding.Unicode.GetString(data, data[68] | data[69] << 8, 2 * (data[70] | data[71] << 8));
                        try { session = new Session(); }
                        catch (Exception e) { w.Error(e.Message); w.Done(0xFD, 2, 0, 0); break; }
                        var env = new W(); env.B(1); env.BStr(db); env.BStr("");
                        w.B(0xE3); w.U16((int)env.M.Length); w.Raw(env.M.ToArray());
                        w.Raw(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); // collation
                        var ack = new W(); ack.B(1); ack.Raw(new byte[] { 0x74, 0, 0, 4 }); ack.BStr("Microsoft SQL Server");
                        ack.Raw(new byte[] { 15, 0, 0x07, 0xD0 });
                        w.B(0xAD); w.U16((int)ack.M.Length); w.Raw(ack.M.ToArray());
                        w.Done(0xFD, 0, 0, 0);
                        break;
                    case 0x01: // SQL batch: ALL_HEADERS, then the text
                        // The headers are skipped by their total length and never read, so a
                        // transaction descriptor sent in them has no effect here, whereas SQL
                        // Server applies it to the batch.
                        int h = BitConverter.ToInt32(data, 0);
                        session.Run(Encoding.Unicode.GetString(data, h, data.Length - h), null, w, false);
                        break;
                    case 0x03: session.Rpc(new R { B = data, P = BitConverter.ToInt32(data, 0) }, w); break;
                    case 0x06: w.Done(0xFD, 0x20, 0, 0); break; // attention: everything was already sent
                    default: w.Done(0xFD, 0, 0, 0); break;
                }
                Send(net, 4, w.M.ToArray());
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine("connection ended: " + e); }
        finally { session?.Dispose(); client.Close(); }
    }

    // One message, from as many packets as it spans (status bit 0x01 marks the last).
    static (int, byte[]) Recv(Stream s)
    {
        var m = new MemoryStream(); var h = new byte[8];
        do
        {
            s.ReadExactly(h);
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            s.ReadExactly(b); m.Write(b);
        } while ((h[1] & 1) == 0);
        return (h[0], m.ToArray());
    }

    static void Send(Stream s, int type, byte[] d)
    {
        int off = 0, id = 1;
        do
        {
            int n = Math.Min(4088, d.Length - off);
            var p = new byte[n + 8];
            p[0] = (byte)type; p[1] = (byte)(off + n >= d.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = (byte)id++;
            Buffer.BlockCopy(d, off, p, 8, n);
            s.Write(p); off += n;
        } while (off < d.Length);
    }
}

// Token writer (little-endian, as TDS tokens are).
class W
{
    public MemoryStream M = new();
    public void B(int v) => M.WriteByte((byte)v);
    public void U16(int v) { B(v); B(v >> 8); }
    public void I32(int v) { U16(v); U16(v >> 16); }
    public void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
    public void Raw(byte[] b) => M.Write(b);
    public void BStr(string s) { B(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    public void Done(int token, int status, int cmd, long count) { B(token); U16(status); U16(cmd); I64(count); }
    public void Error(string msg)
    {
        if (msg.Length > 4000) msg = msg[..4000];
        var e = new W(); e.I32(50000); e.B(1); e.B(16);
        e.U16(msg.Length); e.Raw(Encoding.Unicode.GetBytes(msg)); e.BStr("standin"); e.BStr(""); e.I32(1);
        B(0xAA); U16((int)e.M.Length); Raw(e.M.ToArray());
    }
}

class R
{
    public byte[] B; public int P;
    public int U8() => B[P++];
    public int U16() { P += 2; return B[P - 2] | B[P - 1] << 8; }
    public int I32() { P += 4; return BitConverter.ToInt32(B, P - 4); }
    public long I64() { P += 8; return BitConverter.ToInt64(B, P - 8); }
    public byte[] Take(int n) { P += n; return B[(P - n)..P]; }
}
