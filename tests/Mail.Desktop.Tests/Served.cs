/*
 * Test double for HttpMessageHandler that answers each request through a delegate and keeps every
 * request in arrival order. It also builds JSON responses and the stored session string. In that
 * session string the cookies field is itself JSON serialized into a string.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Mail.Desktop.Tests;

/// <summary>Answers each request with what the test serves, and keeps the requests it saw.</summary>
internal sealed class Served(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    internal List<HttpRequestMessage> Requests { get; } = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Recorded before answering, so the request list also holds requests whose answer throws.
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }

    /// <summary>
    /// Status defaults to 200. The body is serialized with System.Text.Json and sent as UTF-8
    /// application/json.
    /// </summary>
    internal static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    /// <summary>The stored session, as SessionVault.Read gives it.</summary>
    internal static string Session(string value, string? expires = null) => JsonSerializer.Serialize(new
    {
        cookies = JsonSerializer.Serialize(new Dictionary<string, object?> { ["__Host-jaltarel-mail-session"] = new { value, expires } })
    });

    /// <summary>
    /// Used both as the notes user id and as the id of the note that is due.
    /// </summary>
    internal const string Owner = "0f8fad5b-d9cb-469f-a165-70867728950e";
}
