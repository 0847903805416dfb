/*
 * Fetches a user record and a reminder board from a notes service over HTTPS with a bearer token,
 * and turns the board into due reminders. Get is the only network path, and it limits the
 * response's status, type, size and read time. Validate checks that the token still belongs to the
 * stored user. Board hands the fetched root to Parse, and the JSON document is disposed once Parse
 * has returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Mail.Desktop;

sealed class NotesNoticeApi : IDisposable {
  readonly HttpClient http;

  internal NotesNoticeApi(HttpMessageHandler? handler = null) {
    // Redirects are not followed, so a 3xx response fails the success check in Get. The 20-second
    // timeout stops at the headers because of ResponseHeadersRead, and the body read has its own
    // 30-second limit.
    http = new(handler ?? new HttpClientHandler {
      AllowAutoRedirect = false,
      UseCookies = false
    }) { Timeout = TimeSpan.FromSeconds(20) };
  }

  internal async Task<JsonDocument> Get(string path, string token) {
    // && binds tighter than ||, so this rejects any other path or any token outside 20 to 150
    // letters, digits, underscores or hyphens; \z also rejects a trailing newline.
    if (path != "/api/me" && path != "/api/board" ||
        !Regex.IsMatch(token, "\\A[A-Za-z0-9_-]{20,150}\\z"))
      throw new DesktopFailure("notes_request_invalid");
    using var request = new HttpRequestMessage(
      HttpMethod.Get, "https://notes.example" + path);
    request.Headers.Authorization =
      new AuthenticationHeaderValue("Bearer", token);
    using HttpResponseMessage response = await http.SendAsync(
      request, HttpCompletionOption.ResponseHeadersRead);
    if (!response.IsSuccessStatusCode)
      throw new DesktopFailure(
        response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ?
        "notes_login_required" :
        "notes_reminder_fetch_failed");
    // A missing Content-Length passes this check, and the read loop below enforces the same cap.
    if (response.Content.Headers.ContentLength is > 12_000_000 ||
        response.Content.Headers.ContentType?.MediaType != "application/json")
      throw new DesktopFailure("notes_response_invalid");

    await using Stream input = await response.Content.ReadAsStreamAsync();
    using var output = new MemoryStream();
    var buffer = new byte[8192];
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
    for (; ; ) {
      int count = await input.ReadAsync(buffer, timeout.Token);
      if (count == 0)
        break;
      // With 11,995,000 bytes buffered, a full 8192-byte read makes 12,003,192, which fails before
      // anything is written.
      if (output.Length + count > 12_000_000)
        throw new DesktopFailure("notes_response_invalid");
      await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
    }
    return JsonDocument.Parse(output.ToArray());
  }

  internal static List<NotesDue> Parse(JsonElement board) {
    JsonElement notes = board.GetProperty("notes");
    // A board without "notes" makes GetProperty throw KeyNotFoundException rather than
    // DesktopFailure.
    if (notes.ValueKind != JsonValueKind.Array ||
        notes.GetArrayLength() > 5000)
      throw new DesktopFailure("notes_response_invalid");
    var ids = new HashSet<string>();
    var due = new List<NotesDue>();
    foreach (JsonElement note in notes.EnumerateArray()) {
      string id = GoogleVault.Owner(note.GetProperty("id").GetString());
      // Two notes with the same id reject the whole board rather than keeping either one.
      if (!ids.Add(id))
        throw new DesktopFailure("notes_response_invalid");
      JsonElement value = note.GetProperty("reminderAt");
      // A null reminder means the note has no due time; it is skipped but its id still counts
      // toward duplicates.
      if (value.ValueKind == JsonValueKind.Null)
        continue;
      string? text = value.GetString();
      if (text is null || text.Length > 64 ||
          !Regex.IsMatch(text, "(?:Z|[+-]\\d{2}:\\d{2})\\z") ||
          !DateTimeOffset.TryParse(
            text, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out DateTimeOffset when) ||
          when.ToUnixTimeMilliseconds() is
            < 0 or > 7_258_118_400_000)
        throw new DesktopFailure("notes_response_invalid");
      // Converting to UTC makes the same instant written with different offsets give equal values.
      due.Add(new NotesDue(id, when.ToUniversalTime()));
    }
    return due;
  }

  internal async Task Validate(NotesNoticeState state) {
    using JsonDocument user = await Get(
      "/api/me", state.Token);
    // A token that still works but belongs to another account is treated as a lost login.
    if (user.RootElement.GetProperty("id").GetString() != state.User)
      throw new DesktopFailure("notes_login_required");
  }

  internal async Task<List<NotesDue>> Board(NotesNoticeState state) {
    using JsonDocument board = await Get(
      "/api/board", state.Token);
    return Parse(board.RootElement);
  }

  public void Dispose() => http.Dispose();
}

/// <summary>
/// A due reminder. Its key hashes the id with the due time, so a moved reminder is a new one.
/// </summary>
internal sealed record NotesDue(string Id, DateTimeOffset At) {
  /// <summary>
  /// For id "a" due at 1000 ms, the input is "a|1000", and the result is 64 lowercase hex
  /// characters.
  /// </summary>
  internal string Key => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
    System.Text.Encoding.UTF8.GetBytes(Id + "|" + At.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture))));
}
internal sealed record NotesNoticeState(string Owner, string Stamp, string User, string Token, string Epoch, DateTimeOffset From, List<NotesDue> Seen, string Issue = "", DateTimeOffset? Heartbeat = null);
internal sealed record NotesPending(string Owner, string Stamp, string User, NotesDue Target, DateTimeOffset Expires);
