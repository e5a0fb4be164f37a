/*
 * Stages a per-file progress report can carry: wait, download, validate, OK.
 */
namespace Ozeki;

public enum OzHfDownloadProgressStatus
{
    Wait, Download, Validate, OK
}
