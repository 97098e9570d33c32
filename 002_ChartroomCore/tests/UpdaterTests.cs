/*
 * Tests for Updater that use a local file as the release feed: a latest.json manifest beside a
 * fake installer, both written into the test's temp folder. The tests cover reading the manifest,
 * comparing versions, downloading with a SHA-256 check, deleting a download whose hash does not
 * match, and refusing plain http or malformed manifests.
 */
using System.Security.Cryptography;

namespace Chartroom.Core.Tests;

public class UpdaterTests : InTempFolder
{
    private static readonly HttpClient Http = new();
    private static readonly byte[] Installer = "MZ not really an installer"u8.ToArray();

    /// <summary>
    /// Always writes the installer as ChartroomSetup-2.1.exe, whatever the installer argument.
    /// hashOf lets a test record the hash of other bytes so that verification fails. Returns the
    /// manifest's path.
    /// </summary>
    private string Feed(string version = "2.1", string installer = "ChartroomSetup-2.1.exe", byte[]? hashOf = null)
    {
        File.WriteAllBytes(PathOf("ChartroomSetup-2.1.exe"), Installer);
        var sha = Convert.ToHexString(SHA256.HashData(hashOf ?? Installer));
        File.WriteAllText(PathOf("latest.json"),
            $$"""{ "version": "{{version}}", "installer": "{{installer}}", "sha256": "{{sha}}", "notes": "Faster." }""");
        return PathOf("latest.json");
    }

    [Fact]
    public async Task Finds_a_newer_release_in_a_file_feed_and_downloads_it_verified()
    {
        var info = await Updater.CheckAsync(Feed(), Http);
        Assert.Equal(new Version(2, 1, 0, 0), info.Version);
        Assert.Equal("Faster.", info.Notes);
        Assert.True(Updater.IsNewer(info.Version, new Version(2, 0, 9)));
        // 2.1 against 2.1 is not newer once both are padded with zeros.
        Assert.False(Updater.IsNewer(info.Version, new Version(2, 1)));

        var path = await Updater.DownloadAsync(info, PathOf("download"), Http);
        Assert.Equal(PathOf("download/ChartroomSetup-2.1.exe"), path);
        Assert.Equal(Installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task A_mismatched_download_is_deleted()
    {
        var info = await Updater.CheckAsync(Feed(hashOf: [1, 2, 3]), Http);
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(info, PathOf("download"), Http));
        // The download folder exists but is empty, so the failed file was removed.
        Assert.Empty(Directory.GetFiles(PathOf("download")));
    }

    [Fact]
    public async Task Refuses_plain_http_and_a_manifest_it_cannot_trust()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => Updater.CheckAsync("http://updates.invalid/latest.json", Http));
        // A plain http installer link is rejected even when the feed itself is a local file.
        await Assert.ThrowsAsync<ArgumentException>(() => Updater.CheckAsync(Feed(installer: "http://updates.invalid/setup.exe"), Http));
        await Assert.ThrowsAsync<FormatException>(() => Updater.CheckAsync(Feed(version: "two"), Http));

        var feed = new Uri(PathOf("latest.json"));
        Assert.Throws<FormatException>(() => Updater.ParseManifest("{ \"version\": ", feed));
        Assert.Throws<FormatException>(() => Updater.ParseManifest("""{ "version": "2.1", "installer": "a.exe" }""", feed));
        Assert.Throws<FormatException>(() => Updater.ParseManifest("""{ "version": "2.1", "installer": "a.exe", "sha256": "abc" }""", feed));
    }

    [Fact]
    public void Normalize_makes_missing_parts_zero()
        => Assert.Equal(Updater.Normalize(new Version(1, 0, 0, 0)), Updater.Normalize(new Version(1, 0)));
}
