using System;
using System.IO;
using System.Linq;

// Where the game may be installed.
internal static class Folder272
{
    // what a fresh setup folder may hold besides nothing: the launcher, its zip, our own log and pid file
    static readonly string[] SetupFiles = { "system", "TortaTor.exe", "TortaTor-Setup.zip", Path.Combine("system", "launcher272_log.txt"),
        Path.Combine("system", "launcher272.pid") };

    static bool V270Like(string d)
    {
        return File.Exists(Path.Combine(d, "TortaTor.exe")) && File.Exists(Path.Combine(d, "MapleStory.exe"));
    }

    /// <summary>null when the game may be installed in dir, else the reason for the player.
    /// suggestion: the TortaTor_V272 subfolder when a subfolder would do, else null.</summary>
    public static string Check(string dir, out string suggestion)
    {
        suggestion = null;
        try
        {
            if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathRooted(dir))
                return T2.M("กรุณาเลือกโฟลเดอร์แบบเต็ม (เช่น C:\\TortaTor_V272)", "Please choose a full folder path (e.g. C:\\TortaTor_V272)");
            var full = Path.GetFullPath(dir);
            if (full == Path.GetPathRoot(full))
                return T2.M("ห้ามติดตั้งที่รากของไดรฟ์ เลือกโฟลเดอร์ย่อย", "Not the root of a drive: choose a folder");
            full = full.TrimEnd('\\', '/');
            foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var p = Environment.GetFolderPath(pf).TrimEnd('\\', '/');
                if (p.Length > 0 && (full.Equals(p, StringComparison.OrdinalIgnoreCase) || full.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    return T2.M("ห้ามติดตั้งใน Program Files (Windows ไม่ให้เกมเขียนไฟล์ที่นั่น)", "Not in Program Files (Windows does not let the game write there)");
            }
            // the game and its anti-cheat do not start from a path with non-ASCII letters
            if (full.Any(c => c > 127))
                return T2.M("ชื่อโฟลเดอร์ต้องเป็นภาษาอังกฤษเท่านั้น", "The folder path must use English letters only");
            if (IsOurs(full)) return null;
            for (var d = full; !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
                if (V270Like(d))
                    return T2.M("นี่คือโฟลเดอร์เกม TortaTor v270 เลือกข้อ 2 เพื่ออัปเดตในที่เดิม หรือเลือกโฟลเดอร์ใหม่", "This is a TortaTor v270 game folder: pick 2 to update it in place, or choose a new folder");
            if (!Directory.Exists(full)) return null;
            if (File.Exists(Path.Combine(full, "MapleStory.exe")))
                return T2.M("โฟลเดอร์นี้มีเกมอื่นอยู่ (MapleStory.exe) ห้ามติดตั้งทับ", "This folder holds another game (MapleStory.exe): it is not overwritten");
            var other = Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(full.Length + 1))
                .Any(r => !SetupFiles.Contains(r, StringComparer.OrdinalIgnoreCase));
            if (!other) return null;
            suggestion = Path.Combine(full, "TortaTor_V272");
            return T2.M("โฟลเดอร์นี้มีไฟล์อื่นอยู่ จะติดตั้งในโฟลเดอร์ย่อย TortaTor_V272", "This folder is not empty: the game goes into its TortaTor_V272 subfolder");
        }
        catch (Exception ex) { return ex.Message; }
    }

    // Our install marker, written by Installer.Download and InPlace.Update.
    public static bool IsOurs(string dir)
    {
        try { return File.Exists(Path.Combine(dir, "system", "BraviNor.install")); }
        catch { return false; }
    }

    // A finished install: marker, game, data, and no download leftovers.
    public static bool LooksComplete(string dir)
    {
        try
        {
            var dl = Path.Combine(dir, "system", "dl272");
            return IsOurs(dir) && File.Exists(Path.Combine(dir, "MapleStory.exe")) && Directory.Exists(Path.Combine(dir, "Data"))
                && (!Directory.Exists(dl) || !Directory.EnumerateFileSystemEntries(dl).Any());
        }
        catch { return false; }
    }
}
