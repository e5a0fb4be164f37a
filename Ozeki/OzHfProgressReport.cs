namespace Ozeki;

/// <summary>
/// The reporter used when the caller gives none: it ignores events and progress and accepts the
/// download as it was asked for.
/// </summary>
internal class OzHfProgressReport : IOzHfProgressReport
{
    public void HandleEvent(OzHfDownloadEvent downloadEvent)
    {
    }

    public void HandleProgress(OzHfDownloadProgress progress)
    {
    }

    public bool AcceptDownloadDetails(OzHfDownloadDetails downloadDetails, out IEnumerable<OzHfDownloadManifest> filteredManifests)
    {
        filteredManifests = downloadDetails.SelectedManifests;
        return true;
    }
}
