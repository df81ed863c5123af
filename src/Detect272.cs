/*
 * Finds candidate game folders on this machine and sorts them into TortaTor 270 installs or GMS
 * installs by the files each folder holds. Candidate paths come from running MapleStory and
 * TortaTor processes, this program's own folder, a saved setting, guessed folders on fixed drives
 * and the desktop, and Steam's registry values and library file. Each candidate list has trailing
 * backslashes trimmed, is deduplicated case-insensitively, and is then filtered through IsV270 or
 * IsGms. Those two tests reject any folder that Folder272.IsOurs accepts, and they turn any
 * exception into false. SeedMatchBytes measures how much of a feed a chosen folder already holds.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Detect272
{
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Returns the full image path of a process, or null if the process cannot be opened or its
    /// path cannot be queried. The variable n starts at the buffer capacity of 1024 characters. The
    /// handle is closed in finally, whichever way the query ends.
    /// </summary>
    public static string ProcPath(int pid)
    {
        var h = OpenProcess(0x1000, false, pid);
        if (h == IntPtr.Zero) return null;
        try { var sb = new StringBuilder(1024); int n = sb.Capacity; return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null; }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// Each matching Process is disposed after use. Processes whose path ProcPath cannot read are
    /// left out, so the list can be shorter than the number of running processes.
    /// </summary>
    public static List<string> ProcPaths(string name)
    {
        var r = new List<string>();
        foreach (var p in Process.GetProcessesByName(name))
            using (p) { var f = ProcPath(p.Id); if (f != null) r.Add(f); }
        return r;
    }

    /// <summary>
    /// Any one of these files, relative to the folder, counts as a v270 marker in IsV270 once
    /// TortaTor.exe is also present.
    /// </summary>
    static readonly string[] V270Marks = { "ac270.dll", "thai270.dll", "system\\patch_version.txt", "runtime.required.json", "AcBridge.on" };

    // A cached v270 client in a folder that is not ours marks an interrupted v270 patch.
    public static bool UpdateInProgress(string dir)
    {
        try { return File.Exists(Path.Combine(dir, "patch272cache", "v270_TortaTor.exe")) && !Folder272.IsOurs(dir); }
        catch { return false; }
    }

    // A folder carrying TortaTor 270 fingerprints that is not already ours.
    public static bool IsV270(string dir)
    {
        // TortaTor.exe plus at least one marker is required, unless an interrupted patch is
        // detected, which is enough by itself.
        try
        { return File.Exists(Path.Combine(dir, "MapleStory.exe")) && !Folder272.IsOurs(dir) && (UpdateInProgress(dir) || (File.Exists(Path.Combine(dir, "TortaTor.exe")) && V270Marks.Any(m => File.Exists(Path.Combine(dir, m))))); }
        catch { return false; }
    }

    // A folder a GMS .272 artifact may target.
    public static bool IsGms(string dir)
    {
        // Requiring TortaTor.exe to be absent keeps a folder from passing as both GMS and v270.
        try { return File.Exists(Path.Combine(dir, "MapleStory.exe")) && Directory.Exists(Path.Combine(dir, "Data")) && !File.Exists(Path.Combine(dir, "TortaTor.exe")) && !Folder272.IsOurs(dir); }
        catch { return false; }
    }

    public static List<string> V270Candidates()
    {
        var c = new List<string>();
        foreach (var proc in new[] { "MapleStory", "TortaTor" })
            foreach (var exe in ProcPaths(proc)) c.Add(Path.GetDirectoryName(exe));
        try { c.Add(Path.GetDirectoryName(Application.ExecutablePath)); } catch { }
        // Settings272.Get may add null here; the empty-string filter on the result removes it.
        c.Add(Settings272.Get("v270dir", null));
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            foreach (var t in new[] { "TortaTor", "TortaTor_Play", "Games\\TortaTor", "TortaTorClient", "Program Files\\TortaTor", "MapleStory_TortaTor" })
                c.Add(Path.Combine(d.RootDirectory.FullName, t));
        var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        c.Add(Path.Combine(desk, "TortaTor"));
        // TrimEnd makes C:\TortaTor\ and C:\TortaTor compare equal before the case-insensitive
        // Distinct, so each folder is checked by IsV270 only once.
        return c.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).Where(IsV270).ToList();
    }

    public static List<string> GmsCandidates()
    {
        var steam = new List<string>();
        foreach (var key in new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam" })
            try
            {
                // SteamPath is tried first and InstallPath only when SteamPath is absent. A
                // missing key or value gives null and skips this hive, and any exception is
                // swallowed so the other hive is still read.
                var p = (Registry.GetValue(key, "SteamPath", null) ?? Registry.GetValue(key, "InstallPath", null)) as string;
                if (p == null) continue;
                p = p.Replace('/', '\\');
                steam.Add(p);
                var vdf = Path.Combine(p, "steamapps\\libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (var line in File.ReadAllLines(vdf))
                    {
                        var t = line.Trim();
                        // For a line such as "path" "D:\\SteamLibrary", splitting on quotes gives
                        // five parts with the value at index 3. The doubled backslashes in the
                        // file are then halved, giving D:\SteamLibrary.
                        if (t.StartsWith("\"path\"")) { var v = t.Split('"'); if (v.Length >= 4) steam.Add(v[3].Replace("\\\\", "\\")); }
                    }
            }
            catch { }
        var c = new List<string>();
        // Every Steam root, including each library folder from the vdf file, contributes both a
        // common install folder and a depot content folder.
        foreach (var s in steam) { c.Add(Path.Combine(s, "steamapps\\common\\MapleStory")); c.Add(Path.Combine(s, "steamapps\\content\\app_216150\\depot_216151")); }
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            c.Add(Path.Combine(d.RootDirectory.FullName, "Nexon\\Library\\maplestory\\appdata"));
            c.Add(Path.Combine(d.RootDirectory.FullName, "Nexon\\MapleStory"));
            c.Add(Path.Combine(d.RootDirectory.FullName, "Program Files (x86)\\Steam\\steamapps\\common\\MapleStory"));
        }
        return c.Select(x => x.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).Where(IsGms).ToList();
    }

    // Bytes of a feed this seed folder already holds at the expected file sizes.
    public static long SeedMatchBytes(Feed feed, string seed)
    {
        long n = 0;
        foreach (var f in feed.Files)
            try
            {
                // Only existence and exact length are compared, not the hash, so a same-sized file
                // with different content still counts, and a path that throws is skipped. For
                // example, with feed files of 10 and 20 bytes where only the first exists locally
                // at 10 bytes, the result is 10.
                var local = new FileInfo(Path.Combine(seed, f.Path.Replace('/', '\\')));
                if (local.Exists && local.Length == f.Size) n += f.Size;
            }
            catch { }
        return n;
    }
}
