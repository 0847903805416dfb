using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Mail.Desktop;

internal static class SignatureClipboard
{
    const uint UnicodeText = 13;
    const int Limit = 1_048_576;
    [DllImport("user32.dll")] static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormatW(string name);
    [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] static extern nint GetClipboardData(uint format);
    [DllImport("kernel32.dll")] static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")] static extern nuint GlobalSize(nint memory);

    /// <summary>
    /// Answers the HTML fragment and the plain text on the clipboard, each null when absent, or null
    /// when neither is there. Another program may hold the clipboard briefly, so opening is retried
    /// for about half a second before the read fails.
    /// </summary>
    internal static object? Read()
    {
        var opened = false;
        for (var attempt = 0; attempt < 10 && !opened; attempt++)
        {
            opened = OpenClipboard(0);
            if (!opened) Thread.Sleep(50);
        }
        if (!opened) throw new DesktopFailure("signature_clipboard_unavailable");
        string? html, text;
        try
        {
            var htmlFormat = RegisterClipboardFormatW("HTML Format");
            html = htmlFormat == 0 ? null : Fragment(Block(htmlFormat));
            var unicode = Block(UnicodeText);
            if (unicode is null) text = null;
            else
            {
                var chars = MemoryMarshal.Cast<byte, char>(unicode.AsSpan(0, unicode.Length & ~1));
                var end = chars.IndexOf('\0');
                text = new string(end < 0 ? chars : chars[..end]);
            }
        }
        finally { CloseClipboard(); }
        return html is null && text is null ? null : new { html, text };
    }

    /// <summary>
    /// Copies one clipboard block. The limit is checked against the allocation size, which Windows
    /// may round up slightly past the content.
    /// </summary>
    static byte[]? Block(uint format)
    {
        if (!IsClipboardFormatAvailable(format)) return null;
        var handle = GetClipboardData(format);
        if (handle == 0) return null;
        var size = GlobalSize(handle);
        if (size > Limit) throw new DesktopFailure("signature_clipboard_too_large");
        var pointer = GlobalLock(handle);
        if (pointer == 0) return null;
        try
        {
            var bytes = new byte[(int)size];
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
            return bytes;
        }
        finally { GlobalUnlock(handle); }
    }

    /// <summary>
    /// "HTML Format" starts with an ASCII header such as "Version:0.9\r\nStartHTML:…\r\nStartFragment:
    /// 000000105\r\nEndFragment:000000180\r\n"; the offsets count UTF-8 bytes from the start of the
    /// block. Only the header, which ends before the first '&lt;', is searched, so markup in the
    /// content cannot pose as an offset.
    /// </summary>
    static string? Fragment(byte[]? block)
    {
        if (block is null) return null;
        var headerEnd = Array.IndexOf(block, (byte)'<');
        var header = Encoding.ASCII.GetString(block, 0, headerEnd < 0 ? block.Length : headerEnd);
        var start = Regex.Match(header, @"^StartFragment:(\d{1,10})\r?$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
        var end = Regex.Match(header, @"^EndFragment:(\d{1,10})\r?$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
        if (!start.Success || !end.Success) return null;
        var from = long.Parse(start.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var to = long.Parse(end.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        if (from > to || to > block.Length) return null;
        return Encoding.UTF8.GetString(block, (int)from, (int)(to - from));
    }
}
