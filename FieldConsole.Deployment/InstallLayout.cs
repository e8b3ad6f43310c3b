using System.Diagnostics;
using System.Text.Json;

namespace FieldConsole.Deployment;

/// <summary>
/// Paths and records of an install root: root/.fieldconsole-owner.json, root/.fieldconsole-install.json,
/// root/FieldConsole.Setup.exe and root/versions/&lt;folder&gt;/FieldConsole.exe.
/// </summary>
public static class InstallLayout
{
    public static bool ApplicationRunning()
    {
        var processes = Process.GetProcessesByName("FieldConsole");
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    public static string NormalizeRoot(string target) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));

    /// <summary>
    /// The full path of a relative path under root; a rooted path or one that leaves root is
    /// refused with InvalidDataException.
    /// </summary>
    public static string Child(string root, string relative)
    {
        if (relative.Length == 0 || Path.IsPathRooted(relative)) throw new InvalidDataException("路径无效：" + relative);
        string parent = NormalizeRoot(root) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(parent, relative));
        if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("路径超出安装目录：" + relative);
        return full;
    }

    /// <summary>
    /// Refuses a path when it, or any existing parent, is a symbolic link or junction.
    /// </summary>
    public static void CheckNoLinks(string path)
    {
        for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            var info = new FileInfo(current);
            // Attributes reads -1 for a path that does not exist.
            if ((int)info.Attributes != -1 && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("路径包含符号链接或联接点：" + current);
        }
    }

    public static InstallOwner? Owner(string root) => ReadJson<InstallOwner>(Path.Combine(root, ".fieldconsole-owner.json"));

    public static Installation? Read(string root) => ReadJson<Installation>(Path.Combine(root, ".fieldconsole-install.json"));

    private static T? ReadJson<T>(string path) where T : class => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;

    /// <summary>
    /// Writes JSON to a temporary file beside path, then moves it over path.
    /// </summary>
    public static void WriteAtomic<T>(string path, T value)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value));
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Deletes the listed files inside folder, then the folders, folder included, that this left
    /// empty.
    /// </summary>
    public static void DeleteOwned(string folder, IEnumerable<string> files)
    {
        if (!Directory.Exists(folder)) return;
        string root = NormalizeRoot(folder);
        var parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        foreach (var file in files)
        {
            string path = Child(root, file);
            if (File.Exists(path)) File.Delete(path);
            for (string? parent = Path.GetDirectoryName(path); parent is not null && parent.Length > root.Length; parent = Path.GetDirectoryName(parent)) parents.Add(parent);
        }
        // Deepest first, so a parent is empty once its children are gone.
        foreach (var parent in parents.OrderByDescending(p => p.Length))
            if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent);
    }

    public static string Executable(string root, Installation state) => Child(root, "versions/" + state.VersionFolder + "/FieldConsole.exe");
}
