/*
 * Tests for the desktop reminder, notes and calendar notice code. Each API runs over the Served
 * handler, which records the requests it receives and answers with scripted JSON. The tests cover
 * fetching a calendar reminder window with the stored session cookie and refusing a changed
 * session or a bad answer. They also check activation link round trips, reading the notes board,
 * validating the notes user, and the time window for notes notices. Failures are matched by their
 * DesktopFailure code.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Mail.Desktop.Tests;

public class ReminderTests
{
    /// <summary>
    /// Fixed start instant, 09:00 UTC. Window requests ask for From to From plus 10 minutes.
    /// </summary>
    private static readonly DateTimeOffset From = new(2026, 12, 13, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A 64-character key that Window accepts. The shorter key "ABC" below is refused.
    /// </summary>
    private static readonly string Key = new('a', 64);

    /// <summary>
    /// One served reminder. Its start is 15 minutes after its due time.
    /// </summary>
    private static object Reminder(DateTimeOffset due, string key) => new
    {
        resource = "calendar-1", item = "event-1", key, occurrence = "20261213T100000Z", sourceRevision = 3, reminderRevision = 1,
        start = due.AddMinutes(15).ToString("O"), due = due.ToString("O"), timeZone = "Europe/Berlin", allDay = false, title = (string?)null
    };

    /// <summary>
    /// Calls Window with the scripted answer and expects it to throw. Without a session argument
    /// the reader returns the same "cookie" session on every call, matching the stamp.
    /// </summary>
    private static async Task<DesktopFailure> Fails(Func<HttpRequestMessage, HttpResponseMessage> answer, Func<string>? session = null)
    {
        using var api = new CalendarNoticeApi(new Served(answer), session ?? (() => Served.Session("cookie")));
        var stamp = OrganizerFileExport.Stamp(Served.Session("cookie"), DateTimeOffset.UtcNow);
        return await Assert.ThrowsAsync<DesktopFailure>(() => api.Window(stamp, From, From.AddMinutes(10), "Europe/Berlin"));
    }

    [Fact]
    public async Task WindowReadsTheServedRemindersWithTheSessionCookie()
    {
        // Serves one reminder due at From plus 5 minutes, which is inside the 10-minute window.
        var served = new Served(_ => Served.Json(new { reminders = new[] { Reminder(From.AddMinutes(5), Key) } }));
        using var api = new CalendarNoticeApi(served, () => Served.Session("cookie"));
        var targets = await api.Window(OrganizerFileExport.Stamp(Served.Session("cookie"), DateTimeOffset.UtcNow), From, From.AddMinutes(10), "Europe/Berlin");
        var target = Assert.Single(targets);
        Assert.Equal((Key, From.AddMinutes(5), "event-1", (string?)null), (target.Key, target.Due, target.Item, target.Title));
        // The stored session becomes a single Cookie header of the form name=value.
        Assert.Equal("__Host-jaltarel-mail-session=cookie", Assert.Single(served.Requests).Headers.GetValues("Cookie").Single());
        // The time zone travels in the query, URL-escaped, so "/" becomes %2F.
        Assert.Contains("zone=Europe%2FBerlin", served.Requests[0].RequestUri!.Query);
    }

    [Fact]
    public async Task WindowRefusesAChangedSessionAndAMalformedAnswer()
    {
        // A 401 answer is reported as a changed session.
        Assert.Equal("calendar_session_changed", (await Fails(_ => Served.Json(new { }, HttpStatusCode.Unauthorized))).Code);
        // The first session read gives "cookie" and later reads give "replaced". The call fails as
        // a changed session even though the served answer is valid.
        var reads = 0;
        Assert.Equal("calendar_session_changed", (await Fails(_ => Served.Json(new { reminders = Array.Empty<object>() }),
            () => Served.Session(++reads == 1 ? "cookie" : "replaced"))).Code);
        // Due at From plus 20 minutes, which is outside the requested window, so the answer is
        // refused.
        Assert.Equal("calendar_notice_response_invalid", (await Fails(_ => Served.Json(new { reminders = new[] { Reminder(From.AddMinutes(20), Key) } }))).Code);
        Assert.Equal("calendar_notice_response_invalid", (await Fails(_ => Served.Json(new { reminders = new[] { Reminder(From.AddMinutes(5), "ABC") } }))).Code);
    }

    [Fact]
    public void ActivationLinksRoundTripAndRefuseOtherSchemes()
    {
        // The epoch is a GUID in "N" format, 32 hex digits with no dashes, and becomes part of the
        // link.
        var epoch = Guid.NewGuid().ToString("N");
        Assert.Equal((epoch, Key), CalendarDesktopNotices.ActivationKey(CalendarDesktopNotices.Activation(epoch, Key)));
        Assert.Equal((epoch, Key), NotesDesktopNotices.ActivationKey("jaltarel-mail-notes://open/" + epoch + "/" + Key));
        // Each parser accepts only its own scheme. A notes link given to the calendar parser
        // fails, and so does the reverse on the next line.
        Assert.Equal("calendar_notice_invalid", Assert.Throws<DesktopFailure>(() => CalendarDesktopNotices.ActivationKey("jaltarel-mail-notes://open/" + epoch + "/" + Key)).Code);
        Assert.Equal("notes_notice_invalid", Assert.Throws<DesktopFailure>(() => NotesDesktopNotices.ActivationKey(CalendarDesktopNotices.Activation(epoch, Key))).Code);
    }

    /// <summary>
    /// Notes state for the given user, using a fresh GUID and From as its time.
    /// </summary>
    private static NotesNoticeState Notes(string user) =>
        new(Served.Owner, "stamp", user, new string('t', 24), Guid.NewGuid().ToString("N"), From, []);

    [Fact]
    public async Task NotesBoardReadsDueNotesAndRefusesDuplicates()
    {
        var second = Guid.NewGuid().ToString();
        // "10:00+01:00" is 09:00 UTC, which equals From. The note with a null reminderAt is left
        // out of the board.
        using var api = new NotesNoticeApi(new Served(_ => Served.Json(new { notes = new object[] {
            new { id = Served.Owner, reminderAt = "2026-12-13T10:00:00+01:00" }, new { id = second, reminderAt = (string?)null } } })));
        Assert.Equal([new NotesDue(Served.Owner, From)], await api.Board(Notes(Served.Owner)));

        // The same note id appears twice, so the answer is refused even though one copy has no
        // reminder.
        using var duplicate = new NotesNoticeApi(new Served(_ => Served.Json(new { notes = new object[] {
            new { id = second, reminderAt = (string?)null }, new { id = second, reminderAt = "2026-12-13T10:00:00Z" } } })));
        Assert.Equal("notes_response_invalid", (await Assert.ThrowsAsync<DesktopFailure>(() => duplicate.Board(Notes(Served.Owner)))).Code);
    }

    [Fact]
    public async Task NotesValidateRefusesAnotherUser()
    {
        // The served id differs from the state's user, so a new login is required.
        using var api = new NotesNoticeApi(new Served(_ => Served.Json(new { id = Guid.NewGuid().ToString() })));
        Assert.Equal("notes_login_required", (await Assert.ThrowsAsync<DesktopFailure>(() => api.Validate(Notes(Served.Owner)))).Code);
    }

    [Fact]
    public void NotesEligibleKeepsToTheWindowAndSkipsSeen()
    {
        // now is From plus one hour, so a note due at From plus 30 minutes lies inside the window.
        var now = From.AddHours(1);
        var due = new NotesDue(Served.Owner, From.AddMinutes(30));
        Assert.True(NotesDesktopNotices.Eligible(due, From, now, []));
        // A seen entry with the same id and time suppresses the notice. On the next line a time
        // one minute later does not.
        Assert.False(NotesDesktopNotices.Eligible(due, From, now, [new NotesDue(Served.Owner, due.At)]));
        Assert.True(NotesDesktopNotices.Eligible(due, From, now, [new NotesDue(Served.Owner, due.At.AddMinutes(1))]));
        // A due time equal to From is excluded, and on the next line one second after now is
        // excluded too.
        Assert.False(NotesDesktopNotices.Eligible(due with { At = From }, From, now, []));
        Assert.False(NotesDesktopNotices.Eligible(due with { At = now.AddSeconds(1) }, From, now, []));
        // This note is due 25 hours before now, which is after the lower bound two days back, yet
        // it is still refused.
        Assert.False(NotesDesktopNotices.Eligible(due with { At = now.AddHours(-25) }, now.AddDays(-2), now, []));
    }
}
