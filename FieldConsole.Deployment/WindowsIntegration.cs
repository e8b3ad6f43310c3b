/*
 * Ties an install root to a per-user Windows uninstall registry key and to desktop and Start Menu
 * shortcuts. Capture records the key's values and the bytes of any existing shortcuts, and refuses
 * when another existing install directory or an unclaimed shortcut is in the way. Register then
 * writes the shortcuts and the key. Restore rolls back to a Capture result, and Remove clears
 * everything only for a matching install.
 */
using Microsoft.Win32;

namespace FieldConsole.Deployment;

public sealed class WindowsIntegration : IInstallIntegration
{
    public const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FieldConsole";
    private readonly string _registryPath;
    private readonly string _desktop;
    private readonly string _startMenu;

    /// <summary>
    /// A null argument falls back to the standard uninstall path or to the user's Desktop or
    /// Programs folder; either shortcut is the file FieldConsole.lnk inside its folder.
    /// </summary>
    public WindowsIntegration(string? registryPath = null, string? desktop = null, string? startMenu = null)
    {
        _registryPath = registryPath ?? RegistryPath;
        _desktop = Path.Combine(desktop ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FieldConsole.lnk");
        _startMenu = Path.Combine(startMenu ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FieldConsole.lnk");
    }

    /// <summary>
    /// Always reads the constant RegistryPath, not an overridden one, and returns the normalized
    /// root only when that directory exists and InstallLayout.Owner accepts it.
    /// </summary>
    public static string? InstalledRoot()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        var root = key?.GetValue("InstallLocation") as string;
        return root is not null && Directory.Exists(root) && InstallLayout.Owner(root) is not null
            ? InstallLayout.NormalizeRoot(root) : null;
    }

    public object Capture(string root)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_registryPath);
        var existing = key?.GetValue("InstallLocation") as string;
        // A recorded directory that differs only by letter case counts as the same root, and a
        // recorded directory that no longer exists does not block a new one.
        if (existing is not null && !existing.Equals(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(existing))
            throw new IOException("已有其他安装目录，请使用原目录更新或先卸载。");
        var links = new Dictionary<string, byte[]?>();
        foreach (var path in new[] { _desktop, _startMenu })
        {
            InstallLayout.CheckNoLinks(path);
            // With no install recorded, an existing shortcut is taken to belong to something else,
            // so capture fails instead of overwriting it.
            if (File.Exists(path) && existing is null)
                throw new IOException("同名快捷方式已经存在，请先重命名该快捷方式。");
            // A null entry marks a shortcut that did not exist, so Restore deletes it rather than
            // writing bytes back.
            links[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        // Values stays null when the key is absent, which tells Restore to leave the key deleted.
        var values = key?.GetValueNames().Select(n => new RegistryValue(n, key.GetValue(n), key.GetValueKind(n))).ToArray();
        return new Snapshot(values, links);
    }

    public void Register(string root, Installation state, long size)
    {
        var setup = InstallLayout.Child(root, "FieldConsole.Setup.exe");
        // The desktop link is optional, but the Start Menu link is always written; both start the
        // setup program with --launch and take the installed executable's icon.
        if (state.DesktopShortcut) CreateShortcut(_desktop, setup, "--launch", InstallLayout.Executable(root, state));
        else if (File.Exists(_desktop)) File.Delete(_desktop);
        CreateShortcut(_startMenu, setup, "--launch", InstallLayout.Executable(root, state));
        using var key = Registry.CurrentUser.CreateSubKey(_registryPath)!;
        key.SetValue("DisplayName", "FieldConsole 串口配置台");
        key.SetValue("DisplayVersion", state.Version);
        key.SetValue("Publisher", "FieldConsole");
        key.SetValue("InstallLocation", root);
        key.SetValue("InstallId", state.Id);
        key.SetValue("DisplayIcon", InstallLayout.Executable(root, state));
        key.SetValue("UninstallString", $"\"{setup}\" --uninstall \"{root}\"");
        key.SetValue("ModifyPath", $"\"{setup}\" --manage");
        // EstimatedSize is in kilobytes, for example 5,242,880 bytes gives 5120, and it is capped
        // at int.MaxValue.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, size / 1024), RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public void Restore(object snapshot)
    {
        var state = (Snapshot)snapshot;
        // Deleting the whole key first drops any values Register added that were not in the
        // snapshot; false suppresses the error when the key is missing.
        Registry.CurrentUser.DeleteSubKeyTree(_registryPath, false);
        if (state.Values is not null)
        {
            using var key = Registry.CurrentUser.CreateSubKey(_registryPath)!;
            foreach (var value in state.Values) key.SetValue(value.Name, value.Value, value.Kind);
        }
        foreach (var (path, bytes) in state.Links)
        {
            if (bytes is null) { if (File.Exists(path)) File.Delete(path); }
            else File.WriteAllBytes(path, bytes);
        }
    }

    public void Remove(string root, Installation state)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(_registryPath))
        {
            // Nothing is removed unless the key exists and both InstallLocation, compared
            // case-insensitively, and InstallId match this install.
            if ((key?.GetValue("InstallLocation") as string)?.Equals(root, StringComparison.OrdinalIgnoreCase) != true ||
                key?.GetValue("InstallId") as string != state.Id)
                return;
        }
        foreach (var path in new[] { _desktop, _startMenu })
        {
            InstallLayout.CheckNoLinks(path);
            if (File.Exists(path)) File.Delete(path);
        }
        Registry.CurrentUser.DeleteSubKeyTree(_registryPath, false);
    }

    private static void CreateShortcut(string path, string target, string args, string icon)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // WScript.Shell is reached through late-bound COM, so a missing ProgID becomes an
        // IOException here.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows 快捷方式组件不可用。");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic link = shell.CreateShortcut(path);
            try
            {
                link.TargetPath = target;
                link.Arguments = args;
                link.WorkingDirectory = Path.GetDirectoryName(target);
                link.IconLocation = icon;
                link.Description = "FieldConsole 串口配置台";
                link.Save();
            }
            finally
            {
                // The nested finally blocks release the link and then the shell, even when Save
                // throws.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            }
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    private sealed record RegistryValue(string Name, object? Value, RegistryValueKind Kind);
    private sealed record Snapshot(RegistryValue[]? Values, Dictionary<string, byte[]?> Links);
}
