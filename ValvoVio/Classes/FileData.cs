namespace ValvoVio.Classes;

/// <summary>
/// An installer offered by the update server; the last number of Version is compared with the
/// program's own FilePrivatePart.
/// </summary>
internal class FileData
{
    public string? Version { get; set; }
    public int Enabled { get; set; }
    public string? FileName { get; set; }
    public string? Url { get; set; }
}
