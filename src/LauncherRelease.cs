/// <summary>
/// Carries a release's version, download location, SHA-256 text and byte size as settable
/// properties.
/// </summary>
public sealed class LauncherRelease
{
    public string version { get; set; }
    public string url { get; set; }
    public string sha256 { get; set; }
    public long size { get; set; }
}
