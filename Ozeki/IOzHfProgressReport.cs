namespace Ozeki;

/// <summary>
/// This interface specifies how an IO operation (like huggingface file downloading) can relay its progress and status to its caller.
/// Implementing it and providing it for the operation enables the caller of the operation to control execution or acquire its status report.
/// </summary>
public interface IOzHfProgressReport
{
    /// <summary>
    /// Receives log-style messages, tagged with an OzHfDownloadEventType, during the download.
    /// </summary>
    void HandleEvent(OzHfDownloadEvent downloadEvent);
    void HandleProgress(OzHfDownloadProgress progress);
    /// <summary>
    /// Returning false cancels the download; the returned manifests must come from the candidate
    /// list in downloadDetails.
    /// </summary>
    bool AcceptDownloadDetails(OzHfDownloadDetails downloadDetails, out IEnumerable<OzHfDownloadManifest> filteredManifests);
}
