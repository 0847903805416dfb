/*
 * Obtains and caches Google OAuth access tokens for a desktop app, using the authorization-code
 * flow with PKCE and a loopback redirect. Authorize takes a vault lock for the account and then
 * AuthorizeLocked does one of three things: it reuses a stored grant, refreshes it through
 * Exchange, or, when interactive, opens the browser. In the browser case it waits in Receive for
 * the callback on a temporary local port, exchanges the code, and checks the signed-in identity
 * before storing the grant. Revoke and ForgetOrganizer remove stored grants under the same kind of
 * lock, and ReadJson caps every response body that is read.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mail.Desktop;

internal sealed class GoogleDesktopOAuth
{
    internal const string Scope = "https://www.googleapis.com/auth/gmail.modify";
    private readonly HttpClient http;
    private readonly GoogleVault vault;
    private readonly string clientId;
    private readonly string clientSecret;
    private readonly Action<Uri> launch;
    /// <summary>
    /// Chosen from the purpose string; it supplies the vault key, the requested and accepted
    /// scopes, and decides which identity endpoint AuthorizeLocked checks.
    /// </summary>
    private readonly GooglePermissionProfile profile;

    /// <summary>
    /// An explicit client id is wrapped into two small JSON documents so that it passes the same
    /// validation as the embedded registration. A null secret serializes as JSON null, which Value
    /// turns into "", so the secret pattern rejects it.
    /// </summary>
    internal GoogleDesktopOAuth(string? client = null, HttpClient? transport = null, GoogleVault? storage = null, Action<Uri>? browser = null, string? secret = null, string purpose = "mail")
    {
        profile = GooglePermissionProfile.For(purpose);
        (clientId, clientSecret) = client is null ? ConfiguredClient() : ParseRegistration(JsonSerializer.Serialize(new { client_id = client }), JsonSerializer.Serialize(new { client_id = client, client_secret = secret }));
        // The default client follows no redirects, keeps no cookies and gives up after 30 seconds.
        http = transport ?? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
        vault = storage ?? new GoogleVault(null);
        // The default launcher hands the URL to the shell, which opens it in the system's default
        // handler.
        launch = browser ?? (url => Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }));
    }

    internal static (string ClientId, string ClientSecret) ParseRegistration(string publicJson, string privateJson)
    {
        try
        {
            // Both inputs are capped at 4096 characters before parsing; a null private document is
            // rejected here too.
            if (publicJson.Length > 4096 || privateJson is null || privateJson.Length > 4096) throw new DesktopFailure("google_configuration_required");
            using var publicDocument = JsonDocument.Parse(publicJson);
            using var privateDocument = JsonDocument.Parse(privateJson);
            // The id and secret come from the private document; the public one only has to carry
            // the same client_id.
            var id = Value(privateDocument.RootElement, "client_id");
            var secret = Value(privateDocument.RootElement, "client_secret");
            // For example, "123-abc.apps.googleusercontent.com" matches the id pattern, and the
            // secret must be "GOCSPX-" followed by 16 to 200 URL-safe characters.
            if (id != Value(publicDocument.RootElement, "client_id") || !Regex.IsMatch(id, "^[0-9]+-[a-zA-Z0-9_-]+\\.apps\\.googleusercontent\\.com$") || !Regex.IsMatch(secret, "^GOCSPX-[A-Za-z0-9_-]{16,200}$")) throw new DesktopFailure("google_configuration_required");
            return (id, secret);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException) { throw new DesktopFailure("google_configuration_required"); }
    }

    private static (string Id, string Secret) ConfiguredClient()
    {
        // Both resources must exist and be no longer than 4096 bytes, otherwise configuration is
        // reported missing.
        using var visible = Assembly.GetExecutingAssembly().GetManifestResourceStream("Mail.Desktop.google-desktop-client.json");
        using var hidden = Assembly.GetExecutingAssembly().GetManifestResourceStream("Mail.Desktop.google-desktop-registration.json");
        if (visible is null || hidden is null || visible.Length > 4096 || hidden.Length > 4096) throw new DesktopFailure("google_configuration_required");
        using var publicReader = new StreamReader(visible);
        using var privateReader = new StreamReader(hidden);
        return ParseRegistration(publicReader.ReadToEnd(), privateReader.ReadToEnd());
    }

    /// <summary>
    /// For example, 32 random bytes encode to 44 Base64 characters ending in one '='; trimming it
    /// leaves 43. 48 bytes give 64 characters with no padding.
    /// </summary>
    internal static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// This is the S256 PKCE challenge: the SHA-256 of the ASCII verifier, Base64url-encoded to 43
    /// characters.
    /// </summary>
    internal static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Missing or non-string properties come back as "", so callers compare against the empty
    /// string rather than null.
    /// </summary>
    private static string Value(JsonElement json, string name) =>
        json.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString()! : "";

    /// <summary>
    /// The lock is keyed by the profile's vault key, so concurrent calls for the same account run
    /// one after another; it is released when guard is disposed after AuthorizeLocked returns.
    /// </summary>
    internal async Task<string?> Authorize(string owner, string address, bool interactive, string? invalidToken)
    {
        GoogleVault.Owner(owner); address = GoogleVault.Address(address);
        await using var guard = await vault.Lock(owner, profile.VaultKey(address));
        return await AuthorizeLocked(owner, address, interactive, invalidToken);
    }

    private async Task<string?> AuthorizeLocked(string owner, string address, bool interactive, string? invalidToken)
    {
        GoogleVault.Owner(owner); address = GoogleVault.Address(address);
        string vaultKey = profile.VaultKey(address);
        var existing = vault.Read(owner, vaultKey); var grant = existing is null ? null : JsonSerializer.Deserialize<Grant>(existing);
        // A stored grant for another address or client, or one lacking the required scope, counts
        // as a storage failure rather than being overwritten.
        if (grant is not null && (grant.Address != address || grant.ClientId != clientId || !profile.Granted(grant.GrantedScope))) throw new DesktopFailure("google_storage_failed");
        // A cached token is reused only when it has more than 60 seconds left and is not the token
        // the caller reported as invalid. For example, Expires at now+90 returns it, while now+50
        // goes on to refresh.
        if (grant is not null && grant.Expires > DateTimeOffset.UtcNow.AddSeconds(60).ToUnixTimeSeconds() && grant.Access != invalidToken) return grant.Access;
        if (grant is not null)
        {
            // Only an invalid_grant refresh failure in interactive mode falls through to the
            // browser flow; every other failure propagates unchanged.
            try { grant = await Exchange(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = grant.Refresh }, address, grant); vault.Write(owner, vaultKey, JsonSerializer.Serialize(grant)); return grant.Access; }
            catch (DesktopFailure failure) when (failure.Code == "google_authorization_required" && interactive) { }
        }
        if (!interactive) throw new DesktopFailure("google_authorization_required");
        // One 140-second deadline covers waiting for the callback, the code exchange and the
        // identity check.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(140));
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48)); var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(4);
        int port = ((IPEndPoint)listener.LocalEndpoint).Port; var redirect = $"http://127.0.0.1:{port}/oauth2/callback";
        // access_type offline together with prompt consent asks for a refresh token, and
        // login_hint preselects the expected address.
        var query = new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["redirect_uri"] = redirect,
            ["response_type"] = "code",
            ["scope"] = profile.Requested,
            ["state"] = state,
            ["code_challenge"] = Challenge(verifier),
            ["code_challenge_method"] = "S256",
            ["access_type"] = "offline",
            ["prompt"] = "consent select_account",
            ["login_hint"] = address
        };
        launch(new Uri("https://accounts.google.com/o/oauth2/v2/auth?" + Form(query)));
        // Cancellation from the deadline surfaces as a timeout failure, and the listener is
        // stopped on every path out of the flow.
        try
        {
            var code = await Receive(listener, state, port, deadline.Token);
            // Null means the user denied access; nothing is stored in that case.
            if (code is null) return null;
            grant = await Exchange(new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirect, ["code_verifier"] = verifier }, address, null, deadline.Token);
            // The mail purpose checks the Gmail profile's emailAddress. Other purposes check the
            // userinfo email, and also require verified_email to be true and an id of 1 to 255
            // characters.
            using var profileRequest = new HttpRequestMessage(HttpMethod.Get, profile.Purpose == "mail" ? "https://gmail.googleapis.com/gmail/v1/users/me/profile" : "https://www.googleapis.com/oauth2/v2/userinfo");
            profileRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", grant.Access);
            using var profileResponse = await http.SendAsync(profileRequest, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (!profileResponse.IsSuccessStatusCode) throw new DesktopFailure("google_authorization_failed");
            using var identity = await ReadJson(profileResponse, deadline.Token);
            if (!string.Equals(Value(identity.RootElement, profile.Purpose == "mail" ? "emailAddress" : "email"), address, StringComparison.OrdinalIgnoreCase) || (profile.Purpose != "mail" && (!identity.RootElement.TryGetProperty("verified_email", out var verified) || verified.ValueKind != JsonValueKind.True || Value(identity.RootElement, "id").Length is < 1 or > 255))) throw new DesktopFailure("google_account_mismatch");
            // The grant is written only after the identity matches the requested address (compared
            // case-insensitively), so a token for another account is never cached.
            vault.Write(owner, vaultKey, JsonSerializer.Serialize(grant)); return grant.Access;
        }
        catch (OperationCanceledException) { throw new DesktopFailure("google_authorization_timeout"); }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Shared by the refresh and code exchanges. It adds the client credentials to the caller's
    /// dictionary and applies its own 30-second limit on top of the caller's token.
    /// </summary>
    private async Task<Grant> Exchange(Dictionary<string, string> body, string address, Grant? previous, CancellationToken cancel = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        body["client_id"] = clientId;
        body["client_secret"] = clientSecret;
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://oauth2.googleapis.com/token") { Content = new FormUrlEncodedContent(body) };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // The body is parsed before the status is checked so that an error code can be read from
        // it; a non-JSON body fails as google_response_invalid.
        using var json = await ReadJson(response, timeout.Token);
        var root = json.RootElement;
        if (!response.IsSuccessStatusCode) throw new DesktopFailure(Value(root, "error") == "invalid_grant" ? "google_authorization_required" : "google_authorization_failed");
        // Token responses may omit refresh_token or scope, for example on refresh; the previous
        // grant's values are then carried forward.
        var access = Value(root, "access_token"); var refresh = Value(root, "refresh_token"); var scope = Value(root, "scope"); if (refresh.Length == 0) refresh = previous?.Refresh ?? ""; if (scope.Length == 0) scope = previous?.GrantedScope ?? "";
        // Tokens must be 1 to 16384 characters, the type must be Bearer and the lifetime 1 to
        // 86400 seconds. For example, expires_in 3599 gives Expires = now + 3599 in Unix seconds.
        if (access.Length is < 1 or > 16384 || refresh.Length is < 1 or > 16384 || Value(root, "token_type") != "Bearer" || !profile.Granted(scope) || !root.TryGetProperty("expires_in", out var expiresProperty) || !expiresProperty.TryGetInt64(out var seconds) || seconds is < 1 or > 86400) throw new DesktopFailure("google_grant_incomplete");
        return new Grant(address, clientId, access, refresh, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds, scope);
    }

    /// <summary>
    /// Valid only for the mail purpose. It locks, reads and deletes under the normalized address
    /// itself as the vault key.
    /// </summary>
    internal async Task Revoke(string owner, string address)
    {
        if (profile.Purpose != "mail") throw new DesktopFailure("invalid_google_purpose");
        GoogleVault.Owner(owner); address = GoogleVault.Address(address);
        await using var guard = await vault.Lock(owner, address);
        var existing = vault.Read(owner, address); if (existing is null) return; var grant = JsonSerializer.Deserialize<Grant>(existing) ?? throw new DesktopFailure("google_storage_failed"); if (grant.ClientId != clientId || grant.Address != address) throw new DesktopFailure("google_storage_failed");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The refresh token is sent for revocation; no stored grant means there is nothing to do.
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://oauth2.googleapis.com/revoke") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = grant.Refresh }) };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (!response.IsSuccessStatusCode)
        {
            using var json = await ReadJson(response, timeout.Token);
            // Only non-success responses reach this check. A 400 carrying invalid_token is
            // accepted as already revoked, so the local grant is still deleted; any other failure
            // keeps it.
            if (response.StatusCode is not HttpStatusCode.OK and not HttpStatusCode.BadRequest || (response.StatusCode == HttpStatusCode.BadRequest && Value(json.RootElement, "error") != "invalid_token")) throw new DesktopFailure("google_revoke_failed");
        }
        vault.Delete(owner, address);
    }

    /// <summary>
    /// For non-mail purposes only, this deletes the local grant without contacting the server.
    /// </summary>
    internal async Task ForgetOrganizer(string owner, string address)
    {
        if (profile.Purpose == "mail") throw new DesktopFailure("invalid_google_purpose");
        GoogleVault.Owner(owner); address = GoogleVault.Address(address); string key = profile.VaultKey(address);
        await using var guard = await vault.Lock(owner, key);
        vault.Delete(owner, key);
    }

    /// <summary>
    /// Each key and value is percent-escaped separately and the pairs are joined with '&amp;'.
    /// </summary>
    private static string Form(Dictionary<string, string> values) => string.Join("&", values.Select(v => Uri.EscapeDataString(v.Key) + "=" + Uri.EscapeDataString(v.Value)));

    /// <summary>
    /// A declared length over 64 KiB is rejected up front. The same cap is enforced while
    /// streaming, for bodies whose Content-Length is absent or understated. Parsing allows nesting
    /// 12 levels deep.
    /// </summary>
    private static async Task<JsonDocument> ReadJson(HttpResponseMessage response, CancellationToken token)
    {
        if (response.Content.Headers.ContentLength > 64 * 1024) throw new DesktopFailure("google_response_invalid");
        await using var input = await response.Content.ReadAsStreamAsync(token);
        using var bytes = new MemoryStream();
        var buffer = new byte[4096]; int count;
        while ((count = await input.ReadAsync(buffer, token)) > 0)
        {
            if (bytes.Length + count > 64 * 1024) throw new DesktopFailure("google_response_invalid");
            await bytes.WriteAsync(buffer.AsMemory(0, count), token);
        }
        try { return JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 12 }); }
        catch (JsonException) { throw new DesktopFailure("google_response_invalid"); }
    }

    /// <summary>
    /// Accepts up to 12 connections. A malformed or stalled one is answered or dropped and the next
    /// is accepted, and after 12 the callback is reported invalid. Cancellation of the outer token
    /// propagates to the caller.
    /// </summary>
    internal static async Task<string?> Receive(TcpListener listener, string state, int port, CancellationToken token)
    {
        for (int attempts = 0; attempts < 12; attempts++)
        {
            using var client = await listener.AcceptTcpClientAsync(token);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each connection gets 3 seconds, and that timeout is swallowed only when the outer
            // token is still live.
            linked.CancelAfter(TimeSpan.FromSeconds(3));
            await using var stream = client.GetStream();
            try
            {
                var head = new List<byte>(); var one = new byte[1];
                // Reads one byte at a time, up to 12000 bytes, and stops at the first CRLFCRLF, so
                // no request body is consumed.
                while (head.Count < 12000)
                {
                    if (await stream.ReadAsync(one, linked.Token) == 0) break;
                    head.Add(one[0]);
                    if (head.Count >= 4 && head[^4] == 13 && head[^3] == 10 && head[^2] == 13 && head[^1] == 10) break;
                }
                var text = Encoding.ASCII.GetString(head.ToArray()); var lines = text.Split("\r\n");
                bool valid = lines.Length >= 3 && lines[0].StartsWith("GET /oauth2/callback?", StringComparison.Ordinal) && lines[0].EndsWith(" HTTP/1.1", StringComparison.Ordinal) && lines.Count(l => l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) == 1 && lines.Any(l => l.Equals($"Host: 127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase)) && text.EndsWith("\r\n\r\n", StringComparison.Ordinal);
                Dictionary<string, string>? parsed = null;
                if (valid)
                {
                    // For example, "GET /oauth2/callback?state=x&code=y HTTP/1.1" yields
                    // "state=x&code=y".
                    var rawQuery = lines[0]["GET /oauth2/callback?".Length..^" HTTP/1.1".Length];
                    parsed = [];
                    // A part without '=' or a repeated key invalidates the whole request; '+' is
                    // turned into a space before unescaping.
                    foreach (var part in rawQuery.Split('&')) { var pair = part.Split('=', 2); if (pair.Length != 2 || !parsed.TryAdd(Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair[1].Replace('+', ' ')))) { valid = false; break; } }
                    // State is checked for equal length and then compared in fixed time. The ^
                    // binds tighter than &&, so exactly one of code or error must be present.
                    valid = valid && parsed.TryGetValue("state", out var returnedState) && returnedState.Length == state.Length && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(returnedState), Encoding.UTF8.GetBytes(state)) && parsed.ContainsKey("code") ^ parsed.ContainsKey("error");
                }
                var body = valid ? "jaltarel - Mail: Du kannst dieses Fenster schließen und zur App zurückkehren." : "Ungültige Rückmeldung.";
                var bodyBytes = Encoding.UTF8.GetBytes(body);
                // A reply goes out before the outcome is acted on, so the browser gets a page for
                // both valid and invalid requests.
                var header = Encoding.ASCII.GetBytes($"HTTP/1.1 {(valid ? "200 OK" : "400 Bad Request")}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(header, linked.Token); await stream.WriteAsync(bodyBytes, linked.Token);
                if (!valid) continue;
                if (parsed!.TryGetValue("error", out var oauthError))
                {
                    // A denial returns null to the caller; any other OAuth error aborts the flow.
                    if (oauthError == "access_denied") return null;
                    throw new DesktopFailure("google_authorization_failed");
                }
                var returnedCode = parsed["code"];
                // The code must be 1 to 8192 characters long.
                if (returnedCode.Length is < 1 or > 8192) throw new DesktopFailure("google_response_invalid");
                return returnedCode;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        }
        throw new DesktopFailure("google_callback_invalid");
    }

    /// <summary>
    /// Serialized as JSON into the vault. Expires is in Unix seconds, and GrantedScope is the
    /// space-separated scope string returned by the token endpoint.
    /// </summary>
    private sealed record Grant(string Address, string ClientId, string Access, string Refresh, long Expires, string GrantedScope);
}
