/*
 * Fetches a signed release manifest, checks its RSA-PSS signature against a public key embedded in
 * the assembly, and installs, verifies and starts the Windows client from versioned folders under
 * a per-user root. Latest downloads the size-capped envelope, and Verify turns it into a
 * WindowsRelease. Install holds an exclusive lock file while it downloads and hashes the archive
 * in a staging folder, extracts only listed entries, rechecks every file hash and moves the result
 * into versions. The verified envelope then becomes current.json. CurrentHelper, LaunchOrFocus and
 * Launch re-verify that file and every file hash before returning a path or starting a process.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mail.Desktop;

internal static partial class DesktopUpdates
{
    const string Base = "https://updates.mail.example/api/updates/windows";
    /// <summary>
    /// Matches three dot-separated decimal parts with no leading zeros, so "1.20.3" matches while
    /// "01.2.3" and "1.2" do not.
    /// </summary>
    const string VersionSyntax = @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$";
    /// <summary>
    /// Caps the downloaded archive's byte count, while the extraction cap below limits the sum of
    /// the uncompressed entry lengths.
    /// </summary>
    const long ApplicationArchiveMaximumBytes = 200_000_000;
    const long ApplicationExtractionMaximumBytes = 600_000_000;
    const int FileMinimum = 3;
    const int FileMaximum = 1000;
    const string DesktopExecutable = "Mail.Desktop.exe";
    const string LauncherExecutable = "jaltarel_mail.exe";
    const string RootLauncher = "jaltarel-mail.exe";
    const string ExecutableName = "jaltarel_mail";
    const string ShortcutName = "jaltarel - Mail.lnk";
    /// <summary>
    /// All install state lives under this folder: versions, current.json, previous.json,
    /// install.lock and the versionless launcher copy.
    /// </summary>
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "JALTAREL", "Mail");
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint window, int command);

    /// <summary>
    /// Each call builds a new client with redirects disabled, so a request reaches only the exact
    /// URL given.
    /// </summary>
    static HttpClient Http() => new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(2) };
    [GeneratedRegex(VersionSyntax)] private static partial Regex VersionPattern();
    /// <summary>
    /// Accepts only relative forward-slash paths shorter than 240 characters, with no empty, ".",
    /// ".." or control-character segments and no segment ending in a dot or space; "bin/app.dll"
    /// passes, while "bin//app.dll", "../x", "C:/x" and "a\b" fail.
    /// </summary>
    static bool ValidPath(string path) => path.Length is > 0 and < 240 && !path.Contains('\\') && !path.Contains(':') && !path.StartsWith('/') && path.Split('/').All(p => p.Length > 0 && p != "." && p != ".." && !p.EndsWith('.') && !p.EndsWith(' ') && !p.Any(char.IsControl));

    internal static WindowsRelease Verify(string envelope)
    {
        // Uses the same 131,072 limit that Latest applies while reading bytes.
        if (envelope.Length > 131_072) throw new DesktopFailure("update_manifest_invalid");
        using var document = JsonDocument.Parse(envelope);
        var root = document.RootElement;
        // The signature covers the raw payload bytes, so the payload is deserialized only after
        // verification succeeds.
        var payload = Convert.FromBase64String(root.GetProperty("payload").GetString()!);
        var signature = Convert.FromBase64String(root.GetProperty("signature").GetString()!);
        using var key = RSA.Create();
        using var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Mail.Desktop.update-public.pem")!);
        key.ImportFromPem(reader.ReadToEnd());
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new DesktopFailure("update_signature_invalid");
        var release = JsonSerializer.Deserialize<WindowsRelease>(payload, Json) ?? throw new DesktopFailure("update_manifest_invalid");
        // Url must equal the path built from Version and BuildNumber, Files must hold 3 to 1000
        // entries including both executables, and every file hash must be 64 hex characters.
        if (!VersionPattern().IsMatch(release.Version) || release.BuildNumber <= 0
        || release.Bytes is < 1 or > ApplicationArchiveMaximumBytes
        || release.Sha256.Length != 64
        || release.Url != $"{Base}/releases/{release.Version}/{release.BuildNumber}/client.zip"
        || release.Files.Count is < FileMinimum or > FileMaximum
        || !release.Files.ContainsKey(LauncherExecutable)
        || !release.Files.ContainsKey(DesktopExecutable)
        || release.Files.Keys.Any(p => !ValidPath(p)) || release.Files.Values.Any(h => h.Length != 64 || h.Any(c => !Uri.IsHexDigit(c))))
            throw new DesktopFailure("update_manifest_invalid");
        return release;
    }

    /// <summary>
    /// Returns the envelope text as well, so Install can store exactly what was verified.
    /// </summary>
    static async Task<(WindowsRelease Release, string Envelope)> Latest()
    {
        using var client = Http();
        using var response = await client.GetAsync($"{Base}/manifest", HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            // Checked before writing, so 131,000 stored bytes plus an 8,192-byte read throws
            // without buffering more.
            if (memory.Length + read > 131_072) throw new DesktopFailure("update_manifest_invalid");
            await memory.WriteAsync(buffer.AsMemory(0, read));
        }
        var envelope = Encoding.UTF8.GetString(memory.ToArray());
        return (Verify(envelope), envelope);
    }

    /// <summary>
    /// Returns version and build only when the server's build is strictly greater, so an equal
    /// build gives null.
    /// </summary>
    public static async Task<object?> Check(int current)
    {
        var latest = (await Latest()).Release;
        return latest.BuildNumber > current ? new { version = latest.Version, build = latest.BuildNumber } : null;
    }

    /// <summary>
    /// For example, Version "1.4.0" with BuildNumber 57 gives Root\versions\1.4.0-57, the folder
    /// that install and launch both resolve.
    /// </summary>
    static string VersionPath(WindowsRelease release) => Path.Combine(Root, "versions", $"{release.Version}-{release.BuildNumber}");
    /// <summary>
    /// Files not listed in the manifest are not checked, and a missing listed file fails in
    /// File.OpenRead rather than as DesktopFailure.
    /// </summary>
    static void VerifyFiles(string directory, WindowsRelease release)
    {
        foreach (var (path, hash) in release.Files)
        {
            using var stream = File.OpenRead(Path.Combine(directory, path.Replace('/', Path.DirectorySeparatorChar)));
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(hash, StringComparison.OrdinalIgnoreCase))
                throw new DesktopFailure("update_hash_invalid");
        }
    }

    public static async Task<object> Install(bool launch = false)
    {
        Directory.CreateDirectory(Root);
        // The lock stream stays open until Install returns, which serializes concurrent installs.
        using var install = await Lock();
        var (release, envelope) = await Latest();
        var currentPath = Path.Combine(Root, "current.json");
        // The stored manifest is re-verified, so an altered current.json makes the install fail;
        // an equal build is allowed and reuses its folder.
        var previous = File.Exists(currentPath) ? Verify(await File.ReadAllTextAsync(currentPath)) : null;
        if (previous is not null && release.BuildNumber < previous.BuildNumber) throw new DesktopFailure("update_downgrade_rejected");
        var target = VersionPath(release);
        // An existing version folder skips the download but is still hash-checked below.
        if (!Directory.Exists(target))
        {
            var staging = Path.Combine(Root, $"staging-{Guid.NewGuid():N}");
            Directory.CreateDirectory(staging);
            var archive = Path.Combine(staging, "client.zip");
            var unpacked = Path.Combine(staging, "unpacked");
            try
            {
                using (var client = Http())
                using (var response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    await using var input = await response.Content.ReadAsStreamAsync();
                    await using var output = File.Create(archive);
                    var buffer = new byte[65536]; long total = 0; int read;
                    // Stops as soon as the running total passes Bytes; with Bytes 1000, reads of
                    // 600 and 600 throw at 1200 before the second write.
                    while ((read = await input.ReadAsync(buffer)) > 0) { total += read; if (total > release.Bytes) throw new DesktopFailure("update_size_invalid"); await output.WriteAsync(buffer.AsMemory(0, read)); }
                    // A download shorter than Bytes is also rejected.
                    if (total != release.Bytes) throw new DesktopFailure("update_size_invalid");
                }
                using (var stream = File.OpenRead(archive)) if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new DesktopFailure("update_hash_invalid");
                Directory.CreateDirectory(unpacked);
                long extracted = 0; var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var archiveReader = ZipFile.OpenRead(archive))
                {
                    foreach (var entry in archiveReader.Entries)
                    {
                        // Directory entries are skipped because folders are created from each
                        // file's path.
                        if (entry.FullName.EndsWith('/')) continue;
                        // Each entry must be a valid path, unique ignoring case, a key of Files,
                        // and not a symbolic link by the Unix file-type bits in the upper 16
                        // attribute bits, and the running uncompressed total must stay within the
                        // cap.
                        if (!ValidPath(entry.FullName) || !paths.Add(entry.FullName) || !release.Files.ContainsKey(entry.FullName) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (extracted += entry.Length) > ApplicationExtractionMaximumBytes)
                            throw new DesktopFailure("update_archive_invalid");
                        var output = Path.Combine(unpacked, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                        entry.ExtractToFile(output);
                    }
                }
                // Every extracted path is a distinct key of Files, so equal counts mean each
                // listed file was present.
                if (paths.Count != release.Files.Count) throw new DesktopFailure("update_archive_invalid");
                VerifyFiles(unpacked, release);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The move happens only after every check, so a version folder is never left
                // holding unverified content.
                Directory.Move(unpacked, target);
            }
            finally { if (Directory.Exists(staging) && Path.GetDirectoryName(staging) == Root && Path.GetFileName(staging).StartsWith("staging-", StringComparison.Ordinal)) Directory.Delete(staging, true); }
        }
        VerifyFiles(target, release);
        // LaunchOrFocus reads this copy to check a running process against its own folder.
        await File.WriteAllTextAsync(Path.Combine(target, "release-manifest.json"), envelope);
        // The old manifest is kept as previous.json only when the build actually changes.
        if (previous is not null && previous.BuildNumber != release.BuildNumber) File.Copy(currentPath, Path.Combine(Root, "previous.json"), true);
        // Writing to a side file and then moving it over current.json means readers see either the
        // old or the new whole file.
        var next = currentPath + ".new";
        await File.WriteAllTextAsync(next, envelope);
        File.Move(next, currentPath, true);
        // The versionless launcher in the root is the file the Start menu shortcut targets.
        File.Copy(Path.Combine(target, DesktopExecutable), Path.Combine(Root, RootLauncher), true);
        Shortcut();
        // Worker restart failures of the listed kinds are logged by type name only, and other
        // exceptions propagate.
        try { await new CalendarDesktopNotices(null, null, null).Restart(); }
        catch (Exception ex) when (ex is DesktopFailure or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Trace.TraceWarning("Calendar worker restart failed after verified update: {0}", ex.GetType().Name);
        }
        try { await new NotesDesktopNotices(null, null, null).Restart(); }
        catch (Exception ex) when (ex is DesktopFailure or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Trace.TraceWarning("Notes worker restart failed after verified update: {0}", ex.GetType().Name);
        }
        if (launch) Launch();
        return new { ok = "installed" };
    }
    /// <summary>
    /// Retries every 100 ms while the file is held; after 20 seconds the filter turns false and the
    /// IOException propagates.
    /// </summary>
    static async Task<FileStream> Lock()
    {
        var started = Stopwatch.StartNew();
        while (true)
        {
            try { return new FileStream(Path.Combine(Root, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (started.Elapsed < TimeSpan.FromSeconds(20)) { await Task.Delay(100); }
        }
    }
    static void Shortcut()
    {
        // Use one Programs folder, one Mail name and the versionless launcher so notifications do not credit another client.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "JALTAREL");
        Directory.CreateDirectory(folder);
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new DesktopFailure("shortcut_unavailable");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            var shortcut = shell.CreateShortcut(Path.Combine(folder, ShortcutName));
            try
            {
                shortcut.TargetPath = Path.Combine(Root, RootLauncher);
                shortcut.WorkingDirectory = Root;
                shortcut.Save();
            }
            finally { Marshal.FinalReleaseComObject(shortcut); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    internal static void EnsureShortcut()
    {
        Shortcut();
        // Passes the same shortcut path that Shortcut writes.
        CalendarToast.SetShortcutIdentity(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "JALTAREL", ShortcutName));
    }

    internal static string CurrentHelper()
    {
        var release = Verify(File.ReadAllText(Path.Combine(Root, "current.json")));
        var directory = VersionPath(release);
        VerifyFiles(directory, release);
        return Path.Combine(directory, DesktopExecutable);
    }

    internal static void LaunchOrFocus()
    {
        // The trailing separator stops a sibling such as "versions2" from passing the prefix test.
        var versions = Path.GetFullPath(Path.Combine(Root, "versions")) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcessesByName(ExecutableName))
        using (process)
        {
            try
            {
                // Processes outside the versions folder, or without a main window, are skipped.
                var path = process.MainModule?.FileName; if (path is null || !Path.GetFullPath(path).StartsWith(versions, StringComparison.OrdinalIgnoreCase) || process.MainWindowHandle == 0) continue;
                var directory = Path.GetDirectoryName(path)!; var release = Verify(File.ReadAllText(Path.Combine(directory, "release-manifest.json")));
                // The running executable's folder must equal the folder its own manifest derives.
                if (VersionPath(release) != directory) continue;
                VerifyFiles(directory, release);
                ShowWindow(process.MainWindowHandle, 9); SetForegroundWindow(process.MainWindowHandle); return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or DesktopFailure or InvalidOperationException)
            {
                Trace.TraceWarning("Existing mail window cannot be focused: {0}", ex.GetType().Name);
            }
        }
        // Reached when no process passed every check, so a fresh instance starts from
        // current.json.
        Launch();
    }
    public static void Launch()
    {
        // Starts the launcher executable of the verified current version, with that folder as the
        // working directory and no shell execution.
        var release = Verify(File.ReadAllText(Path.Combine(Root, "current.json"))); var directory = VersionPath(release); VerifyFiles(directory, release);
        Process.Start(new ProcessStartInfo(Path.Combine(directory, LauncherExecutable)) { UseShellExecute = false, WorkingDirectory = directory });
    }
}

/// <summary>
/// The signed manifest's payload; Files maps each path in the archive to its SHA-256 hex.
/// </summary>
internal sealed record WindowsRelease(string Version, int BuildNumber, long Bytes, string Sha256, string Url, Dictionary<string, string> Files);
