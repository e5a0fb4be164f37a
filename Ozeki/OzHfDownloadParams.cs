namespace Ozeki;

/// <summary>
/// All values can be changed with init after construction, and they are validated only when
/// Download is called.
/// </summary>
public class OzHfDownloadParams(
    // The URL where the file or repository is located.
    string downloadUrl,
    // An access token (aka password) used to access the resource. This parameter is optional.
    string? accessToken = null,
    // This controls the number of Download Threads (Aka Workers) spawned. This parameter is optional.
    int threadNumber = 5,
    // If this flag is set, the checksum is ignored. This parameter is optional.
    bool forceDownload = false,
    // The location where we want to save the file or repository. This parameter is optional.
    string outputLocation = @"C:\AIModels",
    // Number of tries for each chunk in a download Thread. This parameter is optional.
    int numberOfTries = 20,
    // The maximum of download speed (in bytes/s). This parameter is optional.
    long? maxDownloadSpeedInBits = null)
{
    public string DownloadUrl { get; init; } = downloadUrl;
    public string? AccessToken { get; init; } = accessToken;
    public int ThreadNumber { get; init; } = threadNumber;
    public bool ForceDownload { get; init; } = forceDownload;
    public string OutputLocation { get; init; } = outputLocation;
    public int NumberOfRetries { get; init; } = numberOfTries;
    /// <summary>
    /// Despite the name, the unit is bytes per second, as -s gives it; null means no limit.
    /// </summary>
    public long? MaxDownloadSpeedInBits { get; init; } = maxDownloadSpeedInBits;

    /// <summary>
    /// This overload repeats the defaults of the primary constructor, so both must be changed
    /// together.
    /// </summary>
    public OzHfDownloadParams(string downloadUrl) : 
        this(downloadUrl,  null, 5, false, @"C:\AIModels", 20, null) {}
}
