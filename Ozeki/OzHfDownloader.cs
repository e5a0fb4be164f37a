/*
 * Runs one blocking download of a Hugging Face repository, or of a folder or single file inside
 * it. Download checks connectivity and the parameters, parses the URL, fetches the repository
 * listing, sizes every file and picks the requested ones. It then checks free disk space and hands
 * the details to the progress reporter, which may cancel or change the selection. The space check
 * is repeated on that selection before an OzHfDownloadManager does the transfer. Each failure path
 * shown returns false with a readable message in error.
 */
namespace Ozeki;

/// <summary>
/// Provides functionality to download HuggingFace repository and/or provided to the download method.
/// </summary>
public static class OzHfDownloader
{
    /// <summary>
    /// Downloads a repository from Huggingface and validates its contents.
    /// Supports downloading specific commits, partially downloading already downloaded files,
    /// and downloading files using multi-threaded/chunked downloading.
    /// It blocks the thread until the downloading is complete.
    /// </summary>
    /// <param name="downloadParams">The download parameters as a <see cref="OzHfDownloadParams"/> object.</param>
    /// <param name="error">A string to store any error messages.</param>
    /// <returns>True if the download is successful, false otherwise. If the method returns false, it populates the 'error' parameter with the reason of the failure.</returns>
    /// <param name="progress">A custom <see cref="IOzHfProgressReport"/> implementation to handle download events.</param>
    public static bool Download(OzHfDownloadParams downloadParams, out string error, IOzHfProgressReport? progress = null)
    {
        // Connectivity is tested before the parameters, so an offline machine reports this message
        // even when the parameters are also bad.
        if (!OzHfNetworkOperation.IsHuggingFaceReachable())
        {
            error = "Huggingface.co is unreachable. Please check your internet connection.";
            return false;
        }
            
        if (!ValidateDownloadParams(downloadParams, out error))
        {
            return false;
        }
        
        // A default reporter stands in when none is given, so the later calls on progress need no
        // null checks.
        progress ??= new OzHfProgressReport();
        var parser = new OzHfURLParser(downloadParams.DownloadUrl);

        if (!parser.IsValid)
        {
            error = $"Invalid Download Url: {downloadParams.DownloadUrl}";
            return false;
        }
        
        // The Hub API model endpoint is built from the hub base URL and the repository id parsed
        // out of the download URL.
        string queryRepoUrl = $"{OzHfNetworkOperation.HubUrl}api/models/{parser.Id}";
        
        if (!OzHfNetworkOperation.GetHuggingFaceRepo(queryRepoUrl, out OzHfHuggingFaceRepository repository, out error, downloadParams.AccessToken))
        {
            return false;
        }

        // Set before the manifests are listed; their OutputPath values are what the existing-file
        // scans below measure.
        repository.setOutputLocation(downloadParams.OutputLocation);
        
        // Get the repository's entire file tree
        // Then filter to the download params
        // And retrieve the content length along the way
        IEnumerable<OzHfDownloadManifest> downloadCandidates = repository
            .GetAllManifest()
            .AsParallel()
            .Select(x => new OzHfDownloadManifest(x.DownloadUrl, x.FileName, x.OutputPath, x.ChecksumUrl, OzHfNetworkOperation.GetContentLength(x.DownloadUrl, downloadParams.AccessToken)))
            .OrderBy(x => x.FileName);

        // A size of -1 on any single file aborts the whole download before anything is written.
        if (downloadCandidates.Any(x => x.Size == -1))
        {
            error = $"Can't access HuggingFace repo sizes";
            return false;
        }

        IEnumerable<OzHfDownloadManifest> requestedCandidates = downloadCandidates;
        
        if (!parser.IsRepository)
        {
            // Folder match first: the last path segment is dropped and the rest compared, so
            // "onnx/model.onnx" yields "onnx" and FilePath "onnx" selects the files directly in
            // that folder, not those in its subfolders.
            requestedCandidates = downloadCandidates
                .Where(x => string.Join('/', x.FileName.Split('/')[..^1]) == parser.FilePath)
                .ToList();
            if (!requestedCandidates.Any())
            {
                // If no folder matched, FilePath is taken as one exact file name.
                requestedCandidates = downloadCandidates
                    .Where(x => x.FileName == parser.FilePath)
                    .ToList();
            }
        }

        if (!requestedCandidates.Any())
        {
            error = $"Specified resource does not exist: {parser.FilePath}";
            return false;
        }

        long requestedDownloadSize = requestedCandidates
            .Sum(x => x.Size);

        int requestedDownloadCount = requestedCandidates
            .Count();
        
        long existingFileSize = 0;
        
        // Existing bytes are counted only when the repository's folder already exists under the
        // output location; they are credited back because those files take space already.
        if (Directory.Exists($"{downloadParams.OutputLocation}/{parser.Id}"))
        {
            foreach (var file in requestedCandidates
                         .Select(x => x.OutputPath)
                         .ToList())
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.Exists)
                {
                    existingFileSize += fileInfo.Length;
                }
            }
        }
        
        long outputLocationFreeSpace = new DriveInfo(Directory.GetDirectoryRoot(downloadParams.OutputLocation)).AvailableFreeSpace;
        // Example: 10 GB free, 8 GB requested, 3 GB already on disk gives 5 GB, which passes; with
        // 2 GB free the result is -3 GB and the message asks for 3 GB more.
        long effectiveFreeSpace = outputLocationFreeSpace - requestedDownloadSize + existingFileSize;
        if (effectiveFreeSpace < 0)
        {
            error = $"Not enough space at location: {downloadParams.OutputLocation}. Additional space of {OzHfDownloadDetails.FileSizeToString(-effectiveFreeSpace)} is required.";
            return false;
        }
        
        // The reporter sees both the whole repository and the requested subset and may return a
        // different selection; returning false cancels the download.
        if (!progress.AcceptDownloadDetails(new OzHfDownloadDetails(
                requestedDownloadCount,
                requestedDownloadSize,
                outputLocationFreeSpace,
                downloadCandidates,
                requestedCandidates, 
                existingFileSize
            ), out IEnumerable<OzHfDownloadManifest> filteredManifests))
        {
            error = "Download prompt denied.";
            return false;
        }

        // Any returned manifest that is not among the repository's candidates rejects the
        // selection, so a caller may choose beyond the requested subset but only from within this
        // repository.
        if (filteredManifests.Except(downloadCandidates).Any())
        {
            error = "Selected download manifests are invalid.";
            return false;
        }

        // Sizes and existing bytes are recomputed for the reporter's selection, since it may
        // differ from the set checked above; the drive's free space is not queried again.
        existingFileSize = 0;
        if (Directory.Exists($"{downloadParams.OutputLocation}/{parser.Id}"))
        {
            foreach (var file in filteredManifests
                         .Select(x => x.OutputPath)
                         .ToList())
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.Exists)
                {
                    existingFileSize += fileInfo.Length;
                }
            }
        }
        requestedDownloadSize = filteredManifests
            .Sum(x => x.Size);
        requestedDownloadCount = filteredManifests
            .Count();
        
        effectiveFreeSpace = outputLocationFreeSpace - requestedDownloadSize + existingFileSize;
        if (effectiveFreeSpace < 0)
        {
            error = $"Not enough space at location: {downloadParams.OutputLocation}. Additional space of {OzHfDownloadDetails.FileSizeToString(-effectiveFreeSpace)} is required.";
            return false;
        }

        var manager = new OzHfDownloadManager(
            filteredManifests,
            progress,
            downloadParams
        );
        
        // The manager's result and error are returned unchanged.
        return manager.Run(out error);
    }
        
    /// <summary>
    /// Checks run in order and the first failure sets error and returns false.
    /// </summary>
    private static bool ValidateDownloadParams(OzHfDownloadParams downloadParams, out string error)
    {
        // Set first so the out parameter holds an empty message when every check passes.
        error = "";
        // A null speed limit passes this pattern and means no limit; only a value of zero or less
        // fails.
        if (downloadParams is { MaxDownloadSpeedInBits: <= 0 })
        {
            error = $"Invalid DownloadSpeed: must be an integer greater than zero";
            return false;
        }
            
        if (downloadParams.NumberOfRetries <= 0)
        {
            error = $"Invalid NumberOfRetries: must be an integer greater than zero";
            return false;
        }
            
        if (downloadParams.ThreadNumber <= 0)
        { 
            error = $"Invalid ThreadNumber: must be an integer greater then zero";
            return false;
        }
                        
        // The token is verified only when one is given, and CheckAccessKey supplies the error text
        // on failure.
        if (downloadParams.AccessToken != null && !OzHfNetworkOperation.CheckAccessKey(downloadParams.AccessToken, out error))
        {
            return false;
        }

        try
        {
            // Creating the folder also serves as the path check; an existing folder is not an
            // error.
            Directory.CreateDirectory(downloadParams.OutputLocation);
        }
        catch (ArgumentException)
        {
            error = $"Invalid Output Path: Specified path not valid: {downloadParams.OutputLocation}";
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            error = $"Invalid Output Path: No permission to access {downloadParams.OutputLocation}";
            return false;
        }
        catch (Exception e)
        {
            error = $"Invalid Output Path: {e.Message}";
            return false;
        }

        return true;
    }
        
}
