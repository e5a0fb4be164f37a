/*
 * Three internal states for a file's checksum: valid, invalid, or none.
 */
namespace Ozeki;

internal enum OzHfChecksumState
{
    VALID, INVALID, NO_CHECKSUM
}
