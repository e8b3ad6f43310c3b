/*
 * Installs and uninstalls the product in a target directory, holding a session-local named
 * semaphore so that only one install or uninstall runs at a time. Install validates the manifest
 * and checks for a running app, directory ownership, version order and free space. It then
 * extracts each listed archive entry into a fresh version folder, checking its length and SHA-256,
 * saves the manifest there as .files.json, swaps in the setup executable and registers through the
 * integration. On failure it restores the captured integration state and executable and deletes
 * the new folder's listed files. Uninstall reads each valid version folder's .files.json, deletes
 * those files, then removes the root records and any folders left empty.
 */
namespace FieldConsole.Deployment;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// When applicationRunning is null, InstallLayout.ApplicationRunning is used for every running-app
/// check.
/// </summary>
public sealed class InstallEngine(
    IInstallIntegration integration,
    Func<bool>? applicationRunning = null)
{
    private IInstallIntegration _integration = integration;
    private readonly Func<bool> _running = applicationRunning ?? InstallLayout.ApplicationRunning;

    /// <summary>
    /// Throws InvalidDataException on the first rule broken. Version.Build &lt; 0 means the version
    /// string has fewer than three parts, so "1.2" is rejected and "1.2.3" passes. There must be 1
    /// to 20,000 files, and one path must equal "FieldConsole.exe" exactly, case included.
    /// </summary>
    public static void ValidateManifest(PackageManifest package)
    {
        if (package.Product != "FieldConsole" ||
            !Version.TryParse(package.Version, out var version) || version.Build < 0 ||
            package.Files is not { Length: > 0 and <= 20_000 } ||
            package.Files.Any(f => f.Path == "FieldConsole.exe") == false)
        {
            throw new InvalidDataException("安装包清单无效。");
        }
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in package.Files)
        {
            // The return value is discarded; the call runs only for Child's own checks on the
            // relative path, with the temp directory as an arbitrary base.
            InstallLayout.Child(Path.GetTempPath(), file.Path);
            // Duplicates are detected ignoring case. ".files.json" is reserved because the install
            // writes the manifest under that name in the version folder.
            if (!paths.Add(file.Path) || file.Path == ".files.json" ||
                file.Size is < 0 or > 1_000_000_000 || file.Sha256.Length != 64 ||
                !file.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("安装包文件记录无效。");
            }
        }
        // Each size is at most 1e9 and there are at most 20,000 files, so this long sum cannot
        // overflow.
        if (package.Files.Sum(f => f.Size) > 2_000_000_000)
        {
            throw new InvalidDataException("安装包超过大小限制。");
        }
    }
    public async Task<Installation> InstallAsync(string target, PackageManifest package, Stream archive, string installer, bool desktopShortcut, IProgress<DeploymentProgress>? progress, CancellationToken token)
    {
        ValidateManifest(package);
        var root = InstallLayout.NormalizeRoot(target);
        // WaitOne(0) does not wait; a second caller fails at once. Release sits in a finally that
        // is entered only after the wait succeeded.
        using var gate = new Semaphore(1, 1, "Local\\FieldConsole.Deployment.Gate");
        if (!gate.WaitOne(0)) throw new IOException("另一个安装任务正在运行。");
        try
        {
            return await InstallLocked(root, package, archive, installer, desktopShortcut, progress, token);
        }
        finally { gate.Release(); }
    }

    private async Task<Installation> InstallLocked(string root, PackageManifest package, Stream archive, string installer, bool desktopShortcut, IProgress<DeploymentProgress>? progress, CancellationToken token)
    {
        if (_running())
        {
            throw new IOException("请先关闭 FieldConsole 配置台，再继续安装或更新。");
        }
        InstallLayout.CheckNoLinks(installer);
        var owner = InstallLayout.Owner(root);
        // A missing or empty directory is accepted; a non-empty one must already carry an owner
        // record.
        if (Directory.Exists(root) && owner is null && Directory.EnumerateFileSystemEntries(root).Any())
        {
            throw new IOException("所选目录已有其他文件，请选择空目录或原来的 FieldConsole 安装目录。");
        }
        var current = InstallLayout.Read(root);
        // An equal version passes, so reinstalling the same version is allowed; only downgrades
        // are refused.
        if (current is not null && Version.Parse(package.Version) < Version.Parse(current.Version))
        {
            throw new IOException("安装包版本较旧，不能覆盖当前版本。");
        }
        long needed = package.Files.Sum(f => f.Size);
        var drive = new DriveInfo(Path.GetPathRoot(root)!);
        // Example: 500 MB of files and a 100 MB installer need 500 + 200 + 64 = 764 MB free.
        if (drive.AvailableFreeSpace < needed + new FileInfo(installer).Length * 2 + 64_000_000)
        {
            throw new IOException("目标磁盘空间不足。");
        }
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(root);
        // An existing owner record keeps its id; otherwise a new random id is created and written
        // before any extraction.
        owner ??= new InstallOwner("FieldConsole", Guid.NewGuid().ToString("N"));
        InstallLayout.WriteAtomic(Path.Combine(root, ".fieldconsole-owner.json"), owner);
        // The GUID "N" format yields 32 lowercase hex digits, giving the name shape that
        // Uninstall's regex selects.
        string versionName = "v" + package.Version + "-" + Guid.NewGuid().ToString("N");
        string versionRoot = InstallLayout.Child(root, "versions/" + versionName);
        string mainExe = InstallLayout.Child(root, "FieldConsole.Setup.exe");
        string temporaryExe = InstallLayout.Child(root, ".setup-" + Guid.NewGuid().ToString("N") + ".tmp");
        string backupExe = temporaryExe + ".old";
        // When the installer already is the main executable, the copy and swap are skipped, since
        // the file would be copied onto itself.
        bool preservedCommand = Path.GetFullPath(installer).Equals(
            mainExe,
            StringComparison.OrdinalIgnoreCase);
        bool replacedMain = false, finished = false;
        object? shortcuts = null;
        Installation result = new("FieldConsole", owner.Id, package.Version, versionName, desktopShortcut, DateTimeOffset.Now);
        try
        {
            progress?.Report(new DeploymentProgress(1, "正在准备安装", "校验安装包和磁盘空间"));
            Directory.CreateDirectory(versionRoot);
            // leaveOpen keeps the caller's archive stream open after the ZipArchive is disposed.
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true))
            {
                var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in zip.Entries)
                {
                    // Every entry name is checked before anything is extracted.
                    InstallLayout.Child(versionRoot, entry.FullName);
                    if (!entries.TryAdd(entry.FullName, entry))
                    {
                        throw new InvalidDataException("安装包包含重复文件。");
                    }
                }
                // With equal counts, unique manifest paths and a lookup for each path below,
                // entries and manifest records match one to one.
                if (entries.Count != package.Files.Length) throw new InvalidDataException("安装包文件数量不匹配。");
                long completed = 0; var buffer = new byte[1 << 17];
                var timer = System.Diagnostics.Stopwatch.StartNew();
                // Starting at -100 makes the first chunk report at once, since 0 - (-100) >= 45.
                long lastReport = -100;
                foreach (var wanted in package.Files)
                {
                    token.ThrowIfCancellationRequested();
                    // entry.Length is the size declared in the archive; the bytes actually read
                    // are counted again below.
                    if (!entries.TryGetValue(wanted.Path, out var entry) || entry.Length != wanted.Size)
                        throw new InvalidDataException("安装包缺失文件或长度不符：" + wanted.Path);
                    string destination = InstallLayout.Child(versionRoot, wanted.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    await using var source = entry.Open();
                    // CreateNew throws if the file exists, which should not happen in the freshly
                    // named version folder.
                    await using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, true);
                    using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long read = 0;
                    while (true)
                    {
                        int count = await source.ReadAsync(buffer, token);
                        if (count == 0) break;
                        read += count; completed += count;
                        // Reading stops as soon as the data exceeds the declared size, rather than
                        // after the whole entry.
                        if (read > wanted.Size) throw new InvalidDataException("文件解压长度异常。");
                        digest.AppendData(buffer, 0, count);
                        await target.WriteAsync(buffer.AsMemory(0, count), token);
                        if (timer.ElapsedMilliseconds - lastReport >= 45)
                        {
                            // Extraction maps to 3–88 percent: with 250 of 500 MB done, 3 + 250 ×
                            // 85 / 500 = 45.5. Math.Max avoids division by zero when every file is
                            // empty.
                            progress?.Report(new DeploymentProgress(3 + completed * 85.0 / Math.Max(needed, 1), "正在安装文件", wanted.Path));
                            lastReport = timer.ElapsedMilliseconds;
                        }
                    }
                    // Also catches short reads; the hex digest is compared ignoring case.
                    if (read != wanted.Size || !Convert.ToHexString(digest.GetHashAndReset()).Equals(wanted.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("文件校验失败：" + wanted.Path);
                }
            }
            InstallLayout.WriteAtomic(Path.Combine(versionRoot, ".files.json"), package);
            if (!preservedCommand)
            {
                await using (var source = File.OpenRead(installer))
                await using (var target = new FileStream(temporaryExe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous))
                {
                    await source.CopyToAsync(target, token);
                }
            }
            token.ThrowIfCancellationRequested();
            // Checked again because the application could have been started during extraction.
            if (_running())
                throw new IOException("配置台已打开，请关闭后重新安装。");
            progress?.Report(new DeploymentProgress(92, "正在完成安装", "创建快捷方式与更新入口"));
            // The snapshot taken here is what the catch block passes to Restore.
            shortcuts = _integration.Capture(root);
            if (!preservedCommand)
            {
                // The old executable is copied to the backup before the move, so a later failure
                // can put it back.
                if (File.Exists(mainExe)) File.Copy(mainExe, backupExe, overwrite: false);
                File.Move(temporaryExe, mainExe, overwrite: true);
                replacedMain = true;
            }
            _integration.Register(root, result, needed + new FileInfo(installer).Length);
            // The install record is written last, so finished becomes true only after every step
            // has succeeded.
            InstallLayout.WriteAtomic(Path.Combine(root, ".fieldconsole-install.json"), result);
            finished = true;
            progress?.Report(new DeploymentProgress(100, "安装完成", root));
            return result;
        }
        catch
        {
            if (shortcuts is not null) _integration.Restore(shortcuts);
            // Without a backup there was no earlier executable, so the new one is deleted instead.
            if (replacedMain)
            {
                if (File.Exists(backupExe)) File.Move(backupExe, mainExe, overwrite: true);
                else if (File.Exists(mainExe)) File.Delete(mainExe);
            }
            throw;
        }
        finally
        {
            // On failure, only the manifest's paths and .files.json in the new version folder are
            // handed to DeleteOwned. The temp and backup copies are removed in every case, success
            // included.
            if (!finished)
                InstallLayout.DeleteOwned(versionRoot, package.Files.Select(f => f.Path).Append(".files.json"));
            if (File.Exists(temporaryExe)) File.Delete(temporaryExe);
            if (File.Exists(backupExe)) File.Delete(backupExe);
        }
    }

    /// <summary>
    /// Runs synchronously under the same semaphore name as InstallAsync, so an install and an
    /// uninstall exclude each other.
    /// </summary>
    public void Uninstall(string target, IProgress<DeploymentProgress>? progress)
    {
        string root = InstallLayout.NormalizeRoot(target);
        using var gate = new Semaphore(1, 1, "Local\\FieldConsole.Deployment.Gate");
        if (!gate.WaitOne(0)) throw new IOException("另一个安装任务正在运行。");
        try
        {
            if (_running()) throw new IOException("请先关闭 FieldConsole 配置台，再卸载。");
            var record = InstallLayout.Read(root) ?? throw new IOException("没有找到完整的安装记录。");
            string current = Environment.ProcessPath ?? "";
            // Refuses when the running process lives under the root, because its own files would
            // be among those deleted.
            if (current.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("请从外部卸载进程执行。");
            var versions = InstallLayout.Child(root, "versions");
            var manifests = new List<(string Folder, PackageManifest Manifest)>();
            if (Directory.Exists(versions))
            {
                foreach (var folder in Directory.EnumerateDirectories(versions))
                {
                    InstallLayout.CheckNoLinks(folder);
                    // Folders not named in InstallAsync's pattern, or lacking .files.json, are
                    // skipped. Every manifest is validated and its paths checked before any
                    // deletion begins.
                    if (!Regex.IsMatch(Path.GetFileName(folder), "^v[0-9]+\\.[0-9]+\\.[0-9]+(?:\\.[0-9]+)?-[a-f0-9]{32}$")) continue;
                    string file = InstallLayout.Child(folder, ".files.json");
                    if (!File.Exists(file)) continue;
                    var m = JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(file))
                            ?? throw new IOException("文件清单无效。");
                    ValidateManifest(m);
                    foreach (var f in m.Files) InstallLayout.Child(folder, f.Path);
                    manifests.Add((folder, m));
                }
            }
            for (int i = 0; i < manifests.Count; i++)
            {
                // Version folders take 0–85 percent; for two folders, the reports are 0 and 42.5.
                progress?.Report(new DeploymentProgress(i * 85.0 / Math.Max(1, manifests.Count), "正在卸载", manifests[i].Manifest.Version));
                InstallLayout.DeleteOwned(manifests[i].Folder, manifests[i].Manifest.Files.Select(f => f.Path).Append(".files.json"));
            }
            _integration.Remove(root, record);
            // Only these three root files are passed; other files in the root stay, and folders
            // are deleted only when empty.
            InstallLayout.DeleteOwned(root, ["FieldConsole.Setup.exe", ".fieldconsole-install.json", ".fieldconsole-owner.json"]);
            if (Directory.Exists(versions) && !Directory.EnumerateFileSystemEntries(versions).Any()) Directory.Delete(versions);
            if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
            progress?.Report(new DeploymentProgress(100, "卸载完成", "配置备份和个人设置已保留"));
        }
        finally { gate.Release(); }
    }
}
