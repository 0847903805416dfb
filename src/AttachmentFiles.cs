using System.Diagnostics;

namespace Mail.Desktop;

/// <summary>
/// Attachments that the app writes before it opens them, each in a fresh folder under the root.
/// </summary>
internal sealed class AttachmentFiles(string? directory = null)
{
    private readonly string root = Path.GetFullPath(directory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALTAREL", "Mail", "Attachments"));

    /// <summary>
    /// The name is cut to its last segment, whichever separator it uses, and characters that
    /// Windows refuses in a file name become '_'; trailing dots and spaces, which Windows would
    /// drop, are trimmed, so "." and ".." are left empty and refused.
    /// </summary>
    internal string Prepare(string? name, long bytes)
    {
        var leaf = (name ?? "")[((name ?? "").LastIndexOfAny(['/', '\\']) + 1)..];
        leaf = new string(leaf.Select(c => c < ' ' || "<>:\"|?*".Contains(c) ? '_' : c).ToArray()).TrimEnd('.', ' ');
        if (leaf.Length is < 1 or > 255) throw new DesktopFailure("attachment_invalid");
        if (bytes is < 0 or > OutboundVault.RawLimit) throw new DesktopFailure("attachment_too_large");
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, leaf);
    }

    /// <summary>
    /// Only an existing file directly inside one of Prepare's folders is opened.
    /// </summary>
    internal object? Open(string? path)
    {
        var full = string.IsNullOrEmpty(path) ? "" : Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(full);
        if (folder is null || !string.Equals(Path.GetDirectoryName(folder), root, StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(Path.GetFileName(folder), "N", out _) || !File.Exists(full))
            throw new DesktopFailure("attachment_invalid");
        Process.Start(new ProcessStartInfo(full) { UseShellExecute = true })?.Dispose();
        return null;
    }
}
