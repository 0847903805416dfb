/*
 * Runs one desktop program as either a single-request JSON service or a command-line launcher.
 * With the lone argument "--service" it reads one request from standard input, dispatches its
 * "action" through a switch to the vault, notice, OAuth, export and update helpers, and writes one
 * JSON line to standard output with either the result or an error code. Other argument sets start
 * or activate the notes and calendar workers, launch the installed copy, or run the confirmed or
 * quiet install. Session changes hold both notice-state locks and then let the notes and calendar
 * notices react.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Mail.Desktop;

internal static class Program
{
    /// <summary>
    /// Native message box; the Unicode charset passes the strings as UTF-16, and the returned
    /// button code is compared in Main.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string title, uint flags);

    /// <summary>
    /// Exit codes: 1 off Windows or when a launcher step throws, 2 for an unrecognised argument
    /// set, 0 otherwise, including service requests that end in an error response.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
            return 1;
        // The service mode matches only the exact single argument "--service"; extra arguments
        // fall through to the launcher branches.
        if (args.SequenceEqual(["--service"]))
        {
            using var responses = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            try
            {
                using var input = new StreamReader(Console.OpenStandardInput());
                // A null request is turned into an exception so that it is answered through the
                // generic error path like any other failure.
                var raw = await DesktopRequests.Read(input) ?? throw new InvalidOperationException("Invalid service request.");
                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;
                var action = root.GetProperty("action").GetString();
                // Runs on the action name and the raw request length before anything is
                // dispatched; whatever it throws becomes the error response.
                DesktopRequests.Validate(action, raw.Length);
                // A missing "value" leaves a default element whose kind is Undefined, so actions
                // that read it throw and get the generic "desktop_operation_failed" code.
                var value = root.TryGetProperty("value", out var wrapped) ? wrapped : default;
                // An unknown action throws InvalidOperationException, which lands in the generic
                // catch rather than the DesktopFailure catch.
                object? result = action switch
                {
                    "environment-timezone" => DesktopEnvironment.TimeZoneId(),
                    "session-read" => SessionVault.Read(),
                    "session-write" => await ChangeSession(() => SessionVault.Write(value.GetString())),
                    "session-clear" => await ChangeSession(SessionVault.Clear),
                    "notes-notices-status" => await new NotesDesktopNotices(null, null, null).Status(value.GetProperty("owner").GetString()),
                    "calendar-notices-status" => await new CalendarDesktopNotices(null, null, null).Status(value.GetProperty("owner").GetString()),
                    "notes-notices-configure" => await new NotesDesktopNotices(null, null, null).Configure(value),
                    "notes-notices-consume" => await new NotesDesktopNotices(null, null, null).Consume(),
                    "notes-notices-refresh" => await new NotesDesktopNotices(null, null, null).Refresh(),
                    "calendar-notices-enable" => await new CalendarDesktopNotices(null, null, null).SetEnabled(value.GetProperty("owner").GetString(), true),
                    "calendar-notices-disable" => await new CalendarDesktopNotices(null, null, null).SetEnabled(value.GetProperty("owner").GetString(), false),
                    "calendar-notices-consume" => await new CalendarDesktopNotices(null, null, null).Consume(),
                    "calendar-preview-status" => await new CalendarDesktopNotices(null, null, null).Preview(value.GetProperty("owner").GetString()),
                    "calendar-preview-enable" => await new CalendarDesktopNotices(null, null, null).Preview(value.GetProperty("owner").GetString(), true),
                    "calendar-preview-disable" => await new CalendarDesktopNotices(null, null, null).Preview(value.GetProperty("owner").GetString(), false),
                    "calendar-rule-pages" => CalendarRules.Pages(value),
                    "export-stamp" => OrganizerFileExport.CurrentStamp(),
                    "export-save" => SaveOrganizerExport(value),
                    "signature-clipboard" => SignatureClipboard.Read(),
                    "outbound-write" => WriteOutbound(value),
                    "outbound-cas" => WriteOutbound(value, true),
                    "outbound-read" => ReadOutbound(value),
                    "outbound-list" => new OutboundVault().List(value.GetProperty("owner").GetString(), value.TryGetProperty("kind", out var kind) ? kind.GetString() : "meta"),
                    "outbound-delete" => DeleteOutbound(value),
                    "google-authorize" => await new GoogleDesktopOAuth().Authorize(value.GetProperty("owner").GetString(), value.GetProperty("address").GetString(),
                        value.GetProperty("interactive").GetBoolean(), value.TryGetProperty("invalidToken", out var token) ? token.GetString() : null),
                    "google-revoke" => await RevokeGoogle(value),
                    "google-organizer-authorize" => await new GoogleDesktopOAuth(null, null, null, null, null, OrganizerPurpose(value)).Authorize(value.GetProperty("owner").GetString(), value.GetProperty("address").GetString(),
                        value.GetProperty("interactive").GetBoolean(), value.TryGetProperty("invalidToken", out var organizerToken) ? organizerToken.GetString() : null),
                    "google-organizer-forget" => await ForgetGoogleOrganizer(value),
                    "google-accounts-read" => new GoogleVault().AccountsRead(value.GetProperty("owner").GetString()),
                    "google-accounts-write" => WriteGoogleAccounts(value),
                    "attachment-prepare" => new AttachmentFiles().Prepare(value.GetProperty("name").GetString(), value.GetProperty("bytes").GetInt64()),
                    "attachment-open" => new AttachmentFiles().Open(value.GetString()),
                    "link-open" => MailLinks.Open(value.GetString()),
                    "passkey-create" => WindowsPasskeys.Create(value.GetString()),
                    "passkey-get" => WindowsPasskeys.Get(value.GetString()),
                    "update-check" => await DesktopUpdates.Check(value.GetInt32()),
                    "update-install" => await DesktopUpdates.Install(),
                    _ => throw new InvalidOperationException("Unknown desktop operation.")
                };
                // Helpers that return null, such as revoke or delete, still produce a response
                // object whose payload is null.
                await responses.WriteLineAsync(JsonSerializer.Serialize(new DesktopResponse<object?>(result)));
            }
            catch (DesktopFailure failure)
            {
                // A DesktopFailure hands its own code back to the caller; every other exception is
                // collapsed into one fixed code so that no exception detail reaches the output.
                await responses.WriteLineAsync(JsonSerializer.Serialize(new DesktopError<string>(failure.Code)));
            }
            catch (Exception)
            {
                await responses.WriteLineAsync(JsonSerializer.Serialize(new DesktopError<string>("desktop_operation_failed")));
            }
            // The outcome travels in the JSON line, so the process exit code stays 0 even after a
            // failure.
            return 0;
        }
        try
        {
            if (args.SequenceEqual(["--notes-worker-start"]))
            {
                await new NotesDesktopNotices().Restart();
                return 0;
            }
            // The worker and activation modes need exactly two arguments, with the flag first and
            // its operand second.
            if (args.Length == 2 && args[0] == "--notes-worker")
            {
                await new NotesDesktopNotices().Run(args[1]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--notes-activate")
            {
                await new NotesDesktopNotices().Activate(args[1]);
                return 0;
            }
            if (args.SequenceEqual(["--calendar-worker-start"]))
            {
                await new CalendarDesktopNotices().Restart();
                return 0;
            }
            if (args.Length == 2 && args[0] == "--calendar-worker")
            {
                await new CalendarDesktopNotices().Run(args[1]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--calendar-activate")
            {
                await new CalendarDesktopNotices().Activate(args[1]);
                return 0;
            }
            // With no arguments, a process whose executable file name matches the installed name
            // (compared case-insensitively) launches the app instead of installing.
            if (args.Length == 0 && string.Equals(Path.GetFileName(Environment.ProcessPath), "jaltarel-mail.exe", StringComparison.OrdinalIgnoreCase))
            {
                DesktopUpdates.Launch();
                return 0;
            }

            // Quiet mode matches only these three flags in this exact order.
            var silent = args.SequenceEqual(["--install", "--quiet", "--no-launch"]);
            if (args.Length != 0 && !silent && !args.SequenceEqual(["--install"]))
                return 2;
            // The install goes ahead only when the dialog returns 6; any other button exits with 0
            // and nothing is installed.
            if (!silent && MessageBoxW(0, "jaltarel - Mail für dieses Windows-Konto installieren oder aktualisieren?", "jaltarel - Mail", 36) != 6)
                return 0;
            // Quiet installs pass false here, and interactive installs pass true.
            await DesktopUpdates.Install(!silent);
            return 0;
        }
        catch (Exception)
        {
            // The failure dialog is skipped for quiet runs and for any calendar or notes worker or
            // activation flag, so background processes never raise a box; the exit code is 1
            // either way.
            if (!args.Contains("--quiet") && !args.Any(arg => arg.StartsWith("--calendar-", StringComparison.Ordinal)
                || arg.StartsWith("--notes-", StringComparison.Ordinal)))
            {
                _ = MessageBoxW(0,
                    "Installation nicht abgeschlossen. Verbindung, Speicherplatz und Berechtigungen prüfen. Eine vorhandene Version bleibt erhalten.",
                    "jaltarel - Mail", 16);
            }
            return 1;
        }
    }

    /// <summary>
    /// The change runs while both lock guards are held, and they are released before the notices
    /// are told. A cleanup failure of one of the listed types only writes a trace warning with its
    /// type name, so the session result is still returned. Any other exception type propagates and
    /// becomes an error response.
    /// </summary>
    private static async Task<object?> ChangeSession(Func<object?> action)
    {
        object? result;
        // Takes the calendar-scoped lock and then the notes-scoped lock, both named
        // "calendar-state", and releases them in reverse order once the action has run.
        await using (var guard = await new CalendarNoticeState().Lock("calendar-state"))
        await using (var noteGuard = await new CalendarNoticeState(scope: "notes").Lock("calendar-state"))
            result = action();
        try { await new NotesDesktopNotices().SessionChanged(); }
        catch (Exception failure) when (failure is DesktopFailure or IOException or UnauthorizedAccessException or Win32Exception)
        {
            Trace.TraceWarning("Notes cleanup after session change failed: {0}", failure.GetType().Name);
        }
        try { await new CalendarDesktopNotices().SessionChanged(); }
        catch (Exception failure) when (failure is DesktopFailure or IOException or UnauthorizedAccessException or Win32Exception)
        {
            Trace.TraceWarning("Calendar cleanup after session change failed: {0}", failure.GetType().Name);
        }
        return result;
    }

    private static object? SaveOrganizerExport(JsonElement value)
    {
        // A null string or one longer than 25,165,824 characters (24 MiB of base64, which decodes
        // to at most 18 MiB) is rejected with "export_file_invalid" before any decoding.
        if (value.GetProperty("data").GetString() is not { Length: <= 25_165_824 } data)
            throw new DesktopFailure("export_file_invalid");
        // Invalid base64 throws here, and the caller's generic catch answers it.
        var bytes = Convert.FromBase64String(data);
        // The decoded bytes are zeroed after Save returns or throws.
        try { return OrganizerFileExport.Save(value.GetProperty("path").GetString(), bytes, value.GetProperty("stamp").GetString()); }
        finally { Array.Clear(bytes); }
    }

    private static async Task<object?> RevokeGoogle(JsonElement value)
    {
        await new GoogleDesktopOAuth().Revoke(value.GetProperty("owner").GetString(), value.GetProperty("address").GetString());
        return null;
    }

    private static string OrganizerPurpose(JsonElement value)
    {
        var purpose = value.GetProperty("purpose").GetString();
        // Only "calendar" and "contacts" pass; a null purpose throws DesktopFailure, while a
        // missing property throws earlier from GetProperty.
        return purpose is "calendar" or "contacts" ? purpose : throw new DesktopFailure("invalid_google_purpose");
    }

    private static async Task<object?> ForgetGoogleOrganizer(JsonElement value)
    {
        await new GoogleDesktopOAuth(null, null, null, null, null, OrganizerPurpose(value)).ForgetOrganizer(
            value.GetProperty("owner").GetString(), value.GetProperty("address").GetString());
        return null;
    }

    /// <summary>
    /// Plain writes need a "kind" and return null. With compare set, the vault's compare-and-swap
    /// result is returned instead, and "kind" defaults to "meta".
    /// </summary>
    private static object? WriteOutbound(JsonElement value, bool compare = false)
    {
        var data = value.GetProperty("data").GetString() ?? throw new DesktopFailure("outbound_reference_invalid");
        // The limit applies to the encoded text, 46,137,344 characters (44 MiB), before decoding.
        if (data.Length > 46_137_344) throw new DesktopFailure("outbound_too_large");
        // Converts URL-safe base64 back to standard base64 and restores the padding, so a
        // 6-character input is padded to (6+3)/4*4 = 8 characters by adding two '='.
        var encrypted = Convert.FromBase64String(data.Replace('-', '+').Replace('_', '/').PadRight((data.Length + 3) / 4 * 4, '='));
        try
        {
            var owner = value.GetProperty("owner").GetString();
            var handle = value.GetProperty("id").GetString();
            var vault = new OutboundVault();
            if (!compare)
                vault.Write(owner, handle, value.GetProperty("kind").GetString(), encrypted);
            else return vault.CompareAndSwap(owner, handle, value.GetProperty("expected").GetString(), encrypted,
                value.TryGetProperty("kind", out var kind) ? kind.GetString() : "meta");
        }
        finally { Array.Clear(encrypted); }
        return null;
    }

    private static object? ReadOutbound(JsonElement value)
    {
        // A null return means there is nothing stored for this owner, id and kind, and the
        // response payload is then null.
        var encrypted = new OutboundVault().Read(value.GetProperty("owner").GetString(), value.GetProperty("id").GetString(), value.GetProperty("kind").GetString());
        if (encrypted is null) return null;
        // Encodes as URL-safe base64 without padding, the mirror of WriteOutbound's decoding: 4
        // bytes give 8 characters, and the two trailing '=' are trimmed to leave 6.
        try { return Convert.ToBase64String(encrypted).Replace('+', '-').Replace('/', '_').TrimEnd('='); }
        finally { Array.Clear(encrypted); }
    }

    private static object? DeleteOutbound(JsonElement value)
    {
        new OutboundVault().Delete(value.GetProperty("owner").GetString(), value.GetProperty("id").GetString(), value.GetProperty("kind").GetString());
        return null;
    }

    /// <summary>
    /// The account data is passed through as a string, and the action answers with a null payload.
    /// </summary>
    private static object? WriteGoogleAccounts(JsonElement value)
    {
        new GoogleVault().AccountsWrite(value.GetProperty("owner").GetString(), value.GetProperty("value").GetString());
        return null;
    }
}
