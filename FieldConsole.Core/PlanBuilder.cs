/*
 * Builds change plans for supported non-Maipu devices and hands Maipu devices to MaipuPlans.
 * Import parses pasted config text and checks every block header and child line against allowlists
 * and a forbidden-prefix list. It then replays each block from global configuration mode. Wan
 * moves a single static IPv4 WAN setup from one gigabit port to another by clearing the source and
 * then configuring the target. Both collect problems into an unsupported list instead of stopping,
 * and every plan carries the baseline config's Hash.
 */
using System.Text.RegularExpressions;

namespace FieldConsole.Core;

public static class PlanBuilder
{
    private static readonly Regex GlobalAllowed = new(@"^(hostname |webmaster |username |no username |enable (password |secret |service )|no enable service |(?:no )?service password-encryption$|vlan \d+$|no vlan \d+$|interface (?:FastEthernet|GigabitEthernet|VLAN|Loopback|Cellular) [\d/]+$|router ospf \d+$|ip (?:prefix-list |access-list (?:extended|standard) |route |name-server )|no ip (?:route |prefix-list )|crypto (?:isakmp |ipsec transform-set |map )|snmp-server |logging server |ntp server |line (?:con|aux|vty) |control-plane(?: (?:protocol|manage|data))?$|diffserv domain |cwmp$|ref parameter )", RegexOptions.IgnoreCase);
    /// <summary>
    /// The lookahead stops prefix matches only when a word character or hyphen follows. So "exit"
    /// and "wr memory" are forbidden, but "exit-address-family" is not.
    /// </summary>
    private static readonly Regex Forbidden = new(@"^(?:do|reload|reboot|erase|delete|format|copy|boot|upgrade|shell|bash|python|tclsh|event|alias|macro|configure|conf|end|exit|quit|write|wr|terminal|connect|telnet|ssh|debug|default)(?![\w-])", RegexOptions.IgnoreCase);
    private static readonly Regex ChildAllowed = new(@"^(?:no )?(?:ip |ipv6 |switchport |description |name |shutdown$|duplex |speed |dldp |backup |network |router-id |passive-interface |default-information |redistribute |area |timers |distance |log-adjacency-changes|authentication |group |hash |encryption |lifetime |set |match |reverse-route|plmn |profile |crypto map |transport |timeout |login |password |exec-timeout |privilege |access-class |acpp$|port-filter$|arp-car$|glean-car$|\d+ (?:permit|deny|remark) |permit |deny |remark )", RegexOptions.IgnoreCase);

    public static ChangePlan Import(RouterConfig baseline, string text)
    {
        if (!baseline.Profile.Supported) return new("配置合并导入", baseline.Hash, [], [], new[] { "尚未识别设备命令系统。" });
        if (baseline.Profile.IsMaipu) return MaipuPlans.Import(baseline, text);
        var unsupported = new List<string>(); var warnings = new List<string>(); var commands = new List<string>();
        RouterConfig imported;
        // A parse failure becomes a plan with no commands, and the exception message is its only
        // unsupported entry.
        try { imported = RouterConfig.Parse(text); }
        catch (Exception exception) { return new("配置合并导入", baseline.Hash, [], warnings, new[] { exception.Message }); }

        foreach (var block in imported.Blocks)
        {
            // Headers are rejected if they hit a forbidden verb, miss the allowlist, or contain
            // ';'. The ';' check stops a second command from being chained onto an allowed prefix.
            if (Forbidden.IsMatch(block.Header) || !GlobalAllowed.IsMatch(block.Header) || block.Header.Contains(';')) unsupported.Add("未支持的全局命令：" + RouterConfig.Redact(block.Header));
            // Child lines indented to more than one width mean a nested sub-block, which is
            // flagged rather than flattened.
            if (block.Lines.Select(l => l.Length - l.TrimStart().Length).Distinct().ToArray().Length > 1) unsupported.Add("暂不支持多层缩进配置块：" + block.Header);
            foreach (var line in block.Lines.Select(x => x.Trim()))
                if (Forbidden.IsMatch(line) || !ChildAllowed.IsMatch(line) || line.Contains(';')) unsupported.Add("未支持的子命令：" + RouterConfig.Redact(line));
            // Each block starts with end and configure terminal, so it begins in global mode
            // whatever mode the previous block left. The block is emitted even when it was
            // flagged.
            commands.Add("end"); commands.Add("configure terminal"); commands.Add(block.Header); commands.AddRange(block.Lines.Select(x => x.Trim()));
        }
        commands.Add("end");
        // The literal hostname "unknown" is skipped, so text without a hostname raises no rename
        // warning.
        if (imported.Hostname != "unknown" && imported.Hostname != baseline.Hostname) warnings.Add($"设备名将从 {baseline.Hostname} 改为 {imported.Hostname}。");
        return new("配置合并导入", baseline.Hash, commands, warnings, unsupported.Distinct().ToArray());
    }

    public static ChangePlan Wan(RouterConfig config, string source, string target, int backupSyntax)
    {
        if (!config.Profile.Supported) return new("WAN 接口迁移", config.Hash, [], [], new[] { "尚未识别设备命令系统。" });
        if (config.Profile.IsMaipu) return MaipuPlans.Wan(config, source, target);
        var unsupported = new List<string>(); var warnings = new List<string>();
        var sourceBlock = config.Interfaces.FirstOrDefault(b => b.Name.Equals(source, StringComparison.OrdinalIgnoreCase));
        var targetBlock = config.Interfaces.FirstOrDefault(b => b.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
        // The name pattern is case-sensitive and allows no subinterface, so only "GigabitEthernet
        // n/n" qualifies. The block lookups ignore case.
        if (sourceBlock is null || targetBlock is null || source == target || !Regex.IsMatch(source, @"^GigabitEthernet \d+/\d+$") || !Regex.IsMatch(target, @"^GigabitEthernet \d+/\d+$"))
            return new("WAN 接口迁移", config.Hash, [], warnings, new[] { "请选择两个不同且已存在的千兆物理接口。" });

        var sourceLines = sourceBlock.Lines.Select(x => x.Trim()).ToArray();
        // Source lines outside this list can't be moved automatically and are each reported.
        var allowed = new Regex(@"^(?:ip address \d+\.\d+\.\d+\.\d+ \d+\.\d+\.\d+\.\d+$|ip ospf (?:network point-to-point|authentication message-digest|message-digest-key \d+ md5 .+)$|dldp \d+\.\d+\.\d+\.\d+$|backup interface Cellular \d+/\d+$|backup delay \d+ \d+$|duplex (?:auto|full|half)$|speed (?:auto|10|100|1000)$|description .+|(?:no )?shutdown$)", RegexOptions.IgnoreCase);
        foreach (var line in sourceLines.Where(x => !allowed.IsMatch(x))) unsupported.Add("源口有未适配配置，需人工处理：" + RouterConfig.Redact(line));
        // The target may hold only duplex, speed, description or shutdown lines; anything else
        // means it is already in use.
        foreach (var line in targetBlock.Lines.Select(x => x.Trim()).Where(x => !Regex.IsMatch(x, @"^(?:duplex |speed |description |(?:no )?shutdown$)")))
            unsupported.Add("目标口并非空闲：" + RouterConfig.Redact(line));
        foreach (var other in config.Blocks.Where(b => b != sourceBlock && b != targetBlock))
        {
            var body = other.Header + "\n" + string.Join("\n", other.Lines);
            var sourceIf = source.Split(' ')[1]; var targetIf = target.Split(' ')[1];
            // For source "GigabitEthernet 0/1", this matches "Gi0/1", "G 0/1" and subinterface
            // "0/1.100". The (?!\d) keeps "0/10" from matching.
            if (Regex.IsMatch(body, @"\b(?:GigabitEthernet|Gi|G)\s*(?:" + Regex.Escape(sourceIf) + "|" + Regex.Escape(targetIf) + @")(?!\d)", RegexOptions.IgnoreCase))
                unsupported.Add("其他配置引用了源口/目标口（包括子接口），需人工处理：" + RouterConfig.Redact(other.Header));
        }
        var ipLines = sourceLines.Where(x => x.StartsWith("ip address ", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Exactly one ip address line is required; that line is copied verbatim to the target.
        if (ipLines.Length != 1) unsupported.Add("首版只支持源口有一个静态 IPv4 地址。");
        var backupLine = sourceLines.FirstOrDefault(x => x.StartsWith("backup interface "));
        // A backupSyntax of 0 means the unbind form hasn't been chosen, so a cellular backup
        // blocks the plan.
        if (backupLine is not null && backupSyntax == 0) unsupported.Add("原口使用蜂窝备份。需现场确认 no backup interface 的语法后选择解绑方式。");
        if (sourceLines.Contains("shutdown")) unsupported.Add("源口当前为 shutdown。请先确认它确实是要迁移的主用 WAN。");

        // The source is shut down and has its address removed before the target is configured, so
        // the same address is never live on both ports.
        var commands = new List<string> { "end", "configure terminal", "interface " + source };
        // Syntax 2 negates the original backup line word for word; any other nonzero value uses
        // the bare form.
        if (backupLine is not null) commands.Add(backupSyntax == 2 ? "no " + backupLine : "no backup interface");
        commands.Add("shutdown");
        commands.AddRange(sourceLines.Where(x => x.StartsWith("dldp ")).Select(x => "no " + x));
        commands.Add("no ip address");
        commands.Add("exit");
        commands.Add("interface " + target);
        // The target stays shut while its settings are applied and is enabled only at the end.
        commands.Add("shutdown");
        commands.AddRange(ipLines);
        commands.AddRange(sourceLines.Where(x => x.StartsWith("ip ospf ")));
        commands.AddRange(sourceLines.Where(x => x.StartsWith("dldp ")));
        if (backupLine is not null) commands.Add(backupLine);
        commands.AddRange(sourceLines.Where(x => x.StartsWith("backup delay ")));
        commands.AddRange(sourceLines.Where(x => x.StartsWith("duplex ") || x.StartsWith("speed ")));
        commands.Add("no shutdown");
        commands.Add("end");
        // The plan also carries the source, target and the moved ip address line, or null if there
        // was none.
        return new("WAN 迁移：" + source + " -> " + target, config.Hash, commands, warnings, unsupported.Distinct().ToArray(), source, target, ipLines.FirstOrDefault());
    }
}
