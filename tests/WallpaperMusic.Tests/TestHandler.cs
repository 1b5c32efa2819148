using System.Net;
using System.Net.Http;

namespace WallpaperMusic.Tests;

/// <summary>
/// Answers every request with what the test says, and remembers the requests.
/// </summary>
sealed class TestHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public static TestHandler Status(HttpStatusCode status) => new(_ => new HttpResponseMessage(status));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }
}
