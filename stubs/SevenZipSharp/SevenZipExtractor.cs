// Stand-in for the Squid-Box.SevenZipSharp package (not served here): the members DataService calls,
// handing on to SharpCompress, which reads 7z archives in managed code.
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace SevenZip;

public abstract class SevenZipBase
{
    /// <summary>
    /// SharpCompress needs no native 7-Zip library, so the path is only kept.
    /// </summary>
    public static string? LibraryPath { get; private set; }

    public static void SetLibraryPath(string libraryPath)
    {
        LibraryPath = libraryPath;
    }
}

public sealed class SevenZipExtractor : SevenZipBase, IDisposable
{
    private readonly IArchive _archive;

    public SevenZipExtractor(string archiveFullName)
    {
        _archive = SevenZipArchive.OpenArchive(archiveFullName, new ReaderOptions());
    }

    /// <summary>
    /// Extracts every file of the archive under directory, keeping its folders and overwriting
    /// files that are there.
    /// </summary>
    public Task ExtractArchiveAsync(string directory)
    {
        return Task.Run(() =>
        {
            Directory.CreateDirectory(directory);
            _archive.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
        });
    }

    public void Dispose()
    {
        _archive.Dispose();
    }
}
