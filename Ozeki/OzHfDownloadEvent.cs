namespace Ozeki;

/// <summary>
/// A log-style message passed to HandleEvent, stamped with the time it was made.
/// </summary>
public class OzHfDownloadEvent
{
    public OzHfDownloadEventType EventType { get; }
    public string Message { get; }
    public DateTime At { get; } = DateTime.Now;

    public OzHfDownloadEvent(OzHfDownloadEventType eventType, string message)
    {
        EventType = eventType;
        Message = message;
    }

    public static OzHfDownloadEvent Info(string message) => new(OzHfDownloadEventType.INFO, message);
    public static OzHfDownloadEvent Error(string message) => new(OzHfDownloadEventType.ERROR, message);
    public static OzHfDownloadEvent Success(string message) => new(OzHfDownloadEventType.SUCCESS, message);
}
