/*
 * Turns a UTF-8 JSON patch recipe of kind tortator-p270 into a Recipe holding base and target file
 * rows, one RFile per target row, an order list and a delete list. Parse reads the chunk and row
 * arrays through Chunks and Rows, and decodes each file's op stream from base64 into longs, which
 * it validates. It throws InvalidDataException on a wrong kind, a bad op, or a file count that
 * differs from the target count. Sources then reads a parsed file's ops to list the base rows that
 * file draws from.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

/// <summary>
/// One file entry, built from a [path, size, hash] triple in the base or target list.
/// </summary>
internal sealed class RRow
{
    public string Path;
    public long Size;
    public string Sha;
}

/// <summary>
/// A file is described either by Whole chunks, when its entry has a c key, or by an Ops stream of
/// long triples plus optional Blob chunks. V270Cdn is set only in the first form, when a cdn key is
/// also present.
/// </summary>
internal sealed class RFile
{
    public List<FeedChunk> Whole;
    public bool V270Cdn;
    public long[] Ops;
    public List<FeedChunk> Blob;
}

internal sealed class Recipe
{
    public string Dir;
    public string BaseVersion;
    public string TargetVersion;
    public string Cdn270;
    public long PeakExtra;
    public List<RRow> Base = new List<RRow>();
    public List<RRow> Target = new List<RRow>();
    /// <summary>
    /// Files is index-aligned with Target, and Parse enforces equal counts; an entry that is not a
    /// JSON object is kept here as null.
    /// </summary>
    public List<RFile> Files = new List<RFile>();
    public List<int> Order = new List<int>();
    public List<string> Delete = new List<string>();

    static List<FeedChunk> Chunks(object o)
    {
        var r = new List<FeedChunk>();
        // Each chunk's Offset is the running total of the sizes before it, so sizes 100 and 50
        // give offsets 0 and 100.
        long off = 0;
        foreach (var it in (System.Collections.IList)o)
        {
            var t = (System.Collections.IList)it;
            var c = new FeedChunk { Sha = Feed272.Hex64((string)t[0]), Size = Convert.ToInt64(t[1]), Offset = off };
            off += c.Size;
            r.Add(c);
        }
        return r;
    }

    static List<RRow> Rows(object o)
    {
        var r = new List<RRow>();
        foreach (var it in (System.Collections.IList)o)
        {
            var t = (System.Collections.IList)it;
            r.Add(new RRow { Path = Feed272.Rel((string)t[0]), Size = Convert.ToInt64(t[1]), Sha = Feed272.Hex64((string)t[2]) });
        }
        return r;
    }

    public static Recipe Parse(byte[] b)
    {
        // MaxJsonLength is raised so large recipes pass the serializer's length check, and
        // RecursionLimit caps nesting depth at 16.
        var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 16 };
        var d = (Dictionary<string, object>)js.DeserializeObject(System.Text.Encoding.UTF8.GetString(b));
        if ((string)d["kind"] != "tortator-p270") throw new InvalidDataException("Not a TortaTor patch recipe.");
        // The dir and peak_extra keys are required, and a missing one throws KeyNotFoundException.
        // The version values become null when they are not strings, and cdn270 may be absent.
        var r = new Recipe { Dir = (string)d["dir"], BaseVersion = d["base_version"] as string, TargetVersion = d["target_version"] as string,
            Cdn270 = d.ContainsKey("cdn270") ? d["cdn270"] as string : null, PeakExtra = Convert.ToInt64(d["peak_extra"]) };
        r.Base = Rows(d["base"]);
        r.Target = Rows(d["target"]);
        foreach (var it in (System.Collections.IList)d["files"])
        {
            var f = it as Dictionary<string, object>;
            if (f == null) { r.Files.Add(null); continue; }
            var rf = new RFile();
            if (f.ContainsKey("c"))
            {
                rf.Whole = Chunks(f["c"]);
                rf.V270Cdn = f.ContainsKey("cdn");
            }
            else
            {
                var raw = Convert.FromBase64String((string)f["o"]);
                // Integer division drops trailing bytes that do not fill a whole 8-byte value, and
                // BlockCopy reads the bytes in the machine's byte order.
                rf.Ops = new long[raw.Length / 8];
                Buffer.BlockCopy(raw, 0, rf.Ops, 0, rf.Ops.Length * 8);
                rf.Blob = f.ContainsKey("b") ? Chunks(f["b"]) : new List<FeedChunk>();
                // In each triple the first value is a Base row index, or -1 for no base row; the
                // other two must be non-negative; a last triple that is cut short is a bad op too.
                for (int i = 0; i < rf.Ops.Length; i += 3)
                    if (i + 2 >= rf.Ops.Length || rf.Ops[i] >= r.Base.Count || rf.Ops[i] < -1 || rf.Ops[i + 1] < 0 || rf.Ops[i + 2] < 0)
                        throw new InvalidDataException("Bad recipe op.");
            }
            r.Files.Add(rf);
        }
        // Because the counts must match, a target row at index i is always described by Files[i].
        if (r.Files.Count != r.Target.Count) throw new InvalidDataException("Recipe size mismatch.");
        foreach (var it in (System.Collections.IList)d["order"]) r.Order.Add(Convert.ToInt32(it));
        foreach (var it in (System.Collections.IList)d["delete"]) r.Delete.Add(Feed272.Rel((string)it));
        return r;
    }

    // Distinct base row indices that this file's op stream copies from.
    public IEnumerable<int> Sources(int x)
    {
        var f = Files[x];
        // Files with no op stream yield nothing. Entries of -1 are skipped, and the first
        // occurrence of each index decides its place in the result.
        if (f == null || f.Ops == null) yield break;
        var seen = new HashSet<long>();
        for (int i = 0; i < f.Ops.Length; i += 3)
            if (f.Ops[i] >= 0 && seen.Add(f.Ops[i])) yield return (int)f.Ops[i];
    }
}
