/*
 * Downloads a set of hub files concurrently, one Parallel.ForEach iteration per manifest, with at
 * most the configured number of threads. Each iteration runs HandleDownload, which alternates
 * between two methods. CheckDownload classifies the local file by comparing its size with the
 * server's content length and, at equal size, its SHA-256 with the Git LFS pointer. Download
 * writes the whole file, or appends the rest through a Range request. All iterations share the
 * singleton HttpClient, one connection tester and an optional throttle share that each download
 * registers with and leaves. An error that escapes an iteration makes Run return false with a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ozeki
{
    internal class OzHfDownloadManager
    {
        IEnumerable<OzHfDownloadManifest> _manifests;
        private string? _accessKey;

        private IOzHfProgressReport _progressReport;
        private bool _force;
        private int _numberOfThreads;
        private int _numberOfRetries;
        /// <summary>
        /// Stays null when no speed limit was given; every use goes through ?., so unthrottled
        /// downloads never register with or leave a share.
        /// </summary>
        private OzHfThrottleShare? _throttleShare;
        private OzHfConnectionTester _connectionTester;

        public OzHfDownloadManager(IEnumerable<OzHfDownloadManifest> manifests, IOzHfProgressReport progressReport, OzHfDownloadParams downloadParams)
        {
            _manifests = manifests;
            _accessKey = downloadParams.AccessToken;
            _force = downloadParams.ForceDownload;
            _progressReport = progressReport;
            _numberOfThreads = downloadParams.ThreadNumber;
            _numberOfRetries = downloadParams.NumberOfRetries;
            // The retry count becomes the tester's maximum retries. Its waits start at 5 s and
            // double up to 300 s, so 3 retries wait 5, 10 and 20 s before the last check.
            _connectionTester = new OzHfConnectionTester(_numberOfRetries, _progressReport);
            if (downloadParams.MaxDownloadSpeedInBits.HasValue)
            {
                _throttleShare = new OzHfThrottleShare(downloadParams.MaxDownloadSpeedInBits.Value);
            }
        }

        internal bool Run(out string error)
        {
            // Per ParallelOptions, -1 means no limit on concurrent downloads.
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = _numberOfThreads };
            // Every file is reported as waiting before any download starts, so a progress view can
            // list all of them at once.
            foreach (OzHfDownloadManifest manifest in _manifests)
            {
                _progressReport.HandleProgress(new OzHfDownloadProgress(manifest.FileName, OzHfDownloadProgressStatus.Wait, null));
            }
            try
            {
                // Exceptions rethrown by HandleDownload reach the catch below wrapped in an
                // AggregateException. IsCompleted is true when every iteration ran to its end.
                var result = Parallel.ForEach(_manifests, parallelOptions, HandleDownload);
                error = "";
                return result.IsCompleted;
            }
            catch (AggregateException ex)
            {
                // A connection test that gave up in any iteration gets the connectivity message,
                // even if other iterations failed for other reasons.
                if (ex.InnerExceptions.Any(x => x is OzHfConnectionTestException))
                {
                    error = "HFDownloader interrupted: Huggingface.co unreachable. Please check your internet connection.";
                }
                else
                {
                    // InnerException is the first inner exception; the string concatenation
                    // includes its full text, stack trace included.
                    error = "HFDownloader interrupted: Unexpected error happened while downloading: " + ex.InnerException;
                }

            }
            catch (Exception ex)
            {
                error = "HFDownloader interrupted: Unexpected error happened: " + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Compares the SHA-256 of the local file with the oid from the pointer file at
        /// checksumpath. Returns NO_CHECKSUM when that request is not 200 or the body does not
        /// start with the LFS pointer's version line, so files without a pointer count as valid.
        /// </summary>
        private OzHfChecksumState ValidateFileChecksum(OzHfDownloadManifest manifest, string checksumpath)
        {
            OzHfIOPerformanceEstimator estimator;
            using (SHA256 sha256Hash = SHA256.Create())
            {
                FileInfo originalLFSFileInfo = new FileInfo(manifest.OutputPath);
                // The local size is the total for the validation progress estimate.
                long originalLFSFileSize = originalLFSFileInfo.Length;
                HttpResponseMessage response = OzHfNetworkOperation.Send(HttpMethod.Get, checksumpath, _accessKey);
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    return OzHfChecksumState.NO_CHECKSUM;
                }
                string stringResponse = response.Content.ReadAsStringAsync().Result;
                if (!stringResponse.StartsWith("version https://git-lfs.github.com/spec/"))
                {
                    return OzHfChecksumState.NO_CHECKSUM;
                }
                // FileShare.None keeps any other handle from opening the file while it is hashed.
                using (FileStream fs = new System.IO.FileStream(manifest.OutputPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None))
                {
                    OzHfProgressStream progressStream = new OzHfProgressStream(fs);
                    estimator = new OzHfIOPerformanceEstimator(originalLFSFileSize);

                    // ComputeHash reads through progressStream, so each read reports Validate
                    // progress with the bytes hashed so far.
                    progressStream.UpdateProgress += (a, x) =>
                    {
                        OzHfIOPerformanceEstimation etaEstimation = estimator.CalculateEstimation(x.BytesRead);
                        _progressReport.HandleProgress(new OzHfDownloadProgress(manifest.FileName, OzHfDownloadProgressStatus.Validate, etaEstimation));
                    };


                    // A pointer's second line has the form "oid sha256:<hex>"; dropping the prefix
                    // leaves the hex digest to compare.
                    string checksumHash = stringResponse.Split("\n")[1].Substring("oid sha256:".Length);

                    byte[] hashBytes = sha256Hash.ComputeHash(progressStream);
                    progressStream.Close();
                    fs.Close();
                    // Each byte becomes two lowercase hex digits, so the 32-byte hash yields 64
                    // characters. The comparison below is ordinal and case-sensitive.
                    StringBuilder hashString = new StringBuilder();
                    for (int i = 0; i < hashBytes.Length; i++)
                    {
                        hashString.Append(hashBytes[i].ToString("x2"));
                    }
                    if (hashString.ToString() == checksumHash)
                    {
                        return OzHfChecksumState.VALID;
                    }
                    return OzHfChecksumState.INVALID;
                }
            }
        }

        /// <summary>
        /// Loops until CheckDownload reports OK. A network error that persists through all retries
        /// ends the loop, because TestConnection throws, and so does a file request that the hub
        /// refuses. That exception is rethrown to Parallel.ForEach.
        /// </summary>
        private void HandleDownload(OzHfDownloadManifest manifest)
        {
            try
            {
                // With force, an existing file is removed first, so CheckDownload reports FAILED
                // and a full download follows.
                if (_force && File.Exists(manifest.OutputPath))
                {
                    File.Delete(manifest.OutputPath);
                }
                OzHfDownloadStatus status;
                try
                {
                    status = CheckDownload(manifest);
                }
                catch (Exception ex)
                {
                    // A check that fails here is handled as in the loop below, so the file is
                    // downloaded again instead of ending the whole run.
                    _progressReport.HandleEvent(OzHfDownloadEvent.Error("Error while checking " + manifest.FileName + ": " + ex.Message));
                    status = OzHfDownloadStatus.FAILED;
                }
                if (status == OzHfDownloadStatus.OK && !_force)
                {
                    _progressReport.HandleEvent(OzHfDownloadEvent.Success("File already downloaded: " + manifest.FileName));
                    // An already complete file is reported at 100% with zero speed and no
                    // remaining time.
                    _progressReport.HandleProgress(new OzHfDownloadProgress(manifest.FileName, OzHfDownloadProgressStatus.OK, new OzHfIOPerformanceEstimation(100, 0, TimeSpan.Zero)));
                    return;
                }

                // Each pass acts on the current status, then re-checks the file to pick the next
                // action.
                while (status != OzHfDownloadStatus.OK)
                {
                    try
                    {
                        if (status == OzHfDownloadStatus.FAILED)
                        {
                            status = OzHfDownloadStatus.PARTIAL;
                            Download(manifest);
                        }
                        else if (status == OzHfDownloadStatus.PARTIAL)
                        {
                            _progressReport.HandleEvent(OzHfDownloadEvent.Info("Resuming download: " + manifest.FileName));
                            // Resuming asks the server only for the bytes after the current file
                            // length.
                            Download(manifest, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The file is unregistered from the shared throttle before deciding how to
                        // handle the failure.
                        _throttleShare?.Leave(manifest.FileName);
                        // When the hub is unreachable, TestConnection blocks while it retries with
                        // growing waits. It throws OzHfConnectionTestException if the hub stays
                        // unreachable, which the outer catch rethrows to Parallel.ForEach;
                        // otherwise the loop continues.
                        if (!OzHfNetworkOperation.IsHuggingFaceReachable())
                        {
                            _progressReport.HandleEvent(OzHfDownloadEvent.Error("Network error while downloading: " + manifest.FileName));
                            _connectionTester.TestConnection();
                        }
                        else if (ex is HttpRequestException { StatusCode: not null })
                        {
                            // The hub answered and refused the file, so asking again would get the
                            // same answer: the error ends the download.
                            throw;
                        }
                        else
                        {
                            // Other failures, such as a stalled read or an I/O error, are only
                            // reported; the re-check below decides whether to resume or restart.
                            _progressReport.HandleEvent(OzHfDownloadEvent.Error("Error while downloading  " + manifest.FileName + ": " + ex.Message));
                        }
                    }
                    try
                    {
                        // PARTIAL resumes on the next pass, FAILED restarts from scratch, and OK
                        // ends the loop.
                        status = CheckDownload(manifest);
                        if (status == OzHfDownloadStatus.FAILED)
                        {
                            _progressReport.HandleEvent(OzHfDownloadEvent.Error("Download failed, restarting: " + manifest.FileName));
                            // A file larger than the server's copy, or one with a wrong hash, is
                            // removed so the next pass creates it anew. File.Delete does nothing
                            // when the file is absent.
                            File.Delete(manifest.OutputPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        _progressReport.HandleEvent(OzHfDownloadEvent.Error("Error while checking " + manifest.FileName + ": " + ex.Message));
                        status = OzHfDownloadStatus.FAILED;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is reported and the file leaves the throttle share. The rethrow lets
                // Parallel.ForEach collect the error, which Run turns into its error message.
                _progressReport.HandleEvent(OzHfDownloadEvent.Error(ex.Message));
                _throttleShare?.Leave(manifest.FileName);
                throw;
            }

            // Reached only after the loop has seen OK.
            _progressReport.HandleEvent(OzHfDownloadEvent.Success(manifest.FileName + " finished."));
            _progressReport.HandleProgress(new OzHfDownloadProgress(manifest.FileName, OzHfDownloadProgressStatus.OK, null));
            _throttleShare?.Leave(manifest.FileName);
        }

        /// <summary>
        /// Classifies the local file against the server. A missing file is FAILED, and a smaller
        /// one is PARTIAL. A larger one is FAILED. At equal size, the checksum decides, and a
        /// missing pointer counts as OK. With a server size of 1000, 400 local bytes give PARTIAL
        /// and 1200 give FAILED.
        /// </summary>
        private OzHfDownloadStatus CheckDownload(OzHfDownloadManifest manifest)
        {
            FileInfo fileInfo = new FileInfo(manifest.OutputPath);
            // Directory is null only for a root path, which cannot be a file target.
            if (fileInfo.Directory == null)
            {
                return OzHfDownloadStatus.FAILED;
            }
            if (!fileInfo.Directory.Exists)
            {
                // Missing folders are created here, so the FileStream in Download can create the
                // file.
                fileInfo.Directory.Create();
            }
            if (!fileInfo.Exists)
            {
                return OzHfDownloadStatus.FAILED;
            }
            // This makes a network request, so its exceptions reach the try blocks around each
            // CheckDownload call.
            long HTTPSize = OzHfNetworkOperation.GetContentLength(manifest.DownloadUrl, _accessKey);
            long FSSize = fileInfo.Length;
            if (FSSize < HTTPSize)
            {
                return OzHfDownloadStatus.PARTIAL;
            }
            else if (FSSize > HTTPSize) // File corrupt, delete and redownload
            {
                return OzHfDownloadStatus.FAILED;
            }
            OzHfChecksumState checksumValid = ValidateFileChecksum(manifest, manifest.ChecksumUrl); // same file size but unknown integity
            if (checksumValid == OzHfChecksumState.VALID || checksumValid == OzHfChecksumState.NO_CHECKSUM)
            {
                return OzHfDownloadStatus.OK;
            }
            return OzHfDownloadStatus.FAILED;
        }

        /// <summary>
        /// Streams the response body into the output file. A partial download appends from the
        /// current length.
        /// </summary>
        private void Download(OzHfDownloadManifest manifest, bool partial = false)
        {
            string downloadUrl = manifest.DownloadUrl;
            string outputPath = manifest.OutputPath;
            HttpClient httpClient = OzHfHTTPClient.Get();
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);

            if (_accessKey != null)
            {
                // A bearer token is sent only when an access key was given.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessKey);
            }
            long fileStart = 0;
            if (partial)
            {
                fileStart = new FileInfo(outputPath).Length;
                // An open-ended range asks for the rest of the file: with 400 bytes on disk this
                // sends "bytes=400-".
                request.Headers.Range = new RangeHeaderValue(fileStart, null);

            }
            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed rather
                // than buffered in memory.
                response = httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result;
            }
            catch (Exception ex)
            {
                _progressReport.HandleEvent(OzHfDownloadEvent.Error(ex.Message));
                // Request errors are rethrown, so HandleDownload's catch tests the connection
                // before the caller's CheckDownload decides whether to retry.
                throw;

            }
            // EnsureSuccessStatusCode throws an HttpRequestException carrying the status code.
            // HandleDownload matches that status code to stop retrying a refused file.
            if (!response.IsSuccessStatusCode)
            {
                string resString = response.Content.ReadAsStringAsync().Result;
                Console.WriteLine(response.StatusCode);
                response.EnsureSuccessStatusCode();
            }
            using (var contentStream = response.Content.ReadAsStreamAsync().Result)
            {

                // Reads pass through the throttled stream, whose MaxBytesPerSecond the share can
                // change through the callback registered below.
                using var throttleStream = new OzHfThrottledStream(contentStream);
                _throttleShare?.Register((long maxBytesPerSec) =>
                {
                    throttleStream.MaxBytesPerSecond = maxBytesPerSec;
                }, manifest.FileName);
                byte[] buffer = new byte[32768];
                // Append keeps the bytes already on disk for a resume; Create truncates for a
                // fresh download.
                FileMode fileMode = partial ? System.IO.FileMode.Append : System.IO.FileMode.Create;
                using (BufferedStream outputFileStream = new BufferedStream(new FileStream(outputPath, fileMode, FileAccess.Write, FileShare.Read), 32768))
                {
                    int bytesRead = 0;
                    // Starting at fileStart makes the percentages include bytes already on disk,
                    // out of the manifest's total size.
                    OzHfIOPerformanceEstimator estimator = new OzHfIOPerformanceEstimator(manifest.Size, fileStart);
                    bool success = false;
                    // The stopwatch restarts before every read, so it measures how long the
                    // current read has taken; the watchdog below checks it.
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    string error = "";
                    // Reading runs on its own thread so this thread can detect a stalled read.
                    Thread downloadThread = new Thread(() =>
                    {
                        try
                        {
                            do
                            {
                                sw.Restart();
                                bytesRead = throttleStream.Read(buffer, 0, buffer.Length);
                                OzHfIOPerformanceEstimation etaEstimation = estimator.CalculateEstimation(bytesRead);
                                outputFileStream.Write(buffer, 0, bytesRead);
                                OzHfDownloadProgress progress = new OzHfDownloadProgress(manifest.FileName, OzHfDownloadProgressStatus.Download, etaEstimation);
                                _progressReport.HandleProgress(progress);
                                // The loop ends on a zero-byte read, which writes nothing and
                                // reports the final progress.
                                success = true;
                            }
                            while (bytesRead > 0);
                        }
                        catch (Exception ex)
                        {
                            // The exception is kept in error and resurfaces on this thread after
                            // the join.
                            success = false;
                            error = ex.Message;
                        }
                    });
                    downloadThread.Start();
                    // Polls every 100 ms; a single read lasting over 10 s aborts the attempt. The
                    // resulting exception is caught in HandleDownload, which re-checks the file
                    // and retries.
                    while (downloadThread.IsAlive)
                    {
                        Thread.Sleep(100);
                        if (sw.ElapsedMilliseconds > 10000)
                        {
                            downloadThread.Interrupt();
                            _throttleShare?.Leave(manifest.FileName);
                            throw new Exception("Download process doesn't responded for too long.");
                        }
                    }
                    _throttleShare?.Leave(manifest.FileName);
                    downloadThread.Join();
                    // A failure on the reading thread becomes an exception here, which
                    // HandleDownload's catch handles like any other download error.
                    if (!success)
                    {
                        throw new Exception("Download process wasn't successful: " + error);
                    }
                }
            }
        }
    }
}
