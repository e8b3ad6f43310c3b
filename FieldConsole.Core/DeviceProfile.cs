/*
 * Works out a device's command dialect from its version text and turns that dialect into the exact
 * command strings the console sends. Detect picks a shared profile instance, and the instance
 * properties and Command swap in Maipu-specific wording where it differs. InterfaceName and
 * IsPhysical put interface names into one spelling so that Checks can add a per-port show command
 * for each physical interface of a parsed config. PortDevice holds one port or device entry and
 * its display label.
 */
using System.Text.RegularExpressions;

namespace FieldConsole.Core;

public sealed record DeviceProfile(DeviceDialect Dialect)
{
    public static DeviceProfile Unknown { get; } = new(DeviceDialect.Unknown);
    public bool Supported => Dialect != DeviceDialect.Unknown;
    public bool IsMaipu => Dialect == DeviceDialect.Maipu;
    public string NativePrefix => IsMaipu ? "switchport trunk pvid vlan " : "switchport trunk native vlan ";
    public string ClearTrunk => IsMaipu ? "no switchport trunk allowed vlan all" : "switchport trunk allowed vlan remove 1-4094";
    public string ShowInterface => IsMaipu ? "show interface" : "show interfaces";
    /// <summary>
    /// Maipu gets the interface keyword in lowercase, so "interface GigabitEthernet 0/1" becomes
    /// "interface gigabitethernet 0/1". A space must follow the keyword, and other dialects get the
    /// text back unchanged.
    /// </summary>
    public string Command(string value) => IsMaipu
        ? Regex.Replace(value, @"^(interface |show interface )(FastEthernet|GigabitEthernet|VLAN|Loopback|Cellular) ", m => m.Groups[1].Value + m.Groups[2].Value.ToLowerInvariant() + " ", RegexOptions.IgnoreCase)
        : value;
    public static DeviceProfile Maipu { get; } = new(DeviceDialect.Maipu);
    public static DeviceProfile Ruijie { get; } = new(DeviceDialect.Ruijie);
    public static DeviceProfile Detect(string version)
    {
        // Maipu needs both the vendor word and the MyPower OS phrase. Because it is checked first,
        // text that also contains RGOS is still treated as Maipu.
        if (Regex.IsMatch(version, @"\bMaipu\b", RegexOptions.IgnoreCase) && Regex.IsMatch(version, @"MyPower\s*(?:\(R\))?\s*Operating System", RegexOptions.IgnoreCase)) return Maipu;
        if (Regex.IsMatch(version, @"\bRGOS\b", RegexOptions.IgnoreCase)) return Ruijie;
        return Unknown;
    }
    public static string InterfaceName(string name)
    {
        // Optional spacing and any letter case are allowed, so "gigabitethernet0/1" becomes
        // "GigabitEthernet 0/1". A short form like "Gi0/1" does not match and is only trimmed.
        var m = Regex.Match(name.Trim(), @"^(FastEthernet|GigabitEthernet|VLAN|Loopback|Cellular)\s*(\d+(?:/\d+)*(?:\.\d+)?)$", RegexOptions.IgnoreCase);
        return m.Success ? new[] { "FastEthernet", "GigabitEthernet", "VLAN", "Loopback", "Cellular" }.Single(k => k.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) + " " + m.Groups[2].Value : name.Trim();
    }
    /// <summary>
    /// Only Fast/GigabitEthernet with two or three slash-separated numbers count, so
    /// "GigabitEthernet 0/1.100" and "GigabitEthernet 0" are rejected.
    /// </summary>
    public static bool IsPhysical(string name) => Regex.IsMatch(InterfaceName(name), @"^(?:FastEthernet|GigabitEthernet) \d+(?:/\d+){1,2}$");
    /// <summary>
    /// The order is: fixed base checks, a show per physical interface, then IP/ARP/clock, then
    /// dialect extras. A null config adds no per-interface commands.
    /// </summary>
    public IReadOnlyList<string> Checks(RouterConfig? config) =>
        new[] { "show version", "show ip route", "show ip ospf neighbor", "show vlan", ShowInterface }
        .Concat(config?.Interfaces.Where(b => IsPhysical(b.Name)).Select(b => Command(ShowInterface + " " + b.Name)) ?? Array.Empty<string>())
        .Concat(new[] { IsMaipu ? "show ip interface" : "show ip interface brief", "show arp", "show clock" })
        .Concat(IsMaipu ? new[] { "show name-server" } : new[] { "show ntp status", "show logging" }).ToArray();
}

public sealed record PortDevice(string Name, string Port, string Chip, string Driver, string Status, string HardwareId, string DriverUrl)
{
    public string[] HardwareIds { get; init; } = [];
    public int ErrorCode { get; init; }
    public string Label => Port.Length > 0 ? Port + " | " + Name : Name;
}
