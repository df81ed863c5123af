using System;

// The launcher's texts: one language at a time, and byte counts for the logs.
internal static class T2
{
    /// <summary>
    /// "th" or "en"; set by Program272 and by the language button.
    /// </summary>
    public static string Lang = "th";

    // Only the text of the current language is shown, never both.
    public static string M(string th, string en) { return Lang == "th" ? th : en; }

    // The same scale as the headless progress lines: bytes / 1e9.
    public static string Gb(long bytes) { return String.Format("{0:0.00} GB", bytes / 1e9); }
}
