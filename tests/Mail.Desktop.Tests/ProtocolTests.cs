/*
 * Tests the desktop request protocol: reading one line of input, the size limit per action, the
 * system time zone id, and the export stamp derived from the session cookie.
 */
using Xunit;

namespace Mail.Desktop.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Feeds the text as UTF-8 through a StreamReader, the form DesktopRequests.Read takes.
    /// </summary>
    private static Task<string?> Read(string input) => DesktopRequests.Read(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(input))));

    [Fact]
    public async Task ReadTakesOneLineAndRefusesEmptyOrOverlongInput()
    {
        // Only the first line is returned; empty input, and a line over the length limit, give
        // null.
        Assert.Equal("{\"action\":\"session-read\"}", await Read("{\"action\":\"session-read\"}\nrest"));
        Assert.Null(await Read(""));
        Assert.Null(await Read(new string(' ', 46_137_344 + 64 * 1024 + 1)));
    }

    [Fact]
    public void ValidateGivesEachActionItsLimit()
    {
        // Validate signals only by throwing, so these calls pass by returning; outbound-write
        // accepts 40,000,000 while export-save refuses 30,000,000, so the limits differ per
        // action.
        DesktopRequests.Validate("environment-timezone", 100);
        DesktopRequests.Validate("outbound-write", 40_000_000);
        Assert.Equal("desktop_request_invalid", Assert.Throws<DesktopFailure>(() => DesktopRequests.Validate(null, 10)).Code);
        Assert.Equal("desktop_request_too_large", Assert.Throws<DesktopFailure>(() => DesktopRequests.Validate("session-write", 2 * 1024 * 1024)).Code);
        Assert.Equal("desktop_request_too_large", Assert.Throws<DesktopFailure>(() => DesktopRequests.Validate("export-save", 30_000_000)).Code);
    }

    [Fact]
    public void TimeZoneIdIsAZoneTheSystemKnows() =>
        Assert.NotNull(TimeZoneInfo.FindSystemTimeZoneById(DesktopEnvironment.TimeZoneId()));

    [Fact]
    public void ExportStampFollowsTheSessionCookie()
    {
        var now = DateTimeOffset.UtcNow;
        // The stamp is 64 lowercase hex characters. It stays the same when the cookie expires
        // later, changes for another session, and is refused when the cookie has expired or is
        // missing, or the session is null.
        var stamp = OrganizerFileExport.Stamp(Served.Session("one"), now);
        Assert.Matches("^[a-f0-9]{64}$", stamp);
        Assert.Equal(stamp, OrganizerFileExport.Stamp(Served.Session("one", now.AddDays(1).ToString("O")), now));
        Assert.NotEqual(stamp, OrganizerFileExport.Stamp(Served.Session("two"), now));
        foreach (var changed in new[] { Served.Session("one", now.AddMinutes(-1).ToString("O")), "{\"cookies\":\"{}\"}", null! })
            Assert.Equal("export_session_changed", Assert.Throws<DesktopFailure>(() => OrganizerFileExport.Stamp(changed, now)).Code);
    }
}
