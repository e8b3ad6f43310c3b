/*
 * Drives a device command line over an IConsoleTransport. LoginAsync answers username, password
 * and enable prompts until a privileged "#" prompt appears, then runs show version to choose the
 * DeviceProfile. Each later command goes through ExecuteAsync, which writes one line and lets
 * ReadResponseAsync collect the output, page through More markers and wait for a quiet prompt;
 * ExecuteAsync then strips the echo and prompt and checks for error text. One semaphore serializes
 * these exchanges, and any exception sets Faulted, so later commands are refused until a new
 * session is built.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace FieldConsole.Core;

/// <summary>
/// A network device console session. All device I/O is mutually exclusive. If output stops before a
/// prompt, the caller sees a timeout and must reconnect rather than continuing a desynchronized
/// stream.
/// </summary>
public sealed class CliSession : IDisposable
{
    /// <summary>
    /// Matches a prompt only at the very end of the text: "R1(config-if)#" gives host R1, mode
    /// "(config-if)" and level "#"; the host must be 1 to 100 characters from the listed set.
    /// </summary>
    static readonly Regex Prompt = new(@"(?:^|\n)(?<host>[A-Za-z0-9_.:/-]{1,100})(?<mode>\(config[^\r\n)]*\))?(?<level>[>#])\s*\z", RegexOptions.IgnoreCase);
    static readonly Regex LoginPrompt = new(@"(?:^|\n)\s*(?:username|login|password)\s*:\s*\z", RegexOptions.IgnoreCase);
    /// <summary>
    /// A line starting with "%" counts as a rejection unless it looks like a log mnemonic such as
    /// "%LINK-3-UPDOWN"; the other alternatives are fixed failure phrases at the start of a line.
    /// </summary>
    static readonly Regex Error = new(@"(?im)^\s*(?:%\s*(?![A-Z0-9_]+-\d+-)\S|Error\s*:|Invalid |Unknown command|Command failed|Configuration failed|Authentication failed|Bad passwords|Permission denied)");
    IConsoleTransport _transport;
    readonly SemaphoreSlim _mutex = new(1, 1);
    public CliSession(IConsoleTransport transport)
    {
        _transport = transport; Hostname = "unknown"; Profile = DeviceProfile.Unknown; Version = ""; CommandTimeout = TimeSpan.FromSeconds(20);
    }
    public bool IsDemo => _transport.IsDemo;
    public string TransportName => _transport.Name;
    public string Hostname { get; private set; }
    public bool IsReady { get; private set; }
    public bool Faulted { get; private set; }
    public DeviceProfile Profile { get; private set; }
    /// <summary>Compatibility name used by the GUI; true for a Ruijie profile.</summary>
    public bool IsRgos => Profile.Dialect == DeviceDialect.Ruijie;
    public bool SupportsConfiguration => Profile.Supported;
    public bool IsConfigurationMode { get; private set; }
    public string Version { get; private set; }
    public event Action<string>? Activity;
    /// <summary>One command's maximum duration.</summary>
    public TimeSpan CommandTimeout { get; set; }

    public async Task LoginAsync(string username, string password, string enablePassword, CancellationToken token)
    {
        await _mutex.WaitAsync(token);
        try
        {
            await _transport.WriteAsync("\r", token);
            bool userSent = false, passwordSent = false, enableSent = false, enablePasswordSent = false;
            // At most six reads, and each round answers one prompt, so a device that keeps asking
            // ends with the unrecognized-prompt error below.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                string data = await ReadResponseAsync(true, token);
                var match = Prompt.Match(data);
                if (match.Success)
                {
                    Hostname = match.Groups["host"].Value;
                    // The device is already in configuration mode, so end is sent and the
                    // resulting prompt is read on the next round.
                    if (match.Groups["mode"].Success) await _transport.WriteAsync("end\r", token);
                    else if (match.Groups["level"].Value == "#") { IsConfigurationMode = false; IsReady = true; break; }
                    else
                    {
                        // A second ">" after enable was sent means the enable password did not
                        // take effect.
                        if (enableSent) throw new InvalidOperationException("未获得特权模式，请核对 enable 密码。");
                        enableSent = true;
                        await _transport.WriteAsync("enable\r", token);
                    }
                    continue;
                }
                // Text that is neither a device prompt nor a username or login prompt is treated
                // as a password prompt by the code below.
                if (Regex.IsMatch(data, @"(?i)(?:username|login)\s*:\s*$"))
                {
                    if (userSent || string.IsNullOrWhiteSpace(username))
                        throw new InvalidOperationException("需要用户名，或登录失败。请填写后重新连接。");
                    ValidateCredential(username);
                    userSent = true;
                    await _transport.WriteAsync(username + "\r", token);
                    continue;
                }
                // The same branch serves the login password and, once enable was sent, the enable
                // password; each is sent at most once, so a repeated prompt means rejection.
                string secret = enableSent ? enablePassword : password;
                if ((enableSent ? enablePasswordSent : passwordSent) || secret.Length == 0)
                    throw new InvalidOperationException("需要登录/enable 密码，或认证失败。不会自动重试密码。");
                ValidateCredential(secret);
                if (enableSent) enablePasswordSent = true; else passwordSent = true;
                await _transport.WriteAsync(secret + "\r", token);
            }
            if (!IsReady) throw new InvalidOperationException("无法识别设备提示符。");
        }
        catch { Faulted = true; IsReady = false; throw; }
        finally { _mutex.Release(); }
        // Runs after the semaphore is released because CommandAsync takes it again and
        // SemaphoreSlim is not reentrant; the version text then decides the profile.
        Version = await CommandAsync("show version", token); Profile = DeviceProfile.Detect(Version);
    }

    static void ValidateCredential(string value)
    {
        // A carriage return or newline inside a credential would end the line early and send the
        // rest as separate input.
        if (value.Any(char.IsControl)) throw new ArgumentException("认证信息不能包含控制字符。");
    }

    public Task<string> CommandAsync(string command, CancellationToken token) => ExecuteAsync(command, token, false);

    public Task<string> SaveStartupAsync(CancellationToken token)
    {
        if (!SupportsConfiguration) throw new InvalidOperationException("当前设备尚未识别，不能保存配置。");
        if (IsConfigurationMode) throw new InvalidOperationException("请先退出配置模式再保存。");
        // allowSave lets ReadResponseAsync answer the overwrite confirmation, which it does only
        // for a Maipu profile.
        return ExecuteAsync("write", token, true);
    }

    public async Task<RouterConfig> ReadConfigAsync(CancellationToken token) =>
        RouterConfig.Parse(await CommandAsync("show running-config", token), Profile);

    async Task<string> ExecuteAsync(string command, CancellationToken token, bool allowSave)
    {
        // Checked before taking the semaphore, so a faulted session fails at once without touching
        // the transport.
        if (!IsReady || Faulted) throw new InvalidOperationException("会话未就绪或已经失步，请断开后重新连接。");
        if (command.Any(char.IsControl)) throw new ArgumentException("命令不能包含换行或控制字符。");
        await _mutex.WaitAsync(token);
        try
        {
            // Sending end outside configuration mode is skipped and yields an empty reply.
            if (command == "end" && !IsConfigurationMode) return "";
            Activity?.Invoke(RouterConfig.Redact(command));
            await _transport.WriteAsync(command + "\r", token);
            // With allowLogin false, ReadResponseAsync returns only when Prompt matches, so the
            // Match below always succeeds.
            string raw = await ReadResponseAsync(false, token, allowSave && Profile.IsMaipu);
            var match = Prompt.Match(raw);
            Hostname = match.Groups["host"].Value;
            // Prompt state is refreshed after every command, so a command that enters or leaves
            // configuration mode updates IsConfigurationMode.
            IsConfigurationMode = match.Groups["mode"].Success;
            string body = raw[..match.Index].Trim('\r', '\n');
            // Removes the echoed command: "show clock\n12:00\nR1#" yields body "12:00".
            if (body.StartsWith(command + "\n")) body = body[(command.Length + 1)..]; else if (body == command) body = "";
            // Error text faults the session like any other exception does, through the catch
            // below.
            if (Error.IsMatch(body)) throw new InvalidOperationException("设备拒绝命令：" + RouterConfig.Redact(command) + "\n" + RouterConfig.Redact(body));
            return body;
        }
        catch { Faulted = true; IsReady = false; throw; }
        finally { _mutex.Release(); }
    }

    async Task<string> ReadResponseAsync(bool allowLogin, CancellationToken token, bool allowSave = false)
    {
        // total bounds the whole exchange by CommandTimeout; quiet measures the time since data
        // last arrived.
        var buffer = new StringBuilder(); var total = Stopwatch.StartNew(); var quiet = Stopwatch.StartNew(); int pages = 0; bool saveConfirmed = false;
        while (total.Elapsed < CommandTimeout)
        {
            token.ThrowIfCancellationRequested();
            string read = await _transport.ReadAsync(token);
            if (read.Length > 0) { buffer.Append(read); quiet.Restart(); }
            if (buffer.Length > 2_000_000) throw new IOException("设备返回超过 2 MB，已停止读取。");
            string text = NormalizeTerminal(buffer.ToString());
            // Answered at most once per call, and the buffer is cleared so the question is neither
            // returned nor matched again.
            if (allowSave && !saveConfirmed && Regex.IsMatch(text, @"(?:^|\n)Are you sure to overwrite /flash/startup \(Yes\|No\)\?\s*\z", RegexOptions.IgnoreCase))
            {
                saveConfirmed = true; buffer.Clear(); await _transport.WriteAsync("y\r", token); continue;
            }
            var more = Regex.Match(text, @"(?:--\s*More\s*--|----\s*More\s*----|More:)\s*$", RegexOptions.IgnoreCase);
            if (more.Success)
            {
                if (++pages > 2000) throw new IOException("分页数量异常。");
                // The marker is cut off and a space requests the next page; the page cap stops a
                // device that keeps paging.
                buffer.Clear().Append(text[..more.Index]); await _transport.WriteAsync(" ", token); continue;
            }
            // The prompt must be followed by 100 ms of silence, so output that only briefly ends
            // in prompt-like text is not taken as complete.
            if ((Prompt.IsMatch(text) || (allowLogin && LoginPrompt.IsMatch(text))) && quiet.ElapsedMilliseconds >= 100) return text;
            if (read.Length == 0) await Task.Delay(10, token);
        }
        // Reached only when CommandTimeout has elapsed; the calling method's catch then marks the
        // session faulted.
        throw new TimeoutException("等待设备提示符超时。请检查波特率、线材和设备状态；会话已锁定，需重新连接。");
    }

    /// <summary>Removes ANSI escape sequences, applies backspaces within the current line,
    /// and drops carriage returns, NUL and BEL characters.</summary>
    public static string NormalizeTerminal(string text)
    {
        // Removes CSI sequences, such as colour codes: ESC, "[", parameter bytes, intermediate
        // bytes and one final byte.
        text = Regex.Replace(text, "\x1B\\[[0-?]*[ -/]*[@-~]", "");
        var builder = new StringBuilder();
        foreach (char ch in text) switch (ch)
            {
                // A backspace erases the previous character but never crosses a newline:
                // "abc\b\bd" becomes "ad".
                case '\b': if (builder.Length > 0 && builder[^1] != '\n') builder.Length--; break;
                case '\r' or '\0' or '\a': break;
                default: builder.Append(ch); break;
            }
        return builder.ToString();
    }
    public void Dispose()
    {
        IsReady = false; _transport.Dispose();
    }
}
