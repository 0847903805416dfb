/*
 * Checks that CalendarRules.Pages expands each query on its own, so one bad rule yields an error
 * entry while the others still produce starts, and that a request with another version fails as a
 * whole.
 */
using System.Text.Json;
using Xunit;

namespace Mail.Desktop.Tests;

public class CalendarRulesTests
{
    /// <summary>
    /// Wraps the queries in a version 1 request and serializes the answer, so the pages can be
    /// compared as one string.
    /// </summary>
    private static string Pages(params object[] queries) =>
        JsonSerializer.Serialize(CalendarRules.Pages(JsonSerializer.SerializeToElement(new { version = 1, queries })));

    private static object Query(string rule, int limit = 10, string start = "20260105T090000") =>
        new { rule, start, from = "20260105T000000", to = "20260201T000000", limit };

    [Fact]
    public void PagesExpandEachRuleAndFailEachQueryOnItsOwn()
    {
        // COUNT=3 yields three starts; a lowercase rule with limit 2 stops at two with more set;
        // the UNTIL rule is invalid; COUNT=20001 is too complex.
        Assert.Equal(
            "[{\"starts\":[\"20260105T090000\",\"20260107T090000\",\"20260112T090000\"],\"more\":false}," +
            "{\"starts\":[\"20260105T090000\",\"20260106T090000\"],\"more\":true}," +
            "{\"starts\":[],\"more\":false,\"error\":\"calendar_rule_invalid\"}," +
            "{\"starts\":[],\"more\":false,\"error\":\"calendar_rule_too_complex\"}]",
            Pages(Query("FREQ=WEEKLY;BYDAY=MO,WE;COUNT=3"), Query("freq=daily", limit: 2), Query("FREQ=DAILY;UNTIL=20260110T000000Z"), Query("FREQ=DAILY;COUNT=20001")));
    }

    [Fact]
    public void PagesRefuseARequestOfAnotherShape() =>
        Assert.Equal("calendar_rule_invalid", Assert.Throws<DesktopFailure>(() =>
            CalendarRules.Pages(JsonSerializer.SerializeToElement(new { version = 2, queries = new[] { Query("FREQ=DAILY") } }))).Code);
}
