/*
 * Shell tests: opening a link refuses non-web or relative URLs, and attachment files are prepared
 * and opened only inside a private root.
 */
using Xunit;

namespace Mail.Desktop.Tests;

public class ShellTests
{
    [Fact]
    public void LinkOpenRefusesScriptAndRelativeUrls()
    {
        // Script, relative, file-scheme and null URLs all fail with the same code.
        foreach (var url in new[] { "javascript:alert(1)", "/inbox/1", "inbox", "file:///etc/passwd", null })
            Assert.Equal("link_invalid", Assert.Throws<DesktopFailure>(() => MailLinks.Open(url)).Code);
    }

    [Fact]
    public void AttachmentsArePreparedInFreshFoldersUnderTheRootAndOpenedOnlyThere()
    {
        // A fresh temporary root per run, removed with its contents in the finally block.
        var root = Path.Combine(Path.GetTempPath(), "attachments-" + Guid.NewGuid().ToString("N"));
        try
        {
            var files = new AttachmentFiles(root);
            // The ".." segments are dropped and the characters <, > and ? become "_". The name
            // ends up in a subfolder one level below the root.
            var first = files.Prepare(@"..\..\Rechnung<1>?.pdf", 10);
            var second = files.Prepare("Rechnung<1>?.pdf", 10);
            Assert.Equal("Rechnung_1__.pdf", Path.GetFileName(first));
            Assert.Equal(root, Path.GetDirectoryName(Path.GetDirectoryName(first)));
            // The same name prepared twice gets two different folders.
            Assert.NotEqual(Path.GetDirectoryName(first), Path.GetDirectoryName(second));
            // One byte over the raw limit is refused before any path is made.
            Assert.Equal("attachment_too_large", Assert.Throws<DesktopFailure>(() => files.Prepare("a.pdf", OutboundVault.RawLimit + 1L)).Code);
            Assert.Equal("attachment_invalid", Assert.Throws<DesktopFailure>(() => files.Prepare("..", 1)).Code);

            var outside = Path.Combine(root, "outside.pdf");
            File.WriteAllText(outside, "");
            // A file directly in the root, a path Prepare itself returned, and a file outside the
            // root are all refused.
            foreach (var path in new[] { outside, first, typeof(ShellTests).Assembly.Location })
                Assert.Equal("attachment_invalid", Assert.Throws<DesktopFailure>(() => files.Open(path)).Code);
        }
        finally { Directory.Delete(root, true); }
    }
}
