/*
 * Tests the loopback OAuth callback receiver over real TCP connections, the check that the two
 * client registrations agree, the permission profiles with their scopes and vault keys, and
 * GoogleVault's owner and address rules.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Mail.Desktop.Tests;

public class GoogleTests
{
    /// <summary>
    /// Sends one raw HTTP request to the loopback port and reads until the server closes the
    /// connection, so the whole answer is returned.
    /// </summary>
    private static async Task<string> Call(int port, string query, string? host = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET /oauth2/callback?{query} HTTP/1.1\r\nHost: {host ?? "127.0.0.1:" + port}\r\n\r\n"));
        return await new StreamReader(stream).ReadToEndAsync();
    }

    private static async Task<string?> Receive(params string[] queries)
    {
        // Port 0 lets the system choose a free port, which is then read back and passed to
        // Receive.
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(4);
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Bounds the wait, so a receiver that never finishes fails the test instead of hanging it.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Receive starts before any callback is sent and is awaited only after all of them.
        var received = GoogleDesktopOAuth.Receive(listener, "expected-state", port, deadline.Token);
        var answers = new List<string>();
        foreach (var query in queries) answers.Add(await Call(port, query));
        // Every callback except the last must be refused with 400, and the last accepted with 200.
        foreach (var answer in answers[..^1]) Assert.StartsWith("HTTP/1.1 400 Bad Request", answer);
        Assert.StartsWith("HTTP/1.1 200 OK", answers[^1]);
        return await received;
    }

    /// <summary>
    /// The callback with the wrong state is refused and the next one accepted; the plus in its code
    /// decodes to a space.
    /// </summary>
    [Fact]
    public async Task ReceiveGivesTheCodeOfTheCallbackWithTheRightState() =>
        Assert.Equal("the code", await Receive("state=wrong-state&code=other", "code=the+code&state=expected-state"));

    /// <summary>
    /// A denied consent still ends the wait with a 200 answer, and the result is null.
    /// </summary>
    [Fact]
    public async Task ReceiveGivesNullWhenConsentIsDenied() =>
        Assert.Null(await Receive("state=expected-state&error=access_denied"));

    [Fact]
    public void ParseRegistrationRefusesDifferingClientIds()
    {
        // The two registration texts must name the same client id; differing ids fail with
        // google_configuration_required.
        const string id = "1234-abc.apps.googleusercontent.com", secret = "GOCSPX-abcdefghijklmnop";
        Assert.Equal((id, secret), GoogleDesktopOAuth.ParseRegistration($"{{\"client_id\":\"{id}\"}}", $"{{\"client_id\":\"{id}\",\"client_secret\":\"{secret}\"}}"));
        Assert.Equal("google_configuration_required", Assert.Throws<DesktopFailure>(() => GoogleDesktopOAuth.ParseRegistration(
            "{\"client_id\":\"99-abc.apps.googleusercontent.com\"}", $"{{\"client_id\":\"{id}\",\"client_secret\":\"{secret}\"}}")).Code);
    }

    [Fact]
    public void ProfilesAskForTheirScopesAndRefuseANarrowerGrant()
    {
        var calendar = GooglePermissionProfile.For("calendar");
        // The calendar profile needs the email and openid scopes besides its own, so a grant of
        // the calendar scope alone is refused.
        Assert.True(calendar.Granted("https://www.googleapis.com/auth/userinfo.email openid https://www.googleapis.com/auth/calendar"));
        Assert.False(calendar.Granted("https://www.googleapis.com/auth/calendar"));
        Assert.True(GooglePermissionProfile.For("mail").Granted(GoogleDesktopOAuth.Scope));
        // The mail profile keys its vault entry by address alone, while the contacts profile
        // prefixes its name.
        Assert.Equal(("a@b.de", "contacts:a@b.de"), (GooglePermissionProfile.For("mail").VaultKey("a@b.de"), GooglePermissionProfile.For("contacts").VaultKey("a@b.de")));
        Assert.Equal("invalid_google_purpose", Assert.Throws<DesktopFailure>(() => GooglePermissionProfile.For("drive")).Code);
    }

    [Fact]
    public void OwnerAndAddressRules()
    {
        Assert.Equal(Served.Owner, GoogleVault.Owner(Served.Owner));
        // Only the exact form of Served.Owner passes; an uppercase copy, one without hyphens, and
        // null are refused.
        foreach (var owner in new[] { Served.Owner.ToUpperInvariant(), Served.Owner.Replace("-", ""), null })
            Assert.Equal("google_owner_invalid", Assert.Throws<DesktopFailure>(() => GoogleVault.Owner(owner)).Code);
        // Addresses are trimmed and lowercased; the refused ones lack a part, have two at signs,
        // contain a space, are too long, or are null.
        Assert.Equal("max@example.de", GoogleVault.Address("  Max@Example.DE "));
        foreach (var address in new[] { "max", "@example.de", "max@", "a@b@c", "max mu@example.de", new string('a', 250) + "@b.de", null })
            Assert.Equal("google_address_invalid", Assert.Throws<DesktopFailure>(() => GoogleVault.Address(address)).Code);
    }
}
