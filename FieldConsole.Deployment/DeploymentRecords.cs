namespace FieldConsole.Deployment;

/// <summary>
/// The package's file list, validated by InstallEngine.ValidateManifest and kept as .files.json in
/// each version folder.
/// </summary>
public sealed record PackageManifest(string Product, string Version, PackageFile[] Files);

/// <summary>
/// Path is relative to the version folder; Sha256 is 64 hex digits.
/// </summary>
public sealed record PackageFile(string Path, long Size, string Sha256);

/// <summary>
/// The .fieldconsole-install.json record of a finished install.
/// </summary>
public sealed record Installation(string Product, string Id, string Version, string VersionFolder, bool DesktopShortcut, DateTimeOffset Installed);

/// <summary>
/// The .fieldconsole-owner.json record that marks a folder as a FieldConsole install root.
/// </summary>
public sealed record InstallOwner(string Product, string Id);

public sealed record DeploymentProgress(double Percent, string Stage, string Detail);

/// <summary>
/// The signed payload of the update feed.
/// </summary>
public sealed record UpdateRelease(string Product, string Version, long Size, string Sha256, string Url, string Notes);
