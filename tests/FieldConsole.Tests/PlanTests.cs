/*
 * Runs every change plan end to end against connected stub devices. Each test reads the running
 * config, builds a ChangePlan from it, applies the plan through ChangeExecutor, and asserts on the
 * config the executor reads back. The Refused cases instead build plans from a parsed config with
 * no device and expect CanApply to be false with a given error. The last test shows that
 * ApplyAsync rejects a plan whose source config no longer matches the device, or which was built
 * for another dialect, before any command is sent.
 */
using FieldConsole.Core;

namespace FieldConsole.Tests;

/// <summary>Every change plan as MainWindow runs it: connect, read, build the plan, ApplyAsync (backup, baseline, commands, read-back).</summary>
public sealed class PlanTests : IDisposable
{
    /// <summary>
    /// Owns the backup folder that every ChangeExecutor here writes to; it is deleted in Dispose.
    /// </summary>
    readonly Devices _devices = new();
    static readonly CancellationToken None = CancellationToken.None;

    async Task<RouterConfig> Apply(CliSession session, Func<RouterConfig, ChangePlan> build)
    {
        // The plan is built from a fresh read, so ApplyAsync's check that the device has not
        // changed since the preview passes.
        var plan = build(await session.ReadConfigAsync(None));
        // Preview serves as the failure message, so a refused plan shows its reasons when the test
        // fails.
        Assert.True(plan.CanApply, plan.Preview);
        var executor = new ChangeExecutor(_devices.Store);
        var updated = await executor.ApplyAsync(session, plan, None);
        // Completed must reach the plan's command count, so a partly applied plan fails the test.
        Assert.Equal(plan.Commands.Count, executor.Completed);
        return updated;
    }

    /// <summary>
    /// Returns the trimmed lines of the one block whose header matches exactly; Single throws when
    /// the header is missing or repeated, which also fails the test.
    /// </summary>
    static string[] Lines(RouterConfig config, string header) => config.Blocks.Single(b => b.Header == header).Lines.Select(l => l.Trim()).ToArray();

    [Fact]
    public async Task Creates_a_vlan_with_its_gateway()
    {
        using var session = await Devices.Connect(DeviceDialect.Ruijie);
        var updated = await Apply(session, c => NetworkPlans.VlanConfig(c, "30", "LAB", "192.168.30.1", "255.255.255.0", AdminState.Enable));
        // The new VLAN 30 block holds only its name, and the gateway lands in a separate
        // "interface VLAN 30" block.
        Assert.Equal(["name LAB"], Lines(updated, "vlan 30"));
        Assert.Equal(["ip address 192.168.30.1 255.255.255.0"], Lines(updated, "interface VLAN 30"));
    }

    [Fact]
    public async Task Assigns_an_access_vlan()
    {
        using var session = await Devices.Connect(DeviceDialect.Ruijie);
        var updated = await Apply(session, c => NetworkPlans.Access(c, "GigabitEthernet 0/3", "20", false));
        // Port 0/3 already had "switchport mode access", so only the VLAN line is added after it.
        Assert.Equal(["switchport mode access", "switchport access vlan 20"], Lines(updated, "interface GigabitEthernet 0/3"));
    }

    /// <summary>
    /// The port starts as a trunk in both configs. The native VLAN line differs by dialect (native
    /// vs pvid), and the allowed line lists exactly the requested VLANs.
    /// </summary>
    [Theory]
    [InlineData(DeviceDialect.Ruijie, "GigabitEthernet 0/4", "10,20", "switchport trunk native vlan 10")]
    [InlineData(DeviceDialect.Maipu, "GigabitEthernet 0/2", "1,10", "switchport trunk pvid vlan 10")]
    public async Task Replaces_a_trunk_allowed_list(DeviceDialect dialect, string port, string vlans, string native)
    {
        using var session = await Devices.Connect(dialect);
        var updated = await Apply(session, c => NetworkPlans.Trunk(c, port, vlans, "10", false));
        Assert.Equal(["switchport mode trunk", native, "switchport trunk allowed vlan " + vlans], Lines(updated, "interface " + port));
    }

    [Theory]
    [InlineData(DeviceDialect.Ruijie)]
    [InlineData(DeviceDialect.Maipu)]
    public async Task Addresses_a_routed_uplink(DeviceDialect dialect)
    {
        using var session = await Devices.Connect(dialect);
        var updated = await Apply(session, c => NetworkPlans.Uplink(c, "GigabitEthernet 0/5", "10.0.5.1", "255.255.255.252", "CORE-LINK", AdminState.Keep, false));
        Assert.Equal(["no switchport", "ip address 10.0.5.1 255.255.255.252", "description CORE-LINK"], Lines(updated, "interface GigabitEthernet 0/5"));
    }

    [Fact]
    public async Task Describes_and_shuts_a_port()
    {
        using var session = await Devices.Connect(DeviceDialect.Ruijie);
        // AdminState.Disable shows up as a shutdown line after the description.
        var updated = await Apply(session, c => NetworkPlans.PortSettings(c, "GigabitEthernet 0/6", "PRINTER", AdminState.Disable));
        Assert.Equal(["description PRINTER", "shutdown"], Lines(updated, "interface GigabitEthernet 0/6"));
    }

    [Fact]
    public async Task Sets_hostname_dns_and_ntp()
    {
        using var session = await Devices.Connect(DeviceDialect.Ruijie);
        // Besides the read-back, the session's own Hostname must follow the new name.
        var updated = await Apply(session, c => NetworkPlans.Basic(c, "R2", "223.5.5.5", "203.0.113.10"));
        Assert.Equal("R2", updated.Hostname);
        Assert.Equal("R2", session.Hostname);
        Assert.Contains(updated.Blocks, b => b.Header == "ip name-server 223.5.5.5");
        Assert.Contains(updated.Blocks, b => b.Header == "ntp server 203.0.113.10");
    }

    [Fact]
    public async Task Adds_and_removes_static_routes()
    {
        using var session = await Devices.Connect(DeviceDialect.Ruijie);
        var added = await Apply(session, c => NetworkPlans.Route(c, "10.10.0.0", "255.255.0.0", "192.168.10.254", false));
        Assert.Contains(added.Blocks, b => b.Header == "ip route 10.10.0.0 255.255.0.0 192.168.10.254");
        var removed = await Apply(session, c => NetworkPlans.Route(c, "0.0.0.0", "0.0.0.0", "203.0.113.1", true));
        Assert.DoesNotContain(removed.Blocks, b => b.Header.StartsWith("ip route 0.0.0.0 "));
    }

    [Fact]
    public async Task Switches_a_maipu_port_to_routed()
    {
        using var session = await Devices.Connect(DeviceDialect.Maipu);
        // On this config 0/3 was access in VLAN 10; switching it to routed removes both access
        // lines and leaves only "no switchport".
        var updated = await Apply(session, c => NetworkPlans.PortMode(c, "GigabitEthernet 0/3", true, true));
        Assert.Equal(["no switchport"], Lines(updated, "interface GigabitEthernet 0/3"));
    }

    [Theory]
    [InlineData(DeviceDialect.Ruijie, "ip address 203.0.113.2 255.255.255.252")]
    [InlineData(DeviceDialect.Maipu, "ip address 198.51.100.2 255.255.255.252")]
    public async Task Migrates_the_wan_port(DeviceDialect dialect, string address)
    {
        using var session = await Devices.Connect(dialect);
        // BackupSyntaxBox index 2: "no " + the exact backup line (shown for RGOS only).
        var updated = await Apply(session, c => PlanBuilder.Wan(c, "GigabitEthernet 0/0", "GigabitEthernet 0/1", 2));
        // The old WAN port 0/0 must end up shut, with its address and any backup interface
        // removed. The address moves unchanged to 0/1, which must not be shut.
        Assert.Contains("shutdown", Lines(updated, "interface GigabitEthernet 0/0"));
        Assert.DoesNotContain(Lines(updated, "interface GigabitEthernet 0/0"), l => l.StartsWith("ip address ") || l.StartsWith("backup interface "));
        Assert.Contains(address, Lines(updated, "interface GigabitEthernet 0/1"));
        Assert.DoesNotContain("shutdown", Lines(updated, "interface GigabitEthernet 0/1"));
    }

    [Fact]
    public async Task Imports_a_configuration_on_ruijie()
    {
        using var session = await Devices.Connect(DeviceDialect.Ruijie);
        // The imported text adds a VLAN, edits port 0/6, adds a route and creates a router ospf
        // block that did not exist before; each one is checked in the read-back.
        var updated = await Apply(session, c => PlanBuilder.Import(c, """
            vlan 40
             name GUEST
            !
            interface GigabitEthernet 0/6
             description PRINTER
             switchport access vlan 40
            !
            ip route 10.30.0.0 255.255.0.0 192.168.10.254
            !
            router ospf 1
             network 192.168.10.0 0.0.0.255 area 0
            """));
        Assert.Equal(["name GUEST"], Lines(updated, "vlan 40"));
        Assert.Equal(["description PRINTER", "switchport access vlan 40"], Lines(updated, "interface GigabitEthernet 0/6"));
        Assert.Contains(updated.Blocks, b => b.Header == "ip route 10.30.0.0 255.255.0.0 192.168.10.254");
        Assert.Equal(["network 192.168.10.0 0.0.0.255 area 0"], Lines(updated, "router ospf 1"));
    }

    [Fact]
    public async Task Imports_a_configuration_on_maipu()
    {
        using var session = await Devices.Connect(DeviceDialect.Maipu);
        var updated = await Apply(session, c => PlanBuilder.Import(c, """
            vlan 20
             name LAB
            !
            interface GigabitEthernet 0/2
             switchport trunk allowed vlan add 10,20
             switchport trunk pvid vlan 10
             description TRUNK
            !
            ip route 10.20.0.0 255.255.0.0 192.168.10.254
            """));
        Assert.Equal(["name LAB"], Lines(updated, "vlan 20"));
        // The import only says "allowed vlan add 10,20", yet the read-back shows 1,10,20 after the
        // kept "switchport mode trunk", so the added VLANs are merged into a list that includes 1.
        Assert.Equal(["switchport mode trunk", "switchport trunk allowed vlan 1,10,20", "switchport trunk pvid vlan 10", "description TRUNK"], Lines(updated, "interface GigabitEthernet 0/2"));
        Assert.Contains(updated.Blocks, b => b.Header == "ip route 10.20.0.0 255.255.0.0 192.168.10.254");
    }

    public static TheoryData<string, Func<RouterConfig, ChangePlan>> Refused => new()
    {
        { "VLAN 99 尚未创建", c => NetworkPlans.Access(c, "GigabitEthernet 0/3", "99", false) },
        { "地址与其他接口网段重叠：VLAN 10", c => NetworkPlans.Uplink(c, "GigabitEthernet 0/5", "192.168.10.5", "255.255.255.0", "", AdminState.Keep, false) },
        { "下一跳不在已启用接口的直连网段内", c => NetworkPlans.Route(c, "10.10.0.0", "255.255.0.0", "172.16.0.1", false) },
        { "其他配置或子接口引用该端口：interface GigabitEthernet 0/2.100", c => NetworkPlans.Access(c, "GigabitEthernet 0/2", "20", false) },
        { "未支持的全局命令：reload", c => PlanBuilder.Import(c, "reload\n") },
    };

    [Theory, MemberData(nameof(Refused))]
    public void Refuses_a_plan_with_its_reason(string reason, Func<RouterConfig, ChangePlan> build)
    {
        // The appended subinterface 0/2.100 gives the referenced-port case its reference.
        var config = RouterConfig.Parse(Devices.RuijieConfig + "\ninterface GigabitEthernet 0/2.100\n encapsulation dot1Q 100\n", DeviceProfile.Ruijie);
        var plan = build(config);
        Assert.False(plan.CanApply);
        Assert.Contains(plan.Errors, e => e.Contains(reason));
    }

    [Fact]
    public async Task Refuses_to_apply_after_the_device_changed_or_to_another_dialect()
    {
        using var session = await Devices.Connect(DeviceDialect.Ruijie);
        var config = await session.ReadConfigAsync(None);
        var plan = NetworkPlans.Access(config, "GigabitEthernet 0/3", "20", false);
        // Changing the name server after the plan was built makes the live config differ from the
        // plan's source.
        foreach (var command in new[] { "configure terminal", "ip name-server 8.8.8.8", "end" }) await session.CommandAsync(command, None);
        var executor = new ChangeExecutor(_devices.Store);
        // The refusal must come before any command or journal: Completed stays 0, no journal file
        // sits beside LastBackupPath, and port 0/3 still has only its access mode line.
        var changed = await Assert.ThrowsAsync<InvalidOperationException>(() => executor.ApplyAsync(session, plan, None));
        Assert.Contains("设备配置自预览后已改变", changed.Message);
        Assert.Equal(0, executor.Completed);
        Assert.False(File.Exists(executor.LastBackupPath + ".journal.txt"));
        Assert.Equal(["switchport mode access"], Lines(await session.ReadConfigAsync(None), "interface GigabitEthernet 0/3"));

        using var maipu = await Devices.Connect(DeviceDialect.Maipu);
        var maipuPlan = NetworkPlans.PortMode(await maipu.ReadConfigAsync(None), "GigabitEthernet 0/3", true, true);
        // A plan built from the other dialect's config is refused on this session, even though it
        // comes from a fresh read.
        var other = await Assert.ThrowsAsync<InvalidOperationException>(() => executor.ApplyAsync(session, maipuPlan, None));
        Assert.Contains("命令系统不一致", other.Message);
    }

    public void Dispose() => _devices.Dispose();
}
