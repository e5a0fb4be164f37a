/*
 * Makes the hub requests that sit outside the file transfers: a reachability check, a HEAD for a
 * file's size, the repository listing and a token check. Each request is built in Send, and each
 * public method catches exceptions from its request and turns them into false, -1 or an error
 * string, so callers branch on the result instead. GetHuggingFaceRepo reads the listing JSON into
 * OzHfRepoDTO and keeps only the repository id and its sibling file names.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Ozeki;

/// <summary>
/// The requests made to the hub outside the file downloads. Every request goes through
/// OzHfHTTPClient and carries a Bearer token when one is given.
/// </summary>
internal static class OzHfNetworkOperation
{
    /// <summary>
    /// The hub's address, from the HF_ENDPOINT environment variable, always ending in "/".
    /// </summary>
    internal static readonly string HubUrl = (Environment.GetEnvironmentVariable("HF_ENDPOINT") is { Length: > 0 } endpoint ? endpoint : "https://huggingface.co").TrimEnd('/') + "/";

    /// <summary>
    /// The caller owns the returned response and must dispose it, as every caller here does with
    /// using.
    /// </summary>
    internal static HttpResponseMessage Send(HttpMethod method, string url, string? accessToken)
    {
        HttpRequestMessage request = new HttpRequestMessage(method, url);
        if (accessToken != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        return OzHfHTTPClient.Get().Send(request);
    }

    public static bool IsHuggingFaceReachable()
    {
        try
        {
            // Sent without a token, so a success status shows only that the hub answers, not that
            // any repository is open; any exception, such as a refused connection, counts as
            // unreachable.
            using var response = Send(HttpMethod.Get, HubUrl, null);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The Content-Length of a HEAD request, or -1 when it can't be had.
    /// </summary>
    public static long GetContentLength(string url, string? accessToken = null)
    {
        try
        {
            // HEAD brings only the headers, so the size is learned without transferring the body.
            using var response = Send(HttpMethod.Head, url, accessToken);
            if (!response.IsSuccessStatusCode)
            {
                return -1;
            }
            // ContentLength is null when the server sends no length; both that and a failure
            // status give -1, so a caller can't tell them apart.
            return response.Content.Headers.ContentLength ?? -1;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    public static bool GetHuggingFaceRepo(string url, out OzHfHuggingFaceRepository repository, out string error, string? accessToken)
    {
        // Assigned first so the out value is set on every failure path; callers must check the
        // return value before using it.
        repository = null!;
        // The id is the text after the last "api/models/", so ".../api/models/org/repo" gives
        // "org/repo". A url without that marker gives the whole url. It is worked out before the
        // request so that every error message can name it.
        string id = url.Split("api/models/")[^1];
        try
        {
            using var response = Send(HttpMethod.Get, url, accessToken);
            if (!response.IsSuccessStatusCode)
            {
                error = $"Repository not found or access denied: {id} ({(int)response.StatusCode})";
                return false;
            }
            // Malformed JSON throws and is reported by the catch below; Deserialize returns null
            // only for a JSON null.
            var dto = JsonSerializer.Deserialize<OzHfRepoDTO>(response.Content.ReadAsStream());
            if (dto == null)
            {
                error = $"Repository can't be read: {id}";
                return false;
            }
            repository = new OzHfHuggingFaceRepository(dto.Id, dto.Siblings.Select(x => x.Rfilename));
            error = "";
            return true;
        }
        catch (Exception e)
        {
            error = $"Repository can't be read: {id}: {e.Message}";
            return false;
        }
    }

    public static bool CheckAccessKey(string accessToken, out string error)
    {
        try
        {
            // A separate catch message keeps a network failure from being reported as a bad token.
            using var response = Send(HttpMethod.Get, HubUrl + "api/whoami-v2", accessToken);
            if (!response.IsSuccessStatusCode)
            {
                error = "Invalid access token: the hub refused it.";
                return false;
            }
            error = "";
            return true;
        }
        catch (Exception e)
        {
            error = $"Access token can't be checked: {e.Message}";
            return false;
        }
    }
}
