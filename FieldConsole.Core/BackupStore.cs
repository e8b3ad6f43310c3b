/*
 * Captures a device's running and startup configuration over a CLI session, stores them as a
 * DPAPI-encrypted JSON record under a root folder, and loads such records back after checking
 * them. ChangeExecutor uses BackupStore as a gate before changing a device. It checks the plan
 * against the session, captures a backup, and confirms the device still matches the plan's
 * baseline hash. It then sends each command while appending to a journal beside the backup, and
 * finally re-reads the configuration to verify the plan's assertions. Nothing here saves the
 * configuration on the device.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FieldConsole.Core;

public sealed record DeviceBackup(int Format, DateTimeOffset Created, string Hostname, string Connection, bool Demo, string Version, string Running, string Startup, string RunningSha256, string StartupSha256);

public sealed class BackupStore(string root)
{
    /// <summary>
    /// These bytes are both the plain file header and the entropy passed to Protect and Unprotect,
    /// so a file only decrypts when the same bytes are supplied.
    /// </summary>
    private static readonly byte[] Magic = "FCBK1\0"u8.ToArray();
    public string Root { get; } = root;
    /// <summary>
    /// Produces uppercase hex of the SHA-256 of the UTF-8 bytes, and Load compares against values
    /// made by this same method.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    public async Task<(DeviceBackup Record, string Path)> CaptureAsync(CliSession session, CancellationToken token)
    {
        var running = await session.CommandAsync("show running-config", token);
        var config = RouterConfig.Parse(running, session.Profile);
        // A hostname parsed as "unknown" or an empty interface list is treated as an incomplete
        // read, so nothing is written and the startup configuration is never requested.
        if (config.Hostname == "unknown" || !config.Interfaces.Any()) throw new InvalidDataException("运行配置不完整，缺少 hostname 或接口。备份已中止。");
        var startup = await session.CommandAsync("show startup-config", token);
        var checkedStartup = RouterConfig.Parse(startup, session.Profile);
        if (checkedStartup.Hostname == "unknown" || !checkedStartup.Interfaces.Any()) throw new InvalidDataException("无法取得完整启动配置。请先确认设备已有可读取的 startup-config。");
        // Format 1 is the only value Load accepts, and both hashes are taken from the raw command
        // output rather than the parsed view.
        var record = new DeviceBackup(1, DateTimeOffset.Now, config.Hostname, session.TransportName, session.IsDemo, session.Version, running, startup, Hash(running), Hash(startup));
        var path = Save(record);
        return (record, path);
    }

    public string Save(DeviceBackup backup)
    {
        Directory.CreateDirectory(Root);
        // Every character other than an ASCII letter, digit, '-' or '_' becomes '_', so
        // "core/r1.lab" becomes "core_r1_lab".
        var safe = new string(backup.Hostname.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        // Six hex characters from a new GUID separate saves of the same host within one second,
        // and CreateNew throws instead of overwriting if the name still exists.
        var path = Path.Combine(Root, $"{(backup.Demo ? "DEMO_" : "")}{safe}_{backup.Created:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.fcbak");
        var json = JsonSerializer.SerializeToUtf8Bytes(backup);
        try
        {
            // CurrentUser scope ties decryption to the same Windows user account.
            var encrypted = ProtectedData.Protect(json, Magic, DataProtectionScope.CurrentUser);
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(Magic);
            stream.Write(encrypted);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
        return path;
    }

    public static DeviceBackup Load(string path)
    {
        var info = new FileInfo(path);
        // The size is checked before reading, so files over 8,000,000 bytes are never loaded into
        // memory.
        if (info.Length > 8_000_000) throw new InvalidDataException("备份文件过大。");
        var outer = File.ReadAllBytes(path);
        if (outer.Length < Magic.Length || !outer.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("不是有效的 FieldConsole 备份。");
        byte[] json;
        // Only the bytes after the header are decrypted, and a decryption failure is rethrown as
        // InvalidDataException, so callers catch one exception type.
        try { json = ProtectedData.Unprotect(outer[Magic.Length..], Magic, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { throw new InvalidDataException("备份无法解密。加密备份仅供原 Windows 用户在原电脑使用；跨电脑请在原电脑导出明文配置。"); }
        try
        {
            var record = JsonSerializer.Deserialize<DeviceBackup>(json) ?? throw new InvalidDataException("备份为空。");
            // Recomputing both hashes rejects a record whose configuration text no longer matches
            // what was captured.
            if (record.Format != 1 || Hash(record.Running) != record.RunningSha256 || Hash(record.Startup) != record.StartupSha256) throw new InvalidDataException("备份校验失败。");
            return record;
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }
}

public sealed class ChangeExecutor(BackupStore store)
{
    public event Action<int, int, string>? Progress;
    public string? LastBackupPath { get; private set; }
    public int Completed { get; private set; }

    public async Task<RouterConfig> ApplyAsync(CliSession session, ChangePlan plan, CancellationToken token)
    {
        if (!plan.CanApply) throw new InvalidOperationException("计划存在阻止项，不能执行。");
        if (!session.SupportsConfiguration) throw new InvalidOperationException("设备命令系统尚未识别，不能下发配置。");
        if (plan.Dialect != session.Profile.Dialect) throw new InvalidOperationException("配置计划与当前设备的命令系统不一致，请重新生成。");
        // Both are reset on each call, so after an exception they show how many commands completed
        // and where the backup was written.
        Completed = 0;
        LastBackupPath = null;
        var backup = await store.CaptureAsync(session, token);
        LastBackupPath = backup.Path;
        // The configuration just backed up must match the baseline the plan was built on.
        var backupView = RouterConfig.Parse(backup.Record.Running, session.Profile);
        // A mismatch throws before the journal exists and before any command is sent, so only the
        // backup file is left.
        if (backupView.Hash != plan.BaselineHash)
            throw new InvalidOperationException("设备配置自预览后已改变。未写入任何配置，请重新读取并生成计划。");
        var journalPath = backup.Path + ".journal.txt";
        await File.WriteAllTextAsync(journalPath, $"{DateTimeOffset.Now:O}\n{plan.Title}\nInitial backup: {Path.GetFileName(backup.Path)}\n", token);
        foreach (var command in plan.Commands)
        {
            // Cancellation is checked before each command, so no new command starts once it is
            // requested.
            token.ThrowIfCancellationRequested();
            Progress?.Invoke(Completed, plan.Commands.Count, command);
            // A START line with no following OK marks the command that was in progress when an
            // exception or cancellation stopped the loop.
            await File.AppendAllTextAsync(journalPath, $"START {Completed + 1}: {RouterConfig.Redact(command)}\n", CancellationToken.None);
            await session.CommandAsync(command, token);
            Completed++;
            await File.AppendAllTextAsync(journalPath, $"OK {Completed}\n", CancellationToken.None);
        }
        var updated = await session.ReadConfigAsync(token);
        foreach (var assertion in plan.Assertions)
            if (!NetworkPlans.Verify(updated, assertion))
                throw new InvalidOperationException("命令已发送，但配置回读不一致：" + RouterConfig.Redact(assertion.Header + " / " + assertion.Value) + "。请检查变更前备份与执行记录。");
        if (plan.Source is not null && plan.Target is not null)
        {
            // Single throws if either interface is missing or appears twice in the re-read
            // configuration.
            var sourceBlock = updated.Interfaces.Single(b => b.Name == plan.Source); var targetBlock = updated.Interfaces.Single(b => b.Name == plan.Target);
            // After the move, the source must have no "ip address " line and the target must have
            // a trimmed line exactly equal to plan.Address.
            if (sourceBlock.Lines.Any(l => l.Trim().StartsWith("ip address ")) || !targetBlock.Lines.Any(l => l.Trim() == plan.Address))
                throw new InvalidOperationException("命令已发送，但 WAN 地址回读验证不通过。不要保存，请检查备份和实机配置。");
        }
        Progress?.Invoke(Completed, plan.Commands.Count, "配置回读完成，尚未保存");
        return updated;
    }
}
