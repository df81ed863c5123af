using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// The stand-ins of stubs/ for every test: the sample game and v270 folders, their feeds
// served on loopback, the login service, and the launcher run the way a user runs it.
public sealed class Stand : IDisposable
{
    public const int Port = 18473;          // beside, not on, the stand-ins' own 18472
    public readonly string Root = Path.Combine(Path.GetTempPath(), "tortator_t_" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public string Game { get { return Path.Combine(Root, "game"); } }
    public string V270 { get { return Path.Combine(Root, "v270"); } }
    public static readonly string Bin = Path.GetDirectoryName(typeof(Stand).Assembly.Location);
    readonly IDisposable server, login;
    readonly List<int> games = new List<int>();

    public Stand()
    {
        Sample.Game(Game);
        Sample.V270(V270);
        File.WriteAllText(Path.Combine(Root, "accounts.txt"), "bob:secret\n");
        // small chunks, so Base.wz spans four of them
        Make("full", null);
        Make("p0", o => { o.V270 = V270; o.Play = false; o.PlayDate = "2026-12-20 18:00"; });
        Make("p1", o => o.V270 = V270);
        Make("rb", o => { o.V270 = V270; o.Rollback = true; });
        // a newer version that carries no v270 patch
        var game2 = Copy(Game, Path.Combine(Root, "game2"));
        File.AppendAllText(Path.Combine(game2, "Data", "Sound.wz"), "272.2");
        Make("v2", o => o.Version = "272.2", game2);
        server = UpdateServer.Serve(Path.Combine(Root, "www"), Port);
        login = LoginService.Start(Path.Combine(Root, "accounts.txt"));
    }

    public void Make(string name, Action<UpdateServer.Options> set, string game = null)
    {
        var o = new UpdateServer.Options { Chunk = 1 << 20, Base = "http://127.0.0.1:" + Port + "/" + name + "/" };
        if (set != null) set(o);
        UpdateServer.Make(game ?? Game, Path.Combine(Root, "www", name), o);
    }

    public string Feed(string name) { return "http://127.0.0.1:" + Port + "/" + name + "/feed.json"; }
    public string Dir(string name) { return Path.Combine(Root, name); }
    public static string Q(string path) { return "\"" + path + "\""; }

    // TortaTor.exe under mono, as the README starts it; the output, the exit code.
    public Tuple<string, int> Run(string args, Dictionary<string, string> env = null, int seconds = 120)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "TortaTor.exe") + "\" " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        var sb = new StringBuilder();
        using (var p = new Process { StartInfo = psi })
        {
            DataReceivedEventHandler add = (o, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.OutputDataReceived += add;
            p.ErrorDataReceived += add;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // a started game keeps the output pipe open, so the end of the launcher, not of its
            // output, ends the run
            var sw = Stopwatch.StartNew();
            while (!p.HasExited) { Assert.True(sw.Elapsed.TotalSeconds < seconds, "TortaTor " + args + " did not finish"); System.Threading.Thread.Sleep(100); }
            System.Threading.Thread.Sleep(300);
            string output;
            lock (sb) output = sb.ToString();
            foreach (Match m in Regex.Matches(output, @"START OK MapleStory\.exe pid (\d+)")) games.Add(int.Parse(m.Groups[1].Value));
            return Tuple.Create(output, p.ExitCode);
        }
    }

    // A full headless install of the sample game.
    public string Installed(string name)
    {
        var r = Run("--headless --dir \"" + Dir(name) + "\" --feed " + Feed("full"));
        Assert.Contains("COMPLETE 6 files", r.Item1);
        return Dir(name);
    }

    public void Track(int pid) { games.Add(pid); }

    public void StopGames()
    {
        foreach (var pid in games) try { using (var p = Process.GetProcessById(pid)) p.Kill(); } catch { }
        games.Clear();
    }

    // The SHA256 of every file under dir that the feed lists, by relative path.
    public static SortedDictionary<string, string> Files(string dir, Func<string, bool> keep = null)
    {
        var r = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            var rel = f.Substring(dir.Length + 1).Replace('\\', '/');
            if (keep == null || keep(rel)) r[rel] = Installer.Sha(f, null, System.Threading.CancellationToken.None);
        }
        return r;
    }

    public static string Copy(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var t = Path.Combine(to, f.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(t));
            File.Copy(f, t);
        }
        return to;
    }

    public void Dispose()
    {
        StopGames();
        server.Dispose();
        login.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }
}

[CollectionDefinition("stand")]
public sealed class StandCollection : ICollectionFixture<Stand> { }
