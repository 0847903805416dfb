/*
 * Fetches calendar reminder notices for a signed-in mail session over HTTPS. Each request rebuilds
 * the session cookie from the vault, and only does so if the session still matches the caller's
 * stamp. Get checks that stamp again after the body is read, caps the body at 2 MiB and returns
 * parsed JSON. Validate and Window both go through Get, and Window hands the root element to Parse
 * with its query bounds.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mail.Desktop;

internal sealed partial class CalendarNoticeApi : IDisposable
{
    private readonly HttpClient http; private readonly Func<string> readSession;
    /// <summary>
    /// Redirects and the handler's cookie store are off, so the only cookie sent is the one each
    /// request adds. When nothing is passed in, the constructor reads the session from
    /// SessionVault.
    /// </summary>
    internal CalendarNoticeApi(HttpMessageHandler? handler = null, Func<string>? readSession = null){ http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }){ Timeout = TimeSpan.FromSeconds(20) }; this.readSession = readSession ?? SessionVault.Read; }
    /// <summary>
    /// Recomputes the stamp from the stored session at the current time and compares it in fixed
    /// time. The session's "cookies" property is a JSON string that holds another JSON document, so
    /// it is parsed twice.
    /// </summary>
    private string Cookie(string stamp)
    {
        var fresh = readSession();
        var current = OrganizerFileExport.Stamp(fresh, DateTimeOffset.UtcNow);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(current), Encoding.ASCII.GetBytes(stamp))) throw new DesktopFailure("calendar_session_changed");
        using var document = JsonDocument.Parse(fresh);
        using var jar = JsonDocument.Parse(document.RootElement.GetProperty("cookies").GetString()!);
        return "__Host-jaltarel-mail-session=" + jar.RootElement.GetProperty("__Host-jaltarel-mail-session").GetProperty("value").GetString();
    }
    private async Task<JsonDocument> Get(string path, string stamp)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.calendar-notices.example" + path);
        request.Headers.Add("Cookie", Cookie(stamp));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // A 401 or 403 is reported as a session change, and any other non-success status is
        // reported as a fetch failure.
        if (!response.IsSuccessStatusCode) throw new DesktopFailure(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? "calendar_session_changed" : "calendar_notice_fetch_failed");
        // A declared length over 2,097,152 bytes is rejected before reading. The loop below
        // enforces the same cap when the length header is missing or wrong.
        if (response.Content.Headers.ContentLength is > 2_097_152) throw new DesktopFailure("calendar_notice_response_invalid");
        await using var input = await response.Content.ReadAsStreamAsync();
        using var output = new MemoryStream();
        var buffer = new byte[8192]; int read;
        while ((read = await input.ReadAsync(buffer)) != 0)
        {
            if (output.Length + read > 2_097_152) throw new DesktopFailure("calendar_notice_response_invalid");
            await output.WriteAsync(buffer.AsMemory(0, read));
        }
        // The session is checked again after the download, so a session swapped during the request
        // causes the result to be thrown away.
        Cookie(stamp);
        try { return JsonDocument.Parse(output.ToArray()); } catch (JsonException) { throw new DesktopFailure("calendar_notice_response_invalid"); }
    }
    internal async Task Validate(string owner, string stamp)
    { GoogleVault.Owner(owner); using var document = await Get("/api/auth/me", stamp); if (!document.RootElement.TryGetProperty("id", out var id) || id.GetString() != owner) throw new DesktopFailure("calendar_session_changed"); }
    /// <summary>
    /// Compares every field except Title, so two targets that differ only in title count as the
    /// same.
    /// </summary>
    internal static bool Same(CalendarDesktopTarget a, CalendarDesktopTarget b) => a.Resource == b.Resource && a.Item == b.Item && a.Key == b.Key && a.Occurrence == b.Occurrence && a.SourceRevision == b.SourceRevision && a.ReminderRevision == b.ReminderRevision && a.Start == b.Start && a.Due == b.Due && a.AllDay == b.AllDay && a.TimeZone == b.TimeZone;
    internal async Task<List<CalendarDesktopTarget>> Window(string stamp, DateTimeOffset from, DateTimeOffset to, string zone)
    {
        // The span must be positive and at most two days. For example, a span of 10:00Z to 12:00Z
        // passes, while a zero-length or three-day span fails.
        if (to <= from || to - from > TimeSpan.FromDays(2) || zone.Length is < 1 or > 128 || zone.Any(char.IsControl)) throw new DesktopFailure("calendar_notice_invalid"); var path="/api/suite/reminders?from="+Uri.EscapeDataString(from.ToString("O", System.Globalization.CultureInfo.InvariantCulture))+"&to="+Uri.EscapeDataString(to.ToString("O", System.Globalization.CultureInfo.InvariantCulture))+"&zone="+Uri.EscapeDataString(zone);
        using var document=await Get(path,stamp); return Parse(document.RootElement,from,to,zone);
    }
    public void Dispose() => http.Dispose();

    internal static DateTimeOffset Instant(JsonElement value)
    {
        var raw = value.GetString(); DateTimeOffset result;
        // The value must end in 'Z' or '+hh:mm'/'-hh:mm', so text without an offset is never read
        // as local time. It throws JsonException, which Get-style callers turn into an
        // invalid-response failure.
        if (raw == null || raw.Length > 64 || (!raw.EndsWith('Z') && !Regex.IsMatch(raw, "[+-]\\d{2}:\\d{2}$")) || !DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out result) || result.Year is < 1900 or > 2200) throw new JsonException();
        return result;
    }
}

/// <summary>
/// Title is optional and does not affect Same.
/// </summary>
internal sealed record CalendarDesktopTarget(string Resource, string Item, string Key, string Occurrence, long SourceRevision, long ReminderRevision, DateTimeOffset Start, DateTimeOffset Due, string TimeZone, bool AllDay, string? Title = null);
internal sealed record CalendarDesktopSeen(CalendarDesktopTarget Target, DateTimeOffset RetainUntil, string Epoch);
internal sealed record CalendarDesktopState(string Owner, string Stamp, string Epoch, bool Enabled, bool Preview, DateTimeOffset EnabledAt, DateTimeOffset LastScan, string Zone, List<CalendarDesktopSeen> Seen, string Issue = "", DateTimeOffset? Heartbeat = null);
