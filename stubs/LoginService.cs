// STAND-IN, for local runs and tests only.
// Replaces the local test login service on 127.0.0.1:9483 that the launcher's local test profile
// (auth_url tcp://127.0.0.1:9483) talks to. It speaks exactly the frames of src/LocalTestApi.cs
// and checks logins against a plain user:password file, so it is no real account service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class LoginService
{
    // The launcher never sends more than this (LocalTestApi.MaximumRequestPayloadBytes).
    const int MaxPayload = 8192;
    static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public static IDisposable Start(string accountsFile)
    {
        var accounts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadAllLines(accountsFile))
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            // Split at the first colon only, so a password may itself hold one.
            int colon = line.IndexOf(':');
            if (colon > 0) accounts[line.Substring(0, colon)] = line.Substring(colon + 1);
        }
        var listener = new TcpListener(IPAddress.Loopback, 9483);
        listener.Start();
        var loop = new Thread(() => Loop(listener, accounts));
        loop.IsBackground = true;
        loop.Start();
        return new Stopper(listener.Stop);
    }

    static void Loop(TcpListener listener, Dictionary<string, string> accounts)
    {
        var rng = new Random();
        while (true)
        {
            TcpClient client;
            // Stop() makes the accept throw, which ends the loop.
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            using (client)
            {
                try
                {
                    var s = client.GetStream();
                    while (Answer(s, accounts, rng)) { }
                }
                // A client that hangs up, or sends text that is not UTF-8, just loses the connection.
                catch (IOException) { }
                catch (ArgumentException) { }
            }
        }
    }

    // Answers one request; false when the client closed or the frame is malformed.
    static bool Answer(Stream s, Dictionary<string, string> accounts, Random rng)
    {
        var head = new byte[4];
        if (!Read(s, head)) return false;
        int len = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
        // opcode (2 bytes) and three 2-byte string lengths at the least
        if (len < 8 || len > MaxPayload) return false;
        var p = new byte[len];
        if (!Read(s, p) || p[0] != 0x66 || p[1] != 0x00) return false;
        int at = 2;
        string user = Str(p, ref at), password = Str(p, ref at), language = Str(p, ref at);
        if (user == null || password == null || at != len || (language != "th" && language != "en")) return false;

        string want;
        bool ok = accounts.TryGetValue(user, out want) && want == password;
        Console.WriteLine("login " + user + " " + (ok ? "ok" : "rejected"));
        byte[] reply;
        if (ok)
        {
            // LocalTestApi refuses zero and negative tokens.
            int token = rng.Next(1, int.MaxValue);
            reply = new byte[] { 0, 0, 0, 7, 0x66, 0x00, 0, (byte)token, (byte)(token >> 8), (byte)(token >> 16), (byte)(token >> 24) };
        }
        else reply = new byte[] { 0, 0, 0, 3, 0x66, 0x00, 1 };   // 1 = invalid account or password
        s.Write(reply, 0, reply.Length);
        return true;
    }

    // A 2-byte little-endian length and that many UTF-8 bytes; null when the payload is too short.
    static string Str(byte[] p, ref int at)
    {
        if (at < 0 || at + 2 > p.Length) { at = -1; return null; }
        int n = p[at] | p[at + 1] << 8;
        if (at + 2 + n > p.Length) { at = -1; return null; }
        string v = StrictUtf8.GetString(p, at + 2, n);
        at += 2 + n;
        return v;
    }

    static bool Read(Stream s, byte[] b)
    {
        for (int got = 0, n; got < b.Length; got += n)
            if ((n = s.Read(b, got, b.Length - got)) <= 0) return false;
        return true;
    }
}
