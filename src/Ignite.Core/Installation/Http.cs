using System.Net.Http;

namespace Ignite.Core.Installation;

/// <summary>Shared <see cref="HttpClient"/> construction for the install and update paths.</summary>
public static class Http
{
    /// <summary>What Ignite identifies itself as when contacting a service.</summary>
    public const string UserAgent = "Ignite/1.0 (+https://updates.example)";

    /// <summary>
    /// The client takes ownership of the handler and disposes it with itself. With followRedirects
    /// false, 3xx responses come back to the caller unfollowed.
    /// </summary>
    public static HttpClient Create(TimeSpan timeout, bool followRedirects = true)
    {
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = followRedirects })
        {
            Timeout = timeout
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }
}
