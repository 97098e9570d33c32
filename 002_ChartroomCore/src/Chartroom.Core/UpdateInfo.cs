namespace Chartroom.Core;

/// <summary>
/// One published release: its version, where its installer is, the installer's SHA-256
/// hash and the release notes.
/// </summary>
public sealed record UpdateInfo(Version Version, Uri InstallerUri, string Sha256, string Notes);
