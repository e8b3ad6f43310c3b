/*
 * Parses running-configuration text into top-level blocks, each a header line with its indented
 * lines, and rebuilds normalized text from them, so banners, comments and blank lines do not
 * change the SHA-256 Hash. Hostname comes from the first hostname block, and Interfaces filters
 * the interface headers. Redact masks lines that carry secrets before they are shown or logged.
 */
using System.Security.Cryptography;
using System.Text;

namespace FieldConsole.Core;

public sealed record ConfigBlock(string Header, IReadOnlyList<string> Lines)
{
    /// <summary>
    /// "interface GigabitEthernet 0/1" gives "GigabitEthernet 0/1"; any other header is returned
    /// whole.
    /// </summary>
    public string Name => Header.StartsWith("interface ", StringComparison.OrdinalIgnoreCase) ? Header[10..].Trim() : Header;
}

public sealed class RouterConfig
{
    public DeviceProfile Profile { get; }
    public string Text { get; }
    public string Hostname { get; }
    /// <summary>
    /// Uppercase hex of the hash over the UTF-8 bytes of the normalized Text, so inputs that differ
    /// only in ignored lines hash the same.
    /// </summary>
    public string Hash => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Text)));
    public IReadOnlyList<ConfigBlock> Blocks { get; }
    public IEnumerable<ConfigBlock> Interfaces => Blocks.Where(b => b.Header.StartsWith("interface ", StringComparison.OrdinalIgnoreCase));
    RouterConfig(string text, IReadOnlyList<ConfigBlock> blocks, DeviceProfile profile)
    {
        // Header "hostname R1" gives "R1"; this prefix check is case-sensitive, and without such a
        // block the name is "unknown".
        Text = text; Blocks = blocks; Profile = profile; Hostname = blocks.FirstOrDefault(b => b.Header.StartsWith("hostname "))?.Header[9..].Trim() ?? "unknown";
    }

    public static RouterConfig Parse(string input, DeviceProfile? profile = null)
    {
        if (input.Length > 2_000_000) throw new InvalidDataException("配置超过 2 MB，拒绝载入。");
        // Trailing SUB, whitespace and BOM characters are trimmed before the control-character
        // check, so only control characters inside the text are rejected.
        input = input.TrimEnd('\x1A', '\r', '\n', ' ', '\t', '\uFEFF');
        if (input.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) throw new InvalidDataException("配置包含控制字符。请导入纯文本配置，不要导入终端录屏日志。");
        var blocks = new List<ConfigBlock>(); string? header = null; var lines = new List<string>();
        foreach (string raw in input.TrimStart('\uFEFF').Replace("\r", "").Split('\n'))
        {
            string line = raw.TrimEnd(); string t = line.Trim();
            // Banners, comments, version lines and save or end commands are dropped so they do not
            // form blocks.
            bool ignorable = t.Length == 0 || t.StartsWith('!') || t.StartsWith("version ", StringComparison.OrdinalIgnoreCase) || t == "end"
                || t == "wr" || t == "write" || t == "write memory" || t.StartsWith("Building configuration", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("Current configuration", StringComparison.OrdinalIgnoreCase);
            if (ignorable || (t.StartsWith("Using ") && t.EndsWith("bytes"))) continue;
            // An indented line belongs to the current header, and one that comes before any header
            // is an error; empty lines never reach this point, so line[0] exists.
            if (char.IsWhiteSpace(line[0])) { if (header == null) throw new InvalidDataException("配置缺少所属配置块。"); lines.Add(line); continue; }
            if (header != null) blocks.Add(new ConfigBlock(header, lines.ToArray()));
            // A new top-level line closes the previous block; interface headers are rebuilt from
            // the name returned by DeviceProfile.InterfaceName.
            header = t.StartsWith("interface ", StringComparison.OrdinalIgnoreCase) ? "interface " + DeviceProfile.InterfaceName(t[10..]) : t; lines = new();
        }
        if (header != null) blocks.Add(new ConfigBlock(header, lines.ToArray()));
        if (blocks.Count == 0) throw new InvalidDataException("没有找到配置命令。");
        // Blocks "hostname R1" and "interface X" with " shutdown" become "hostname
        // R1\n!\ninterface X\n shutdown\n".
        string normalized = string.Join("\n!\n", blocks.Select(b => b.Header + (b.Lines.Count > 0 ? "\n" + string.Join("\n", b.Lines) : ""))) + "\n";
        return new RouterConfig(normalized, blocks, profile ?? DeviceProfile.Ruijie);
    }
    /// <summary>
    /// Six case-insensitive passes, applied line by line, keep the keyword and replace the rest of
    /// the line with a marker: "enable secret 5 abc" becomes "enable secret [已隐藏]".
    /// </summary>
    public static string Redact(string text) => System.Text.RegularExpressions.Regex.Replace(
        System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(
                    System.Text.RegularExpressions.Regex.Replace(
                        System.Text.RegularExpressions.Regex.Replace(text,
                            @"(?im)\b(password|secret)\s+.*$", "$1 [已隐藏]"),
                        @"(?im)(message-digest-key\s+\d+\s+(?:md5|sm3))\s+.*$", "$1 [已隐藏]"),
                    @"(?im)(crypto isakmp key)\s+.*$", "$1 [已隐藏]"),
                @"(?im)(snmp-server community)\s+.*$", "$1 [已隐藏]"),
            @"(?im)(snmp-server host\s+\S+\s+traps\s+version\s+\S+)\s+.*$", "$1 [已隐藏]"),
        @"(?im)\b(key-string|authentication-key|community|shared-key)\s+.*$", "$1 [已隐藏]");
}
