// Stand-in for the Google.Apis.Drive.v3 package: only the members the engine calls, downloading a
// file's content over HTTP with the caller's access token.
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;

namespace Google.Apis.Drive.v3;

/// <summary>The Drive service, built from the usual client initializer.</summary>
public class DriveService
{
    private static readonly HttpClient _http = new();

    /// <summary>Creates the service; the initializer's credential supplies the access token.</summary>
    public DriveService(BaseClientService.Initializer initializer)
    {
        Files = new FilesResource(initializer.HttpClientInitializer as ITokenAccess, _http);
    }

    /// <summary>The files collection.</summary>
    public FilesResource Files { get; }
}

/// <summary>The files collection of the Drive API.</summary>
public class FilesResource
{
    private readonly ITokenAccess? _token;
    private readonly HttpClient _http;

    internal FilesResource(ITokenAccess? token, HttpClient http)
    {
        _token = token;
        _http = http;
    }

    /// <summary>A request for one file, by its id.</summary>
    public GetRequest Get(string fileId) => new(this, fileId);

    /// <summary>Downloads one file's content.</summary>
    public class GetRequest
    {
        private readonly FilesResource _owner;
        private readonly string _fileId;

        internal GetRequest(FilesResource owner, string fileId)
        {
            _owner = owner;
            _fileId = fileId;
        }

        /// <summary>Copies the file's content into <paramref name="stream"/>.</summary>
        public async Task DownloadAsync(Stream stream, CancellationToken cancellationToken)
        {
            var uri = $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(_fileId)}?alt=media";
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (_owner._token is not null)
            {
                var token = await _owner._token.GetAccessTokenForRequestAsync(uri, cancellationToken);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            using var response = await _owner._http.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            await response.Content.CopyToAsync(stream, cancellationToken);
        }
    }
}
