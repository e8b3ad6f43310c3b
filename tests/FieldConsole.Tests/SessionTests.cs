/*
 * Exercises CliSession against StubDevice. It covers login with enable for both dialects, refusals
 * that leave a session faulted or read-only, reading a paged running config, encrypted backups
 * through BackupStore, show-command checks, and saving to startup. Each test logs in its own
 * session, while the shared Devices instance supplies the backup folder and removes it on Dispose.
 */
using FieldConsole.Core;
using FieldConsole.Stubs;

namespace FieldConsole.Tests;

public sealed class SessionTests : IDisposable
{
    readonly Devices _devices = new();

    [Theory]
    [InlineData(DeviceDialect.Ruijie, "R1")]
    [InlineData(DeviceDialect.Maipu, "MP1")]
    public async Task Connects_with_username_password_and_enable(DeviceDialect dialect, string hostname)
    {
        using var session = await Devices.Connect(dialect);
        // After login the session is ready, has picked the profile for the stub's dialect, and has
        // taken the hostname from the device.
        Assert.True(session.IsReady);
        Assert.Equal(dialect, session.Profile.Dialect);
        Assert.True(session.SupportsConfiguration);
        Assert.Equal(hostname, session.Hostname);
    }

    [Fact]
    public async Task Refuses_a_wrong_enable_password_and_keeps_an_unknown_device_read_only()
    {
        using var wrong = new CliSession(Devices.Device(DeviceDialect.Ruijie));
        // A wrong enable password throws with "enable" in the message and leaves the session
        // Faulted.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.LoginAsync("admin", "field-pass", "not-it", CancellationToken.None));
        Assert.Contains("enable", refused.Message);
        Assert.True(wrong.Faulted);

        // A device of unknown dialect still logs in with the same credentials, but
        // SupportsConfiguration is false and saving to startup throws.
        using var unknown = await Devices.Connect(new StubDevice(DeviceDialect.Unknown, Devices.RuijieConfig, "admin", "field-pass", "enable-pass"));
        Assert.False(unknown.SupportsConfiguration);
        await Assert.ThrowsAsync<InvalidOperationException>(() => unknown.SaveStartupAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Reads_a_paged_running_config()
    {
        using var session = await Devices.Connect(DeviceDialect.Ruijie);
        var config = await session.ReadConfigAsync(CancellationToken.None);
        Assert.Equal("R1", config.Hostname);
        // Interfaces come in config order, including the Cellular and VLAN interfaces. The hash
        // equals that of the raw text parsed directly, so whatever the paged read adds is removed
        // before parsing.
        Assert.Equal(["GigabitEthernet 0/0", "GigabitEthernet 0/1", "GigabitEthernet 0/2", "GigabitEthernet 0/3", "GigabitEthernet 0/4", "GigabitEthernet 0/5", "GigabitEthernet 0/6", "Cellular 0/0", "VLAN 10"],
            config.Interfaces.Select(b => b.Name));
        Assert.Equal(RouterConfig.Parse(Devices.RuijieConfig).Hash, config.Hash);
    }

    [Fact]
    public async Task Backs_up_encrypted_and_refuses_an_altered_backup()
    {
        using var session = await Devices.Connect(DeviceDialect.Maipu);
        // CaptureAsync returns the record and its file path. Load must give back an equal record,
        // while the file itself must not show the hostname as plain text.
        var (record, path) = await _devices.Store.CaptureAsync(session, CancellationToken.None);
        Assert.EndsWith(".fcbak", path);
        Assert.Equal(record, BackupStore.Load(path));
        Assert.Contains("hostname MP1", record.Running);
        Assert.DoesNotContain("hostname MP1", File.ReadAllText(path));
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit five bytes from the end must make Load throw InvalidDataException
        // instead of returning altered data.
        bytes[^5] ^= 0x20;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => BackupStore.Load(path));
    }

    [Fact]
    public async Task Runs_checks_and_faults_on_a_refused_command()
    {
        using var session = await Devices.Connect(DeviceDialect.Ruijie);
        var config = await session.ReadConfigAsync(CancellationToken.None);
        // Profile.Checks derives show commands from the config, and the routed port 0/5 is among
        // them.
        var checks = session.Profile.Checks(config);
        Assert.Contains("show interfaces GigabitEthernet 0/5", checks);
        Assert.Contains("C    192.168.10.0/24 is directly connected, VLAN 10", await session.CommandAsync("show ip route", CancellationToken.None));
        Assert.StartsWith("GigabitEthernet 0/0 is up", await session.CommandAsync("show interfaces GigabitEthernet 0/0", CancellationToken.None));
        // The stub refuses "show ip interface". That refusal faults the session, and after it even
        // an ordinary command throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.CommandAsync("show ip interface", CancellationToken.None));
        Assert.True(session.Faulted);
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.CommandAsync("show clock", CancellationToken.None));
    }

    [Fact]
    public async Task Saves_with_the_confirmation_answered_and_startup_read_back()
    {
        using var session = await Devices.Connect(DeviceDialect.Maipu);
        await session.CommandAsync("configure terminal", CancellationToken.None);
        await session.CommandAsync("hostname MP2", CancellationToken.None);
        await session.CommandAsync("end", CancellationToken.None);
        // Save_Click: a fresh backup, write, then the startup config must equal the backed-up running one.
        var (backup, _) = await _devices.Store.CaptureAsync(session, CancellationToken.None);
        // The backup is taken after the hostname change, so its startup still holds MP1 while its
        // running config already holds MP2.
        Assert.Contains("hostname MP1", backup.Startup);
        var before = RouterConfig.Parse(backup.Running, session.Profile);
        await session.SaveStartupAsync(CancellationToken.None);
        var startup = RouterConfig.Parse(await session.CommandAsync("show startup-config", CancellationToken.None), session.Profile);
        // Equal hashes show that the saved startup config matches the running config captured just
        // before the save.
        Assert.Equal(before.Hash, startup.Hash);
        Assert.Equal("MP2", startup.Hostname);
    }

    public void Dispose() => _devices.Dispose();
}
