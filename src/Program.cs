/*
 * Entry point for a launcher that picks its work from command-line switches. Self-test,
 * title-dummy and game-check modes return at once; otherwise a named mutex lets only one instance
 * run, and that instance either installs and starts from the console (headless) or opens the main
 * window. Headless mode loads a feed, may only estimate sizes, may patch a v270 folder in place,
 * then checks, seeds, downloads and re-verifies files and may start the game. Log is shared by the
 * headless paths. ConfirmNonce is set in Main from --confirm-start and cleared by Confirm, so a
 * second Confirm does nothing.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Reflection;

static class Program272
{
    /// <summary>
    /// Serializes console and file writes so that concurrent callers cannot interleave or split log
    /// lines.
    /// </summary>
    static readonly object logLock = new object();
    public const string ConfirmMarker = "TORTATOR-STARTCONFIRM-1";
    public static bool LogToConsole;
    public static string ConfirmNonce;

    public static void Log(string root, string line)
    {
        // The timestamp is taken before the lock, so under contention lines can land slightly out
        // of timestamp order.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line;
        lock (logLock)
        {
            if (LogToConsole) Console.WriteLine(stamp);
            // Any failure to create the folder or append the line is swallowed, so logging never
            // throws into the caller.
            try
            {
                var dir = Path.Combine(root, "system");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "launcher272_log.txt"), stamp + "\r\n");
            }
            catch { }
        }
    }

    /// <summary>
    /// Diagnostic mode: lists each MapleStory process and each --file path as counting or not, then
    /// the GamesOnPc total. The exit code is 3 when any game counts and 0 otherwise.
    /// </summary>
    static int GameCheck(string[] a)
    {
        var dir = Arg(a, "--dir");
        var outFile = Arg(a, "--out");
        var sb = new StringBuilder();
        foreach (var p in Process.GetProcessesByName("MapleStory"))
        {
            try
            {
                // A null path means the process path could not be read; such a process is reported
                // as not counting instead of throwing.
                var exe = Detect272.ProcPath(p.Id);
                sb.AppendLine("pid " + p.Id + " " + (exe ?? "(path unreadable)") + " -> "
                              + (exe == null ? "not TortaTor" : Launch272.IsOurExe(exe, dir, true) ? "TortaTor (counts)" : "another game (ignored)"));
            }
            finally { p.Dispose(); }
        }
        // The bound a.Length - 1 keeps a[i + 1] in range, so a trailing --file with no value is
        // skipped.
        for (int i = 0; i < a.Length - 1; i++)
            if (a[i] == "--file")
                sb.AppendLine("file " + a[i + 1] + " -> " + (Launch272.IsOurExe(a[i + 1], dir, true) ? "TortaTor (counts)" : "another game (ignored)"));
        var timer = Stopwatch.StartNew();
        int games = Launch272.GamesOnPc(dir, true);
        timer.Stop();
        sb.AppendLine("TortaTor games on this PC: " + games + " (" + timer.ElapsedMilliseconds + " ms) -> START "
                      + (games > 0 ? "refused: Only one game window at a time" : "allowed"));
        // The report goes to the --out file when given, otherwise to the console.
        if (outFile != null) File.WriteAllText(outFile, sb.ToString()); else Console.Write(sb.ToString());
        // Exit code is the verdict too, so a caller that only reads the code still sees it.
        return games > 0 ? 3 : 0;
    }

    /// <summary>
    /// Returns the value after the first occurrence of name, or null when name is missing or is the
    /// last argument. For example, {"--dir"} gives null and {"--dir", "D:\\g"} gives "D:\\g".
    /// </summary>
    static string Arg(string[] a, string name)
    {
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    // Tells the v270 update worker that this start came up, by writing the
    // confirm file named after its nonce.
    public static void Confirm()
    {
        // Without a valid nonce there is nothing to confirm.
        if (ConfirmNonce == null) return;
        try
        {
            var dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "system");
            Directory.CreateDirectory(dir);
            // The file holds the marker and this process id, joined by "|".
            File.WriteAllText(Path.Combine(dir, "launcher_confirm-" + ConfirmNonce + ".txt"),
                              ConfirmMarker + "|" + Process.GetCurrentProcess().Id);
            Log(Path.GetDirectoryName(Application.ExecutablePath), "start confirmed for the v270 update worker");
        }
        catch (Exception ex)
        {
            Log(Path.GetDirectoryName(Application.ExecutablePath), "confirm write failed " + ex.Message);
        }
        // Cleared even after a failed write, so each nonce is confirmed at most once per run.
        ConfirmNonce = null;
    }

    // Language of the native window labels ("th" or "en"). Taken from --lang,
    // then lang.txt next to the launcher, then the remembered setting.
    static string PickLang(string[] args)
    {
        // Only exactly "th" or "en" is accepted; any other value falls through to the next source.
        string arg = Arg(args, "--lang");
        if (arg == "th" || arg == "en") return arg;
        try
        {
            // A missing or unreadable file is ignored. The content is trimmed and lowercased, so a
            // file holding " TH" with a newline still counts as "th".
            string saved = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "lang.txt")).Trim().ToLowerInvariant();
            if (saved == "th" || saved == "en") return saved;
        }
        catch { }
        string remembered = Settings272.Get("lang", null);
        if (remembered == "th" || remembered == "en") return remembered;
        // A start from the update worker asks nothing and opens in Thai.
        if (ConfirmNonce != null) return "th";
        // Stays "en" if building or showing the dialog throws.
        string chosen = "en";
        try
        {
            using (Form pick = new Form() { Text = "TortaTor - Language / ภาษา", FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(320, 120), BackColor = Color.FromArgb(32, 24, 20), ForeColor = Color.White,
                Font = new Font("Tahoma", 10f), TopMost = true })
            {
                try { pick.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                Button en = new Button() { Location = new Point(20, 56), Size = new Size(130, 40), FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(220, 110, 20), Text = "English", DialogResult = System.Windows.Forms.DialogResult.OK };
                Button th = new Button() { Location = new Point(170, 56), Size = new Size(130, 40), FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(70, 50, 40), Text = "ภาษาไทย", DialogResult = System.Windows.Forms.DialogResult.Yes };
                pick.Controls.AddRange(new Control[] { new Label() { Location = new Point(20, 16), AutoSize = true,
                    Text = "Choose your language / เลือกภาษา" }, en, th });
                // Only the Thai button returns Yes. Enter, Esc and closing the window all end as
                // English.
                pick.AcceptButton = en; pick.CancelButton = en;
                chosen = pick.ShowDialog() == System.Windows.Forms.DialogResult.Yes ? "th" : "en";
            }
        }
        catch { }
        // The choice is remembered, so the dialog is not shown again. It is stored even when the
        // dialog failed and English was used.
        Settings272.Set("lang", chosen);
        return chosen;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // These switches are checked before the mutex, so they work while another launcher is
        // open.
        if (Array.Exists(args, x => x == "--self-test")) return SelfTest272.Run();
        if (Array.Exists(args, x => x == "--title-dummy")) return SelfTest272.TitleDummyMain();
        if (Array.Exists(args, x => x == "--game-check")) return GameCheck(args);
        // Sweep the .old left by the update worker (it was locked while the launcher ran)
        try { string old = Application.ExecutablePath + ".old"; if (File.Exists(old)) File.Delete(old); } catch { }

        ConfirmNonce = Arg(args, "--confirm-start");
        // The nonce must be exactly 32 lowercase hex characters, otherwise it is dropped. Only
        // that form reaches the confirm file name.
        if (ConfirmNonce != null && !Regex.IsMatch(ConfirmNonce, "^[0-9a-f]{32}$")) ConfirmNonce = null;

        bool own;
        // initiallyOwned is true; own reports whether this process actually got the mutex.
        using (var mutex = new Mutex(true, @"Local\BraviNor.Launcher", out own))
        {
        // AbandonedMutexException means the old owner exited without releasing the mutex.
        // Ownership still passes to this thread, so it is treated as acquired.
        if (!own && Array.Exists(args, x => x == "--updated"))
        {
            // The update worker just replaced this exe and relaunched it; wait a
            // bounded time for the old instance to release this mutex.
            try { own = mutex.WaitOne(15000); }
            catch (AbandonedMutexException) { own = true; }
        }
        // A second instance still confirms the start, then asks the open window to come forward
        // and exits with code 7.
        if (!own)
        {
            Confirm();
            if (!Array.Exists(args, x => x == "--headless"))
            {
                // Handshake with the already-open window: restore + bring it forward.
                bool raised = false;
                // If the event does not exist or cannot be opened, raised stays false and a
                // message box is shown instead.
                try { using (var ev = EventWaitHandle.OpenExisting(@"Local\BraviNor.Show")) raised = ev.Set(); } catch { }
                if (!raised)
                    MessageBox.Show(T2.M("TortaTor v272 เปิดอยู่แล้ว", "TortaTor v272 is already open"), "TortaTor v272");
            }
            return 7;
        }
        // The finally releases the mutex only on this owned path. ReleaseMutex needs the calling
        // thread to own it, which holds because the not-owned branch has already returned.
        try
        {
            // Headless runs always use English text and keep the mutex for their whole run.
            if (Array.Exists(args, x => x == "--headless")) { T2.Lang = "en"; return Headless(args); }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            T2.Lang = PickLang(args);
            // The feed comes from --feed, else from the BRAVINOR_FEED variable, and may be null.
            Application.Run(new Form272(Arg(args, "--feed") ?? Environment.GetEnvironmentVariable("BRAVINOR_FEED"),
                Arg(args, "--dir"), Arg(args, "--mode"), Arg(args, "--seed"), Arg(args, "--screenshot")));
            return 0;
        }
        finally { mutex.ReleaseMutex(); }
        }
    }

    // Headless mode: install/start with a full log and progress, no window.
    static int Headless(string[] args)
    {
        // Headless log lines are echoed to the console as well as written to the file.
        LogToConsole = true;
        string dir = Arg(args, "--dir") ?? @"C:\TortaTor_V272";
        string feed = Arg(args, "--feed");
        string mode = Arg(args, "--mode") ?? "full";
        string seed = Arg(args, "--seed");
        // The full path loses any trailing backslash, so "C:\\Game\\" and "C:\\Game" are handled
        // alike.
        dir = Path.GetFullPath(dir).TrimEnd('\\');
        string reason;
        // A non-null kind marks a folder that Check objects to, and it is printed as the refusal
        // reason.
        string kind = Folder272.Check(dir, out reason);
        bool inPlace = mode == "inplace";
        // In-place mode accepts only a v270 folder or one that is already ours; a refusal exits
        // with 3.
        if (inPlace)
        {
            if (!Detect272.IsV270(dir) && !Folder272.IsOurs(dir))
            { Console.WriteLine("REFUSED not a v270 TortaTor folder: " + dir); return 3; }
        }
        else if (kind != null)
        {
            // Other modes accept a flagged folder only when it exists and is already ours.
            if (!Directory.Exists(dir) || !Folder272.IsOurs(dir))
            { Console.WriteLine("REFUSED " + kind); return 3; }
        }
        Directory.CreateDirectory(Path.Combine(dir, "system"));
        string pidFile = Path.Combine(dir, "system", "launcher272.pid");
        File.WriteAllText(pidFile, Process.GetCurrentProcess().Id.ToString());

        Feed f;
        // A feed that fails to load ends the run with exit code 4.
        try { f = Feed272.Load(feed, s => Log(dir, s)); }
        catch (Exception ex) { Log(dir, "FEED FAILED " + ex.Message); return 4; }

        // --estimate: report sizes, change nothing.
        if (Array.Exists(args, x => x == "--estimate"))
        {
            Log(dir, "ESTIMATE full download " + T2.Gb(f.TotalBytes));
            if (seed != null)
            {
                // Bytes that can be copied from the seed are subtracted from the download. For
                // example, with 30 GB total and 22 GB matched, 8 GB is left to download.
                long s = Detect272.SeedMatchBytes(f, seed);
                Log(dir, "ESTIMATE GMS seed " + seed + ": copy " + T2.Gb(s) + " (same path + size), download " + T2.Gb(f.TotalBytes - s));
            }
            if (InPlace.Available(f))
                Log(dir, "ESTIMATE in-place v270 patch: download " + T2.Gb(f.P270Download) + ", peak extra disk " + T2.Gb(f.P270Peak)
                    + " (rollback pieces " + T2.Gb(f.P270RevDownload) + " only if a rollback is ever signed)");
            return 0;
        }

        var cts = new CancellationTokenSource();
        // Ctrl+C cancels the token instead of ending the process, so the work can stop through its
        // own cancellation paths.
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; cts.Cancel(); };
        long lastPrint = 0;
        var sw = Stopwatch.StartNew();
        // lastPrint starts at 0, so nothing is printed in the first 5 s. With callbacks at 1, 6, 9
        // and 12 s, lines appear at 6 s and 12 s; at 9 s only 3 s have passed since the last line.
        Action<Progress272> prog = p =>
        {
            // At most one line per 5 s.
            if (sw.ElapsedMilliseconds - lastPrint < 5000) return;
            lastPrint = sw.ElapsedMilliseconds;
            Log(dir, String.Format("PROGRESS {0} {1:0.00}/{2:0.00} GB {3:0.0} MB/s eta {4} s files {5}/{6} {7}",
                p.Phase, p.Done / 1e9, p.Total / 1e9, p.Speed / 1e6, p.Eta, p.Files, p.FilesTotal, p.Note));
        };

        // In place on the v270 folder. The ordinary full and seed paths below
        // only go on once the folder is ours.
        if (inPlace)
        {
            // A nonzero code is returned as is. A zero code while the folder is still not ours,
            // because it was only prepared, also stops here without the full path.
            int ipCode = HeadlessInPlace(dir, f, args, prog, cts.Token);
            if (ipCode != 0 || !Folder272.IsOurs(dir)) return ipCode;
        }

        // Without --speed, SpeedMode is -1.
        var inst = new Installer(dir, f) { Log = s => Log(dir, s), SpeedMode = Arg(args, "--speed") == null ? -1 : int.Parse(Arg(args, "--speed")), SelfPath = Application.ExecutablePath, OnProgress = prog };
        // The first flag is set by --full. The result lists the files that still need work, and
        // its sizes feed the NEED line.
        var need = inst.Check(Array.Exists(args, x => x == "--full"), false, cts.Token);
        Log(dir, "NEED " + need.Count + " files " + T2.Gb(need.Sum(x => x.Size)));
        // Seed copying happens only in seed mode with a --seed path. Files it copies are removed
        // from the list to download.
        if (need.Count > 0 && mode == "seed" && seed != null)
        {
            long copied;
            need = inst.Seed(need, seed, cts.Token, out copied);
            Log(dir, "SEED copied " + T2.Gb(copied) + " from " + seed + ", to download " + need.Count + " files " + T2.Gb(need.Sum(x => x.Size)));
        }
        if (need.Count > 0)
        {
            string err = inst.Download(need, cts.Token);
            if (err != null) { Log(dir, "DOWNLOAD FAILED " + err); return 2; }
            // The folder is checked again after downloading. Any file still wrong fails the run
            // with 2, and at most five paths are logged.
            var still = inst.Check(false, false, cts.Token);
            if (still.Count > 0) { Log(dir, "DOWNLOAD FAILED still wrong: " + string.Join(", ", still.Take(5).Select(x => x.Path))); return 2; }
        }
        Log(dir, "COMPLETE " + f.Files.Count + " files " + T2.Gb(f.TotalBytes) + " version " + f.Version + " PLAY " + (f.Play ? "true" : "false"));
        if (Array.Exists(args, x => x == "--start"))
        {
            // A feed that does not allow play refuses the start with exit code 5.
            if (!f.Play) { Log(dir, "START REFUSED play=false (" + (f.PlayDate ?? "") + ")"); return 5; }
            try
            {
                var changed = inst.Check(false, true, cts.Token);     // full re-hash, start refused if anything changed
                if (changed.Count > 0) { Log(dir, "START FAILED files changed: " + changed[0].Path); return 6; }
                // The password comes from an environment variable, named by --pass-env or
                // BRAVINOR_PW, never from the command line; a missing variable gives an empty
                // password.
                string pass = Environment.GetEnvironmentVariable(Arg(args, "--pass-env") ?? "BRAVINOR_PW") ?? "";
                string game = Launch272.Start(dir, f, Arg(args, "--user") ?? "", pass, Arg(args, "--lang") ?? "th", s => Log(dir, "START " + s));
                pass = null;
                Log(dir, "START OK " + game);
                // Wait for the rename/maintenance work too, but never forever.
                var renamer = Launch272.LastRename;
                // Waits up to 61 s for the rename thread and returns 0 even if that thread is
                // still running.
                if (renamer != null) renamer.Join(61000);
                return 0;
            }
            catch (Exception ex)
            {
                // A TargetInvocationException is unwrapped one level so the log shows the real
                // cause.
                var inner = ex is TargetInvocationException ? ex.InnerException : null;
                Log(dir, "START FAILED " + (inner ?? ex).Message);
                return 6;
            }
        }
        return 0;
    }

    // Headless install fixing the v270 folder in place.
    // Cache the v272 pieces, then move the folder; any problem stops with the
    // folder still v270, so the caller can simply start the game it has.
    static int HeadlessInPlace(string dir, Feed feed, string[] args, Action<Progress272> prog, CancellationToken ct)
    {
        // Without a v270 patch in the feed, in-place mode is refused with 3.
        if (!InPlace.Available(feed)) { Log(dir, "INPLACE REFUSED the feed has no v270 patch"); return 3; }
        // Pieces are cached in patch272cache. CleanDl and WriteMarker are off, so the installer
        // prepares pieces without claiming the folder.
        var inst = new Installer(dir, feed, Path.Combine(dir, "patch272cache"))
        {
            CleanDl = false,
            WriteMarker = false,
            Log = s => Log(dir, s),
            SpeedMode = Arg(args, "--speed") == null ? -1 : int.Parse(Arg(args, "--speed")),
            SelfPath = Application.ExecutablePath,
            OnProgress = prog
        };
        var ip = new InPlace(dir, feed, inst) { Log = s => Log(dir, s), OnProgress = prog, SelfPath = Application.ExecutablePath };
        // Cancellation is logged as PAUSED and, like other failures here, returns 2 with the
        // folder left as v270.
        try
        {
            string err = ip.LoadRecipes(ct);
            if (err != null) { Log(dir, "INPLACE FAILED " + err); return 2; }
            // An already updated folder is either rolled back, when asked and the feed allows it,
            // or has its v270 leftovers cleaned. Returning 0 then lets Headless carry on with the
            // normal v272 path.
            if (ip.Updated)
            {
                if (Array.Exists(args, x => x == "--rollback"))
                {
                    if (!feed.Rollback) { Log(dir, "ROLLBACK REFUSED the feed does not say rollback"); return 5; }
                    err = ip.Rollback(ct);
                    Log(dir, err == null ? "ROLLBACK DONE the folder is v270 again" : "ROLLBACK FAILED " + err);
                    return err == null ? 0 : 2;
                }
                ip.CleanV270();
                return 0;                          // the normal v272 path takes over
            }
            // CheckBase lists the v270 files that cannot be used. Forced and CacheList turn those
            // into the pieces to fetch.
            var fwd = ip.CheckBase(ip.Fwd, ct);
            var fwdForce = ip.Forced(ip.Fwd, fwd);
            var items = ip.CacheList(fwdForce);
            Log(dir, String.Format("INPLACE plan: cache {0} ({1} pieces), v270 files not usable {2}, peak extra space {3}",
                T2.Gb(ip.CacheBytes), items.Count, fwd.Count, T2.Gb(ip.Fwd.PeakExtra)));
            // The extra disk budget is the peak minus what the cache already takes, never below
            // zero. A 12 GB peak with a 5 GB cache gives 7 GB; a cache larger than the peak gives
            // 0.
            err = inst.FetchChunks(items, Math.Max(0, ip.Fwd.PeakExtra - ip.CacheBytes), ct);
            if (err != null) { Log(dir, "DOWNLOAD FAILED " + err); return 2; }
            Log(dir, "PREPARED v270 folder untouched, cache complete " + T2.Gb(ip.CacheBytes) + ", PLAY " + (feed.Play ? "true" : "false"));
            // With play off and no --update, the run ends after caching with 0; with --update it
            // is refused with 5. With play on, the update runs even without --update.
            if (!Array.Exists(args, x => x == "--update") && !feed.Play) return 0;
            if (!feed.Play) { Log(dir, "UPDATE REFUSED play=false"); return 5; }
            var sw = Stopwatch.StartNew();
            err = ip.Update(ct);
            if (err != null) { Log(dir, "UPDATE FAILED " + err); return 2; }
            Log(dir, String.Format("UPDATED in place in {0:0} s", sw.Elapsed.TotalSeconds));
            return 0;
        }
        catch (OperationCanceledException) { Log(dir, "PAUSED"); return 2; }
        catch (Exception ex) { Log(dir, "INPLACE FAILED " + ex.Message); return 2; }
    }
}
