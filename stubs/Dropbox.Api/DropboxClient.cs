// Stand-in for the Dropbox.Api package: only the members the engine calls, downloading a file's
// content over HTTP with the caller's access token.
using System.Net.Http.Headers;
using System.Text.Json;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    /// <summary>A Dropbox client for one user's access token.</summary>
    public class DropboxClient : IDisposable
    {
        private readonly HttpClient _http = new();

        /// <summary>Creates a client that authorises every call with the token.</summary>
        public DropboxClient(string oauth2AccessToken)
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauth2AccessToken);
            Files = new FilesUserRoutes(_http);
        }

        /// <summary>The files routes.</summary>
        public FilesUserRoutes Files { get; }

        /// <inheritdoc />
        public void Dispose() => _http.Dispose();
    }
}

namespace Dropbox.Api.Files
{
    /// <summary>Metadata of a downloaded file.</summary>
    public class FileMetadata
    {
    }

    /// <summary>The body of a download, read once.</summary>
    public interface IDownloadResponse<TResponse>
    {
        /// <summary>The downloaded bytes.</summary>
        Task<byte[]> GetContentAsByteArrayAsync();
    }

    /// <summary>The files routes of the Dropbox API.</summary>
    public class FilesUserRoutes
    {
        private readonly HttpClient _http;

        internal FilesUserRoutes(HttpClient http) => _http = http;

        /// <summary>Downloads the file at <paramref name="path"/>.</summary>
        public async Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://content.dropboxapi.com/2/files/download");
            request.Headers.Add("Dropbox-API-Arg", JsonSerializer.Serialize(new { path }));
            var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return new DownloadResponse(response);
        }

        private sealed class DownloadResponse(HttpResponseMessage response) : IDownloadResponse<FileMetadata>
        {
            public async Task<byte[]> GetContentAsByteArrayAsync()
            {
                using (response)
                    return await response.Content.ReadAsByteArrayAsync();
            }
        }
    }
}
