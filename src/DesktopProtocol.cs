using System.Text;

namespace Mail.Desktop;

/// <summary>
/// A failure whose code is written back to the app as it is; every other exception is reported as
/// desktop_operation_failed.
/// </summary>
internal sealed class DesktopFailure(string code) : Exception(code)
{
    internal string Code { get; } = code;
}

/// <summary>The one JSON line of a request that succeeded.</summary>
internal sealed record DesktopResponse<T>(T Result);

/// <summary>The one JSON line of a request that failed, carrying only its code.</summary>
internal sealed record DesktopError<T>(T Error);

internal static class DesktopRequests
{
    // Room for the action name, the other fields and the JSON punctuation around a payload.
    private const int Envelope = 64 * 1024;
    private const int Largest = 46_137_344 + Envelope;

    /// <summary>
    /// Reads up to the end of input or the first line break. An empty request, or one longer than
    /// any action takes, is null; reading stops as soon as that length is passed.
    /// </summary>
    internal static async Task<string?> Read(StreamReader input)
    {
        var request = new StringBuilder(); var buffer = new char[65536]; int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            var end = Array.IndexOf(buffer, '\n', 0, read);
            request.Append(buffer, 0, end < 0 ? read : end);
            if (request.Length > Largest) return null;
            if (end >= 0) break;
        }
        return request.Length == 0 ? null : request.ToString();
    }

    /// <summary>
    /// Outbound writes and exports carry their payload limit (see WriteOutbound and
    /// SaveOrganizerExport) plus envelope room; every other action fits in 1 MiB.
    /// </summary>
    internal static void Validate(string? action, int length)
    {
        if (action is null) throw new DesktopFailure("desktop_request_invalid");
        var limit = action switch
        {
            "outbound-write" or "outbound-cas" => Largest,
            "export-save" => 25_165_824 + Envelope,
            _ => 1024 * 1024
        };
        if (length > limit) throw new DesktopFailure("desktop_request_too_large");
    }
}

internal static class DesktopEnvironment
{
    /// <summary>
    /// The local zone's IANA id; Windows names its zones otherwise, so its id is converted.
    /// </summary>
    internal static string TimeZoneId()
    {
        var zone = TimeZoneInfo.Local;
        return !zone.HasIanaId && TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id;
    }
}
