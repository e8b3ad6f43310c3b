/*
 * Builds change plans for Maipu devices. Wan moves a static IPv4 WAN from one physical interface
 * to an idle one, and Import merges pasted configuration into the running one. Each trimmed line
 * is checked against anchored, case-insensitive regex whitelists, and problems are collected as
 * issues rather than aborting the plan. Commands pass through the profile's Command formatter, and
 * the plan carries the baseline hash. Assertions describe the lines, headers, routed state or
 * trunk sets expected afterwards.
 */
using System.Text.RegularExpressions;

namespace FieldConsole.Core;

/// <summary>迈普设备的 WAN 迁移与配置导入计划。</summary>
internal static class MaipuPlans
{
    /// <summary>
    /// Accepts message-digest keys with type 0 or 7 followed by any remaining text.
    /// </summary>
    private const string Ospf =
        """ip ospf (?:network (?:broadcast|non-broadcast|point-to-point|point-to-multipoint(?: non-broadcast)?)|authentication (?:message-digest|null)|message-digest-key \d+ (?:md5|sm3) [07] .+)""";
    private const string Common =
        """(?:description .+|(?:no )?shutdown|speed (?:auto|10|100|1000)|duplex (?:auto|full|half))""";
    /// <summary>
    /// Wraps the pattern in a group anchored at both ends, so "shutdown" or "no shutdown" matches
    /// Common but "shutdown now" does not.
    /// </summary>
    private static bool Match(string text, string pattern) =>
        Regex.IsMatch(text, "^(?:" + pattern + ")$", RegexOptions.IgnoreCase);

    public static ChangePlan Wan(RouterConfig c, string source, string target)
    {
        var issues = new List<string>(); var cmds = new List<string>();
        var expected = new List<ConfigAssertion>();
        var s = c.Interfaces.FirstOrDefault(b => b.Name == source);
        var t = c.Interfaces.FirstOrDefault(b => b.Name == target);
        // Returns a plan with no commands when either interface is missing, both are the same, or
        // either is not physical.
        if (s is null || t is null || s == t || !DeviceProfile.IsPhysical(source) || !DeviceProfile.IsPhysical(target))
            return new("WAN 接口迁移", c.Hash, [], [], ["请选择两个不同的物理以太网接口。"]);
        // Trimming lets the whitelists and the exact Contains checks ignore indentation.
        var sl = s.Lines.Select(l => l.Trim()).ToArray();
        var tl = t.Lines.Select(l => l.Trim()).ToArray();
        foreach (var l in sl)
            if (!Match(l, Common + """|no switchport|ip address [\d.]+ [\d.]+|""" + Ospf))
                issues.Add("源口含未适配业务配置：" + RouterConfig.Redact(l));
        // The target counts as idle only if it has common lines and switchport toggles.
        foreach (var l in tl) if (!Match(l, Common + "|(?:no )?switchport")) issues.Add("目标口不是空闲接口：" + RouterConfig.Redact(l));
        // NoReferences reports by throwing ArgumentException. If the source throws, the target is
        // not checked.
        try { NetworkPlans.NoReferences(c, s); NetworkPlans.NoReferences(c, t); }
        catch (ArgumentException e) { issues.Add(e.Message); }
        var addr = sl.Where(l => l.StartsWith("ip address ")).ToArray();
        // With zero or several address lines, the plan is still built and copies every address
        // line found.
        if (addr.Length != 1) issues.Add("源接口需要一个静态 IPv4 地址。");
        if (sl.Contains("shutdown")) issues.Add("源接口已关闭，请先确认当前 WAN。");
        // The source address is removed before the same line is given to the target. The target
        // stays shut while it is reconfigured and is raised by the final no shutdown.
        cmds.AddRange(["end", "configure terminal", s.Header, "shutdown", "no ip address", "exit",
                       t.Header, "shutdown"]);
        if (!tl.Contains("no switchport")) cmds.Add("no switchport");
        cmds.AddRange(addr);
        // Only these prefixes are copied, so switchport and shutdown lines stay on the source.
        foreach (var l in sl.Where(l => l.StartsWith("ip ospf ") || l.StartsWith("speed ") ||
                                          l.StartsWith("duplex ") || l.StartsWith("description ")))
        {
            cmds.Add(l);
            expected.Add(new(t.Header, l));
        }
        cmds.AddRange(["no shutdown", "end"]);
        // These checks expect the source to be shut, the target not shut and the target routed.
        expected.Add(new(s.Header, "shutdown", "line"));
        expected.Add(new(t.Header, "shutdown", "line-absent"));
        expected.Add(new(t.Header, "", "routed"));
        return new("WAN 迁移：" + source + " -> " + target, c.Hash,
            [.. cmds.Select(c.Profile.Command)],
            ["源接口关闭并移除地址；空闲目标接口切换为三层，接收原 IPv4 和已适配的 OSPF 参数。"],
            issues, source, target, addr.FirstOrDefault()) {
            Dialect = DeviceDialect.Maipu, Assertions = expected
        };
    }

    public static ChangePlan Import(RouterConfig baseline, string text)
    {
        var issues = new List<string>(); var cmds = new List<string>();
        var expected = new List<ConfigAssertion>();
        try
        {
            // Exceptions from parsing or the VLAN helpers end the loop and become issues, and
            // commands gathered so far are still returned.
            var incoming = RouterConfig.Parse(text, DeviceProfile.Maipu);
            foreach (var b in incoming.Blocks)
            {
                bool iface = b.Header.StartsWith("interface "), vlan = Match(b.Header, "vlan \\d+");
                bool global = Match(b.Header, """hostname [A-Za-z0-9_.-]+|(?:no )?ip route [\d.]+ [\d.]+ [\d.]+|ip name-server [\d.]+|ntp server [\d.]+""");
                // Because of operator precedence, the block passes if it is a physical or VLAN
                // interface, a vlan block, or a whitelisted global line.
                if (!(iface && (DeviceProfile.IsPhysical(b.Name) || Match(b.Name, """VLAN \d+""")) || vlan || global))
                    issues.Add("未适配的配置块：" + RouterConfig.Redact(b.Header));
                // Detects nesting by indentation width, for example lines indented by 1 and 2 give
                // two distinct widths.
                if (b.Lines.Select(l => l.Length - l.TrimStart().Length).Distinct().Count() > 1)
                    issues.Add("暂不支持多层配置块：" + b.Header);
                var lines = b.Lines.Select(l => l.Trim()).ToArray();
                foreach (var l in lines)
                {
                    // Vlan blocks allow only name, and global blocks allow no subcommands, so any
                    // line under them is reported.
                    if (!(iface
                        ? Match(l, Common + """|(?:no )?switchport|ip address [\d.]+ [\d.]+|""" + Ospf + """|switchport mode (?:access|trunk)|switchport access vlan \d+|switchport trunk pvid vlan \d+|switchport trunk allowed vlan (?:all|add [\d,-]+)|no switchport trunk allowed vlan (?:all|[\d,-]+)""")
                        : vlan && Match(l, """name [A-Za-z0-9_.-]+"""))) issues.Add("未适配的子命令：" + RouterConfig.Redact(l));
                    // Allowed-list lines are not asserted literally. The merged trunk set below is
                    // asserted instead.
                    if (!l.Contains("switchport trunk allowed vlan "))
                        expected.Add(new(b.Header, l, l == "no shutdown" ? "enabled" : "line"));
                }
                // 合并型 Trunk 只看到 add 时必须混合现有运行配置；允许列表是集合，不能靠顺序猜。
                if (lines.Any(l => l.Contains("switchport trunk allowed vlan ")))
                {
                    var current = baseline.Blocks.FirstOrDefault(x => x.Header == b.Header)
                        ?.Lines.Select(l => l.Trim()) ?? [];
                    // A switchport toggle in the import discards the baseline lines for this port.
                    if (lines.Contains("switchport") || lines.Contains("no switchport")) current = [];
                    var merged = current.Concat(lines).ToArray();
                    if (!merged.Contains("switchport mode trunk"))
                        issues.Add("Trunk 允许列表缺少端口 Trunk 模式：" + b.Header);
                    expected.Add(new(b.Header,
                        NetworkPlans.CompactVlans(NetworkPlans.TrunkVlans(baseline.Profile, merged)),
                        "trunk"));
                }
                // For example, "no ip route …" asserts that "ip route …" no longer exists.
                if (b.Header.StartsWith("no "))
                    expected.Add(new(b.Header[3..], "", "header-absent"));
                else expected.Add(new(b.Header, "", "header"));
                // Each block re-enters configuration mode, so it never inherits the previous
                // block's submode.
                cmds.AddRange(["end", "configure terminal", b.Header]);
                cmds.AddRange(lines);
            }
            cmds.Add("end");
            if (cmds.Any(s => s.Contains(';') || s.Any(char.IsControl))) issues.Add("配置不能包含控制字符或分号。");
        }
        catch (Exception e) when (e is ArgumentException or System.IO.InvalidDataException)
        {
            issues.Add(e.Message);
        }
        // Duplicate messages collapse, for example one per block from repeated exceptions.
        return new("配置合并导入", baseline.Hash, [.. cmds.Select(baseline.Profile.Command)],
            ["按文件内容合并，不会自动删除文件中未出现的现有配置。"], [.. issues.Distinct()]) {
            Dialect = DeviceDialect.Maipu, Assertions = expected
        };
    }
}
