using System.Text.Json;

namespace Chartroom.Core;

/// <summary>
/// In-app update — fetch a small manifest from a feed, compare versions, download the
/// installer into a folder you choose, and verify it before handing its path back.
///
/// The feed can be an https URL or a plain network/file path.
///
/// Manifest (JSON):
/// <code>
/// { "version": "0.2.0", "installer": "https://…/ChartroomSetup-0.2.0.exe",
///   "sha256": "&lt;hex&gt;", "notes": "optional release notes" }
/// </code>
/// The installer location may be relative to the manifest. <c>sha256</c> is mandatory: the
/// download is verified against it before it is returned, and a URL must be https (a plain
/// file/UNC path is allowed for a trusted network share).
/// </summary>
public static class Updater
{
    /// <summary>A feed, a manifest or an installer must be https or a file/network path — never plain http.</summary>
    public static Uri ParseFeed(string feed)
    {
        if (string.IsNullOrWhiteSpace(feed))
            throw new ArgumentException("No update feed is configured.");
        feed = feed.Trim();
        if (!Uri.TryCreate(feed, UriKind.Absolute, out var uri))
        {
            if (!Path.IsPathRooted(feed)) throw new ArgumentException("Update feed is not a full URL or path: " + feed);
            // Only rooted paths are accepted; a relative path would depend on the current
            // directory.
            uri = new Uri(Path.GetFullPath(feed));
        }
        RequireSafe(uri, "Update feed");
        return uri;
    }

    private static void RequireSafe(Uri uri, string what)
    {
        // UNC and local paths both parse with the file scheme, so this single check covers network
        // shares.
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeFile)
            throw new ArgumentException(what + " must be https:// or a file/network path (got " + uri.Scheme + "://).");
    }

    /// <summary>Parses a manifest; a relative installer resolves against the feed's own URL.</summary>
    public static UpdateInfo ParseManifest(string json, Uri feedUri)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(json).RootElement; }
        catch (JsonException ex) { throw new FormatException("The update feed is not valid JSON.", ex); }
        // TryGetProperty throws on a non-object element, so this is checked before any field
        // lookup.
        if (root.ValueKind != JsonValueKind.Object) throw new FormatException("The update feed must be a JSON object.");

        string Req(string name)
        {
            if (!root.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(v.GetString()))
                throw new FormatException("The update feed has no \"" + name + "\".");
            return v.GetString()!.Trim();
        }

        if (!Version.TryParse(Req("version"), out var version))
            throw new FormatException("The update feed's \"version\" is not a version number.");

        // An absolute installer value replaces the feed URI entirely, so the scheme check must
        // follow the resolution.
        var installer = new Uri(feedUri, Req("installer"));
        RequireSafe(installer, "Installer location");

        // Lowercased so the ordinal comparison after download matches the lowercased output of
        // Convert.ToHexString.
        var sha = Req("sha256").ToLowerInvariant();
        // Sixty-four hex digits are the 32 bytes of a SHA-256 digest.
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new FormatException("The update feed's \"sha256\" is not a SHA-256 hash.");

        var notes = root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        return new UpdateInfo(Normalize(version), installer, sha, notes);
    }

    /// <summary>1.0 and 1.0.0.0 are the same release — normalize before comparing so a version with no build/revision part still matches.</summary>
    public static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    public static bool IsNewer(Version latest, Version current) => Normalize(latest) > Normalize(current);

    private static async Task<Stream> OpenAsync(Uri uri, HttpClient http, CancellationToken ct)
    {
        if (uri.IsFile) return File.OpenRead(uri.LocalPath);
        var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Fetches and parses the manifest behind a feed (file → read, URL → download).</summary>
    public static async Task<UpdateInfo> CheckAsync(string feed, HttpClient http, CancellationToken ct = default)
    {
        var uri = ParseFeed(feed);
        await using var s = await OpenAsync(uri, http, ct).ConfigureAwait(false);
        using var reader = new StreamReader(s);
        var json = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        return ParseManifest(json, uri);
    }

    /// <summary>
    /// Downloads the installer into <paramref name="folder"/> and verifies its SHA-256 against the
    /// manifest before returning the path. A mismatch deletes the file and throws — the caller
    /// never gets an unverified installer.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, string folder, HttpClient http, CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(info.InstallerUri.LocalPath);
        if (string.IsNullOrEmpty(name) || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = $"ChartroomSetup-{info.Version}.exe";
        // File.Create overwrites an earlier download with the same name.
        var target = Path.Combine(folder, name);

        await using (var src = await OpenAsync(info.InstallerUri, http, ct).ConfigureAwait(false))
        await using (var dst = File.Create(target))
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);

        string actual;
        // The hash is taken from the file as written on disk, after the copy streams have been
        // closed.
        await using (var f = File.OpenRead(target))
        {
            var hash = await System.Security.Cryptography.SHA256.HashDataAsync(f, ct).ConfigureAwait(false);
            actual = Convert.ToHexString(hash).ToLowerInvariant();
        }
        if (actual != info.Sha256)
        {
            File.Delete(target);
            throw new InvalidDataException("The downloaded installer failed its integrity check (SHA-256 mismatch) and was deleted.");
        }
        return target;
    }
}
