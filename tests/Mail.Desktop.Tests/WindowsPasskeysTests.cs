/*
 * Malformed passkey create and get options fail with passkey_request_invalid before any Windows
 * call.
 */
using Xunit;

namespace Mail.Desktop.Tests;

public class WindowsPasskeysTests
{
    /// <summary>
    /// These three fragments are joined into creation options. A case lacks challenge, has empty
    /// pubKeyCredParams, or adds attestation "some".
    /// </summary>
    const string Rp = "\"rp\":{\"id\":\"example.com\",\"name\":\"Example\"}";
    const string User = "\"user\":{\"id\":\"AQID\",\"name\":\"ada\",\"displayName\":\"Ada\"}";
    const string Parameters = "\"pubKeyCredParams\":[{\"type\":\"public-key\",\"alg\":-7}]";

    // Parsing runs before webauthn.dll is reached, so these fail the same way on Linux.
    [Theory]
    [InlineData(true, null)]
    [InlineData(false, null)]
    [InlineData(true, "not json")]
    [InlineData(false, "[]")]
    [InlineData(true, "{" + Rp + "," + User + "," + Parameters + "}")]
    [InlineData(true, "{\"challenge\":\"AAAA\"," + Rp + "," + User + ",\"pubKeyCredParams\":[]}")]
    [InlineData(true, "{\"challenge\":\"AAAA\"," + Rp + "," + User + "," + Parameters + ",\"attestation\":\"some\"}")]
    [InlineData(false, "{\"challenge\":\"AA+A\",\"rpId\":\"example.com\"}")]
    [InlineData(false, "{\"challenge\":\"AAAA\",\"rpId\":\"example.com\",\"allowCredentials\":[{\"type\":\"public-key\",\"id\":\"A\"}]}")]
    public void MalformedOptionsAreRejectedBeforeWindowsIsCalled(bool create, string? json)
    {
        // create picks Create or Get. The get cases are null, a JSON array, a challenge containing
        // "+", and a one-character credential id.
        var failure = Assert.Throws<DesktopFailure>(() => create ? WindowsPasskeys.Create(json) : WindowsPasskeys.Get(json));
        Assert.Equal("passkey_request_invalid", failure.Code);
    }
}
