/*
 * Turns a hub repository ID and a list of file paths into download manifests. The DTO classes map
 * a JSON repository listing by its id, siblings and rfilename fields. Each file gets a resolve URL
 * for its content, a raw URL used for the checksum and a local path under the base location and
 * repository ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ozeki
{
    internal class OzHfRepoDTO
    {
        [JsonPropertyName("id")]
        public required string Id { get; set; }

        [JsonPropertyName("siblings")]
        public required List<OzHfSiblingDTO> Siblings { get; set; }
    }
    internal class OzHfSiblingDTO
    {
        [JsonPropertyName("rfilename")]
        public required string Rfilename { get; set; }
    }
    internal class OzHfHuggingFaceRepository
    {
        private static readonly string BaseUrl = OzHfNetworkOperation.HubUrl;
        private string _id;
        private IEnumerable<string> _filesToDownload;
        private string _baseLocation = "C:/AIModels"; // Default value on Windows systems, change if needed
        internal OzHfHuggingFaceRepository(string id, IEnumerable<string> files)
        {
            _id = id;
            _filesToDownload = files;
        }

        internal void setOutputLocation(string location)
        {
            _baseLocation = location;
        }

        private OzHfDownloadManifest createManifest(string file)
        {
            // For ID "org/model" and file "a/b.bin", the URL is the hub URL followed by
            // "org/model/resolve/main/a/b.bin".
            string downloadUrl = BaseUrl + _id + "/resolve/main/" + file;
            string outputPath = _baseLocation + "/" + _id + "/" + file;
            string baseFullPath = Path.GetFullPath(_baseLocation + "/");
            string outputFullPath = Path.GetFullPath(outputPath);
            // Both paths are resolved first, so a file name whose ".." segments lead outside the
            // base location is rejected, as is one that resolves to the base itself.
            if (!outputFullPath.StartsWith(baseFullPath, StringComparison.Ordinal) || outputFullPath.Length == baseFullPath.Length)
            {
                throw new ArgumentException("Output path is outside of the output location: " + file);
            }
            string checksumUrl = BaseUrl + _id + "/raw/main/" + file;
            return new OzHfDownloadManifest(downloadUrl, file, outputPath, checksumUrl);
        }

        internal IEnumerable<OzHfDownloadManifest> GetAllManifest()
        {
            // The query is lazy: manifests are built on each enumeration, in no guaranteed order,
            // and any exception from createManifest surfaces only then.
            return _filesToDownload.AsParallel().Select(createManifest);
        }

    }
}
