using System.Diagnostics;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mail.Desktop;

internal static class OrganizerFileExport
{
    internal static string Stamp(string value, DateTimeOffset now)
    {
        try
        {
            // Any parse or validation failure below is reported as export_session_changed. An
            // expired cookie or one with no usable value ends the export in the same way as a
            // changed session.
            if (value == null || value.Length > 128 * 1024) throw new JsonException();
            using JsonDocument session = JsonDocument.Parse(value);
            using JsonDocument cookies = JsonDocument.Parse(session.RootElement.GetProperty("cookies").GetString()!);
            var root = cookies.RootElement.GetProperty("__Host-jaltarel-mail-session");
            string? secret = root.GetProperty("value").GetString();
            if (secret is null || secret.Length is < 1 or > 16 * 1024 || secret.Any(c => c is '\r' or '\n' or ';'))
                throw new JsonException();
            // A missing or null expires field means no expiry. A field that is present but
            // unparseable or already past counts as a failure.
            if (root.TryGetProperty("expires", out var expires) && expires.ValueKind != JsonValueKind.Null &&
                (!DateTimeOffset.TryParse(expires.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) || parsed <= now))
                throw new JsonException();
            // The stamp is a hash of the cookie name and value, so it changes whenever the session
            // cookie value changes.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("__Host-jaltarel-mail-session=" + secret)));
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        { throw new DesktopFailure("export_session_changed"); }
    }
    internal static string CurrentStamp() => Stamp(SessionVault.Read(), DateTimeOffset.UtcNow);
    /// <summary>
    /// An export is saved only under the session it began in, and only as a file in an existing
    /// folder, written beside the target and moved over it.
    /// </summary>
    internal static object? Save(string? path, byte[] bytes, string? stamp)
    {
        if (stamp != CurrentStamp()) throw new DesktopFailure("export_session_changed");
        if (path is null || !Path.IsPathFullyQualified(path) || Path.GetFileName(path).Length == 0 || !Directory.Exists(Path.GetDirectoryName(path)))
            throw new DesktopFailure("export_file_invalid");
        SessionVault.Replace(path, bytes);
        return null;
    }
}

internal sealed class OutboundVault
{
    internal const int RawLimit = 25 * 1024 * 1024;
    private const long Quota = 200L * 1024 * 1024;
    private readonly string root;
    internal OutboundVault(string? directory = null) => root = Path.GetFullPath(directory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALTAREL", "Mail", "Outbound"));
    /// <summary>
    /// The id must be a canonical lower-case "D" GUID that round-trips exactly. This keeps it safe
    /// as a path segment and as part of the protection purpose.
    /// </summary>
    private static string Id(string value) => Guid.TryParseExact(value, "D", out var g) && g.ToString() == value
        ? value : throw new DesktopFailure("outbound_reference_invalid");
    private static int Limit(string kind) => kind switch { "raw" => RawLimit, "meta" => 64 * 1024,
        "document" => 32 * 1024 * 1024, _ => throw new DesktopFailure("outbound_reference_invalid") };
    private void Prepare()
    {
        // The root and every ancestor are rejected if they are reparse points. This keeps the ACL
        // change and the file writes from following a link elsewhere.
        for (DirectoryInfo? link = new(root); link != null; link = link.Parent)
            if (link.Exists && link.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new DesktopFailure("outbound_storage_failed");
        Directory.CreateDirectory(root);
        var security = new DirectorySecurity();
        // Inherited rules are removed and not copied, leaving the current user as the only allowed
        // account.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(root).SetAccessControl(security);
    }
    private FileStream Gate()
    {
        Prepare();
        string path = Path.Combine(root, "outbound.lock");
        CheckLink(path);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                // FileShare.None on the lock file makes this process and others take turns. An
                // IOException is retried every 25 ms for up to 10 seconds, then propagates.
                FileStream s = new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // If cleanup throws, the lock stream is disposed so the lock is not left held.
                try { CleanTemporary(); return s; } catch { s.Dispose(); throw; }
            }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(25); }
        }
    }
    private void CleanTemporary()
    {
        string stamp = Path.Combine(root, "cleanup.stamp");
        CheckLink(stamp);
        // Cleanup runs at most once a day, as tracked by the stamp file's write time. If any step
        // fails, the stamp is not rewritten, so cleanup is retried on the next lock.
        if (File.Exists(stamp) && File.GetLastWriteTimeUtc(stamp) > DateTime.UtcNow.AddDays(-1)) return;
        try
        {
            foreach (string owner in Directory.EnumerateDirectories(root))
            {
                if (!Guid.TryParseExact(Path.GetFileName(owner), "D", out _) ||
                    File.GetAttributes(owner).HasFlag(FileAttributes.ReparsePoint)) continue;
                foreach (string temporary in Directory.EnumerateFiles(owner, "*.tmp"))
                {
                    string name = Path.GetFileName(temporary);
                    // Only names shaped like those WriteCore creates and older than a day are
                    // deleted. Younger temporaries may belong to a write still in progress.
                    if (!Regex.IsMatch(name, "^[a-f0-9-]{36}\\.(raw|meta|document)\\.dpapi\\.[a-f0-9]{32}\\.tmp$")) continue;
                    if (File.GetLastWriteTimeUtc(temporary) >= DateTime.UtcNow.AddDays(-1)) continue;
                    string full = Path.GetFullPath(temporary);
                    if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new DesktopFailure("outbound_storage_failed");
                    CheckLink(full); File.Delete(full);
                }
            }
            File.WriteAllText(stamp, "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Trace.TraceWarning("outbound_cleanup_pending ({0})", ex.GetType().Name); }
    }
    private static void CheckLink(string path)
    {
        if ((File.Exists(path) || Directory.Exists(path)) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new DesktopFailure("outbound_storage_failed");
    }
    private string PathFor(string owner, string id, string kind)
    {
        owner = Id(owner); id = Id(id); Limit(kind);
        string directory = Path.Combine(root, owner);
        CheckLink(directory);
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, id + "." + kind + ".dpapi");
        CheckLink(path); return path;
    }
    private static string Purpose(string owner, string id, string kind) =>
        "jaltarel-mail.outbound.v1|" + owner + "|" + id + "|" + kind;
    private long Used() =>
        Directory.EnumerateFiles(root, "*.dpapi*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .Sum(path => new FileInfo(path).Length);
    internal void Write(string owner, string id, string kind, byte[] bytes)
    {
        if (bytes.Length > Limit(kind)) throw new DesktopFailure("outbound_too_large");
        using var _ = Gate();
        WriteCore(owner, id, kind, bytes);
    }
    private void WriteCore(string owner, string id, string kind, byte[] bytes)
    {
        string path = PathFor(owner, id, kind);
        // Quota counts every stored and temporary file except the one being replaced, plus 4096
        // bytes of headroom for the protection overhead. Replacing a 10 MB file with 12 MB raises
        // the projection by about 2 MB, not 12 MB.
        long existing = File.Exists(path) ? new FileInfo(path).Length : 0, projected = Used() - existing + bytes.Length + 4096;
        if (projected > Quota) throw new DesktopFailure("outbound_storage_full");
        // The 1000-file cap per owner and kind applies only to new names, so rewriting an existing
        // entry never fails on count.
        if (!File.Exists(path) && Directory.EnumerateFiles(Path.GetDirectoryName(path)!, "*." + kind + ".dpapi").Take(1000).Count() >= 1000)
            throw new DesktopFailure("outbound_storage_full");
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] protectedBytes = SessionVault.Protect(bytes, unprotect: false, Purpose(owner, id, kind));
            using (FileStream target = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                target.Write(protectedBytes);
                target.Flush(flushToDisk: true);
            }
            // The data is flushed to disk before the rename, so the target holds either the old or
            // the complete new contents. The finally block deletes the temporary file only if the
            // move did not happen.
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal byte[]? Read(string owner, string id, string kind)
    {
        using var _ = Gate();
        return ReadCore(owner, id, kind);
    }
    private byte[]? ReadCore(string owner, string id, string kind)
    {
        string path = PathFor(owner, id, kind);
        if (!File.Exists(path)) return null;
        // Stored files may exceed the plaintext limit by at most 4096 bytes of protection
        // overhead. The decoded value is checked again against the exact limit and wiped before
        // throwing.
        if (new FileInfo(path).Length > Limit(kind) + 4096) throw new DesktopFailure("outbound_too_large");
        byte[] value = SessionVault.Protect(File.ReadAllBytes(path), unprotect: true, Purpose(owner, id, kind));
        if (value.Length > Limit(kind)) { Array.Clear(value); throw new DesktopFailure("outbound_too_large"); }
        return value;
    }
    internal bool CompareAndSwap(string owner, string id, string? expected, byte[] bytes, string kind = "meta")
    {
        if (bytes.Length > Limit(kind)) throw new DesktopFailure("outbound_too_large");
        if (expected != null && !Regex.IsMatch(expected, "^[a-f0-9]{64}$"))
            throw new DesktopFailure("outbound_reference_invalid");
        using var _ = Gate();
        byte[]? current = ReadCore(owner, id, kind);
        try
        {
            // Any mismatch returns false: a stored value with no expected hash, a missing value
            // with an expected hash, or a SHA-256 of the current plaintext that differs from the
            // expected hex. Only then does the write go ahead, still under the same lock.
            bool same = current == null ? expected == null
                : expected != null && CryptographicOperations.FixedTimeEquals(SHA256.HashData(current), Convert.FromHexString(expected));
            if (!same) return false;
            WriteCore(owner, id, kind, bytes);
            return true;
        }
        finally { if (current != null) Array.Clear(current); }
    }
    internal string[] List(string owner, string kind = "meta")
    {
        owner = Id(owner); Limit(kind);
        using var _ = Gate();
        string directory = Path.Combine(root, owner);
        CheckLink(directory);
        if (!Directory.Exists(directory)) return Array.Empty<string>();
        string suffix = "." + kind + ".dpapi";
        string[] paths = Directory.EnumerateFiles(directory, "*" + suffix).ToArray();
        if (paths.Length > 1000) throw new DesktopFailure("outbound_storage_full");
        var values = new List<string>();
        foreach (string path in paths)
        {
            CheckLink(path);
            string leaf = Path.GetFileName(path);
            string candidate = leaf[..^suffix.Length];
            // A malformed name in the directory fails the whole listing instead of being skipped.
            if (!Regex.IsMatch(candidate, "^[a-f0-9-]{36}$")) throw new DesktopFailure("outbound_reference_invalid");
            values.Add(Id(candidate));
        }
        // Ordinal ordering gives a stable result regardless of enumeration order.
        return values.Order(StringComparer.Ordinal).ToArray();
    }
    internal void Delete(string owner, string id, string kind)
    {
        using var _ = Gate();
        File.Delete(PathFor(owner, id, kind));
    }
}
