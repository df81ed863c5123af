using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using static Stand;

// The rules the jobs rest on, through the launcher's own classes.
[Collection("stand")]
public class RuleTests
{
    readonly Stand s;
    public RuleTests(Stand s) { this.s = s; }

    string NewDir(string name) { var d = s.Dir(name + Guid.NewGuid().ToString("N").Substring(0, 6)); Directory.CreateDirectory(d); return d; }

    static bool Refused(Action a) { try { a(); return false; } catch { return true; } }

    [Fact]
    public void CacheHitsOnlyWhenSizeTimeAndHashAllMatch()
    {
        var dir = NewDir("cache");
        var file = Path.Combine(dir, "a.wz");
        File.WriteAllText(file, "abc");
        var c = new Cache272(dir);
        c.Put("a.wz", file, "sha1");
        c.Save();
        var loaded = new Cache272(dir);
        Assert.True(loaded.Hit("a.wz", new FileInfo(file), "sha1"));
        Assert.False(loaded.Hit("a.wz", new FileInfo(file), "sha2"));
        Assert.False(loaded.Hit("b.wz", new FileInfo(file), "sha1"));
        File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(file).AddSeconds(-5));
        Assert.False(loaded.Hit("a.wz", new FileInfo(file), "sha1"));
        c.Put("a.wz", file, "sha1");
        var t = File.GetLastWriteTimeUtc(file);
        File.WriteAllText(file, "abcd");
        File.SetLastWriteTimeUtc(file, t);
        Assert.False(c.Hit("a.wz", new FileInfo(file), "sha1"));
    }

    [Fact]
    public void CacheSaveClearsReadOnlyAndSkipsALockedFile()
    {
        var dir = NewDir("cachero");
        var file = Path.Combine(dir, "a.wz");
        File.WriteAllText(file, "abc");
        var dat = Path.Combine(dir, "system", "filecheck272.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(dat));
        File.WriteAllText(dat, "old");
        File.SetAttributes(dat, FileAttributes.ReadOnly);
        var c = new Cache272(dir);
        c.Put("a.wz", file, "sha1");
        c.Save();
        Assert.StartsWith("a.wz\t3\t", File.ReadAllText(dat));

        string said = null;
        c.Log = x => said = x;
        c.Put("a.wz", file, "sha2");
        using (new FileStream(dat, FileMode.Open, FileAccess.Read, FileShare.Read)) c.Save();
        Assert.Contains("skipped", said);
        // what could not be written is written by the next save
        c.Save();
        Assert.EndsWith("\tsha2\r\n", File.ReadAllText(dat));
    }

    const string N64 = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    const string GoodFeed = "{\"feed\":\"tortator-v272\",\"version\":\"1\",\"chunk\":4,\"cdn\":\"https://dl.game-portal.example/v272/c/\",\"play\":true,"
        + "\"files\":[{\"path\":\"Data/A.wz\",\"size\":5,\"mtime\":1,\"sha256\":\"" + N64 + "\",\"chunks\":[[\"" + N64 + "\",4],[\"" + N64 + "\",1]]}]}";

    [Fact]
    public void FeedParseRefusesWhatItCannotTrust()
    {
        var f = Feed272.Parse(Encoding.UTF8.GetBytes(GoodFeed));
        Assert.Equal(4, f.Find("data/a.wz").Chunks[1].Offset);
        Assert.False(InPlace.Available(f));
        foreach (var bad in new[] {
            GoodFeed.Replace("tortator-v272", "tortator-v270"),
            GoodFeed.Replace(",1]]", ",2]]"),
            GoodFeed.Replace("https://dl.game-portal.example", "http://dl.game-portal.example"),
            GoodFeed.Replace("Data/A.wz", "../A.wz"),
            GoodFeed.Replace("\"sha256\":\"" + N64, "\"sha256\":\"" + N64.Substring(1) + "g") })
            Assert.True(Refused(() => Feed272.Parse(Encoding.UTF8.GetBytes(bad))), bad);
    }

    [Fact]
    public void FeedPathsAndHostsFollowTheRules()
    {
        Assert.Equal("Data/Sub/A.wz", Feed272.Rel(@"Data\Sub\A.wz"));
        foreach (var p in new[] { "../x", "a/../../x", "/etc/x", "C:/x", "a//b", "NUL", "data/com1.wz", "a/b*" })
            Assert.True(Refused(() => Feed272.Rel(p)), p);
        Assert.True(Feed272.CheckUrl(new Uri("https://dl.game-portal.example/v272/feed.json"), true));
        Assert.True(Feed272.CheckUrl(new Uri("http://localhost:18472/feed.json"), true));
        Assert.False(Feed272.CheckUrl(new Uri("https://dl.game-portal.example.evil.example/"), false));
        Assert.False(Feed272.CheckUrl(new Uri("ftp://127.0.0.1/feed.json"), false));
        Assert.True(Refused(() => Feed272.Request("http://10.0.0.1/c/x", true)));
    }

    [Fact]
    public void FeedSignatureIsVerifiedWithTheFeedKey()
    {
        var www = Path.Combine(s.Root, "www", "full");
        var data = File.ReadAllBytes(Path.Combine(www, "feed.json"));
        var sig = File.ReadAllBytes(Path.Combine(www, "feed.json.sig"));
        Assert.True(Feed272.Verify(data, sig));
        data[data.Length / 2] ^= 1;
        Assert.False(Feed272.Verify(data, sig));
        Assert.False(Feed272.Verify(data, null));
        // a feed changed on the way is refused before a byte of it is used
        var tampered = Path.Combine(s.Root, "www", "tampered");
        Copy(www, tampered);
        File.WriteAllText(Path.Combine(tampered, "feed.json"), File.ReadAllText(Path.Combine(tampered, "feed.json")).Replace("\"play\":true", "\"play\":false"));
        Assert.Throws<InvalidDataException>(() => Feed272.Load(s.Feed("tampered"), null));
        Assert.Equal(s.Feed("full"), Feed272.Load(s.Feed("full"), null).Url);
    }

    [Fact]
    public void FolderCheckRefusesGameAndSystemFoldersAndAcceptsNewAndOurOwn()
    {
        string sug;
        var v270 = Copy(s.V270, s.Dir("fold_v270"));
        Assert.NotNull(Folder272.Check(v270, out sug));
        Assert.Null(sug);
        Assert.NotNull(Folder272.Check(Path.Combine(v270, "Data", "x"), out sug));
        Assert.NotNull(Folder272.Check("relative", out sug));
        Assert.NotNull(Folder272.Check("/", out sug));
        Assert.NotNull(Folder272.Check(s.Dir("ไทย"), out sug));
        var game = Copy(s.Game, s.Dir("fold_game"));
        Assert.NotNull(Folder272.Check(game, out sug));
        Assert.Null(sug);
        var busy = NewDir("fold_busy");
        Directory.CreateDirectory(Path.Combine(busy, "photos"));
        Assert.NotNull(Folder272.Check(busy, out sug));
        Assert.Equal(Path.Combine(busy, "TortaTor_V272"), sug);
        Assert.Null(Folder272.Check(Path.Combine(busy, "TortaTor_V272"), out sug));
        Assert.Null(Folder272.Check(s.Dir("fold_new"), out sug));
        // our own install, MapleStory.exe and all, may be chosen again
        Directory.CreateDirectory(Path.Combine(game, "system"));
        File.WriteAllText(Path.Combine(game, "system", "BraviNor.install"), "tortator-v272");
        Assert.Null(Folder272.Check(game, out sug));
    }

    [Fact]
    public void LooksCompleteNeedsMarkerGameDataAndNoLeftovers()
    {
        var dir = NewDir("complete");
        Assert.False(Folder272.LooksComplete(dir));
        Directory.CreateDirectory(Path.Combine(dir, "system", "dl272"));
        File.WriteAllText(Path.Combine(dir, "system", "BraviNor.install"), "x");
        File.WriteAllText(Path.Combine(dir, "MapleStory.exe"), "x");
        Assert.False(Folder272.LooksComplete(dir));
        Directory.CreateDirectory(Path.Combine(dir, "Data"));
        File.WriteAllText(Path.Combine(dir, "system", "dl272", "ab.chunk"), "x");
        Assert.False(Folder272.LooksComplete(dir));
        File.Delete(Path.Combine(dir, "system", "dl272", "ab.chunk"));
        Assert.True(Folder272.LooksComplete(dir));
    }

    [Fact]
    public void ServerSettingsAreRefusedUnlessTheyPointAtOurServers()
    {
        Func<string, string, int, string> json = (ip, auth, add) =>
            "{\"schema\":2,\"game_ip\":\"" + ip + "\",\"auth_url\":\"" + auth + "\",\"port_add\":" + add + "}";
        Assert.Equal(9484, Launch272.ParseSettings(json("127.0.0.1", LocalTestApi.Endpoint, 1000)).login_port);
        foreach (var bad in new[] {
            json("203.0.113.67", "https://game-portal.example/t", 0).Replace("\"schema\":2", "\"schema\":1"),
            json("127.0.0.1", "https://game-portal.example/t", 0),
            json("10.0.0.5", "https://game-portal.example/t", 0),
            json("203.0.113.67", "http://game-portal.example/t", 0),
            json("203.0.113.67", "https://game-portal.example.evil.example/t", 0),
            json("127.0.0.1", "tcp://127.0.0.1:9484", 1000),
            json("127.0.0.1", LocalTestApi.Endpoint, 0) })
            Assert.True(Refused(() => Launch272.ParseSettings(bad)), bad);
    }

    [Fact]
    public void OurExeIsTheOneBesideOurDllsInAV270FolderOrTheSameBytes()
    {
        var ours = s.Dir("exe_ours");
        Directory.CreateDirectory(ours);
        File.WriteAllText(Path.Combine(ours, "MapleStory.exe"), "OURS-1");
        Func<string, string, string> exe = (name, text) =>
        {
            var d = NewDir(name);
            File.WriteAllText(Path.Combine(d, "MapleStory.exe"), text);
            return Path.Combine(d, "MapleStory.exe");
        };
        Assert.True(Launch272.IsOurExe(exe("copy", "OURS-1"), ours, true));
        var sameSize = exe("same", "GMS-22");
        Assert.False(Launch272.IsOurExe(sameSize, ours, true));
        Assert.True(Launch272.IsOurExe(sameSize, ours, false));
        Assert.False(Launch272.IsOurExe(exe("other", "GMS-333"), ours, false));
        var dll = exe("dll", "z");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(dll), "FireLaunchChecks.dll"), "x");
        Assert.True(Launch272.IsOurExe(dll, ours, true));
        Assert.True(Launch272.IsOurExe(Path.Combine(s.V270, "MapleStory.exe"), ours, true));
        Assert.False(Launch272.IsOurExe(Path.Combine(ours, "gone", "MapleStory.exe"), ours, false));
    }

    [Fact]
    public void RegionPresetSetsMissingOrFiveToZeroAndKeepsTheRest()
    {
        const string key = @"Software\TortaTorRegionTest\Wizet\MapleStory";
        Environment.SetEnvironmentVariable("TORTATOR_REGION_TEST", "1");
        try
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                foreach (var c in new[] { Tuple.Create((object)null, 0), Tuple.Create((object)5, 0), Tuple.Create((object)2, 2) })
                {
                    using (var k = root.CreateSubKey(key))
                        if (c.Item1 == null) k.DeleteValue("GateWay_GMS", false); else k.SetValue("GateWay_GMS", c.Item1, RegistryValueKind.DWord);
                    Launch272.PresetRegion(x => { });
                    using (var k = root.OpenSubKey(key)) Assert.Equal(c.Item2, k.GetValue("GateWay_GMS"));
                }
                root.DeleteSubKeyTree(@"Software\TortaTorRegionTest", false);
            }
        }
        finally { Environment.SetEnvironmentVariable("TORTATOR_REGION_TEST", null); }
    }

    [Fact]
    public void LocalTestLoginGivesATokenOrTheRejection()
    {
        var ep = new Uri(LocalTestApi.Endpoint);
        Assert.True(LocalTestApi.Token(ep, "bob", "secret", "th") > 0);
        var e = Assert.Throws<LocalTestApi.LoginRejectedException>(() => LocalTestApi.Token(ep, "bob", "Secret", "th"));
        Assert.Equal(1, e.Code);
    }

    [Fact]
    public void InstallerInstallsFromTheServedFeedAndTheStartCheckHashesEveryFile()
    {
        var ct = CancellationToken.None;
        var dir = NewDir("installer");
        var inst = new Installer(dir, Feed272.Load(s.Feed("full"), null));
        var need = inst.Check(false, false, ct);
        Assert.Equal(6, need.Count);
        Assert.Null(inst.Download(need, ct));
        Assert.Empty(inst.Check(false, false, ct));
        // changed behind the cache's back, same size and time: only the check before a start sees it
        var map = Path.Combine(dir, "Data", "Map.wz");
        var t = File.GetLastWriteTimeUtc(map);
        using (var f = File.OpenWrite(map)) f.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0, 8);
        File.SetLastWriteTimeUtc(map, t);
        Assert.Empty(inst.Check(false, false, ct));
        Assert.Equal("Data/Map.wz", Assert.Single(inst.Check(false, true, ct)).Path);
    }

    [Fact]
    public void ReplaceOverwritesAReadOnlyFile()
    {
        var dir = NewDir("replace");
        string from = Path.Combine(dir, "a.272new"), to = Path.Combine(dir, "a.dll");
        File.WriteAllText(from, "new");
        File.WriteAllText(to, "old");
        File.SetAttributes(to, FileAttributes.ReadOnly);
        Assert.True(Installer.Replace(from, to));
        Assert.Equal("new", File.ReadAllText(to));
        Assert.False(File.Exists(from));
    }

    [Fact]
    public void V270CleanupKeepsWhatTheFeedListsAndMovesTheLeftovers()
    {
        var dir = NewDir("clean");
        foreach (var rel in new[] { "Data/Sub/Map.wz.old", "Data/Sub/Own.dll", "Data/Base.wz.bak", "stray.dll", "system/BraviNor.install" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel)));
            File.WriteAllText(Path.Combine(dir, rel), rel);
        }
        var feed = new Feed();
        feed.Add(new FeedFile { Path = "Data/Sub/Map.wz.old" });   // listed, whatever its name says
        new InPlace(dir, feed, new Installer(dir, feed)).CleanV270();
        Assert.True(File.Exists(Path.Combine(dir, "Data", "Sub", "Map.wz.old")));
        Assert.True(File.Exists(Path.Combine(dir, "Data", "Sub", "Own.dll")));
        Assert.True(File.Exists(Path.Combine(dir, "_v270_old", "Data", "Base.wz.bak")));
        Assert.True(File.Exists(Path.Combine(dir, "_v270_old", "stray.dll")));
        Assert.False(File.Exists(Path.Combine(dir, "stray.dll")));
        Assert.Contains("v270clean", File.ReadAllText(Path.Combine(dir, "system", "BraviNor.install")));
    }

    [Fact]
    public void InPlaceRebuildsAnUnusableV270FileWhole()
    {
        var dir = Copy(s.V270, s.Dir("damaged"));
        using (var f = File.OpenWrite(Path.Combine(dir, "Data", "Base.wz"))) { f.Position = 10; f.Write(new byte[] { 9, 9, 9, 9 }, 0, 4); }
        var r = s.Run("--headless --mode inplace --update --dir " + Q(dir) + " --feed " + s.Feed("p1"));
        Assert.Contains("base Data/Base.wz differs from the expected bytes", r.Item1);
        Assert.Contains("UPDATED in place", r.Item1);
        Assert.Equal(Files(s.Game, rel => rel.StartsWith("Data/")), Files(dir, rel => rel.StartsWith("Data/")));
    }
}
