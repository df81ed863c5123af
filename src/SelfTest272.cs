/*
 * Runs a console self-test of the folder, install, launch, settings, feed, cache and language
 * helpers against scratch folders made under a fresh temp directory. Ok prints one PASS or FAIL
 * line per check and adds failures to a shared counter, and Throws turns "the call raised" into a
 * boolean for the refusal checks. Run builds each fixture just before the checks that use it,
 * deletes the temp tree at the end, and returns 0 only when the counter is still zero. The
 * window-title section starts this same executable with --title-dummy, which must be routed to
 * TitleDummyMain so a fake game window exists to be renamed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

// Self-test: console output only.
static class SelfTest272
{
    /// <summary>
    /// Failure count shared by Ok and the Run summary. It is never reset, so a second Run in the
    /// same process would also report the first run's failures.
    /// </summary>
    static int fails;

    /// <summary>
    /// Prints the label with a PASS or FAIL prefix and counts only the failures.
    /// </summary>
    static void Ok(bool c, string what)
    {
        Console.WriteLine((c ? "PASS " : "FAIL ") + what);
        if (!c) fails++;
    }

    /// <summary>
    /// Any exception type counts as true, so a refusal check passes whatever the exception is. A
    /// delegate that returns normally gives false.
    /// </summary>
    static bool Throws(Action a)
    {
        try { a(); return false; }
        catch { return true; }
    }

    public static int Run()
    {
        // The folder name is a prefix plus the first 8 of the 32 hex digits of a "N"-format GUID.
        // This keeps runs from reusing each other's leftovers.
        string tmp = Path.Combine(Path.GetTempPath(), "fm272test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // The finally below removes the temp tree even if a check throws. Such an exception still
        // leaves Run, so the summary lines are not printed.
        try
        {
            Directory.CreateDirectory(tmp);

            // 1. the install folder rules
            string v270 = Path.Combine(tmp, "v270");
            // Every fixture file holds a one-character placeholder. These checks are about which
            // names exist.
            Directory.CreateDirectory(Path.Combine(v270, "system"));
            File.WriteAllText(Path.Combine(v270, "TortaTor.exe"), "x");
            File.WriteAllText(Path.Combine(v270, "MapleStory.exe"), "x");
            // At this point v270 has no system\patch_version.txt. These refusals therefore rest on
            // TortaTor.exe and MapleStory.exe alone, not on the full v270 detection.
            Ok(Folder272.Check(v270, out _) != null, "refuse the v270 folder");
            // This path is never created, so the refusal has to come from its v270 parent.
            Ok(Folder272.Check(Path.Combine(v270, "TortaTor_V272"), out _) != null, "refuse a folder inside the v270 folder");

            string other = Path.Combine(tmp, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "a.txt"), "x");
            // Reused as the out target by several checks. Each Check call overwrites it.
            string sub;
            // A non-empty folder is not refused outright. The message is non-null, and the
            // proposed place is the TortaTor_V272 subfolder.
            Ok(Folder272.Check(other, out sub) != null && sub == Path.Combine(other, "TortaTor_V272"), "non-empty folder -> TortaTor_V272 subfolder");

            string game = Path.Combine(tmp, "game");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "MapleStory.exe"), "x");
            // A non-null message with no proposed subfolder means a plain refusal. This differs
            // from the non-empty folder case above, where a subfolder is offered.
            Ok(Folder272.Check(game, out sub) != null && sub == null, "refuse a folder with another MapleStory.exe");

            // new272 is never created, so a folder that does not exist yet is expected to be
            // accepted with a null message.
            Ok(Folder272.Check(Path.Combine(tmp, "new272"), out _) == null, "accept a new folder");
            Ok(Folder272.Check(@"C:\", out _) != null, "refuse a drive root");
            // The path is built by concatenation, and FireMS need not exist on the machine.
            Ok(Folder272.Check(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\FireMS", out _) != null, "refuse Program Files");
            Ok(Folder272.Check(Path.Combine(tmp, "เกม"), out _) != null, "refuse a Thai folder name");
            // A path that is not rooted must be refused before any folder lookup.
            Ok(Folder272.Check(@"relative\dir", out _) != null, "refuse a relative path");

            // a folder the player just made and extracted TortaTor-Setup.zip into must pass: TortaTor.exe +
            // TortaTor-Setup.zip + system\launcher272_log.txt of our own make no prompt and no V272 subfolder
            string setup = Path.Combine(tmp, "setup");
            // Builds a folder that holds only the launcher, the setup zip and the launcher's own
            // log. This is what a player has right after extracting the zip.
            Directory.CreateDirectory(Path.Combine(setup, "system"));
            File.WriteAllText(Path.Combine(setup, "TortaTor.exe"), "x");
            File.WriteAllText(Path.Combine(setup, "TortaTor-Setup.zip"), "x");
            File.WriteAllText(Path.Combine(setup, @"system\launcher272_log.txt"), "x");
            Ok(Folder272.Check(setup, out _) == null, "a fresh setup folder (launcher + zip + our log only) installs in place");
            // One extra file under system is enough to turn the in-place install into a
            // TortaTor_V272 subfolder proposal.
            File.WriteAllText(Path.Combine(setup, @"system\other.txt"), "x");
            Ok(Folder272.Check(setup, out sub) != null && sub != null, "a setup folder with other files -> TortaTor_V272 subfolder");

            // TortaTor.exe alone is not a v270 game; it needs MapleStory.exe and system\patch_version.txt too
            Ok(!Detect272.IsV270(setup), "TortaTor.exe alone is not a v270 game");
            // Completes the v270 fixture. The refusals at the top ran before this file existed, so
            // they did not depend on it.
            File.WriteAllText(Path.Combine(v270, @"system\patch_version.txt"), "20261110-002607");
            Ok(Detect272.IsV270(v270), "TortaTor.exe + MapleStory.exe + system\\patch_version.txt = a v270 game (opened there = in place)");

            // 2. finished installs
            string fin = Path.Combine(tmp, "inst");
            // dl272 and Data start empty. The completeness checks below add the marker and the exe
            // one at a time.
            Directory.CreateDirectory(Path.Combine(fin, "system", "dl272"));
            Directory.CreateDirectory(Path.Combine(fin, "Data"));
            Ok(!Folder272.LooksComplete(fin), "no marker = not an install");
            File.WriteAllText(Path.Combine(fin, @"system\BraviNor.install"), "x");
            Ok(!Folder272.LooksComplete(fin), "marker without MapleStory.exe = unfinished");
            File.WriteAllText(Path.Combine(fin, "MapleStory.exe"), "x");
            // Any file left in system\dl272 should mark the install as unfinished even when the
            // marker and the exe are present.
            File.WriteAllText(Path.Combine(fin, "system", "dl272", "ab.part"), "x");
            Ok(!Folder272.LooksComplete(fin), "download leftovers in system\\dl272 = unfinished");
            File.Delete(Path.Combine(fin, "system", "dl272", "ab.part"));
            Ok(Folder272.LooksComplete(fin), "marker + MapleStory.exe + Data + empty dl272 = finished");
            // The folder gone is never created.
            Ok(!Folder272.LooksComplete(Path.Combine(tmp, "gone")), "missing folder = not finished");

            // 3. which MapleStory.exe is ours - size + sha256, never another server's game
            File.WriteAllText(Path.Combine(fin, "MapleStory.exe"), "OURS-EXE-1"); // 10 bytes
            // File.WriteAllText writes UTF-8 without a BOM. Ours is "OURS-EXE-1" (10 bytes), and
            // this one is "GMS-EXE-123" (11 bytes), so a size comparison alone already tells them
            // apart.
            string gms = Path.Combine(tmp, "gms");
            Directory.CreateDirectory(gms);
            File.WriteAllText(Path.Combine(gms, "MapleStory.exe"), "GMS-EXE-123"); // another byte size
            // As the labels below show, the third argument turns hashing on. With true, the file
            // must match our install's exe by both size and sha256.
            Ok(Launch272.IsOurExe(Path.Combine(fin, "MapleStory.exe"), fin, true), "our install's MapleStory.exe counts");
            Ok(!Launch272.IsOurExe(Path.Combine(gms, "MapleStory.exe"), fin, true), "another server's MapleStory.exe (other bytes) is ignored");
            // Rewritten to "GMS-EXE-12", which is also 10 bytes. Only the hash can now tell it
            // apart from ours.
            File.WriteAllText(Path.Combine(gms, "MapleStory.exe"), "GMS-EXE-12"); // the same 10 bytes as ours
            Ok(!Launch272.IsOurExe(Path.Combine(gms, "MapleStory.exe"), fin, true), "same size, other bytes = ignored (sha check)");
            Ok(Launch272.IsOurExe(Path.Combine(gms, "MapleStory.exe"), fin, false), "same size without hashing (auto-start skip) = counted");
            string bare = Path.Combine(tmp, "bare");
            Directory.CreateDirectory(bare);
            // File.Copy gives identical bytes in a folder with no marker. The check is expected to
            // accept it on the hash alone.
            File.Copy(Path.Combine(fin, "MapleStory.exe"), Path.Combine(bare, "MapleStory.exe"));
            Ok(Launch272.IsOurExe(Path.Combine(bare, "MapleStory.exe"), fin, true), "a copy of our exe in a bare folder counts (sha equal)");
            // The v270 exe holds one byte and matches ours in neither size nor hash, so it is
            // expected to count because of its folder.
            Ok(Launch272.IsOurExe(Path.Combine(v270, "MapleStory.exe"), fin, true), "a v270 TortaTor client counts");
            string dllcopy = Path.Combine(tmp, "dllcopy");
            Directory.CreateDirectory(dllcopy);
            // "zz" is 2 bytes and matches nothing. The FireLaunchChecks.dll beside it is what the
            // check is expected to count.
            File.WriteAllText(Path.Combine(dllcopy, "MapleStory.exe"), "zz");
            File.WriteAllText(Path.Combine(dllcopy, "FireLaunchChecks.dll"), "x");
            Ok(Launch272.IsOurExe(Path.Combine(dllcopy, "MapleStory.exe"), fin, true), "a folder with our DLLs counts");

            // 4. language - one at a time, the language button
            string oldLang = T2.Lang;
            // T2.Lang is global state. It is restored right after the two lookups, but an
            // exception from M would skip the restore.
            T2.Lang = "en";
            bool onlyEn = (T2.M("ไทย", "English") == "English");
            T2.Lang = "th";
            bool onlyTh = (T2.M("ไทย", "English") == "ไทย");
            T2.Lang = oldLang;
            Ok(onlyEn && onlyTh, "one language at a time (language button)");

            // 4b. the v270 update-worker start confirmation marker: Confirm writes the nonce's file
            // beside the exe with the marker and this pid, and clears the nonce
            string nonce = Guid.NewGuid().ToString("N");
            // The confirm file sits under the running executable's system folder, not under tmp.
            // The temp cleanup cannot remove it, so it is deleted explicitly below.
            string confirmFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "system", "launcher_confirm-" + nonce + ".txt");
            Program272.ConfirmNonce = nonce;
            Program272.Confirm();
            // The expected content is the marker, a pipe, then this process id, and Confirm must
            // also clear the nonce.
            bool confirmed = File.Exists(confirmFile) && Program272.ConfirmNonce == null
                && File.ReadAllText(confirmFile) == Program272.ConfirmMarker + "|" + Process.GetCurrentProcess().Id;
            // Errors are ignored so that a failed delete cannot mask the check result.
            try { File.Delete(confirmFile); } catch { }
            Ok(confirmed, "v270 update-worker start confirmation marker");

            // 5. the login settings
            Ok(!Throws(delegate { Launch272.ParseSettings("{\"schema\":2,\"game_ip\":\"203.0.113.67\",\"auth_url\":\"https://game-portal.example/api/launcher/token\",\"port_add\":0}"); }), "production server.public.json accepted");
            Ok(!Throws(delegate { Launch272.ParseSettings("{\"schema\":2,\"game_ip\":\"127.0.0.1\",\"auth_url\":\"tcp://127.0.0.1:9483\",\"port_add\":1000}"); }), "local test profile accepted");
            Ok(Throws(delegate { Launch272.ParseSettings("{\"schema\":2,\"game_ip\":\"1.2.3.4\",\"auth_url\":\"https://game-portal.example/api/launcher/token\",\"port_add\":0}"); }), "unapproved game ip refused");
            Ok(Throws(delegate { Launch272.ParseSettings("{\"schema\":2,\"game_ip\":\"203.0.113.67\",\"auth_url\":\"http://game-portal.example/api/launcher/token\",\"port_add\":0}"); }), "http login refused");
            Ok(Throws(delegate { Launch272.ParseSettings("{\"schema\":2,\"game_ip\":\"203.0.113.67\",\"auth_url\":\"https://evil.example/api\",\"port_add\":0}"); }), "foreign login host refused");
            Ok(Throws(delegate { Launch272.ParseSettings("{\"schema\":2,\"game_ip\":\"127.0.0.1\",\"auth_url\":\"tcp://127.0.0.1:9483\",\"port_add\":0}"); }), "tcp with live ports refused");

            // 6. the feed - chunk hosts, path traversal, signature length
            Ok(Throws(delegate { Feed272.CheckUrl(new Uri("https://evil.example/v272/c/"), true); }), "chunk host allow-list");
            Ok(Throws(delegate { Feed272.CheckUrl(new Uri("http://dl.game-portal.example/v272/c/"), true); }), "plain http CDN refused");
            Ok(!Throws(delegate { Feed272.CheckUrl(new Uri("https://dl.game-portal.example/v272/c/"), true); }), "R2 custom domain accepted");
            Ok(!Throws(delegate { Feed272.CheckUrl(new Uri("http://127.0.0.1:18472/v272/c/"), true); }), "loopback test feed accepted");
            // Parent steps, the reserved device name CON and drive-rooted paths must all make Rel
            // throw.
            Ok(Throws(delegate { Feed272.Rel("../x.dll"); }), "path escape refused");
            Ok(Throws(delegate { Feed272.Rel("a/CON.txt"); }), "device name refused");
            Ok(Throws(delegate { Feed272.Rel("C:/x"); }), "rooted path refused");

            // a well-formed feed; it parses
            string n64 = new string('a', 64);
            // One file of size 5 made of a single chunk of size 5. Each mutation below changes
            // just one field of this text.
            string good = "{\"feed\":\"tortator-v272\",\"version\":\"1\",\"chunk\":536870912" +
                ",\"cdn\":\"https://dl.game-portal.example/v272/c/\",\"play\":false,\"files\":[" +
                "{\"path\":\"a.dll\",\"size\":5,\"mtime\":1,\"sha256\":\"" + n64 + "\",\"chunks\":[[\"" + n64 + "\",5]]}]}";
            Ok(!Throws(delegate { Feed272.Parse(System.Text.Encoding.UTF8.GetBytes(good)); }), "feed parse");
            Ok(Throws(delegate { Feed272.Parse(System.Text.Encoding.UTF8.GetBytes(good.Replace("tortator-v272", "x"))); }), "non-v272 (e.g. signed v270) manifest refused");
            // Only the chunk size becomes 4 while the file size stays 5. The chunk sum of 4 no
            // longer equals the file size of 5, so parsing must fail.
            Ok(Throws(delegate { Feed272.Parse(System.Text.Encoding.UTF8.GetBytes(good.Replace(",5]]", ",4]]"))); }), "chunk sizes must add up");
            Ok(Throws(delegate { Feed272.Parse(System.Text.Encoding.UTF8.GetBytes(good.Replace("https://dl.game-portal.example", "https://x.r2.dev"))); }), "r2.dev / other CDN refused");
            // Verify must return false, not throw, both for a 384-byte zero-filled buffer and for
            // a 10-byte one.
            Ok(!Feed272.Verify(System.Text.Encoding.UTF8.GetBytes(good), new byte[384]), "zero signature refused");
            Ok(!Feed272.Verify(System.Text.Encoding.UTF8.GetBytes(good), new byte[10]), "short signature refused");

            // 7. in-place: download keeps the in-place marker (no re-run of the switch), the first download writes ours
            string ipdone = Path.Combine(tmp, "ipdone");
            Directory.CreateDirectory(Path.Combine(ipdone, "system"));
            string mark = Path.Combine(ipdone, @"system\BraviNor.install");
            // The marker text is written by hand with CRLF lines. The check afterwards only looks
            // for the "inplace" and "v270clean" substrings.
            File.WriteAllText(mark, "tortator-v272\r\ninplace 1 -> 2\r\nx\r\nv270clean x moved 0\r\n");
            (new Installer(ipdone, Feed272.Parse(System.Text.Encoding.UTF8.GetBytes(good)), null))
                .Download(new System.Collections.Generic.List<FeedFile>(), System.Threading.CancellationToken.None);
            // Download runs with an empty file list and a null third argument. Only its marker
            // handling is being checked here.
            Ok(File.ReadAllText(mark).Contains("inplace") && File.ReadAllText(mark).Contains("v270clean"),
               "download keeps the in-place marker (no re-run of the switch)");
            string newfull = Path.Combine(tmp, "newfull");
            Directory.CreateDirectory(newfull);
            (new Installer(newfull, Feed272.Parse(System.Text.Encoding.UTF8.GetBytes(good)), null))
                .Download(new System.Collections.Generic.List<FeedFile>(), System.Threading.CancellationToken.None);
            // newfull has no marker before the call, so IsOurs passing shows that Download wrote
            // one.
            Ok(Folder272.IsOurs(newfull), "first download of a new folder still writes the marker");

            // 8. read-only game / shared-file entries never raise during filecheck or replace
            string rofc = Path.Combine(tmp, "rofc");
            Directory.CreateDirectory(Path.Combine(rofc, "system"));
            string fcDat = Path.Combine(rofc, "system", "filecheck272.dat");
            string rofile = Path.Combine(rofc, "a.bin");
            File.WriteAllText(fcDat, "old");
            // The filecheck file is made read-only before Save. Save is expected to still write
            // it, including an "a.bin" entry followed by a tab.
            File.SetAttributes(fcDat, FileAttributes.ReadOnly);
            File.WriteAllText(rofile, "x");
            Cache272 c272 = new Cache272(rofc);
            c272.Put("a.bin", rofile, "00");
            Ok(!Throws(delegate { c272.Save(); }) && File.ReadAllText(fcDat).Contains("a.bin\t"),
               "read-only filecheck272.dat: saved, no error");
            // The read-only attribute is cleared so the next case tests a lock instead.
            File.SetAttributes(fcDat, FileAttributes.Normal);
            string said = null;
            Cache272 c2 = new Cache272(rofc);
            c2.Log = delegate(string s) { said = s; };
            c2.Put("a.bin", rofile, "11");
            // FileShare.Read lets others read but not write, so Save's write must fail. Save
            // should then log a message containing "skipped" rather than throw.
            using (FileStream hold = new FileStream(fcDat, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Ok(!Throws(delegate { c2.Save(); }) && said != null && said.Contains("skipped"),
                   "locked filecheck272.dat: skipped + logged, no error");
            }
            string roGame = Path.Combine(rofc, "b.bin");
            // The new content is staged under the game file's name plus ".272new". Replace must
            // swap it in over a read-only target.
            string roNew = roGame + ".272new";
            File.WriteAllText(roGame, "old");
            File.SetAttributes(roGame, FileAttributes.ReadOnly);
            File.WriteAllText(roNew, "new");
            Ok(Installer.Replace(roNew, roGame) && File.ReadAllText(roGame) == "new", "read-only game file replaced");

            // 9. the GMS region preset - missing/5 -> 0, existing kept
            string oldPresetEnv = Environment.GetEnvironmentVariable("TORTATOR_REGION_TEST");
            // The reads below look under a TortaTorRegionTest key. These checks only pass if
            // PresetRegion writes there when this variable is set.
            Environment.SetEnvironmentVariable("TORTATOR_REGION_TEST", "1");
            try
            {
                // Both helpers open the 32-bit registry view of the current user.
                Func<object> getRegion = delegate {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                    using (RegistryKey k = root.OpenSubKey("Software\\TortaTorRegionTest\\Wizet\\MapleStory"))
                        return k == null ? null : k.GetValue("GateWay_GMS");
                };
                Action<object> setRegion = delegate(object v) {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                    using (RegistryKey k = root.CreateSubKey("Software\\TortaTorRegionTest\\Wizet\\MapleStory")) {
                        // The false argument makes DeleteValue silent when the value is already
                        // absent.
                        if (v == null) k.DeleteValue("GateWay_GMS", false);
                        else k.SetValue("GateWay_GMS", v, RegistryValueKind.DWord);
                    }
                };
                // Three cases: a missing value and a value of 5 must both become DWORD 0, and an
                // existing 1 must be left alone.
                setRegion(null);
                Launch272.PresetRegion(delegate(string s) { });
                Ok(getRegion() is int && (int)getRegion() == 0, "region preset: missing -> 0");
                setRegion(5);
                Launch272.PresetRegion(delegate(string s) { });
                Ok(getRegion() is int && (int)getRegion() == 0, "region preset: 5 -> 0");
                setRegion(1);
                Launch272.PresetRegion(delegate(string s) { });
                Ok(getRegion() is int && (int)getRegion() == 1, "region preset: an existing 1 stays");
                // The test key is removed only when all three cases finish without throwing. The
                // environment variable is restored in either case.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                    root.DeleteSubKeyTree("Software\\TortaTorRegionTest", false);
            }
            finally { Environment.SetEnvironmentVariable("TORTATOR_REGION_TEST", oldPresetEnv); }

            // 10. the game window title
            using (Process dummy = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--title-dummy") { UseShellExecute = false }))
            {
                // The child process is this executable in --title-dummy mode. It is killed in the
                // finally if it is still running.
                try
                {
                    bool titled = Launch272.RenameGameWindow(dummy.Id, delegate(string s) { Console.WriteLine("  " + s); });
                    // Process caches MainWindowTitle, so without Refresh the old title could be
                    // read.
                    dummy.Refresh();
                    Ok(titled && dummy.MainWindowTitle == "TortaTor", "game window title MapleStoryVN (x64) -> TortaTor (got '" + dummy.MainWindowTitle + "')");
                }
                finally { try { if (!dummy.HasExited) dummy.Kill(); } catch { } }
            }
            // A pid value not expected to belong to any process. RenameGameWindow must return
            // false without throwing.
            Ok(!Launch272.RenameGameWindow(int.MaxValue - 7, delegate(string s) { }), "window title: missing game pid -> stop at once, no throw");
        }
        finally
        {
            // Cleanup failures are ignored, since a locked leftover must not turn the result into
            // an exception.
            try { Directory.Delete(tmp, true); } catch { }
        }

        // The exit code is 0 when no check failed and 1 otherwise.
        Console.WriteLine(fails == 0 ? "SELFTEST PASS" : "SELFTEST FAIL " + fails);
        return fails == 0 ? 0 : 1;
    }

    /// <summary>--title-dummy: a window titled like the game client; it closes itself after 20 seconds.</summary>
    public static int TitleDummyMain()
    {
        // Application.Run blocks until the form closes, either through its own timer or when the
        // parent kills the process.
        Application.Run(new TitleDummy());
        return 0;
    }

    sealed class TitleDummy : Form
    {
        /// <summary>
        /// The window does not take focus from the user when it appears.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public TitleDummy()
        {
            Text = "MapleStoryVN (x64)";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            // Placed far off-screen so it is never seen during the test.
            Location = new System.Drawing.Point(-30000, -30000);
            Size = new System.Drawing.Size(160, 80);
            // The Windows Forms timer ticks on the UI thread. Its first tick after 20000 ms closes
            // the form and ends Application.Run.
            Timer t = new Timer();
            t.Interval = 20000;
            t.Tick += delegate { Close(); };
            t.Start();
        }
    }
}
