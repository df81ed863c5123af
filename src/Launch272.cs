using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// Login and game start: which game counts as ours, the server settings, the token, the
// region preset and the window title.
internal static class Launch272
{
    const string GameTitle = "MapleStoryVN (x64)";
    static readonly string[] GameIps = { "203.0.113.67" };
    const string LocalGameIp = "127.0.0.1";       // the local test profile only

    /// <summary>The thread renaming the last started game's window.</summary>
    public static Thread LastRename;

    delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetWindowText(IntPtr hwnd, string text);

    /// <summary>server.public.json, refused unless it points at our servers (or at the
    /// local test login with test ports).</summary>
    public static ServerSettings ParseSettings(string json)
    {
        var s = new JavaScriptSerializer().Deserialize<ServerSettings>(json);
        if (s == null || s.schema != 2) throw new InvalidDataException("server.public.json: schema 2 expected");
        bool local = s.auth_url != null && s.auth_url.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase);
        if (local)
        {
            LocalTestApi.ValidateEndpoint(new Uri(s.auth_url));
            // the local test login must never reach the live game ports
            if (s.port_add == 0) throw new InvalidDataException("server.public.json: the local test login needs port_add");
        }
        else
        {
            Uri u;
            if (!Uri.TryCreate(s.auth_url, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps || !u.Host.Equals("game-portal.example", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("server.public.json: login host not allowed: " + s.auth_url);
        }
        if (Array.IndexOf(GameIps, s.game_ip) < 0 && !(local && s.game_ip == LocalGameIp))
            throw new InvalidDataException("server.public.json: game address not approved: " + s.game_ip);
        return s;
    }

    /// <summary>Log in and start the game of dir. Returns a line for the log; throws with
    /// the reason when the start is refused or the login fails.</summary>
    public static string Start(string dir, Feed feed, string user, string pass, string lang, Action<string> log)
    {
        if (GamesOnPc(dir, true) > 0)
            throw new InvalidOperationException(T2.M("เปิดเกมได้ทีละหน้าต่างเท่านั้น", "Only one game window at a time"));
        var s = ParseSettings(File.ReadAllText(Path.Combine(dir, "server.public.json")));
        log("login " + user + " at " + s.auth_url);
        int token = s.auth_url == LocalTestApi.Endpoint
            ? LocalTestApi.Token(new Uri(s.auth_url), user, pass, lang)
            : WebToken(s.auth_url, user, pass, lang);
        PresetRegion(log);
        var exe = Path.Combine(dir, "MapleStory.exe");
        using (var p = Process.Start(new ProcessStartInfo(exe, s.game_ip + " " + s.login_port + " " + token) { WorkingDirectory = dir, UseShellExecute = false }))
        {
            int pid = p.Id;
            var t = new Thread(() => RenameGameWindow(pid, log)) { IsBackground = true, Name = "rename" };
            t.Start();
            LastRename = t;
            return "MapleStory.exe pid " + pid + " " + s.game_ip + ":" + s.login_port + " version " + feed.Version;
        }
    }

    // The login service of the live servers: the token for user and password.
    static int WebToken(string url, string user, string pass, string lang)
    {
        var js = new JavaScriptSerializer();
        var body = Encoding.UTF8.GetBytes(js.Serialize(new Dictionary<string, string> { { "user", user }, { "password", pass }, { "lang", lang } }));
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 15000;
        using (var w = req.GetRequestStream()) w.Write(body, 0, body.Length);
        using (var resp = req.GetResponse())
        using (var r = new StreamReader(resp.GetResponseStream()))
        {
            var d = js.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
            object t;
            if (d != null && d.TryGetValue("token", out t) && Convert.ToInt32(t) > 0) return Convert.ToInt32(t);
            throw new InvalidOperationException(d != null && d.ContainsKey("error") ? Convert.ToString(d["error"]) : "Login rejected.");
        }
    }

    /// <summary>Waits for the game's window (at most a minute) and titles it TortaTor.
    /// False at once when no such process runs.</summary>
    public static bool RenameGameWindow(int pid, Action<string> log)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 60000)
        {
            try { using (Process.GetProcessById(pid)) { } }
            catch (ArgumentException) { log("game pid " + pid + " is not running"); return false; }
            IntPtr found = IntPtr.Zero;
            EnumWindows((h, l) =>
            {
                int wp;
                GetWindowThreadProcessId(h, out wp);
                var sb = new StringBuilder(256);
                if (wp == pid && GetWindowText(h, sb, sb.Capacity) > 0 && sb.ToString() == GameTitle) { found = h; return false; }
                return true;
            }, IntPtr.Zero);
            if (found != IntPtr.Zero && SetWindowText(found, "TortaTor")) { log("game window renamed to TortaTor"); return true; }
            Thread.Sleep(250);
        }
        log("no game window to rename");
        return false;
    }

    /// <summary>The GMS client opens the region picker unless GateWay_GMS is set: a missing
    /// value or 5 becomes 0, anything else is the player's and stays.</summary>
    public static void PresetRegion(Action<string> log)
    {
        var path = Environment.GetEnvironmentVariable("TORTATOR_REGION_TEST") != null
            ? @"Software\TortaTorRegionTest\Wizet\MapleStory" : @"Software\Wizet\MapleStory";
        try
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            using (var k = root.CreateSubKey(path))
            {
                var v = k.GetValue("GateWay_GMS");
                if (v == null || (v is int && (int)v == 5))
                {
                    k.SetValue("GateWay_GMS", 0, RegistryValueKind.DWord);
                    log("region GateWay_GMS " + (v ?? "missing") + " -> 0");
                }
            }
        }
        catch (Exception ex) { log("region preset skipped: " + ex.Message); }
    }

    /// <summary>A MapleStory.exe counts as ours beside our DLLs, in a v270 TortaTor folder,
    /// or as the same file as dir's (size, and SHA256 when hash).</summary>
    public static bool IsOurExe(string exe, string dir, bool hash)
    {
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(exe));
            if (File.Exists(Path.Combine(folder, "FireLaunchChecks.dll")) || Detect272.IsV270(folder)) return true;
            var ours = new FileInfo(Path.Combine(dir ?? Path.GetDirectoryName(Application.ExecutablePath), "MapleStory.exe"));
            var it = new FileInfo(exe);
            if (!ours.Exists || !it.Exists || ours.Length != it.Length) return false;
            return !hash || Installer.Sha(it.FullName, null, CancellationToken.None) == Installer.Sha(ours.FullName, null, CancellationToken.None);
        }
        catch { return false; }
    }

    // The running games that count as ours.
    public static int GamesOnPc(string dir, bool hash)
    {
        int n = 0;
        foreach (var p in Process.GetProcessesByName("MapleStory"))
            using (p)
            {
                var exe = Detect272.ProcPath(p.Id);
                if (exe != null && IsOurExe(exe, dir, hash)) n++;
            }
        return n;
    }
}
