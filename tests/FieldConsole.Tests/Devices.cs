/*
 * Supplies two device configurations, builds StubDevice objects loaded with them and one set of
 * credentials, and logs a CliSession into one the way MainWindow's connect step does. Each
 * instance owns a unique temp folder for backups. Store hands out BackupStore objects over that
 * folder, and Dispose deletes it, so each test class holding a Devices field keeps its backups
 * apart.
 */
using FieldConsole.Core;
using FieldConsole.Stubs;

namespace FieldConsole.Tests;

/// <summary>Device stand-ins with their startup configurations, connected as MainWindow connects.</summary>
sealed class Devices : IDisposable
{
    public const string RuijieConfig = """
        hostname R1
        !
        vlan 10
         name OFFICE
        !
        vlan 20
        !
        interface GigabitEthernet 0/0
         description WAN-ISP
         ip address 203.0.113.2 255.255.255.252
         backup interface Cellular 0/0
         backup delay 5 5
        !
        interface GigabitEthernet 0/1
         description SPARE
        !
        interface GigabitEthernet 0/2
         switchport mode access
         switchport access vlan 10
        !
        interface GigabitEthernet 0/3
         switchport mode access
        !
        interface GigabitEthernet 0/4
         switchport mode trunk
        !
        interface GigabitEthernet 0/5
         no switchport
        !
        interface GigabitEthernet 0/6
        !
        interface Cellular 0/0
         dialer-group 1
        !
        interface VLAN 10
         ip address 192.168.10.1 255.255.255.0
        !
        ip route 0.0.0.0 0.0.0.0 203.0.113.1
        ip name-server 114.114.114.114
        !
        end
        """;

    /// <summary>
    /// Interface names here are lowercase and unspaced, yet PlanTests reads back blocks such as
    /// "interface GigabitEthernet 0/2", so the tests expect parsed headers in the spaced form.
    /// There is no gigabitethernet0/4 or 0/6.
    /// </summary>
    public const string MaipuConfig = """
        hostname MP1
        !
        vlan 10
         name OFFICE
        !
        interface gigabitethernet0/0
         no switchport
         ip address 198.51.100.2 255.255.255.252
         ip ospf network point-to-point
         description WAN
        !
        interface gigabitethernet0/1
        !
        interface gigabitethernet0/2
         switchport mode trunk
        !
        interface gigabitethernet0/3
         switchport mode access
         switchport access vlan 10
        !
        interface gigabitethernet0/5
         no switchport
        !
        interface vlan10
         ip address 192.168.10.1 255.255.255.0
        !
        ip route 0.0.0.0 0.0.0.0 198.51.100.1
        !
        end
        """;

    /// <summary>
    /// The dashless GUID makes the folder name unique per instance; nothing here creates the
    /// folder.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "fc-backups-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Each access builds a new BackupStore, and all of them point at Root.
    /// </summary>
    public BackupStore Store => new(Root);

    public static StubDevice Device(DeviceDialect dialect) =>
        new(dialect, dialect == DeviceDialect.Maipu ? MaipuConfig : RuijieConfig, "admin", "field-pass", "enable-pass");

    /// <summary>Connect_Click: log in with username, password and enable password.</summary>
    public static async Task<CliSession> Connect(IConsoleTransport device)
    {
        // The five-second command timeout makes a stalled exchange fail the test instead of
        // hanging it.
        var session = new CliSession(device) { CommandTimeout = TimeSpan.FromSeconds(5) };
        await session.LoginAsync("admin", "field-pass", "enable-pass", CancellationToken.None);
        return session;
    }

    public static Task<CliSession> Connect(DeviceDialect dialect) => Connect(Device(dialect));

    /// <summary>
    /// The recursive delete removes backups and journals written during the test; the existence
    /// check covers tests that never wrote one.
    /// </summary>
    public void Dispose() { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
}
