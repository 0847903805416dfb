using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mail.Desktop;

internal sealed partial class CalendarNoticeApi
{
    /// <summary>
    /// Reads the reminders answer. The key goes into the toast's activation link, so it must be 64
    /// lower-case hex; an item due outside [from, to) or any malformed field refuses the whole
    /// answer.
    /// </summary>
    internal static List<CalendarDesktopTarget> Parse(JsonElement root, DateTimeOffset from, DateTimeOffset to, string zone)
    {
        try
        {
            var targets = new List<CalendarDesktopTarget>();
            foreach (var item in root.GetProperty("reminders").EnumerateArray())
            {
                var target = new CalendarDesktopTarget(Text(item, "resource"), Text(item, "item"), Text(item, "key"), Text(item, "occurrence"),
                    item.GetProperty("sourceRevision").GetInt64(), item.GetProperty("reminderRevision").GetInt64(), Instant(item.GetProperty("start")),
                    Instant(item.GetProperty("due")), Text(item, "timeZone"), item.GetProperty("allDay").GetBoolean(),
                    item.TryGetProperty("title", out var title) ? title.GetString() : null);
                if (!Regex.IsMatch(target.Key, "\\A[a-f0-9]{64}\\z") || target.Due < from || target.Due >= to) throw new JsonException();
                targets.Add(target);
            }
            return targets;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        { throw new DesktopFailure("calendar_notice_response_invalid"); }
    }

    private static string Text(JsonElement item, string name) =>
        item.GetProperty(name).GetString() is { Length: > 0 } value ? value : throw new JsonException();
}
