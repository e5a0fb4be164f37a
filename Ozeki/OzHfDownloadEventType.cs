/*
 * Kinds of download event a reporter receives: info, error, success.
 */
namespace Ozeki;

public enum OzHfDownloadEventType {INFO, ERROR, SUCCESS}
