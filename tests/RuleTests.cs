/*
 * Pins the rules the command-line jobs rest on by calling the launcher's classes in-process: the
 * file cache, feed parsing and signatures, folder checks, launch settings, the installer, v270
 * cleanup and recipe parsing. One test also runs an in-place update end to end. The Stand fixture
 * supplies the served feeds and sample folders. Tests that write files get a fresh folder with a
 * random suffix.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using static Stand;

// The rules the jobs rest on, through the launcher's own classes.
[Collection("stand")]
public class RuleTests
{
    /// <summary>
    /// This is the same collection fixture JobTests uses, so the feeds made in its constructor are
    /// already served.
    /// </summary>
    readonly Stand s;
    public RuleTests(Stand s) { this.s = s; }

    /// <summary>
    /// Six hex characters of a new GUID keep folders from different tests, or repeated names, apart
    /// under the one fixture root.
    /// </summary>
    string NewDir(string name) { var d = s.Dir(name + Guid.NewGuid().ToString("N").Substring(0, 6)); Directory.CreateDirectory(d); return d; }

    /// <summary>
    /// Any exception counts as a refusal and the exception type is not checked, so only normal
    /// return fails.
    /// </summary>
    static bool Refused(Action a) { try { a(); return false; } catch { return true; } }

    [Fact]
    public void CacheHitsOnlyWhenSizeTimeAndHashAllMatchAndALockedSaveWaitsForTheNext()
    {
        var dir = NewDir("cache");
        var file = Path.Combine(dir, "a.wz");
        File.WriteAllText(file, "abc");
        // The cache is rooted at the install folder and saves to system/filecheck272.dat under it.
        var c = new Cache272(dir);
        c.Put("a.wz", file, "sha1");
        c.Save();
        var loaded = new Cache272(dir);
        // A fresh instance reads what Save wrote, so this shows the entry survived the round trip
        // to disk.
        Assert.True(loaded.Hit("a.wz", new FileInfo(file), "sha1"));
        Assert.False(loaded.Hit("a.wz", new FileInfo(file), "sha2"));
        Assert.False(loaded.Hit("b.wz", new FileInfo(file), "sha1"));
        // Moving the time back 5 s with the same size and bytes is enough for a miss.
        File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(file).AddSeconds(-5));
        Assert.False(loaded.Hit("a.wz", new FileInfo(file), "sha1"));
        c.Put("a.wz", file, "sha1");
        var t = File.GetLastWriteTimeUtc(file);
        // The file grows from 3 to 4 bytes and the time is set back, so only the size differs when
        // Hit runs on the in-memory cache.
        File.WriteAllText(file, "abcd");
        File.SetLastWriteTimeUtc(file, t);
        Assert.False(c.Hit("a.wz", new FileInfo(file), "sha1"));

        // what a locked file kept from being written is written by the next save
        var dat = Path.Combine(dir, "system", "filecheck272.dat");
        c.Put("a.wz", file, "sha2");
        // The open handle shares read only, so this Save cannot write the file. It must still
        // return without throwing, or the test fails here.
        using (new FileStream(dat, FileMode.Open, FileAccess.Read, FileShare.Read)) c.Save();
        c.Save();
        // The next Save writes the pending entry, and each entry line ends with a tab, the hash
        // and CRLF.
        Assert.EndsWith("\tsha2\r\n", File.ReadAllText(dat));
    }

    /// <summary>
    /// Sixty-four lowercase hex digits, the shape of a SHA256 hex digest.
    /// </summary>
    const string N64 = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    /// <summary>
    /// One 5-byte file split into a 4-byte and a 1-byte chunk, matching the chunk size of 4.
    /// </summary>
    const string GoodFeed = "{\"feed\":\"tortator-v272\",\"version\":\"1\",\"chunk\":4,\"cdn\":\"https://dl.game-portal.example/v272/c/\",\"play\":true,"
        + "\"files\":[{\"path\":\"Data/A.wz\",\"size\":5,\"mtime\":1,\"sha256\":\"" + N64 + "\",\"chunks\":[[\"" + N64 + "\",4],[\"" + N64 + "\",1]]}]}";

    [Fact]
    public void FeedParseRefusesWhatItCannotTrust()
    {
        // Find matches the path regardless of case. The second chunk's offset is 4, the length of
        // the chunk before it.
        Assert.Equal(4, Feed272.Parse(Encoding.UTF8.GetBytes(GoodFeed)).Find("data/a.wz").Chunks[1].Offset);
        // The two bad feeds are a path that climbs out with ".." and a digest kept at 64
        // characters but ending in a non-hex "g".
        foreach (var bad in new[] {
            GoodFeed.Replace("Data/A.wz", "../A.wz"),
            GoodFeed.Replace("\"sha256\":\"" + N64, "\"sha256\":\"" + N64.Substring(1) + "g") })
            Assert.True(Refused(() => Feed272.Parse(Encoding.UTF8.GetBytes(bad))), bad);
        // Backslashes become forward slashes. An empty segment or a wildcard is refused.
        Assert.Equal("Data/Sub/A.wz", Feed272.Rel(@"Data\Sub\A.wz"));
        foreach (var p in new[] { "a//b", "a/b*" })
            Assert.True(Refused(() => Feed272.Rel(p)), p);
        // A URL carrying user info is rejected by a false return rather than an exception.
        Assert.False(Feed272.CheckUrl(new Uri("https://user@dl.game-portal.example/v272/c/"), false));
        Assert.True(Refused(() => Feed272.Request("http://10.0.0.1/c/x", true)));
    }

    [Fact]
    public void FeedSignatureIsVerifiedWithTheFeedKey()
    {
        var www = Path.Combine(s.Root, "www", "full");
        var data = File.ReadAllBytes(Path.Combine(www, "feed.json"));
        var sig = File.ReadAllBytes(Path.Combine(www, "feed.json.sig"));
        Assert.True(Feed272.Verify(data, sig));
        // Flipping one bit in the middle of the feed is enough to fail verification, and a missing
        // signature fails as well.
        data[data.Length / 2] ^= 1;
        Assert.False(Feed272.Verify(data, sig));
        Assert.False(Feed272.Verify(data, null));
        // a feed changed on the way is refused before a byte of it is used
        var tampered = Path.Combine(s.Root, "www", "tampered");
        Copy(www, tampered);
        // Copy also brought the old signature along, so this one edited value leaves the feed and
        // its signature out of step.
        File.WriteAllText(Path.Combine(tampered, "feed.json"), File.ReadAllText(Path.Combine(tampered, "feed.json")).Replace("\"play\":true", "\"play\":false"));
        Assert.Throws<InvalidDataException>(() => Feed272.Load(s.Feed("tampered"), null));
        // Load returns a feed whose Url is the address it was asked for.
        Assert.Equal(s.Feed("full"), Feed272.Load(s.Feed("full"), null).Url);
    }

    [Fact]
    public void FolderRulesTakeOurOwnInstallBackAndRefuseARoot()
    {
        string sug;
        // Check returns null when a folder is accepted and a message when it is refused. The
        // suggestion is not examined here.
        Assert.NotNull(Folder272.Check("/", out sug));
        // our own install, MapleStory.exe and all, may be chosen again; it is complete only with Data
        var game = Copy(s.Game, s.Dir("fold_game"));
        Directory.CreateDirectory(Path.Combine(game, "system"));
        // This marker file is what makes the copy count as the launcher's own install.
        File.WriteAllText(Path.Combine(game, "system", "BraviNor.install"), "tortator-v272");
        Assert.Null(Folder272.Check(game, out sug));
        Assert.True(Folder272.LooksComplete(game));
        Directory.Delete(Path.Combine(game, "Data"), true);
        Assert.False(Folder272.LooksComplete(game));
    }

    [Fact]
    public void LaunchRefusesSettingsOffOurServersAndAMissingExe()
    {
        Func<string, string, int, string> json = (ip, auth, add) =>
            "{\"schema\":2,\"game_ip\":\"" + ip + "\",\"auth_url\":\"" + auth + "\",\"port_add\":" + add + "}";
        // A port_add of 1000 yields a login_port of 9484.
        Assert.Equal(9484, Launch272.ParseSettings(json("127.0.0.1", LocalTestApi.Endpoint, 1000)).login_port);
        foreach (var bad in new[] {
            json("203.0.113.67", "https://game-portal.example/t", 0).Replace("\"schema\":2", "\"schema\":1"),
            json("127.0.0.1", "https://game-portal.example/t", 0),
            json("127.0.0.1", "tcp://127.0.0.1:9484", 1000) })
            Assert.True(Refused(() => Launch272.ParseSettings(bad)), bad);
        // IsOurExe gives false for an exe path that does not exist.
        Assert.False(Launch272.IsOurExe(Path.Combine(s.Game, "gone", "MapleStory.exe"), s.Game, false));
    }

    [Fact]
    public void InstallerInstallsFromTheServedFeedAndTheStartCheckHashesEveryFile()
    {
        var ct = CancellationToken.None;
        var dir = NewDir("installer");
        var inst = new Installer(dir, Feed272.Load(s.Feed("full"), null));
        // On an empty folder every one of the six feed files is needed.
        var need = inst.Check(false, false, ct);
        Assert.Equal(6, need.Count);
        // Download returns null when every file came down.
        Assert.Null(inst.Download(need, ct));
        Assert.Empty(inst.Check(false, false, ct));
        // changed behind the cache's back, same size and time: only the check before a start sees it
        var map = Path.Combine(dir, "Data", "Map.wz");
        var t = File.GetLastWriteTimeUtc(map);
        // Overwrites the first 8 bytes and restores the time, so size and time still match the
        // cache.
        using (var f = File.OpenWrite(map)) f.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0, 8);
        File.SetLastWriteTimeUtc(map, t);
        Assert.Empty(inst.Check(false, false, ct));
        // The second flag makes Check hash every file, so only then is Map.wz reported.
        Assert.Equal("Data/Map.wz", Assert.Single(inst.Check(false, true, ct)).Path);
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
        // Only Map.wz.old is in the feed. The checks show which unlisted files stay and which move
        // into _v270_old under the same relative path.
        new InPlace(dir, feed, new Installer(dir, feed)).CleanV270();
        Assert.True(File.Exists(Path.Combine(dir, "Data", "Sub", "Map.wz.old")));
        Assert.True(File.Exists(Path.Combine(dir, "Data", "Sub", "Own.dll")));
        Assert.True(File.Exists(Path.Combine(dir, "_v270_old", "Data", "Base.wz.bak")));
        Assert.True(File.Exists(Path.Combine(dir, "_v270_old", "stray.dll")));
        Assert.False(File.Exists(Path.Combine(dir, "stray.dll")));
        // Cleanup leaves a v270clean record in the install marker.
        Assert.Contains("v270clean", File.ReadAllText(Path.Combine(dir, "system", "BraviNor.install")));
    }

    [Fact]
    public void RecipeOpStreamDropsLeftoverBytesAndRefusesACutTriple()
    {
        Func<long[], int, byte[]> recipe = (ops, extra) =>
        {
            // Each op is one 8-byte long copied in machine byte order, followed by extra zero
            // bytes. The whole thing is base64 in the "o" field.
            var raw = new byte[ops.Length * 8 + extra];
            Buffer.BlockCopy(ops, 0, raw, 0, ops.Length * 8);
            return Encoding.UTF8.GetBytes("{\"kind\":\"tortator-p270\",\"dir\":\"forward\",\"base_version\":\"270\",\"target_version\":\"272\",\"peak_extra\":0,\"base\":[[\"Data/A.wz\",5,\"" + N64
                + "\"]],\"target\":[[\"Data/A.wz\",6,\"" + N64 + "\"]],\"files\":[{\"o\":\"" + Convert.ToBase64String(raw) + "\"}],\"order\":[0],\"delete\":[]}");
        };
        // Three ops plus 3 extra bytes make 27 bytes. The 3 bytes that do not fill a long are
        // dropped, leaving one whole triple.
        Assert.Equal(new long[] { 0, 0, 5 }, Recipe.Parse(recipe(new long[] { 0, 0, 5 }, 3)).Files[0].Ops);
        // Five longs make one triple plus two values, and the cut triple is refused.
        Assert.Throws<InvalidDataException>(() => Recipe.Parse(recipe(new long[] { 0, 0, 5, -1, 0 }, 0)));
    }

    [Fact]
    public void InPlaceRebuildsAnUnusableV270FileWhole()
    {
        var dir = Copy(s.V270, s.Dir("damaged"));
        // Overwrites 4 bytes at offset 10 of the v270 Base.wz, so the patch's expected base bytes
        // no longer match.
        using (var f = File.OpenWrite(Path.Combine(dir, "Data", "Base.wz"))) { f.Position = 10; f.Write(new byte[] { 9, 9, 9, 9 }, 0, 4); }
        var r = s.Run("--headless --mode inplace --update --dir " + Q(dir) + " --feed " + s.Feed("p1"));
        Assert.Contains("base Data/Base.wz differs from the expected bytes", r.Item1);
        Assert.Contains("UPDATED in place", r.Item1);
        // Even with a damaged base, every file under Data ends up equal to the target game.
        Assert.Equal(Files(s.Game, rel => rel.StartsWith("Data/")), Files(dir, rel => rel.StartsWith("Data/")));
    }
}
