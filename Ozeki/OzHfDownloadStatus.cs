/*
 * Internal result values for a download: OK, partial, or failed.
 */
namespace Ozeki;

internal enum OzHfDownloadStatus
{
    OK, PARTIAL, FAILED
}
