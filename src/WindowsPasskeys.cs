/*
 * Turns WebAuthn JSON options from the app into calls to webauthn.dll, and the results back into
 * credential objects ready for JSON. Create and Get first parse the whole input into a Creation or
 * Request record, so bad input is refused before any native memory is taken. Make and Assert then
 * build the clientDataJSON and copy every string and array into one Native scope. They call
 * Windows with the foreground window as owner, copy the returned bytes out, and free the Windows
 * result in a finally block. The clientDataJSON bytes passed to Windows are the same ones returned
 * to the app, base64url encoded.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Mail.Desktop;

/// <summary>
/// Creates and uses passkeys through the Windows WebAuthn API (webauthn.dll). The app sends the
/// options in their WebAuthn JSON form and gets the credential back in its JSON form, with every
/// binary field in unpadded base64url.
/// </summary>
internal static class WindowsPasskeys
{
    const int UserCancelled = unchecked((int)0x80090036); // NTE_USER_CANCELLED
    /// <summary>
    /// Counted in UTF-16 characters of the JSON string and checked before any parsing.
    /// </summary>
    const int InputMaximum = 65_536;
    // Timeout used when the options name none: the WebAuthn recommended default of five minutes.
    const uint DefaultTimeout = 300_000;
    // WEBAUTHN_MAX_USER_ID_LENGTH.
    const int UserIdMaximum = 64;

    /// <summary>
    /// Holds only strings, arrays and numbers, so it stays valid after the JsonDocument is
    /// disposed; Attachment, UserVerification and Attestation already hold webauthn.h constant
    /// values, with Attachment 0 meaning any.
    /// </summary>
    internal sealed record Creation(string Challenge, string RpId, string RpName, byte[] UserId, string UserName, string UserDisplayName, int[] Algorithms,
        uint Timeout, byte[][] Exclude, uint Attachment, bool ResidentKey, uint UserVerification, uint Attestation);
    /// <summary>
    /// Allow is empty when the options list no credentials.
    /// </summary>
    internal sealed record Request(string Challenge, string RpId, uint Timeout, byte[][] Allow, uint UserVerification);

    /// <summary>
    /// Parsing comes first, so bad input throws before Make or Assert allocates native memory or
    /// shows a dialog.
    /// </summary>
    internal static object? Create(string? json) => Make(ParseCreation(json));
    internal static object? Get(string? json) => Assert(ParseRequest(json));

    /// <summary>
    /// Reads PublicKeyCredentialCreationOptionsJSON. Parsing never touches webauthn.dll, so
    /// malformed options fail the same way on every platform.
    /// </summary>
    internal static Creation ParseCreation(string? json) => Parse(json, root =>
    {
        // Each step throws when its member is missing or of the wrong kind; Parse turns those
        // library exceptions into passkey_request_invalid.
        var challenge = Challenge(root);
        var rp = root.GetProperty("rp");
        var user = root.GetProperty("user");
        var userId = Decode(Text(user, "id"));
        // The limit counts decoded bytes, not base64url characters, and is enforced before Windows
        // sees the id.
        Require(userId.Length <= UserIdMaximum);
        // Every entry must have type public-key and an integer alg; an entry of another type fails
        // the whole request instead of being skipped, and an alg outside Int32 range raises
        // FormatException.
        int[] algorithms = [.. root.GetProperty("pubKeyCredParams").EnumerateArray().Select(p => PublicKey(p) ? p.GetProperty("alg").GetInt32() : throw Invalid())];
        // With no algorithms there is nothing to create, so an empty list is refused.
        Require(algorithms.Length > 0);
        // When authenticatorSelection is absent, selection is the default JsonElement, and
        // Optional and Choice treat every member of it as absent.
        Optional(root, "authenticatorSelection", out var selection);
        // The enum values map in order to the WEBAUTHN_* constants 1, 2, 3; an absent value takes
        // the WebAuthn default (any attachment, user verification preferred, no attestation).
        return new Creation(challenge, RpId(Text(rp, "id")), Text(rp, "name"), userId, Text(user, "name"), Text(user, "displayName"), algorithms,
            Timeout(root), Descriptors(root, "excludeCredentials"),
            Choice(selection, "authenticatorAttachment", 0, "platform", "cross-platform"),
            // A passkey is a discoverable credential: residentKey "required", or the older flag.
            Optional(selection, "residentKey", out var resident) ? resident.GetString() == "required" : Optional(selection, "requireResidentKey", out var require) && require.GetBoolean(),
            Choice(selection, "userVerification", 2, "required", "preferred", "discouraged"),
            Choice(root, "attestation", 1, "none", "indirect", "direct"));
    });

    /// <summary>
    /// Reads PublicKeyCredentialRequestOptionsJSON, like ParseCreation without webauthn.dll.
    /// </summary>
    internal static Request ParseRequest(string? json) => Parse(json, root =>
        new Request(Challenge(root), RpId(Text(root, "rpId")), Timeout(root), Descriptors(root, "allowCredentials"),
            Choice(root, "userVerification", 2, "required", "preferred", "discouraged")));

    /// <summary>
    /// The reader runs while the document is alive and must return only copied values, because the
    /// JsonDocument is disposed on return.
    /// </summary>
    static T Parse<T>(string? json, Func<JsonElement, T> read)
    {
        if (json is null || json.Length > InputMaximum) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            // Missing members (KeyNotFoundException), wrong kinds (InvalidOperationException) and
            // out-of-range numbers (FormatException) from read all end as one failure; a
            // DesktopFailure from Require passes the filter unchanged.
            return read(document.RootElement);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { throw Invalid(); }
    }

    /// <summary>
    /// Returns the failure rather than throwing it, so it can sit in throw expressions such as ok ?
    /// x : throw Invalid().
    /// </summary>
    static DesktopFailure Invalid() => new("passkey_request_invalid");
    static void Require(bool condition) { if (!condition) throw Invalid(); }

    // GetString would read a JSON null as null, so the kind is checked first.
    static string Text(JsonElement parent, string name) =>
        parent.GetProperty(name) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : throw Invalid();

    /// <summary>
    /// The id also becomes the origin in clientDataJSON, so an empty one is refused.
    /// </summary>
    static string RpId(string id) { Require(id.Length > 0); return id; }

    // The challenge goes into clientDataJSON exactly as given, but must still be valid base64url.
    static string Challenge(JsonElement root) { var challenge = Text(root, "challenge"); Decode(challenge); return challenge; }

    /// <summary>
    /// A descriptor without a string type throws in Text; any other type string gives false, which
    /// callers turn into a failure.
    /// </summary>
    static bool PublicKey(JsonElement descriptor) => Text(descriptor, "type") == "public-key";

    // A member of an absent parent, or one given as JSON null, counts as absent.
    static bool Optional(JsonElement parent, string name, out JsonElement value)
    {
        // TryGetProperty on a default element would throw, so the Undefined check lets an absent
        // parent, such as a missing authenticatorSelection, count as absent.
        if (parent.ValueKind != JsonValueKind.Undefined && parent.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null) return true;
        value = default;
        return false;
    }

    /// <summary>
    /// A negative, fractional or over-large timeout makes GetUInt32 throw FormatException, and a
    /// non-number throws InvalidOperationException; both end as passkey_request_invalid.
    /// </summary>
    static uint Timeout(JsonElement root) => Optional(root, "timeout", out var timeout) ? timeout.GetUInt32() : DefaultTimeout;

    /// <summary>
    /// Returns the position of the string in values plus one: for userVerification, "required"
    /// gives 1 and "discouraged" 3. A non-string or unknown value fails, and an absent one gives
    /// the caller's default.
    /// </summary>
    static uint Choice(JsonElement parent, string name, uint absent, params string[] values)
    {
        if (!Optional(parent, name, out var value)) return absent;
        var index = Array.IndexOf(values, value.ValueKind == JsonValueKind.String ? value.GetString() : null);
        return index < 0 ? throw Invalid() : (uint)index + 1;
    }

    /// <summary>
    /// An absent or null list gives an empty array; each entry must be of type public-key, and its
    /// id is decoded to bytes.
    /// </summary>
    static byte[][] Descriptors(JsonElement root, string name) =>
        Optional(root, name, out var list) ? [.. list.EnumerateArray().Select(c => PublicKey(c) ? Decode(Text(c, "id")) : throw Invalid())] : [];

    /// <summary>
    /// Strict unpadded base64url: only A-Z a-z 0-9 - _, never empty, and no length that leaves a
    /// single character over. Plain base64 characters, padding and whitespace are rejected.
    /// </summary>
    internal static byte[] Decode(string text)
    {
        // A final group of one character carries only 6 bits, too few for a byte, so such lengths
        // cannot be valid.
        Require(text.Length > 0 && text.Length % 4 != 1 && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
        // Example: "AAA" pads to "AAA=" (3 rounded up to 4) and decodes to two bytes; "AAAAAA"
        // pads to eight characters and gives four bytes.
        return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '='));
    }

    /// <summary>
    /// Windows hashes these exact bytes with SHA-256, and the same bytes are returned to the app,
    /// so the signed hash matches what the app passes on; the origin is https plus the RP id.
    /// </summary>
    static byte[] ClientDataJson(string type, string challenge, string rpId) =>
        JsonSerializer.SerializeToUtf8Bytes(new { type, challenge, origin = "https://" + rpId, crossOrigin = false });

    static object Make(Creation options)
    {
        var clientData = ClientDataJson("webauthn.create", options.Challenge, options.RpId);
        // Disposed only at method end, after the call and the copying out, because every pointer
        // in the structures below refers to its blocks.
        using var native = new Native();
        // One native copy of the type string is shared by every algorithm entry and every exclude
        // descriptor.
        var publicKey = native.Text("public-key");
        var rp = new RpEntity { Version = 1, Id = native.Text(options.RpId), Name = native.Text(options.RpName) };
        var user = new UserEntity { Version = 1, IdLength = (uint)options.UserId.Length, Id = native.Bytes(options.UserId), Name = native.Text(options.UserName), DisplayName = native.Text(options.UserDisplayName) };
        var parameters = new CoseParameters { Count = (uint)options.Algorithms.Length, Items = native.Structs(options.Algorithms.Select(a => new CoseParameter { Version = 1, CredentialType = publicKey, Algorithm = a }).ToArray()) };
        // Extensions and Flags stay zero, so no extensions are requested; RequireResidentKey is a
        // BOOL, hence 1 or 0.
        var makeOptions = new MakeOptions
        {
            Version = 1, TimeoutMilliseconds = options.Timeout, CredentialList = native.CredentialList(options.Exclude, publicKey),
            AuthenticatorAttachment = options.Attachment, RequireResidentKey = options.ResidentKey ? 1 : 0, UserVerificationRequirement = options.UserVerification, AttestationConveyancePreference = options.Attestation
        };
        var client = native.ClientData(clientData);
        // Stays 0 unless Windows hands back an attestation, so the finally frees only what was
        // returned.
        nint result = 0;
        try
        {
            // The foreground window owns the Windows passkey dialog; Check throws on cancel, on a
            // failing HRESULT, or on a missing result.
            Check(WebAuthNAuthenticatorMakeCredential(GetForegroundWindow(), in rp, in user, in parameters, in client, in makeOptions, out result), result);
            // The structure and its byte fields are copied out before the finally frees the
            // Windows memory they point into.
            var attestation = Marshal.PtrToStructure<CredentialAttestation>(result);
            var id = Copy(attestation.CredentialId, attestation.CredentialIdLength);
            // A credential without an id cannot be used later, so it counts as a failure.
            if (id.Length == 0) throw new DesktopFailure("passkey_failed");
            var encoded = GoogleDesktopOAuth.Base64Url(id);
            return new
            {
                id = encoded, rawId = encoded, type = "public-key",
                response = new { clientDataJSON = GoogleDesktopOAuth.Base64Url(clientData), attestationObject = GoogleDesktopOAuth.Base64Url(Copy(attestation.AttestationObject, attestation.AttestationObjectLength)) }
            };
        }
        finally { if (result != 0) WebAuthNFreeCredentialAttestation(result); }
    }

    static object Assert(Request options)
    {
        var clientData = ClientDataJson("webauthn.get", options.Challenge, options.RpId);
        using var native = new Native();
        // Only the allowed credentials, timeout and user verification are set;
        // AuthenticatorAttachment stays 0, any authenticator.
        var getOptions = new GetOptions
        {
            Version = 1, TimeoutMilliseconds = options.Timeout, CredentialList = native.CredentialList(options.Allow, native.Text("public-key")),
            UserVerificationRequirement = options.UserVerification
        };
        var client = native.ClientData(clientData);
        nint result = 0;
        try
        {
            // Unlike in Make, the RP id goes to Windows as a separate string rather than inside an
            // entity structure.
            Check(WebAuthNAuthenticatorGetAssertion(GetForegroundWindow(), native.Text(options.RpId), in client, in getOptions, out result), result);
            var assertion = Marshal.PtrToStructure<Assertion>(result);
            var id = Copy(assertion.Credential.Id, assertion.Credential.IdLength);
            if (id.Length == 0) throw new DesktopFailure("passkey_failed");
            var encoded = GoogleDesktopOAuth.Base64Url(id);
            // The user handle may be missing from an assertion; an empty one is returned as JSON
            // null.
            var userHandle = Copy(assertion.UserId, assertion.UserIdLength);
            return new
            {
                id = encoded, rawId = encoded, type = "public-key",
                response = new
                {
                    clientDataJSON = GoogleDesktopOAuth.Base64Url(clientData),
                    authenticatorData = GoogleDesktopOAuth.Base64Url(Copy(assertion.AuthenticatorData, assertion.AuthenticatorDataLength)),
                    signature = GoogleDesktopOAuth.Base64Url(Copy(assertion.Signature, assertion.SignatureLength)),
                    userHandle = userHandle.Length == 0 ? null : GoogleDesktopOAuth.Base64Url(userHandle)
                }
            };
        }
        finally { if (result != 0) WebAuthNFreeAssertion(result); }
    }

    /// <summary>
    /// Any other negative HRESULT, or success without a result pointer, becomes passkey_failed.
    /// </summary>
    static void Check(int hresult, nint result)
    {
        // The user closing the Windows dialog is told apart from every other failure.
        if (hresult == UserCancelled) throw new DesktopFailure("passkey_cancelled");
        if (hresult < 0 || result == 0) throw new DesktopFailure("passkey_failed");
    }

    static byte[] Copy(nint source, uint length)
    {
        // A null pointer or a zero length gives an empty array instead of a copy.
        if (source == 0 || length == 0) return [];
        var bytes = new byte[length];
        Marshal.Copy(source, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Native memory for one call: every string, byte array and struct array the WebAuthn
    /// structures point to lives in HGlobal memory that is freed when the call is done.
    /// </summary>
    sealed class Native : IDisposable
    {
        /// <summary>
        /// Every native block handed out by this scope, freed together in Dispose.
        /// </summary>
        readonly List<nint> blocks = [];

        nint Keep(nint block) { blocks.Add(block); return block; }
        internal nint Text(string value) => Keep(Marshal.StringToHGlobalUni(value));

        internal nint Bytes(byte[] value)
        {
            // An empty array still gets a one-byte block, so its pointer is a real allocation
            // while the length passed alongside says zero.
            var block = Keep(Marshal.AllocHGlobal(Math.Max(value.Length, 1)));
            Marshal.Copy(value, 0, block, value.Length);
            return block;
        }

        internal nint Structs<T>(T[] items) where T : struct
        {
            // With no items the pointer is null, matching a Count of 0.
            if (items.Length == 0) return 0;
            var size = Marshal.SizeOf<T>();
            var block = Keep(Marshal.AllocHGlobal(size * items.Length));
            // Each item is written at its own offset in the one block; fDeleteOld is false because
            // the memory is fresh.
            for (var i = 0; i < items.Length; i++) Marshal.StructureToPtr(items[i], block + i * size, false);
            return block;
        }

        /// <summary>
        /// Both the ids and the array live in this scope; an empty ids array yields Count 0 and a
        /// null Items.
        /// </summary>
        internal Credentials CredentialList(byte[][] ids, nint publicKey) => new()
        {
            Count = (uint)ids.Length,
            Items = Structs(ids.Select(id => new Credential { Version = 1, IdLength = (uint)id.Length, Id = Bytes(id), CredentialType = publicKey }).ToArray())
        };

        /// <summary>
        /// HashAlgorithm names the hash that Windows applies to the JSON bytes.
        /// </summary>
        internal ClientDataInformation ClientData(byte[] json) =>
            new() { Version = 1, JsonLength = (uint)json.Length, Json = Bytes(json), HashAlgorithm = Text("SHA-256") };

        /// <summary>
        /// Structures built from this scope hold its pointers and must not be used after this runs.
        /// </summary>
        public void Dispose() { foreach (var block in blocks) Marshal.FreeHGlobal(block); }
    }

    // The structures of webauthn.h at their first versions, with the fields in header order.
    [StructLayout(LayoutKind.Sequential)] struct RpEntity { public uint Version; public nint Id, Name, Icon; }
    /// <summary>
    /// IdLength precedes Id as in the header; the Icon fields stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct UserEntity { public uint Version, IdLength; public nint Id, Name, Icon, DisplayName; }
    [StructLayout(LayoutKind.Sequential)] struct ClientDataInformation { public uint Version, JsonLength; public nint Json, HashAlgorithm; }
    /// <summary>
    /// Algorithm is signed because COSE algorithm identifiers can be negative.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct CoseParameter { public uint Version; public nint CredentialType; public int Algorithm; }
    [StructLayout(LayoutKind.Sequential)] struct CoseParameters { public uint Count; public nint Items; }
    /// <summary>
    /// Used for list entries passed in, and also inline inside the returned assertion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Credential { public uint Version, IdLength; public nint Id, CredentialType; }
    [StructLayout(LayoutKind.Sequential)] struct Credentials { public uint Count; public nint Items; }
    [StructLayout(LayoutKind.Sequential)] struct Extensions { public uint Count; public nint Items; }
    [StructLayout(LayoutKind.Sequential)]
    struct MakeOptions
    {
        /// <summary>
        /// Credentials and Extensions are embedded by value, each a count and a pointer, not
        /// pointers to separate structures.
        /// </summary>
        public uint Version, TimeoutMilliseconds; public Credentials CredentialList; public Extensions Extensions;
        public uint AuthenticatorAttachment; public int RequireResidentKey; public uint UserVerificationRequirement, AttestationConveyancePreference, Flags;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct GetOptions
    {
        public uint Version, TimeoutMilliseconds; public Credentials CredentialList; public Extensions Extensions;
        public uint AuthenticatorAttachment, UserVerificationRequirement, Flags;
    }
    // Outputs are read only up to their first-version fields; later versions only append.
    [StructLayout(LayoutKind.Sequential)]
    struct CredentialAttestation
    {
        /// <summary>
        /// Several fields are declared only to keep later offsets right; Make reads just the
        /// attestation object and the credential id.
        /// </summary>
        public uint Version; public nint FormatType; public uint AuthenticatorDataLength; public nint AuthenticatorData; public uint AttestationLength; public nint Attestation;
        public uint AttestationDecodeType; public nint AttestationDecode; public uint AttestationObjectLength; public nint AttestationObject; public uint CredentialIdLength; public nint CredentialId;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct Assertion
    {
        /// <summary>
        /// Credential is inline, so its id pointer is read straight from the copied structure.
        /// </summary>
        public uint Version, AuthenticatorDataLength; public nint AuthenticatorData; public uint SignatureLength; public nint Signature;
        public Credential Credential; public uint UserIdLength; public nint UserId;
    }

    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    /// <summary>
    /// Each in parameter passes its structure by reference, as the header's pointer parameters
    /// expect; the output pointer must go to the matching free function.
    /// </summary>
    [DllImport("webauthn.dll")] static extern int WebAuthNAuthenticatorMakeCredential(nint window, in RpEntity rp, in UserEntity user, in CoseParameters parameters, in ClientDataInformation clientData, in MakeOptions options, out nint attestation);
    [DllImport("webauthn.dll")] static extern int WebAuthNAuthenticatorGetAssertion(nint window, nint rpId, in ClientDataInformation clientData, in GetOptions options, out nint assertion);
    [DllImport("webauthn.dll")] static extern void WebAuthNFreeCredentialAttestation(nint attestation);
    [DllImport("webauthn.dll")] static extern void WebAuthNFreeAssertion(nint assertion);
}
