// STAND-IN, for local runs and tests only.
// Replaces the maker's update server and CDN: makes a signed tortator-v272 feed (and the
// in-place v270 patch recipes) from a game folder, and serves the result over plain HTTP on
// 127.0.0.1. The signing key is the stand-in's own (feedkey.private.xml, embedded); it is not
// the maker's key and must never sign anything that leaves this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class UpdateServer
{
    public sealed class Options
    {
        public long Chunk = 1 << 20;
        public string Version = "272.1";
        public bool Play = true;
        public string PlayDate;
        public bool Rollback;
        public string V270;
        public string Base = "http://127.0.0.1:18472/";
    }

    // One file of a folder: its chunk rows are [sha, size], as the feed and recipes list them.
    sealed class Row
    {
        public string Path, Full, Sha;
        public long Size, Mtime;
        public List<object[]> Chunks;
    }

    static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // The launcher keeps these in a v270 folder itself, so they are not part of the v270 files a
    // recipe knows about (TortaTor.exe in the root is moved aside by the update, not patched).
    static readonly string[] LauncherOwn =
    {
        "TortaTor.exe", "system/BraviNor.install", "system/filecheck272.dat",
        "system/launcher272_log.txt", "system/launcher272.pid"
    };

    static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    static string Hex(byte[] b)
    {
        return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    // Stores n bytes as c/<sha>, once per distinct sha; cdir null only hashes.
    static string Store(string cdir, byte[] b, int off, int n)
    {
        string sha;
        using (var h = SHA256.Create()) sha = Hex(h.ComputeHash(b, off, n));
        if (cdir != null && !File.Exists(Path.Combine(cdir, sha)))
        {
            using (var f = new FileStream(Path.Combine(cdir, sha), FileMode.Create)) f.Write(b, off, n);
        }
        return sha;
    }

    // Splits a file into chunks of `chunk` bytes; an empty file still gets one chunk of size 0,
    // because the launcher assembles every file from at least one chunk.
    static List<object[]> ChunkFile(string full, string cdir, long chunk, out string sha)
    {
        var rows = new List<object[]>();
        using (var whole = SHA256.Create())
        using (var s = File.OpenRead(full))
        {
            var buf = new byte[Math.Max(1, Math.Min(chunk, s.Length))];
            long left = s.Length;
            do
            {
                int n = (int)Math.Min(chunk, left), got = 0, r;
                while (got < n && (r = s.Read(buf, got, n - got)) > 0) got += r;
                if (got != n) throw new IOException("File changed while read: " + full);
                whole.TransformBlock(buf, 0, n, null, 0);
                rows.Add(new object[] { Store(cdir, buf, 0, n), (long)n });
                left -= n;
            }
            while (left > 0);
            whole.TransformFinalBlock(buf, 0, 0);
            sha = Hex(whole.Hash);
        }
        return rows;
    }

    // Every file under dir, relative with '/', in ordinal order so two runs list them alike.
    static List<Row> Scan(string dir, string cdir, long chunk)
    {
        dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
        var rows = new List<Row>();
        foreach (var full in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            var r = new Row { Full = full, Path = full.Substring(dir.Length + 1).Replace('\\', '/') };
            var i = new FileInfo(full);
            r.Size = i.Length;
            r.Mtime = (long)Math.Floor((i.LastWriteTimeUtc - Epoch).TotalSeconds);
            r.Chunks = ChunkFile(full, cdir, chunk, out r.Sha);
            rows.Add(r);
        }
        return rows.OrderBy(r => r.Path, StringComparer.Ordinal).ToList();
    }

    public static void Make(string game, string outDir, Options o)
    {
        string cdir = Path.Combine(outDir, "c");
        Directory.CreateDirectory(cdir);
        var files = Scan(game, cdir, o.Chunk);

        var feed = new Dictionary<string, object>
        {
            { "feed", "tortator-v272" }, { "version", o.Version }, { "chunk", o.Chunk }, { "cdn", o.Base + "c/" }, { "play", o.Play }
        };
        if (o.PlayDate != null) feed["play_date"] = o.PlayDate;
        feed["rollback"] = o.Rollback;
        feed["parallel"] = 4;
        feed["files"] = files.Select(f => new Dictionary<string, object>
        {
            { "path", f.Path }, { "size", f.Size }, { "mtime", f.Mtime }, { "sha256", f.Sha }, { "chunks", f.Chunks }
        }).ToList();

        if (o.V270 != null)
        {
            // The v270 rows are only hashed here; a recipe stores the chunks it actually uses.
            var old = Scan(o.V270, null, o.Chunk).Where(r =>
                !LauncherOwn.Contains(r.Path, StringComparer.OrdinalIgnoreCase)
                && !r.Path.StartsWith("patch272cache/", StringComparison.OrdinalIgnoreCase)
                && !r.Path.StartsWith("_v270_old/", StringComparison.OrdinalIgnoreCase)).ToList();
            long peak, need, revPeak, revNeed;
            var fwd = Recipe("forward", "270", o.Version, old, files, cdir, o.Chunk, out peak, out need);
            var rev = Recipe("reverse", o.Version, "270", files, old, cdir, o.Chunk, out revPeak, out revNeed);
            feed["p270"] = new Dictionary<string, object>
            {
                { "recipe", new object[] { Store(cdir, fwd, 0, fwd.Length), (long)fwd.Length } },
                { "reverse", new object[] { Store(cdir, rev, 0, rev.Length), (long)rev.Length } },
                // The launcher fetches both recipes before it knows which way it goes.
                { "download", fwd.Length + rev.Length + need },
                { "peak", peak },
                { "rev_download", revNeed }
            };
        }

        var bytes = new UTF8Encoding(false).GetBytes(Json().Serialize(feed));
        File.WriteAllBytes(Path.Combine(outDir, "feed.json"), bytes);
        string xml;
        using (var s = typeof(UpdateServer).Assembly.GetManifestResourceStream("feedkey.private.xml"))
        using (var rd = new StreamReader(s)) xml = rd.ReadToEnd();
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(xml);
            File.WriteAllBytes(Path.Combine(outDir, "feed.json.sig"), rsa.SignData(bytes, "SHA256"));
        }
    }

    // One recipe in the shape Recipe.Parse reads: a file with the same bytes is null, one with the
    // same path is rebuilt from the common prefix and suffix of the old file plus a blob of the
    // middle, and a new path comes whole from its own chunks. need = the distinct piece bytes.
    static byte[] Recipe(string dir, string baseVersion, string targetVersion, List<Row> bas, List<Row> target,
                         string cdir, long chunk, out long peak, out long need)
    {
        var files = new List<object>();
        var order = new List<int>();
        var pieces = new Dictionary<string, long>();
        long sizes = 0;
        for (int t = 0; t < target.Count; t++)
        {
            var x = target[t];
            int bx = bas.FindIndex(b => string.Equals(b.Path, x.Path, StringComparison.OrdinalIgnoreCase));
            if (bx >= 0 && bas[bx].Sha == x.Sha)
            {
                files.Add(null);
                continue;
            }
            List<object[]> list;
            if (bx < 0)
            {
                string sha;
                // Chunked again with cdir, so a v270 file's chunks exist in c/ for the reverse way.
                list = ChunkFile(x.Full, cdir, chunk, out sha);
                files.Add(new Dictionary<string, object> { { "c", list } });
            }
            else
            {
                var a = File.ReadAllBytes(bas[bx].Full);
                var b = File.ReadAllBytes(x.Full);
                int max = Math.Min(a.Length, b.Length), pre = 0, suf = 0;
                while (pre < max && a[pre] == b[pre]) pre++;
                // The suffix stops where the prefix ends, so the two never overlap in either file.
                while (suf < max - pre && a[a.Length - 1 - suf] == b[b.Length - 1 - suf]) suf++;
                int mid = b.Length - pre - suf;
                var ops = new List<long>();
                if (pre > 0) ops.AddRange(new long[] { bx, 0, pre });
                if (mid > 0) ops.AddRange(new long[] { -1, 0, mid });
                if (suf > 0) ops.AddRange(new long[] { bx, a.Length - suf, suf });
                list = new List<object[]>();
                for (int off = pre, n; off < pre + mid; off += n)
                {
                    n = (int)Math.Min(chunk, pre + mid - off);
                    list.Add(new object[] { Store(cdir, b, off, n), (long)n });
                }
                var raw = new byte[ops.Count * 8];
                Buffer.BlockCopy(ops.ToArray(), 0, raw, 0, raw.Length);
                files.Add(new Dictionary<string, object> { { "o", Convert.ToBase64String(raw) }, { "b", list } });
            }
            foreach (var c in list) pieces[(string)c[0]] = (long)c[1];
            sizes += x.Size;
            order.Add(t);
        }
        need = pieces.Values.Sum();
        peak = sizes + need;
        Func<List<Row>, object> rows = l => l.Select(r => new object[] { r.Path, r.Size, r.Sha }).ToList();
        var recipe = new Dictionary<string, object>
        {
            { "kind", "tortator-p270" }, { "dir", dir }, { "base_version", baseVersion }, { "target_version", targetVersion },
            { "peak_extra", peak }, { "base", rows(bas) }, { "target", rows(target) }, { "files", files }, { "order", order },
            { "delete", bas.Where(b => !target.Any(x => string.Equals(x.Path, b.Path, StringComparison.OrdinalIgnoreCase)))
                           .Select(b => b.Path).ToList() }
        };
        return new UTF8Encoding(false).GetBytes(Json().Serialize(recipe));
    }

    public static IDisposable Serve(string root, int port)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        var loop = new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Close() makes GetContext throw, which ends the loop.
                try { ctx = http.GetContext(); }
                catch (Exception) { return; }
                // The launcher fetches up to four chunks at once, so requests are answered in parallel.
                ThreadPool.QueueUserWorkItem(_ => Answer(root, ctx));
            }
        });
        loop.IsBackground = true;
        loop.Start();
        return new Stopper(http.Close);
    }

    static void Answer(string root, HttpListenerContext ctx)
    {
        var q = ctx.Request;
        var r = ctx.Response;
        string path = Uri.UnescapeDataString(q.Url.AbsolutePath).Replace('\\', '/');
        string range = q.Headers["Range"];
        int status = 200;
        try
        {
            string full = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
            if (q.HttpMethod != "GET" && q.HttpMethod != "HEAD") status = 405;
            else if (path.Split('/').Contains("..") || !full.StartsWith(root + Path.DirectorySeparatorChar)) status = 400;
            else if (!File.Exists(full)) status = 404;
            else
            {
                using (var f = File.OpenRead(full))
                {
                    long total = f.Length, from = 0, to = total - 1;
                    var m = Regex.Match(range ?? "", @"^bytes=(\d+)-(\d*)$");
                    if (m.Success)
                    {
                        from = long.Parse(m.Groups[1].Value);
                        if (m.Groups[2].Value.Length > 0) to = Math.Min(to, long.Parse(m.Groups[2].Value));
                        status = from >= total || to < from ? 416 : 206;
                        r.AddHeader("Content-Range", status == 416 ? "bytes */" + total : "bytes " + from + "-" + to + "/" + total);
                    }
                    r.StatusCode = status;
                    r.ContentLength64 = status == 416 ? 0 : to - from + 1;
                    if (status != 416 && q.HttpMethod == "GET")
                    {
                        f.Position = from;
                        var buf = new byte[1 << 16];
                        for (long left = to - from + 1; left > 0; )
                        {
                            int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
                            if (n <= 0) break;
                            r.OutputStream.Write(buf, 0, n);
                            left -= n;
                        }
                    }
                }
            }
            if (status >= 400 && status != 416)
            {
                r.StatusCode = status;
                r.ContentLength64 = 0;
            }
        }
        catch (Exception)
        {
            // Mostly a client that hung up mid-chunk; the launcher resumes with a Range request.
        }
        Console.WriteLine(q.HttpMethod + " " + path + " " + status + (range != null ? " " + range : ""));
        try { r.Close(); }
        catch (Exception) { }
    }
}
