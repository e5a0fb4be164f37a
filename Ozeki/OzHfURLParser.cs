using System;
using System.Linq;

namespace Ozeki
{
    /// <summary>
    /// Accepts full https huggingface.co links or bare "owner/name[/...]" IDs. IsValid stays false
    /// for anything else.
    /// </summary>
    internal class OzHfURLParser
    {
        private bool _valid;
        private bool _repo;
        private string _id;
        private string _filepath;

        public OzHfURLParser(string rawUrl)
        {
            string[] urlSegments;
            bool hasProtocol = false;

            _valid = false;
            _repo = true;
            _id = "";
            _filepath = "";
            // Try parse the URL. A path such as "/org/repo/file" parses as a file: URI on Unix and
            // is an ID.
            if (Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri? url) && !url.IsFile)
            {
                // Only https links on huggingface.co are accepted. Other hosts leave IsValid
                // false.
                if (url.Host != "huggingface.co" || url.Scheme != "https")
                {
                    return;
                }
                urlSegments = url.AbsolutePath.Trim('/').Split('/');
                hasProtocol = true;
            }
            else // Try parse the ID
            {
                string rawId = rawUrl.Split('?')[0]; // Remove GET params if any
                urlSegments = rawId.Trim('/').Split('/');
            }
            // Something wrong with the url
            if (urlSegments.Length < 2)
            {
                return;
            }
            _id = urlSegments[0] + "/" + urlSegments[1];
            // "owner/name" or "owner/name/tree/main" means the whole repository. FilePath stays
            // empty and IsRepository stays true.
            if (urlSegments.Length == 2 || (urlSegments.Length == 4 && urlSegments[2] == "tree" && urlSegments[3] == "main")) // Repository
            {
                _filepath = "";
            }
            else // Specific file
            {
                // Needs at least one path segment after "main". For example,
                // "a/b/blob/main/x/y.bin" gives FilePath "x/y.bin". Only the main branch is
                // accepted.
                if (urlSegments.Length > 4 && (urlSegments[2] == "tree" || urlSegments[2] == "blob" || urlSegments[2] == "resolve") && urlSegments[3] == "main")
                {
                    _filepath = String.Join("/", urlSegments[4..]);
                    _repo = false;
                }
                else if (urlSegments.Length > 2 && !hasProtocol) // The segments are in the expected format without hf prefix ex.: bert-base-uncased/resolve/main/model.safetensors
                {
                    _filepath = String.Join("/", urlSegments[2..]);
                    _repo = false;
                }
                else // Any other form is invalid
                {
                    return;
                }

            }
            _valid = true;

        }

        public Boolean IsValid
        {
            get { return _valid; }
        }

        public String Id
        {
            get { return _id; }
        }

        public String FilePath
        {
            get { return _filepath; }
        }

        public bool IsRepository
        {
            get { return _repo; }
        }
    }
}
