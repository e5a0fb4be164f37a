namespace Ozeki;

/// <summary>
/// The summary handed to AcceptDownloadDetails before a download starts. DownloadManifests holds
/// every file of the repository, SelectedManifests the ones the URL asked for.
/// </summary>
public record OzHfDownloadDetails(
    int numberOfFiles,
    long TotalDownload,
    long AvalaibleSpace,
    IEnumerable<OzHfDownloadManifest> DownloadManifests,
    IEnumerable<OzHfDownloadManifest> SelectedManifests,
    long AlreadyDownloadedSpace)
{
    /// <summary>
    /// Human-readable size in powers of 1024, such as "1.50 GB"; negative sizes keep their sign.
    /// </summary>
    public static string FileSizeToString(long bytes)
    {
        string[] suffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };
        decimal value = Math.Abs((decimal)bytes);
        int mag = 0;
        while (value >= 1024 && mag < suffixes.Length - 1)
        {
            value /= 1024;
            mag++;
        }
        string sign = bytes < 0 ? "-" : "";
        return mag == 0 ? $"{sign}{value} {suffixes[0]}" : $"{sign}{value:0.00} {suffixes[mag]}";
    }
}
