namespace Ozeki;

/// <summary>
/// One file of a repository: where it is fetched from, where it is saved, where its hash pointer
/// is, and its size in bytes. Manifests compare by value.
/// </summary>
public record OzHfDownloadManifest(string DownloadUrl, string FileName, string OutputPath, string ChecksumUrl, long Size = 0);
