// Stand-in for a switch or router on the serial line: a plain IConsoleTransport (IsDemo true) that
// behaves as the console of a Ruijie RGOS or a Maipu MyPower device looks to CliSession. It keeps a
// running and a startup configuration, and everything it prints is computed from that state: echo,
// login and enable, paged show output, configuration modes and the commands of DeviceProfile.Checks.
// It is no device emulator beyond that: other commands answer "% Invalid input".
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using FieldConsole.Core;

namespace FieldConsole.Stubs;

public sealed class StubDevice : IConsoleTransport
{
    /// <summary>
    /// Pages are always 24 lines here; on a real device the console page length can be changed, but
    /// this stub has no command for it.
    /// </summary>
    const int PageLines = 24;
    static readonly string[] InterfaceTypes = ["FastEthernet", "GigabitEthernet", "VLAN", "Loopback", "Cellular"];
    static readonly Regex GenericBlock = new(@"^(?:router \S+|line \S+|ip access-list |crypto map |crypto isakmp policy |crypto ipsec transform-set |control-plane|diffserv domain |cwmp$|ref parameter)", RegexOptions.IgnoreCase);
    /// <summary>Block lines of which an interface or VLAN holds one: a new one replaces the old.</summary>
    static readonly string[] Replacing = ["description ", "ip address ", "switchport mode ", "switchport access vlan ", "switchport trunk native vlan ", "switchport trunk pvid vlan ", "speed ", "duplex ", "name "];
    const string Allowed = "switchport trunk allowed vlan ";

    sealed class Block(string header)
    {
        public string Header { get; set; } = header;
        public List<string> Lines { get; } = [];
        public Block Copy() { var copy = new Block(Header); copy.Lines.AddRange(Lines); return copy; }
    }

    enum State { Asleep, Username, Password, User, EnablePassword, Exec, Paging, ConfirmSave }

    readonly DeviceDialect _dialect;
    readonly string _username, _password, _enablePassword;
    readonly object _gate = new();
    readonly StringBuilder _output = new(), _input = new();
    readonly Stopwatch _uptime = Stopwatch.StartNew();
    readonly List<string> _log = [];
    List<Block> _running, _startup;
    State _state = State.Asleep;
    Block? _mode;
    bool _config, _disposed;
    string _modeName = "", _user = "";
    readonly Queue<string> _pages = new();

    public StubDevice(DeviceDialect dialect, string startupConfig, string username = "", string password = "", string enablePassword = "")
    {
        _dialect = dialect; _username = username; _password = password; _enablePassword = enablePassword;
        _startup = Parse(startupConfig);
        _running = _startup.Select(b => b.Copy()).ToList();
    }

    public string Name => "STUB-" + _dialect;
    public bool IsDemo => true;
    bool Maipu => _dialect == DeviceDialect.Maipu;
    string Hostname => _running.FirstOrDefault(b => b.Header.StartsWith("hostname "))?.Header[9..] ?? (Maipu ? "Maipu" : "Ruijie");

    public Task WriteAsync(string text, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_disposed) throw new IOException("串口已断开。");
            foreach (char ch in text) Type(ch);
        }
        return Task.CompletedTask;
    }

    public Task<string> ReadAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_disposed) throw new IOException("串口已断开。");
            var text = _output.ToString(); _output.Clear();
            return Task.FromResult(text);
        }
    }

    public void Dispose() { lock (_gate) _disposed = true; }

    void Type(char ch)
    {
        if (_state == State.Paging)
        {
            // A space shows the next screenful; any other key ends the output.
            _output.Append(new string('\b', 10) + new string(' ', 10) + new string('\b', 10));
            if (ch == ' ') { NextPage(); return; }
            _pages.Clear(); _state = State.Exec; Prompt(); return;
        }
        if (ch == '\n') return;
        if (ch != '\r')
        {
            _input.Append(ch);
            if (_state is not (State.Password or State.EnablePassword)) _output.Append(ch);
            return;
        }
        var line = _input.ToString(); _input.Clear();
        _output.Append("\r\n");
        Enter(line);
    }

    void Enter(string line)
    {
        switch (_state)
        {
            case State.Asleep:
                if (_username.Length > 0) Ask(State.Username, "Username:");
                else if (_password.Length > 0) Ask(State.Password, "Password:");
                else { _state = State.User; Prompt(); }
                return;
            case State.Username:
                if (line.Trim().Length == 0) { Ask(State.Username, "Username:"); return; }
                _user = line.Trim(); Ask(State.Password, "Password:");
                return;
            case State.Password:
                if (_user == _username && line == _password) { _state = State.User; Prompt(); }
                else { Print("% Login invalid", ""); if (_username.Length > 0) Ask(State.Username, "Username:"); else Ask(State.Password, "Password:"); }
                return;
            case State.EnablePassword:
                if (line == _enablePassword) _state = State.Exec; else { Print("% Access denied", ""); _state = State.User; }
                Prompt();
                return;
            case State.ConfirmSave:
                _state = State.Exec;
                if (Regex.IsMatch(line.Trim(), "^y(?:es)?$", RegexOptions.IgnoreCase)) Save(); else Print("% Save cancelled.");
                Prompt();
                return;
        }
        var command = Regex.Replace(line.Trim(), @"\s+", " ");
        if (command.Length == 0) { Prompt(); return; }
        if (_state == State.User)
        {
            if (command == "enable") { if (_enablePassword.Length > 0) { Ask(State.EnablePassword, "Password:"); return; } _state = State.Exec; }
            else if (command == "show version") Show(Version());
            else Invalid();
            Prompt();
            return;
        }
        if (_config) Configure(command); else Exec(command);
        if (_state == State.Exec) Prompt();
    }

    void Exec(string command)
    {
        string show = Maipu ? "show interface" : "show interfaces";
        switch (command)
        {
            case "configure terminal": _config = true; _mode = null; _modeName = ""; return;
            case "end": return;
            case "exit": _state = State.Asleep; return;
            case "write":
                if (Maipu) { _state = State.ConfirmSave; _output.Append("Are you sure to overwrite /flash/startup (Yes|No)?"); return; }
                Save(); return;
            case "show version": Show(Version()); return;
            case "show running-config": Show(Render(_running)); return;
            case "show startup-config": Show(Render(_startup)); return;
            case "show ip route": Show(Routes()); return;
            // Each OSPF process configured in the running configuration always reports 0
            // neighbors, because no other router exists on this serial line; a real router lists
            // the neighbors it has formed adjacencies with.
            case "show ip ospf neighbor": Show(_running.Where(b => b.Header.StartsWith("router ospf ")).Select(b => $"OSPF process {b.Header[12..]}, 0 Neighbors, 0 is Full:\nNeighbor ID     Pri   State    Dead Time   Address         Interface")); return;
            case "show vlan": Show(Vlans()); return;
            case "show arp": Show(Arp()); return;
            // The time is the host computer's local clock, always labelled CST whatever the host's
            // time zone; a real device prints its own clock and configured zone.
            case "show clock": Show([DateTime.Now.ToString("HH:mm:ss.fff ", System.Globalization.CultureInfo.InvariantCulture) + "CST " + DateTime.Now.ToString("ddd, MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture)]); return;
        }
        if (command == show) { Show(Interfaces().SelectMany(InterfaceStatus)); return; }
        if (command.StartsWith(show + " ") && Find(InterfaceHeader(command[(show.Length + 1)..])) is { } one) { Show(InterfaceStatus(one)); return; }
        if (Maipu && command == "show ip interface") { Show(Interfaces().SelectMany(b => InterfaceStatus(b).Take(3))); return; }
        if (Maipu && command == "show name-server") { var servers = Globals("ip name-server "); Show(servers.Length == 0 ? ["No name server configured."] : servers.Select(s => "Name server: " + s)); return; }
        if (!Maipu && command == "show ip interface brief") { Show(Brief()); return; }
        if (!Maipu && command == "show ntp status") { Show(["Clock is unsynchronized, stratum 16, no reference clock", .. Globals("ntp server ").Select(s => "NTP server: " + s)]); return; }
        if (!Maipu && command == "show logging") { Show(["Syslog logging: enabled", "    Console logging: level debugging", .. Globals("logging server ").Select(s => "    Logging to " + s), $"Log Buffer ({_log.Count} messages):", .. _log]); return; }
        Invalid();
    }

    void Configure(string command)
    {
        if (command == "end") { Leave(); return; }
        if (command == "exit") { if (_mode is null) Leave(); else { _mode = null; _modeName = ""; } return; }
        if (Regex.Match(command, "^interface (.+)$", RegexOptions.IgnoreCase) is { Success: true } i)
        {
            var header = InterfaceHeader(i.Groups[1].Value);
            var block = Find(header);
            // Only logical interfaces are created; a physical port must exist.
            if (block is null && Regex.IsMatch(header, @"^interface (?:VLAN|Loopback) \d+$")) _running.Add(block = new Block(header));
            if (block is null) { Invalid(); return; }
            _mode = block; _modeName = "if-" + header[10..]; return;
        }
        if (Regex.IsMatch(command, @"^vlan \d{1,4}$") && int.Parse(command[5..]) is >= 1 and <= 4094)
        {
            _mode = Find(command) ?? Add(command); _modeName = "vlan"; return;
        }
        if (GenericBlock.IsMatch(command)) { _mode = Find(command) ?? Add(command); _modeName = command.Split(' ')[0]; return; }
        if (_mode is not null) { Inside(_mode, command); return; }
        if (command.StartsWith("show ") || command.StartsWith("write") || command.StartsWith("reload") || command.StartsWith("configure")) { Invalid(); return; }
        if (command.StartsWith("no "))
        {
            var target = command[3..];
            if (target.StartsWith("interface ")) target = InterfaceHeader(target[10..]);
            if (Regex.IsMatch(target, @"^interface (?:FastEthernet|GigabitEthernet|Cellular) ")) { Invalid(); return; }
            _running.RemoveAll(b => b.Header == target || Key(b.Header) == Key(target) || b.Header.StartsWith(target + " "));
            return;
        }
        // A one-line global: one of the same kind is replaced, or the line is added.
        var existing = _running.FindIndex(b => Key(b.Header) == Key(command));
        if (existing >= 0) _running[existing] = new Block(command); else _running.Add(new Block(command));
    }

    /// <summary>The kind of a one-line global: one hostname, one line per NTP server or user; others by their whole text.</summary>
    static string Key(string line) => Regex.Match(line, @"^(?:hostname|enable (?:password|secret)|(?:ntp server|username) \S+)") is { Success: true } m ? m.Value : line;

    void Inside(Block block, string command)
    {
        var lines = block.Lines;
        if (command == "shutdown") { if (!lines.Contains("shutdown")) lines.Add("shutdown"); return; }
        if (command == "no shutdown") { lines.Remove("shutdown"); return; }
        if (command == "no switchport") { lines.RemoveAll(l => l.StartsWith("switchport")); if (!lines.Contains("no switchport")) lines.Add("no switchport"); return; }
        if (command == "switchport") { lines.RemoveAll(l => l == "no switchport" || l.StartsWith("ip address ")); return; }
        if (command.StartsWith(Allowed) || command.StartsWith("no " + Allowed)) { try { Trunk(lines, command); } catch (FormatException) { Invalid(); } return; }
        if (command.StartsWith("no "))
        {
            var target = command[3..];
            lines.RemoveAll(l => l == target || l.StartsWith(target + " "));
            return;
        }
        var kind = Replacing.FirstOrDefault(command.StartsWith);
        var index = kind is null ? lines.IndexOf(command) : lines.FindIndex(l => l.StartsWith(kind));
        if (index >= 0) lines[index] = command; else lines.Add(command);
    }

    /// <summary>The allowed list is a set, from the dialect's default (all VLANs on RGOS, VLAN 1 on Maipu), printed as one plain list line.</summary>
    void Trunk(List<string> lines, string command)
    {
        var set = Default();
        foreach (var line in lines.Where(l => l.StartsWith(Allowed)).Append(command))
        {
            bool remove = line.StartsWith("no "); var value = line[((remove ? 3 : 0) + Allowed.Length)..];
            string[] words = value.Split(' ', 2);
            if (remove) { if (value == "all") set.Clear(); else set.ExceptWith(VlanSet(value)); }
            else if (value == "all") set = Default(true);
            else if (value == "none") set.Clear();
            else if (words[0] == "add") set.UnionWith(VlanSet(words[1]));
            else if (words[0] == "remove") set.ExceptWith(VlanSet(words[1]));
            else if (words[0] == "except") { set = Default(true); set.ExceptWith(VlanSet(words[1])); }
            else set = VlanSet(value);
        }
        var at = lines.FindIndex(l => l.StartsWith(Allowed)); if (at < 0) at = lines.Count;
        lines.RemoveAll(l => l.StartsWith(Allowed));
        if (!set.SetEquals(Default())) lines.Insert(Math.Min(at, lines.Count), Allowed + (set.Count == 0 ? "none" : Compact(set)));
    }

    SortedSet<int> Default(bool all = false) => Maipu && !all ? [1] : new SortedSet<int>(Enumerable.Range(1, 4094));

    static SortedSet<int> VlanSet(string text)
    {
        var set = new SortedSet<int>();
        foreach (var part in text.Split(',', StringSplitOptions.TrimEntries))
        {
            var range = part.Split('-');
            int first = int.Parse(range[0]), last = int.Parse(range[^1]);
            if (first < 1 || last > 4094 || first > last) throw new FormatException(part);
            for (int id = first; id <= last; id++) set.Add(id);
        }
        return set;
    }

    static string Compact(IEnumerable<int> ids)
    {
        var ranges = new List<string>();
        foreach (var id in ids)
            if (ranges.Count > 0 && ranges[^1].Split('-')[^1] == (id - 1).ToString()) ranges[^1] = ranges[^1].Split('-')[0] + "-" + id;
            else ranges.Add(id.ToString());
        return string.Join(",", ranges);
    }

    void Leave()
    {
        _config = false; _mode = null; _modeName = "";
        _log.Add($"%SYS-5-CONFIG_I: Configured from console by console ({_log.Count + 1})");
    }

    void Save()
    {
        _startup = _running.Select(b => b.Copy()).ToList();
        Print("Building configuration...", "[OK]");
    }

    Block Add(string header) { var block = new Block(header); _running.Add(block); return block; }
    Block? Find(string header) => _running.FirstOrDefault(b => b.Header == header);
    IEnumerable<Block> Interfaces() => _running.Where(b => b.Header.StartsWith("interface "));
    string[] Globals(string prefix) => _running.Where(b => b.Header.StartsWith(prefix)).Select(b => b.Header[prefix.Length..]).ToArray();

    /// <summary>"interface gi0/1", "GigabitEthernet0/1" and "gigabitethernet 0/1" all name "interface GigabitEthernet 0/1".</summary>
    static string InterfaceHeader(string name)
    {
        var m = Regex.Match(name.Trim(), @"^([A-Za-z]+)\s*(\d+(?:/\d+)*(?:\.\d+)?)$");
        var type = m.Success ? InterfaceTypes.FirstOrDefault(t => t.StartsWith(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) : null;
        return "interface " + (type is null ? name.Trim() : type + " " + m.Groups[2].Value);
    }

    static List<Block> Parse(string text)
    {
        var blocks = new List<Block>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd(); var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('!') || trimmed == "end" || trimmed.StartsWith("Building configuration") || trimmed.StartsWith("Current configuration")) continue;
            if (char.IsWhiteSpace(line[0]) && blocks.Count > 0) blocks[^1].Lines.Add(Regex.Replace(trimmed, @"\s+", " "));
            else blocks.Add(new Block(trimmed.StartsWith("interface ") ? InterfaceHeader(trimmed[10..]) : Regex.Replace(trimmed, @"\s+", " ")));
        }
        return blocks;
    }

    static IEnumerable<string> Render(List<Block> blocks)
    {
        var body = "!\n" + string.Concat(blocks.Select(b => b.Header + "\n" + string.Concat(b.Lines.Select(l => " " + l + "\n")) + "!\n")) + "end";
        return new[] { "Building configuration...", $"Current configuration : {body.Length} bytes", "" }.Concat(body.Split('\n'));
    }

    IEnumerable<string> Version()
    {
        var up = _uptime.Elapsed;
        // Each dialect always reports one fixed model, hardware version and software release, and
        // the uptime is how long this object has existed; a real device reports its own hardware,
        // image and boot time.
        return _dialect switch
        {
            DeviceDialect.Ruijie => ["System description      : Ruijie Router (RSR20) by Ruijie Networks", $"System uptime           : {up.Days}:{up.Hours:00}:{up.Minutes:00}:{up.Seconds:00}",
                "System hardware version : 1.01", "System software version : RGOS 11.9(6)B1, Release(stub)"],
            DeviceDialect.Maipu => ["MyPower (R) Operating System Software", "MP2900 system image file (flash: /flash/rp8-i.bin), version 6.6.4(integrity)",
                "Copyright (C) 2021 by Maipu Communication Technology Co.,Ltd. All rights reserved.", $"Router uptime is {up.Days} days, {up.Hours} hours, {up.Minutes} minutes"],
            _ => ["Generic Network Operating System, Version 1.0", $"Device uptime is {up.Days} days, {up.Hours} hours, {up.Minutes} minutes"]
        };
    }

    static (uint Address, int Prefix)? Address(Block block) =>
        block.Lines.Select(l => Regex.Match(l, @"^ip address (\d+\.\d+\.\d+\.\d+) (\d+\.\d+\.\d+\.\d+)$")).FirstOrDefault(m => m.Success) is { } m
            ? (Ip(m.Groups[1].Value), (int)uint.PopCount(Ip(m.Groups[2].Value))) : null;
    static uint Ip(string text) => text.Split('.').Aggregate(0u, (value, part) => (value << 8) | byte.Parse(part));
    static string Text(uint ip) => $"{ip >> 24}.{(ip >> 16) & 255}.{(ip >> 8) & 255}.{ip & 255}";
    static uint Mask(int prefix) => prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
    static bool Up(Block block) => !block.Lines.Contains("shutdown");
    /// <summary>
    /// The MAC address comes from the block's position in the running configuration, so adding or
    /// removing an earlier block changes it; for example, the fourth block gives 00d0.f800.0003,
    /// whereas a real port keeps its burned-in address.
    /// </summary>
    string Mac(Block block) => $"00d0.f800.{_running.IndexOf(block):x4}";

    IEnumerable<string> Routes()
    {
        yield return "Codes: C - connected, S - static";
        foreach (var block in Interfaces().Where(Up))
            if (Address(block) is var (ip, prefix)) yield return $"C    {Text(ip & Mask(prefix))}/{prefix} is directly connected, {block.Header[10..]}";
        foreach (var route in Globals("ip route ").Select(r => r.Split(' ')).Where(r => r.Length >= 3))
            yield return $"S    {route[0]}/{uint.PopCount(Ip(route[1]))} [1/0] via {route[2]}";
    }

    IEnumerable<string> Vlans()
    {
        yield return "VLAN Name                             Status    Ports";
        yield return "---- -------------------------------- --------- ------------------";
        var ids = new SortedSet<int> { 1 };
        foreach (var header in _running.Select(b => b.Header).Where(h => Regex.IsMatch(h, @"^vlan \d+$"))) ids.Add(int.Parse(header[5..]));
        foreach (var id in ids)
        {
            var name = Find("vlan " + id)?.Lines.FirstOrDefault(l => l.StartsWith("name "))?[5..] ?? $"VLAN{id:0000}";
            var ports = Interfaces().Where(b => !b.Lines.Contains("no switchport") && !b.Lines.Any(l => l.StartsWith("ip address ")) && Regex.IsMatch(b.Header, "^interface (?:Fast|Gigabit)Ethernet ")
                && (b.Lines.Contains("switchport mode trunk") ? Members(b).Contains(id) : (b.Lines.FirstOrDefault(l => l.StartsWith("switchport access vlan "))?[23..] ?? "1") == id.ToString()));
            yield return $"{id,-4} {name,-32} STATIC    {string.Join(", ", ports.Select(b => b.Header[10..]))}";
        }
    }

    SortedSet<int> Members(Block block) => block.Lines.FirstOrDefault(l => l.StartsWith(Allowed))?[Allowed.Length..] is { } list ? list == "none" ? [] : VlanSet(list) : Default();

    IEnumerable<string> InterfaceStatus(Block block)
    {
        // The line protocol follows only the shutdown line, so an interface that is not shut down
        // always shows up; a real port reports its actual link state.
        yield return $"{block.Header[10..]} is {(Up(block) ? "up" : "administratively down")}, line protocol is {(Up(block) ? "up" : "down")}";
        yield return Address(block) is var (ip, prefix) ? $"  Internet address is {Text(ip)}/{prefix}" : "  Interface address is: no ip address";
        yield return "  Description: " + (block.Lines.FirstOrDefault(l => l.StartsWith("description "))?[12..] ?? "");
        yield return $"  Hardware is {block.Header[10..].Split(' ')[0]}, address is {Mac(block)}";
    }

    IEnumerable<string> Brief()
    {
        yield return $"{"Interface",-32} {"IP-Address(Pri)",-20} {"Status",-22} Protocol";
        foreach (var block in Interfaces())
            yield return $"{block.Header[10..],-32} {(Address(block) is var (ip, prefix) ? $"{Text(ip)}/{prefix}" : "no address"),-20} {(Up(block) ? "up" : "administratively down"),-22} {(Up(block) ? "up" : "down")}";
    }

    IEnumerable<string> Arp()
    {
        yield return "Protocol  Address          Age(min)  Hardware         Type   Interface";
        foreach (var block in Interfaces().Where(Up))
            if (Address(block) is var (ip, _)) yield return $"Internet  {Text(ip),-16} --        {Mac(block)}   ARPA   {block.Header[10..]}";
    }

    void Show(IEnumerable<string> lines)
    {
        var all = lines.ToList();
        for (int i = 0; i < all.Count; i += PageLines) _pages.Enqueue(string.Concat(all.Skip(i).Take(PageLines).Select(l => l.Replace("\n", "\r\n") + "\r\n")));
        if (_pages.Count > 1) _state = State.Paging;
        NextPage();
    }

    void NextPage()
    {
        if (_pages.Count > 0) _output.Append(_pages.Dequeue());
        if (_pages.Count > 0) { _state = State.Paging; _output.Append(" --More-- "); }
        else if (_state == State.Paging) { _state = State.Exec; Prompt(); }
    }

    void Print(params string[] lines) { foreach (var line in lines) _output.Append(line + "\r\n"); }
    void Invalid() => Print("% Invalid input detected at '^' marker.");
    void Ask(State state, string prompt) { _state = state; _output.Append(prompt); }
    void Prompt() => _output.Append(_state == State.User ? Hostname + ">" : _config ? $"{Hostname}(config{(_modeName.Length > 0 ? "-" + _modeName : "")})#" : Hostname + "#");
}
