using System.IO;

// One progress report of a check, seed, download or build.
internal sealed class Progress272
{
    public string Phase, Note;
    public long Done, Total;
    public double Speed;                   // bytes/s
    public int Files, FilesTotal;

    /// <summary>
    /// Seconds left at the current speed; 0 while the speed is unknown.
    /// </summary>
    public long Eta { get { return Speed > 0 ? (long)(System.Math.Max(0, Total - Done) / Speed) : 0; } }
}

// The disk is too full to go on: every download worker stops.
internal sealed class DiskFullException : IOException
{
    public DiskFullException(string message) : base(message) { }
}
