namespace Ozeki;

/// <summary>
/// Represents the progress of a download operation with key details about the file being downloaded,
/// its current status, and IO performance metrics.
/// </summary>
/// <param name="Filename">The name of the file being downloaded</param>
/// <param name="Status">The current status of the download operation, see <see cref="OzHfDownloadProgressStatus"/></param>
/// <param name="Estimation">The current network speed estimation</param>
public record OzHfDownloadProgress(string Filename, OzHfDownloadProgressStatus Status, OzHfIOPerformanceEstimation? Estimation = null);
