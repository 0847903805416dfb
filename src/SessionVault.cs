using System.Security.Cryptography;
using System.Text;

namespace Mail.Desktop;

/// <summary>
/// The app's session, kept as one DPAPI file of the current user beside the reminder state.
/// </summary>
internal static class SessionVault
{
    private const string Purpose = "jaltarel-mail.session.v1";
    private static string File => Path.Combine(CalendarNoticeState.DefaultRoot, "session.dpapi");

    internal static string? Read() => Load(File, Purpose);

    /// <summary>
    /// The same 128 KiB that OrganizerFileExport.Stamp reads at most.
    /// </summary>
    internal static object? Write(string? value)
    {
        if (value is null || value.Length > 128 * 1024) throw new DesktopFailure("session_invalid");
        Directory.CreateDirectory(CalendarNoticeState.DefaultRoot);
        Store(File, Purpose, value);
        return null;
    }

    internal static object? Clear()
    {
        System.IO.File.Delete(File);
        return null;
    }

    /// <summary>A protected text file, or null when there is none.</summary>
    internal static string? Load(string path, string purpose)
    {
        if (!System.IO.File.Exists(path)) return null;
        var plain = Protect(System.IO.File.ReadAllBytes(path), unprotect: true, purpose);
        try { return Encoding.UTF8.GetString(plain); } finally { Array.Clear(plain); }
    }

    internal static void Store(string path, string purpose, string value)
    {
        var plain = Encoding.UTF8.GetBytes(value);
        try { Replace(path, Protect(plain, unprotect: false, purpose)); }
        finally { Array.Clear(plain); }
    }

    /// <summary>
    /// A unique temporary name and an overwriting move, as CalendarNoticeState.Write does, so a
    /// reader sees the old file or the whole new one.
    /// </summary>
    internal static void Replace(string path, byte[] bytes)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { System.IO.File.WriteAllBytes(temporary, bytes); System.IO.File.Move(temporary, path, true); }
        finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
    }

    /// <summary>
    /// DPAPI for the current user with the purpose as entropy, so data protected for one purpose
    /// cannot be read as another. unprotect: false protects, true unprotects.
    /// </summary>
    internal static byte[] Protect(byte[] value, bool unprotect, string purpose)
    {
        var entropy = Encoding.UTF8.GetBytes(purpose);
        return unprotect
            ? ProtectedData.Unprotect(value, entropy, DataProtectionScope.CurrentUser)
            : ProtectedData.Protect(value, entropy, DataProtectionScope.CurrentUser);
    }
}
