/*
 * Stores the calendar and notes state files, each under its own scope, in one per-user folder, and
 * provides lock files so that separate processes can take turns with that state. Every operation
 * first calls Prepare. Prepare rejects a root path that runs through a reparse point and limits
 * the folder's access to the current user. Read and Write pass each file's bytes through
 * SessionVault.Protect, using a label built from the scope and the kind. Write replaces a file by
 * writing a temporary file and moving it over the old one.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
#pragma warning disable CA1416

namespace Mail.Desktop;

internal sealed record CalendarDesktopPending(string Owner, string Stamp, CalendarDesktopTarget Target, DateTimeOffset Expires);

internal sealed class CalendarNoticeState(string? directory = null, string scope = "calendar") {
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string root = directory ?? DefaultRoot;
    /// <summary>
    /// Only the two scopes "calendar" and "notes" are accepted. The scope becomes the prefix of
    /// every lock name and data file name, so the two scopes never share a file.
    /// </summary>
    private readonly string scope = scope is "calendar" or "notes" ? scope : throw new ArgumentException("Invalid notice scope.");
    internal static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALTAREL", "Mail", "UserData");

    /// <summary>
    /// Checks the root and each of its ancestors, because a junction or symlink anywhere up the
    /// chain would redirect the files. The access list it then writes drops inherited rules and
    /// grants full control to the current user only, and child files and folders inherit that rule.
    /// </summary>
    private void Prepare() {
        for (var p = new DirectoryInfo(root); p is not null; p = p.Parent)
            if (p.Exists && p.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new DesktopFailure("calendar_notice_storage_failed");
        Directory.CreateDirectory(root);
        var security = new System.Security.AccessControl.DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User!, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        new DirectoryInfo(root).SetAccessControl(security);
    }

    /// <summary>
    /// The returned stream is opened with FileShare.None and is the lock itself, so the caller
    /// holds the lock until it disposes the stream. For example, the name "calendar-state" in scope
    /// "notes" maps to the file "notes-state.lock".
    /// </summary>
    internal async Task<FileStream> Lock(string name = "calendar-state") {
        if (name is not ("calendar-state" or "calendar-worker")) throw new ArgumentException("Invalid lock name.");
        Prepare();
        var until = DateTimeOffset.UtcNow.AddSeconds(name == "calendar-worker" ? 90 : 30);
        // Retries every 100 ms while another holder keeps the file open. After 30 seconds, or 90
        // for the worker lock, the IOException is no longer caught and reaches the caller.
        while (true) try { return new FileStream(Path.Combine(root, name.Replace("calendar-", scope + "-", StringComparison.Ordinal) + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTimeOffset.UtcNow < until) { await Task.Delay(100); }
    }
    internal T? Read<T>(string kind) where T : class {
        // A missing file yields null. A reparse point or a file larger than 1 MiB is refused
        // before any bytes are read.
        var path = PathFor(kind); Prepare(); if (!File.Exists(path)) return null; if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) || new FileInfo(path).Length > 1_048_576) throw new DesktopFailure("calendar_notice_storage_failed");
        var plain = SessionVault.Protect(File.ReadAllBytes(path), true, "jaltarel-mail." + scope + ".v1|" + kind);
        // The decoded bytes are zeroed once deserialization ends, whether it succeeds or throws. A
        // JSON null literal counts as a storage failure.
        try { return JsonSerializer.Deserialize<T>(plain, Json) ?? throw new DesktopFailure("calendar_notice_storage_failed"); } finally { Array.Clear(plain); }
    }
    internal void Write<T>(string kind, T value) {
        // The 900 KiB cap keeps written files below the 1 MiB limit that Read enforces, with room
        // left for the protection overhead.
        var path = PathFor(kind); Prepare(); var plain = JsonSerializer.SerializeToUtf8Bytes(value, Json); if (plain.Length > 900 * 1024) throw new DesktopFailure("calendar_notice_storage_failed");
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Because the move overwrites the target in one step, a reader sees either the old file or
        // the new one, never a partial write. If the move fails, the finally block deletes the
        // temporary file.
        try { File.WriteAllBytes(temp, SessionVault.Protect(plain, false, "jaltarel-mail." + scope + ".v1|" + kind)); File.Move(temp, path, true); }
        finally { Array.Clear(plain); if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// File.Delete does not throw when the file is already absent.
    /// </summary>
    internal void Remove(string kind) { Prepare(); File.Delete(PathFor(kind)); }
    /// <summary>
    /// For example, kind "pending" in scope "calendar" maps to "calendar-pending.dpapi".
    /// </summary>
    private string PathFor(string kind) => kind is "state" or "pending" ? Path.Combine(root, scope + "-" + kind + ".dpapi") : throw new ArgumentException("Invalid storage kind.");
}
#pragma warning restore CA1416
