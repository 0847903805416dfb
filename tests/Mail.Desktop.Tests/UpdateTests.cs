/*
 * Checks that DesktopUpdates.Verify accepts an update manifest only when it is signed with RSA-PSS
 * over its exact payload bytes. The manifest's URL must also match its version and build number,
 * and it must list the expected executables.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Mail.Desktop.Tests;

public class UpdateTests
{
    /// <summary>
    /// The same 64-hex-digit digest is used for the archive and for every file.
    /// </summary>
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The URL path repeats the version 1.4.2 and build 42, which Verify compares with the fields.
    /// </summary>
    private static Dictionary<string, object> Release() => new()
    {
        ["version"] = "1.4.2", ["buildNumber"] = 42, ["bytes"] = 1000, ["sha256"] = Hash,
        ["url"] = "https://updates.mail.example/api/updates/windows/releases/1.4.2/42/client.zip",
        ["files"] = new Dictionary<string, string> { ["jaltarel_mail.exe"] = Hash, ["Mail.Desktop.exe"] = Hash, ["data/app.asar"] = Hash }
    };

    /// <summary>A manifest signed with the development key that test data keeps.</summary>
    private static string Envelope(object release, Func<byte[], byte[]>? change = null)
    {
        // The payload bytes are the JSON of the release, and the signature is made over these
        // bytes.
        var payload = JsonSerializer.SerializeToUtf8Bytes(release);
        using var key = RSA.Create();
        // The private key is read from update-private.pem in the test output folder.
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-private.pem")));
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // change runs after signing, so the signature still covers the unchanged bytes.
        return JsonSerializer.Serialize(new { payload = Convert.ToBase64String((change ?? (p => p))(payload)), signature = Convert.ToBase64String(signature) });
    }

    [Fact]
    public void VerifyGivesTheReleaseOfASignedManifest()
    {
        var release = DesktopUpdates.Verify(Envelope(Release()));
        // Three files are listed, so Files.Count is 3.
        Assert.Equal(("1.4.2", 42, 1000L, 3), (release.Version, release.BuildNumber, release.Bytes, release.Files.Count));
    }

    [Fact]
    public void VerifyRefusesAChangedPayload() =>
        Assert.Equal("update_signature_invalid", Assert.Throws<DesktopFailure>(() => DesktopUpdates.Verify(
            Envelope(Release(), payload => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("42", "43"))))).Code);

    [Fact]
    public void VerifyRefusesASignedManifestThatNamesAnotherBuildOrLacksAnExecutable()
    {
        // The URL names build 41 while buildNumber is 42. It is validly signed but still refused.
        var otherUrl = Release(); otherUrl["url"] = "https://updates.mail.example/api/updates/windows/releases/1.4.2/41/client.zip";
        // Only Mail.Desktop.exe is removed, and the remaining manifest is refused.
        var noHelper = Release(); ((Dictionary<string, string>)noHelper["files"]).Remove("Mail.Desktop.exe");
        foreach (var release in new[] { otherUrl, noHelper })
            Assert.Equal("update_manifest_invalid", Assert.Throws<DesktopFailure>(() => DesktopUpdates.Verify(Envelope(release))).Code);
    }
}
