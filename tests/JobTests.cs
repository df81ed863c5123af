/*
 * Runs each launcher job end to end as its own mono process through the shared Stand fixture. Each
 * test checks the merged stdout and stderr text, the exit code, the launcher's log, and SHA256
 * maps of the folders it produced. Each test works in folders named for itself under the fixture
 * root, while the loopback feed server and login service are shared by the "stand" collection. The
 * window test also hosts the form in-process and drives it through its private fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Stand;

// One test a job, each run as a user runs it: TortaTor.exe under mono against the stand-ins.
[Collection("stand")]
public class JobTests
{
    /// <summary>
    /// xUnit gives every class in the "stand" collection one Stand instance, so the served feeds
    /// and the list of started game pids outlive a single test.
    /// </summary>
    readonly Stand s;
    public JobTests(Stand s) { this.s = s; }

    /// <summary>
    /// The launcher keeps its log, cache and install marker under system/, so this filter leaves
    /// only game files for comparison against the sample game.
    /// </summary>
    static bool Game(string rel) { return !rel.StartsWith("system/"); }

    [Fact]
    public void WindowLoadsTheFeedOffersTheInstallAndConfirmsTheStart()
    {
        // A fresh nonce names the confirmation file, so a file left in the shared binary folder by
        // an earlier run cannot satisfy the check below.
        string dir = s.Dir("window"), shot = Path.Combine(s.Root, "window.png"), nonce = Guid.NewGuid().ToString("N");
        // Without --headless the window opens, loads the feed, saves a screenshot and writes the
        // start confirmation.
        var r = s.Run("--feed " + s.Feed("full") + " --dir " + Q(dir) + " --confirm-start " + nonce + " --screenshot " + Q(shot), null, 90);
        Assert.Equal(0, r.Item2);
        var log = File.ReadAllText(Path.Combine(dir, "system", "launcher272_log.txt"));
        Assert.Contains("feed " + s.Feed("full") + ": version 272.1, 6 files", log);
        Assert.Contains("not installed: waiting for the install choice", log);
        // The size floor only shows that a real image was written, not an empty file.
        Assert.True(new FileInfo(shot).Length > 1000);
        // The confirmation lands under the test binary folder, not under Root, so Stand.Dispose
        // never removes it and the test deletes it itself.
        var confirm = Path.Combine(Bin, "system", "launcher_confirm-" + nonce + ".txt");
        Assert.StartsWith(Program272.ConfirmMarker + "|", File.ReadAllText(confirm));
        File.Delete(confirm);

        // a folder updated in place, then a newer feed without the v270 patch: Update ends Ready
        var old = Copy(s.V270, s.Dir("window_inplace"));
        // The in-place update is done headlessly first, so the form then sees an already updated
        // folder and a feed without a v270 patch.
        Assert.Contains("UPDATED in place", s.Run("--headless --mode inplace --update --dir " + Q(old) + " --feed " + s.Feed("p1")).Item1);
        Form272 form = null;
        // WinForms needs an STA thread. Application.Run blocks that thread until the form closes,
        // and form is assigned there while the test thread polls it.
        var ui = new Thread(() => { form = new Form272(s.Feed("v2"), old, "inplace", null, null); Application.Run(form); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Reads a private field by reflection, giving null while the UI thread has not yet built
        // the form.
        Func<string, object> field = n => form == null ? null : typeof(Form272).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        // Polls every 100 ms for up to 60 s, then evaluates once more so the result reflects the
        // final state.
        Func<Func<bool>, bool> wait = c => { var sw = Stopwatch.StartNew(); while (!c() && sw.Elapsed.TotalSeconds < 60) Thread.Sleep(100); return c(); };
        Assert.True(wait(() => field("action") != null), "no Update offered");
        // The offered action touches controls, so it must run on the UI thread through Invoke.
        form.Invoke((Action)field("action"));
        bool ready = wait(() => (bool)field("startAllowed"));
        // Closing through Invoke ends Application.Run. Join then keeps the thread from outliving
        // the test. The readiness check comes after this cleanup, so a failure still closes the
        // window and shows the log.
        form.Invoke((Action)form.Close);
        ui.Join();
        Assert.True(ready, File.ReadAllText(Path.Combine(old, "system", "launcher272_log.txt")));
    }

    [Fact]
    public void HeadlessInstallCompletesNeedsNothingAgainAndRepairsADamagedFile()
    {
        var dir = s.Installed("full");
        // Both sides are SHA256 maps keyed by relative path, so this checks names and contents
        // together.
        Assert.Equal(Files(s.Game), Files(dir, Game));
        Assert.Contains("NEED 0 files", s.Run("--headless --dir " + Q(dir) + " --feed " + s.Feed("full")).Item1);
        // Overwrites 8 bytes at offset 2,000,000 without changing the size. With 1 MiB chunks
        // (1,048,576 bytes) that lands in chunk index 1 of Base.wz.
        using (var f = File.OpenWrite(Path.Combine(dir, "Data", "Base.wz"))) { f.Position = 2000000; f.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0, 8); }
        var r = s.Run("--headless --dir " + Q(dir) + " --feed " + s.Feed("full"));
        Assert.Contains("check: Data/Base.wz differs", r.Item1);
        Assert.Contains("NEED 1 files", r.Item1);
        Assert.Equal(Files(s.Game), Files(dir, Game));
    }

    [Fact]
    public void SeedModeCopiesTheMatchingFilesAndDownloadsTheRest()
    {
        // The seed folder gets only Data and the exe, so server.public.json is missing there.
        var gms = Copy(Path.Combine(s.Game, "Data"), Path.Combine(s.Dir("gms"), "Data"));
        File.Copy(Path.Combine(s.Game, "MapleStory.exe"), Path.Combine(s.Dir("gms"), "MapleStory.exe"));
        // The replaced Map.wz has a different size, so the seed copy skips it.
        File.WriteAllText(Path.Combine(gms, "Map.wz"), "another server's map");
        string dir = s.Dir("seeded");
        var r = s.Run("--headless --mode seed --seed " + Q(s.Dir("gms")) + " --dir " + Q(dir) + " --feed " + s.Feed("full"));
        Assert.Contains("SEED copied", r.Item1);
        // server.public.json is missing from the copy and Map.wz differs in size
        Assert.Contains("to download 2 files", r.Item1);
        Assert.Equal(Files(s.Game), Files(dir, Game));
    }

    [Fact]
    public void InPlacePreparesUpdatesAndRollsBackAV270Folder()
    {
        var dir = Copy(s.V270, s.Dir("inplace"));
        // Excludes the launcher's own work areas (patch cache, moved leftovers, its system files),
        // so comparisons see only what the v270 folder held.
        Func<string, bool> v270 = rel => !rel.StartsWith("patch272cache/") && !rel.StartsWith("_v270_old/") && !rel.StartsWith("system/launcher272");
        var before = Files(dir);
        string run = "--headless --mode inplace --dir " + Q(dir) + " --feed ";

        // The p0 feed is made with play off, so the job only prepares and must leave every
        // original file as it was.
        var r = s.Run(run + s.Feed("p0"));
        Assert.Contains("PREPARED v270 folder untouched", r.Item1);
        Assert.Equal(0, r.Item2);
        Assert.Equal(before, Files(dir, v270));

        r = s.Run(run + s.Feed("p1") + " --update");
        Assert.Contains("UPDATED in place", r.Item1);
        Assert.Contains("COMPLETE 6 files", r.Item1);
        // Combining both filters leaves the updated game files, which must match the sample game
        // exactly.
        Assert.Equal(Files(s.Game), Files(dir, rel => v270(rel) && Game(rel)));

        // The p1 feed was made without Rollback, so it is refused. The rb feed sets Rollback =
        // true and restores the original hashes.
        Assert.Contains("ROLLBACK REFUSED", s.Run(run + s.Feed("p1") + " --rollback").Item1);
        r = s.Run(run + s.Feed("rb") + " --rollback");
        Assert.Contains("ROLLBACK DONE", r.Item1);
        Assert.Equal(before, Files(dir, v270));
    }

    [Fact]
    public void EstimateGivesTheFiguresOfEachWayInAndChangesNothing()
    {
        // a 100 MB file of zeros (sparse) in the game and in the seed folder, so the figures show
        string game = Copy(s.Game, s.Dir("estgame")), seed = s.Dir("estseed"), dir = s.Dir("estimate");
        // SetLength on a new file gives 100,000,000 zero bytes, so the estimate figures show 0.10
        // GB in decimal gigabytes.
        foreach (var d in new[] { game, seed })
        {
            Directory.CreateDirectory(Path.Combine(d, "Data"));
            using (var f = File.Create(Path.Combine(d, "Data", "Zero.wz"))) f.SetLength(100000000);
        }
        // The est feed is built from the game copy holding Zero.wz, with a v270 patch.
        s.Make("est", o => o.V270 = s.V270, game);
        var r = s.Run("--headless --estimate --seed " + Q(seed) + " --dir " + Q(dir) + " --feed " + s.Feed("est"));
        Assert.Equal(0, r.Item2);
        Assert.Contains("ESTIMATE full download 0.10 GB", r.Item1);
        // Zero.wz has the same path and size in the seed folder, so all 0.10 GB counts as copy and
        // nothing as download.
        Assert.Contains("ESTIMATE GMS seed " + seed + ": copy 0.10 GB (same path + size), download 0.00 GB", r.Item1);
        Assert.Contains("ESTIMATE in-place v270 patch: download 0.00 GB, peak extra disk 0.11 GB", r.Item1);
        // The full feed was made without a v270 patch, so no in-place line appears.
        Assert.DoesNotContain("ESTIMATE in-place", s.Run("--headless --estimate --dir " + Q(dir) + " --feed " + s.Feed("full")).Item1);
        // the folder the estimates looked at still takes the install
        s.Installed("estimate");
    }

    [Fact]
    public void StartLogsInStartsTheGameRenamesItsWindowAndRefusesASecondOne()
    {
        var dir = s.Installed("start");
        // --pass-env names the variable that holds the password, which keeps it off the command
        // line. BAD maps to a password the login service rejects.
        var env = new Dictionary<string, string> { { "PW", "secret" }, { "BAD", "nope" } };
        string run = "--headless --dir " + Q(dir) + " --feed " + s.Feed("full") + " --start --user bob --lang en --pass-env ";
        try
        {
            var r = s.Run(run + "BAD", env);
            Assert.Contains("START FAILED Local test login rejected: invalid account or password.", r.Item1);
            // A rejected login exits with code 6.
            Assert.Equal(6, r.Item2);

            r = s.Run(run + "PW", env);
            Assert.Contains("START OK MapleStory.exe", r.Item1);
            Assert.Contains("START game window renamed to TortaTor", r.Item1);
            // The launched exe writes its arguments to this file. The checks pin the host, the
            // port 9484 and a positive third value.
            var args = File.ReadAllText(Path.Combine(dir, "MapleStory.cmdline.txt")).Trim().Split(' ');
            Assert.Equal("127.0.0.1", args[0]);
            Assert.Equal("9484", args[1]);
            Assert.True(int.Parse(args[2]) > 0);

            // The game from the second run is still running, so a third start is refused. The
            // finally block kills the pids Run collected from "START OK" lines.
            Assert.Contains("START FAILED Only one game window at a time", s.Run(run + "PW", env).Item1);
        }
        finally { s.StopGames(); }
    }

    [Fact]
    public void GameCheckCountsOurRunningGameOnly()
    {
        var dir = s.Installed("gamecheck");
        var other = Path.Combine(s.Dir("othergame"), "MapleStory.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(other));
        File.WriteAllText(other, "another server's client");
        string run = "--game-check --dir " + Q(dir) + " --file " + Q(other);
        using (var game = Process.Start(Path.Combine(dir, "MapleStory.exe"), "check"))
        {
            try
            {
                // Gives the started exe time to be running before the check lists processes.
                System.Threading.Thread.Sleep(500);
                var r = s.Run(run);
                // With one counted game running the check exits 3. After the kill it exits 0.
                Assert.Equal(3, r.Item2);
                Assert.Contains("pid " + game.Id + " " + Path.Combine(dir, "MapleStory.exe") + " -> TortaTor (counts)", r.Item1);
                // A file at a path other than the install is classed as another game and not
                // counted.
                Assert.Contains("file " + other + " -> another game (ignored)", r.Item1);
                Assert.Contains("TortaTor games on this PC: 1", r.Item1);
            }
            finally { game.Kill(); game.WaitForExit(); }
        }
        var after = s.Run(run);
        Assert.Equal(0, after.Item2);
        Assert.Contains("START allowed", after.Item1);
    }

    [Fact]
    public void SelfTestPassesAllButTheChecksThatNeedWindows()
    {
        // The self-test gets 150 s instead of the default 120.
        var r = s.Run("--self-test", null, 150);
        // no Program Files on Linux, and mono reads no window title (README)
        Assert.Equal(new[] { "FAIL refuse Program Files", "FAIL game window title MapleStoryVN (x64) -> TortaTor (got 'null')" },
            r.Item1.Split('\n').Where(l => l.StartsWith("FAIL ")));
        // The newlines on both sides match the summary as a whole line.
        Assert.Contains("\nSELFTEST FAIL 2\n", r.Item1);
    }
}
