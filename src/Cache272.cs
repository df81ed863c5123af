using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>The per-file SHA cache (system\filecheck272.dat): a file whose size and
/// write time are still the ones recorded with its hash need not be hashed again.</summary>
internal sealed class Cache272
{
    public Action<string> Log;
    readonly string file;
    readonly object lk = new object();
    bool dirty;                            // nothing new since the load: nothing to write
    // rel -> size, write time (UTC ticks), sha
    readonly Dictionary<string, Tuple<long, long, string>> map
        = new Dictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);

    public Cache272(string root)
    {
        file = Path.Combine(root, "system", "filecheck272.dat");
        try
        {
            foreach (var ln in File.ReadAllLines(file))
            {
                // rel TAB size TAB ticks TAB sha; a damaged line is only a miss
                var t = ln.Split('\t');
                long size, ticks;
                if (t.Length == 4 && long.TryParse(t[1], out size) && long.TryParse(t[2], out ticks))
                    map[t[0]] = Tuple.Create(size, ticks, t[3]);
            }
        }
        catch { }
    }

    void L(string s) { var f = Log; if (f != null) try { f(s); } catch { } }

    // Called from several download threads at once.
    public void Put(string rel, string full, string sha)
    {
        var i = new FileInfo(full);
        lock (lk) { map[rel] = Tuple.Create(i.Length, i.LastWriteTimeUtc.Ticks, sha); dirty = true; }
    }

    public bool Hit(string rel, FileInfo i, string sha)
    {
        Tuple<long, long, string> e;
        lock (lk) if (!map.TryGetValue(rel, out e)) return false;
        return e.Item1 == i.Length && e.Item2 == i.LastWriteTimeUtc.Ticks && e.Item3 == sha;
    }

    /// <summary>Write the cache. A read-only file is made writable first; a locked one
    /// is skipped (the next check only hashes more), never an error.</summary>
    public void Save()
    {
        var sb = new StringBuilder();
        lock (lk)
        {
            if (!dirty) return;
            dirty = false;
            foreach (var kv in map)
                sb.Append(kv.Key).Append('\t').Append(kv.Value.Item1).Append('\t').Append(kv.Value.Item2).Append('\t').Append(kv.Value.Item3).Append("\r\n");
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Installer.Writable(file);
            File.WriteAllText(file, sb.ToString());
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            lock (lk) dirty = true;
            L("filecheck272.dat save skipped: " + e.Message);
        }
    }
}
