/*
 * Fetches one release file over HTTP and saves it to disk, for callers such as the update service.
 * It derives a query from product, channel and version, signs it with a SHA-256 hex digest, and
 * checks the target file name before any network request. The HTTP status code goes back to the
 * caller, who decides what counts as success. Network and file errors are not caught here and
 * propagate to the awaiting caller.
 */
using BelviLin.Services.Interfaces;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BelviLin.Services.Implementations;

public class DownloadService
{
    private const string _downloadBaseUrl = "https://downloads.example/fetch/";
    private readonly ILoggingService _loggingService = ServiceProvider.GetService<ILoggingService>();

    public async Task<HttpStatusCode> Download(string product, string channel, string fullVersion, string downloadExtension, string destinationFolder, string destinationFilename)
    {
        _loggingService.Log($"DOWNLOADING NEW UPDATE!");
        // Only the part before '+' is sent, so "1.5.0+abc" becomes "1.5.0"; the feature channel
        // always asks for "latest" instead.
        string version = fullVersion;
        if(fullVersion.Contains('+'))
        {
            version = fullVersion.Split('+')[0];
        }
        if (channel == "feature")
            version = "latest";

        // Create hash
        string code = $"ril-{product}-{channel}-{version}-{version}-lir";
        // SHA-256 of the UTF-8 text, rendered by BitConverter as uppercase hex pairs joined by
        // dashes; removing the dashes leaves 64 hex characters.
        string hash = string.IsNullOrEmpty(code) ? string.Empty : BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(code))).Replace("-", string.Empty);

        // Create url to file in cloud
        string downloadFileUrl = $"{_downloadBaseUrl}?product={product}&category={channel}&version={version}&downloadVersion={version}&download={downloadExtension}&code={hash}";

        // Specify the target filepath
        string targetFilename = destinationFilename + "." + downloadExtension;
        // Rejecting invalid file-name characters also rejects path separators, and "." or ".." are
        // refused, so Path.Combine stays inside destinationFolder; the request is answered with
        // BadRequest before any network call.
        if (targetFilename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || targetFilename is "." or "..")
        {
            _loggingService.Log("Download aborted, invalid target filename: " + targetFilename);
            return HttpStatusCode.BadRequest;
        }

        string targetFilepath = Path.Combine(
            destinationFolder,
            targetFilename);


        _loggingService.Log("FullVersion: " + fullVersion);
        _loggingService.Log("Version: " + version);
        _loggingService.Log("Code: " + code);
        _loggingService.Log("Hash: " + hash);
        _loggingService.Log("Url: " + downloadFileUrl);
        _loggingService.Log("TargetFilepath: " + targetFilepath);

        // Open file stream and copy read stream contents to the file stream.
        using HttpClient client = new();
        HttpResponseMessage response = await client.GetAsync(downloadFileUrl);
        var statusCode = response.StatusCode;

        // On a non-success status the body is logged as text and no file is created.
        if (!response.IsSuccessStatusCode)
        {
            _loggingService.Log($"Dowload Failed, StatusCode: {response.StatusCode}, Message: {await response.Content.ReadAsStringAsync()}");
            return statusCode;
        }

        _loggingService.Log("Dowload Success");
        await using Stream responseStream = await response.Content.ReadAsStreamAsync();
        // File.Create overwrites any existing file of the same name; the response body is streamed
        // into it without being buffered whole.
        await using FileStream fileStream = File.Create(targetFilepath);
        await responseStream.CopyToAsync(fileStream);

        return statusCode;
    }
}
