using System.Diagnostics;

namespace Mail.Desktop;

internal static class MailLinks
{
    /// <summary>
    /// Only an absolute http, https or mailto URL of at most 8 KiB reaches the shell, so a link in
    /// a message can never start a program or open a local file.
    /// </summary>
    internal static object? Open(string? url)
    {
        if (url is not { Length: <= 8192 } || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "mailto"))
            throw new DesktopFailure("link_invalid");
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        return null;
    }
}
