using System.Security.Cryptography;
using System.Text;

namespace Mail.Desktop;

/// <summary>
/// What one Google purpose asks for, and where its grant is kept.
/// </summary>
internal sealed class GooglePermissionProfile
{
    private const string Email = "https://www.googleapis.com/auth/userinfo.email";
    private GooglePermissionProfile(string purpose, string requested) { Purpose = purpose; Requested = requested; }
    internal string Purpose { get; }
    /// <summary>Space-separated; the organizer purposes add the address that the userinfo check reads.</summary>
    internal string Requested { get; }

    internal static GooglePermissionProfile For(string purpose) => purpose switch
    {
        "mail" => new(purpose, GoogleDesktopOAuth.Scope),
        "calendar" => new(purpose, "https://www.googleapis.com/auth/calendar " + Email),
        "contacts" => new(purpose, "https://www.googleapis.com/auth/contacts " + Email),
        _ => throw new DesktopFailure("invalid_google_purpose")
    };

    /// <summary>
    /// Every requested scope must stand in the granted list, so a narrower grant is refused.
    /// </summary>
    internal bool Granted(string scope)
    {
        var granted = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Requested.Split(' ').All(granted.Contains);
    }

    /// <summary>
    /// Mail grants are kept under the bare address, which Revoke reads; the others are prefixed.
    /// </summary>
    internal string VaultKey(string address) => Purpose == "mail" ? address : Purpose + ":" + address;
}

/// <summary>
/// Google grants and the linked accounts list, one DPAPI file per owner and key.
/// </summary>
internal sealed class GoogleVault(string? directory = null)
{
    private readonly string root = Path.GetFullPath(directory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALTAREL", "Mail", "Google"));

    /// <summary>
    /// A canonical lower-case "D" GUID, as OutboundVault's ids are, so it is safe as a path segment.
    /// </summary>
    internal static string Owner(string? value) => value is not null && Guid.TryParseExact(value, "D", out var g) && g.ToString() == value
        ? value : throw new DesktopFailure("google_owner_invalid");

    internal static string Address(string? value)
    {
        var address = value?.Trim().ToLowerInvariant() ?? "";
        int at = address.IndexOf('@');
        if (address.Length > 254 || at < 1 || at == address.Length - 1 || address.IndexOf('@', at + 1) >= 0 || address.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new DesktopFailure("google_address_invalid");
        return address;
    }

    /// <summary>
    /// The key holds an address, so the file is named by its SHA-256 instead.
    /// </summary>
    private string PathFor(string owner, string key, string extension)
    {
        string directory = Path.Combine(root, Owner(owner));
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + extension);
    }

    private static string Purpose(string owner, string key) => "jaltarel-mail.google.v1|" + owner + "|" + key;

    /// <summary>
    /// FileShare.None makes the open handle the lock; it is retried every 100 ms for 30 seconds,
    /// as CalendarNoticeState.Lock does, and the IOException then reaches the caller.
    /// </summary>
    internal async Task<FileStream> Lock(string owner, string key)
    {
        var path = PathFor(owner, key, ".lock");
        var until = DateTimeOffset.UtcNow.AddSeconds(30);
        while (true) try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTimeOffset.UtcNow < until) { await Task.Delay(100); }
    }

    internal string? Read(string owner, string key) => SessionVault.Load(PathFor(owner, key, ".dpapi"), Purpose(owner, key));
    internal void Write(string owner, string key, string value) => SessionVault.Store(PathFor(owner, key, ".dpapi"), Purpose(owner, key), value);
    internal void Delete(string owner, string key) => File.Delete(PathFor(owner, key, ".dpapi"));

    /// <summary>
    /// The app's list of linked accounts, kept as given; its file name is no hash, so it never
    /// meets a grant's.
    /// </summary>
    internal string? AccountsRead(string? owner)
    {
        owner = Owner(owner);
        return SessionVault.Load(Path.Combine(root, owner, "accounts.dpapi"), Purpose(owner, "accounts"));
    }
    internal void AccountsWrite(string? owner, string? value)
    {
        owner = Owner(owner);
        if (value is null || value.Length > 64 * 1024) throw new DesktopFailure("google_accounts_invalid");
        Directory.CreateDirectory(Path.Combine(root, owner));
        SessionVault.Store(Path.Combine(root, owner, "accounts.dpapi"), Purpose(owner, "accounts"), value);
    }
}
