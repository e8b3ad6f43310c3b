using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;

namespace FieldConsole.Core;

/// <summary>
/// Lists the serial ports and the USB devices with a problem code that Windows knows (WMI
/// Win32_PnPEntity).
/// </summary>
public static class DeviceDetector
{
    /// <summary>Common USB-serial chips by vendor ID: chip family and the maker's official driver page.</summary>
    static readonly (string Vid, string Chip, string Url)[] Chips =
    [
        ("VID_1A86", "WCH CH340/CH341", "https://www.wch.cn/downloads/CH341SER_EXE.html"),
        ("VID_10C4", "Silicon Labs CP210x", "https://www.silabs.com/developers/usb-to-uart-bridge-vcp-drivers"),
        ("VID_0403", "FTDI FT232", "https://ftdichip.com/drivers/vcp-drivers/"),
        ("VID_067B", "Prolific PL2303", "https://www.prolific.com.tw/US/ShowProduct.aspx?p_id=225&pcid=41"),
    ];

    public static IReadOnlyList<PortDevice> Scan()
    {
        using var searcher = new ManagementObjectSearcher("SELECT Name, HardwareID, ConfigManagerErrorCode, Service FROM Win32_PnPEntity WHERE PNPClass = 'Ports' OR (ConfigManagerErrorCode <> 0 AND PNPDeviceID LIKE 'USB%')");
        using var found = searcher.Get();
        var result = new List<PortDevice>();
        foreach (var item in found.Cast<ManagementObject>())
            using (item)
            {
                string name = item["Name"] as string ?? "未知设备"; var ids = item["HardwareID"] as string[] ?? []; int code = Convert.ToInt32(item["ConfigManagerErrorCode"] ?? 0);
                var chip = Chips.FirstOrDefault(c => ids.Any(id => id.Contains(c.Vid, StringComparison.OrdinalIgnoreCase)));
                result.Add(new PortDevice(name, Regex.Match(name, @"\b(COM\d+)\b").Groups[1].Value, chip.Chip ?? "", item["Service"] as string ?? "", Status(code), ids.FirstOrDefault() ?? "", chip.Url ?? "")
                    { HardwareIds = ids, ErrorCode = code });
            }
        return result.OrderBy(d => d.Port.Length == 0).ThenBy(d => d.Port.Length).ThenBy(d => d.Port).ToArray();
    }

    /// <summary>A short status; every problem names its "代码 N", which the window counts and refuses ports by.</summary>
    static string Status(int code) => code switch
    {
        0 => "正常",
        28 => "未安装驱动（代码 28）",
        22 => "设备已禁用（代码 22）",
        10 => "设备无法启动（代码 10）",
        _ => $"设备异常（代码 {code}）"
    };
}

/// <summary>A vendor driver package: Inf is the full path of its INF file.</summary>
public sealed record DriverPackage(string Name, string Version, string Inf, IReadOnlyCollection<string> HardwareIds);

/// <summary>
/// The built-in driver packages: vendor INF packages shipped beside the exe in the Drivers folder.
/// </summary>
public static class DriverCatalog
{
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "Drivers");

    public static IReadOnlyList<DriverPackage> Packages() => !Directory.Exists(Folder) ? [] :
        Directory.EnumerateFiles(Folder, "*.inf", new System.IO.EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive }).Order(StringComparer.OrdinalIgnoreCase).Select(Read).ToArray();

    /// <summary>
    /// The first package whose INF lists one of the device's hardware IDs; null when none does.
    /// </summary>
    public static DriverPackage? Match(PortDevice device) =>
        Packages().FirstOrDefault(p => device.HardwareIds.Append(device.HardwareId).Any(id => id.Length > 0 && p.HardwareIds.Contains(id)));

    static DriverPackage Read(string inf)
    {
        // Every comma- or equals-separated field of a non-comment line counts as listed, which
        // covers the hardware IDs of the models sections.
        var lines = File.ReadAllLines(inf).Select(l => l.Split(';')[0].Trim()).Where(l => l.Length > 0).ToArray();
        var ids = lines.SelectMany(l => l.Split(',', '=')).Select(f => f.Trim()).Where(f => f.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // DriverVer = date,version: the version after the comma.
        var driverVer = lines.Select(l => Regex.Match(l, @"^DriverVer\s*=\s*(?:[^,]*,)?\s*(\S+)", RegexOptions.IgnoreCase)).FirstOrDefault(m => m.Success)?.Groups[1].Value ?? "";
        return new DriverPackage(Path.GetFileNameWithoutExtension(inf), driverVer, Path.GetFullPath(inf), ids);
    }
}

/// <summary>
/// Decides when an automatic driver install may start; each device (by hardware ID) is tried
/// automatically at most once.
/// </summary>
public sealed class DriverInstallPolicy
{
    readonly HashSet<string> _tried = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True only for an automatic, idle, sessionless code-28 device with a package that was not tried before; true records the try.</summary>
    public bool TryBegin(PortDevice device, DriverPackage? package, bool sessionOpen, bool busy, bool automatic) =>
        automatic && !sessionOpen && !busy && device.ErrorCode == 28 && package is not null && _tried.Add(device.HardwareId);
}

/// <summary>
/// Installs a built-in driver package through this same exe started elevated with
/// "--install-driver &lt;inf&gt;", which runs pnputil.
/// </summary>
public static class DriverInstaller
{
    /// <summary>Windows' ERROR_CANCELLED: the UAC prompt was refused.</summary>
    public const int Cancelled = 1223;
    /// <summary>The elevated run was asked for a package the catalog does not hold.</summary>
    public const int UnknownPackage = 20001;

    public static async Task<int> RequestAsync(PortDevice device, DriverPackage package, CancellationToken token)
    {
        var info = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("无法定位程序文件。"), $"--install-driver \"{package.Inf}\"") { UseShellExecute = true, Verb = "runas" };
        try
        {
            using var process = Process.Start(info) ?? throw new InvalidOperationException("驱动安装进程未启动。");
            await process.WaitForExitAsync(token);
            return process.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == Cancelled) { return Cancelled; }
    }

    /// <summary>The elevated side: installs only a package the catalog knows, and returns pnputil's code.</summary>
    public static async Task<int> RunElevatedAsync(string[] args)
    {
        var package = DriverCatalog.Packages().FirstOrDefault(p => args.Length == 2 && p.Inf.Equals(Path.GetFullPath(args[1]), StringComparison.OrdinalIgnoreCase));
        if (package is null) return UnknownPackage;
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "pnputil.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[] { "/add-driver", package.Inf, "/install" }) info.ArgumentList.Add(arg);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("pnputil 未启动。");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    public static bool IsSuccessCode(int code) => code is 0 or 3010;

    public static string Describe(int code) => code switch
    {
        0 => "驱动安装完成。",
        3010 => "驱动已安装，重启电脑后生效。",
        259 => "驱动包已加入系统，但没有设备采用它（代码 259）。",
        Cancelled => "已取消管理员授权，驱动未安装。",
        UnknownPackage => "驱动包不在内置驱动目录中，已拒绝安装。",
        _ => $"驱动安装失败，pnputil 返回代码 {code}。"
    };
}
