/*
 * Checks InstallEngine.ValidateManifest: a manifest that holds FieldConsole.exe and distinct
 * relative paths passes, while each Refused case breaks one rule and must throw
 * InvalidDataException.
 */
using FieldConsole.Deployment;

namespace FieldConsole.Tests;

public class InstallEngineTests
{
    /// <summary>
    /// 64 hex characters pass validation, and one value serves every file because the file contents
    /// are not checked.
    /// </summary>
    static readonly string Hash = new('a', 64);

    static PackageManifest Manifest(params PackageFile[] extra) =>
        new("FieldConsole", "1.2.3", [new("FieldConsole.exe", 10, Hash), new("lib/Core.dll", 20, Hash), .. extra]);

    [Fact]
    public void Accepts_a_valid_manifest() => InstallEngine.ValidateManifest(Manifest());

    /// <summary>
    /// "LIB/core.dll" differs from "lib/Core.dll" only in case, yet it counts as a duplicate path.
    /// </summary>
    public static TheoryData<string, PackageManifest> Refused => new()
    {
        { "leaves the folder", Manifest(new PackageFile("../outside.dll", 1, Hash)) },
        { "duplicate path", Manifest(new PackageFile("LIB/core.dll", 1, Hash)) },
        { "no FieldConsole.exe", new("FieldConsole", "1.2.3", [new("lib/Core.dll", 20, Hash)]) },
        { "bad hash", Manifest(new PackageFile("a.dll", 1, new string('g', 64))) },
    };

    [Theory, MemberData(nameof(Refused))]
    public void Refuses_a_bad_manifest(string reason, PackageManifest manifest)
    {
        Assert.NotEmpty(reason);
        Assert.Throws<InvalidDataException>(() => InstallEngine.ValidateManifest(manifest));
    }
}
