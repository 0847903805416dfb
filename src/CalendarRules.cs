/*
 * Expands iCalendar recurrence rules for a batch of queries and returns, for each query, the
 * occurrence start times that fall inside a requested window. Pages checks the envelope and runs
 * each query through Page. Any exception a query throws becomes an error object for that query
 * alone, so the rest of the batch still succeeds. Page validates the rule text, the numeric
 * limits, the three timestamps and a rough estimate of combinations. It then wraps the rule in a
 * one-event calendar, lets Ical.Net enumerate the occurrences, and returns up to limit starts plus
 * a "more" flag.
 */
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Evaluation;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calendar = Ical.Net.Calendar;

namespace Mail.Desktop;

/// <summary>Native recurrence evaluator adapter using the Ical.Net library.</summary>
internal static class CalendarRules {
    /// <summary>
    /// UNTIL is not in this set, so a rule that contains it is rejected.
    /// </summary>
    private static readonly HashSet<string> Keys = new(StringComparer.Ordinal) { "FREQ", "COUNT", "INTERVAL", "BYSECOND", "BYMINUTE", "BYHOUR", "BYDAY", "BYMONTHDAY", "BYYEARDAY", "BYWEEKNO", "BYMONTH", "BYSETPOS", "WKST" };
    private static DesktopFailure Invalid() => new("calendar_rule_invalid");
    /// <summary>
    /// The object must have exactly the listed property names, no more and no fewer. A repeated
    /// name also fails, because either the count or the set comparison no longer matches.
    /// </summary>
    private static void Shape(JsonElement value, params string[] keys) {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        var names = value.EnumerateObject().Select(p => p.Name).ToArray();
        if (names.Length != keys.Length || !names.ToHashSet(StringComparer.Ordinal).SetEquals(keys)) throw Invalid();
    }
    private sealed record Clock(string Text, bool Date, DateTime Value);
    /// <summary>
    /// Accepts 8 digits for an all-day date or 8 digits, "T" and 6 digits for a time, read as UTC.
    /// The year range here is wider than the 1900–2200 later enforced on the start.
    /// </summary>
    private static Clock ReadClock(JsonElement value) {
        if (value.ValueKind != JsonValueKind.String) throw Invalid();
        var text = value.GetString()!;
        if (!Regex.IsMatch(text, @"\A[0-9]{8}(T[0-9]{6})?\z", RegexOptions.CultureInvariant)) throw Invalid();
        var date = text.Length == 8;
        if (!DateTime.TryParseExact(text, date ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var output) || output.Year is < 1898 or > 2203) throw Invalid();
        return new(text, date, output);
    }

    public static object[] Pages(JsonElement request) {
        Shape(request, "version", "queries"); if (!(request.GetProperty("version").ValueKind == JsonValueKind.Number && request.GetProperty("version").TryGetInt32(out var version) && version == 1)) throw Invalid();
        var queries = request.GetProperty("queries"); if (queries.ValueKind != JsonValueKind.Array || queries.GetArrayLength() is < 1 or > 32) throw Invalid();
        // Failures are mapped per query. Argument and format errors become
        // "calendar_rule_invalid", while evaluation limits and invalid-operation errors become
        // "calendar_rule_too_complex".
        return [.. queries.EnumerateArray().Select(query => { try { return Page(query); } catch (DesktopFailure failure) { return Failure(failure.Code); } catch (ArgumentException) { return Failure("calendar_rule_invalid"); } catch (FormatException) { return Failure("calendar_rule_invalid"); } catch (InvalidOperationException) { return Failure("calendar_rule_too_complex"); } catch (EvaluationLimitExceededException) { return Failure("calendar_rule_too_complex"); } })];
    }
    private static object Failure(string code) => new { starts = Array.Empty<string>(), more = false, error = code };
    private static object Page(JsonElement input) {
        Shape(input, "rule", "start", "from", "to", "limit");
        if (input.GetProperty("rule").ValueKind != JsonValueKind.String) throw Invalid();
        var rule = input.GetProperty("rule").GetString()!;
        // Only printable ASCII is allowed, which rules out line breaks that could inject extra
        // lines into the calendar text built below.
        if (rule.Length is < 1 or > 2048 || rule.Any(c => c < ' ' || c > '~')) throw Invalid();
        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in rule.Split(';')) {
            // A part whose value contains "=" splits into more than two pieces and is rejected.
            // Names and values are uppercased, so "freq=daily" and "FREQ=DAILY" are the same, and
            // TryAdd rejects a name given twice.
            var pair = part.Split('='); if (pair.Length != 2 || !Keys.Contains(pair[0].ToUpperInvariant()) || pair[1].Length == 0 || !parts.TryAdd(pair[0].ToUpperInvariant(), pair[1].ToUpperInvariant())) throw Invalid();
        }
        if (!parts.ContainsKey("FREQ")) throw Invalid();
        // A number that overflows int fails TryParse and counts as invalid. A well-formed value
        // above its cap gets the separate "too complex" code instead.
        foreach (var numberKey in new[] { "COUNT", "INTERVAL" }) if (parts.TryGetValue(numberKey, out var number)) { if (!Regex.IsMatch(number, @"\A[0-9]+\z", RegexOptions.CultureInvariant) || !int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed < 1) throw Invalid(); if (parsed > (numberKey == "COUNT" ? 20_000 : 10_000)) throw new DesktopFailure("calendar_rule_too_complex"); }

        var requestedLimit = input.GetProperty("limit"); if (requestedLimit.ValueKind != JsonValueKind.Number || !requestedLimit.TryGetInt32(out var limit) || limit is < 1 or > 1024) throw Invalid();
        var start = ReadClock(input.GetProperty("start"));
        var from = ReadClock(input.GetProperty("from"));
        var to = ReadClock(input.GetProperty("to"));
        int Size(string key) => parts.TryGetValue(key, out var value) ? value.Split(',').Length : 0;
        // The start, from and to values must all be dates or all be times. The window must be
        // positive and no longer than 470 days.
        if (start.Value.Year is < 1900 or > 2200 || start.Date != from.Date || start.Date != to.Date || to.Value <= from.Value || (to.Value - from.Value) > TimeSpan.FromDays(470)) throw Invalid();
        long combinations = 1;
        // Estimates how many results the BY lists can produce, counting the day lists by the
        // largest of them. For example, 60 BYSECOND values times 60 BYMINUTE values gives 3600,
        // and adding 2 BYHOUR values gives 7200, which exceeds 4096 and is rejected.
        foreach (var size in new[] { Size("BYSECOND"), Size("BYMINUTE"), Size("BYHOUR"), Math.Max(Size("BYDAY"), Math.Max(Size("BYMONTHDAY"), Size("BYYEARDAY"))), Size("BYMONTH") }) {
            combinations *= Math.Max(1, size);
            if (combinations > 4096) throw new DesktopFailure("calendar_rule_too_complex");
        }

        // The rule is rebuilt from the validated, uppercased parts rather than taken from the raw
        // text.
        var value = string.Join(';', parts.Select(p => $"{p.Key}={p.Value}"));
        // An all-day start is written as a floating DATE value, while a timed start gets the "Z"
        // suffix so it is read as UTC.
        var suffix = start.Date ? "" : "Z"; var local = start.Date ? ";VALUE=DATE" : "";
        var calendar = Calendar.Load($"BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//JALTAREL//Native recurrence//EN\r\nBEGIN:VEVENT\r\nUID:rule@jaltarel-mail.invalid\r\nDTSTART{local}:{start.Text}{suffix}\r\nRRULE:{value}\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n") ?? throw Invalid();
        var output = new List<string>();
        if (start.Value >= to.Value) return new { starts = output, more = false };
        // The window bounds use the same form as the event start, either a floating date or a UTC
        // time.
        var stop = new CalDateTime(to.Value, start.Date ? null : "UTC", !start.Date);
        var lower = new CalDateTime(from.Value, start.Date ? null : "UTC", !start.Date);
        string? previous = null; var evaluated = 0;
        // MaxUnmatchedIncrementsLimit stops rules that step for a long time without producing a
        // match. Exceeding it throws EvaluationLimitExceededException, which Pages maps to "too
        // complex".
        foreach (var occurrence in calendar.GetOccurrences<CalendarEvent>(lower, new EvaluationOptions { MaxUnmatchedIncrementsLimit = 1000 }).TakeWhileBefore(stop)) {
            if (++evaluated > 21_025) throw new DesktopFailure("calendar_rule_too_complex");
            var text = occurrence.Period.StartTime.Value.ToString(start.Date ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
            // The formatted strings have the same fixed width as from.Text and to.Text, so ordinal
            // comparison matches time order. A value lower than the previous one is treated as
            // invalid, and an equal value is skipped as a duplicate.
            if (previous is not null && string.CompareOrdinal(text, previous) < 0) throw Invalid();
            if (text == previous) continue; previous = text;
            if (string.CompareOrdinal(text, to.Text) >= 0) break;
            if (string.CompareOrdinal(text, from.Text) < 0) continue;
            // The list is already full when another start inside the window appears. For example,
            // with limit 2, the third qualifying start returns the first two with "more" set to
            // true.
            if (output.Count == limit) return new { starts = output, more = true };
            output.Add(text);
        }
        return new { starts = output, more = false };
    }
}
