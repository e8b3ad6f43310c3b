/*
 * Checks when a missing serial driver may be installed automatically, and how a shipped INF file
 * is matched to a device. Device builds a PortDevice whose hardware IDs hold a revision-qualified
 * ID followed by the bare ID, with error code 28 unless another code is given. Package is a fixed
 * driver package listing the same USB ID.
 */
using FieldConsole.Core;

namespace FieldConsole.Tests;

public class DriverTests
{
    static PortDevice Device(string id, int code = 28) =>
        new("USB-SERIAL CH340", "", "", "", "未安装驱动（代码 28）", id, "") { HardwareIds = [id + "&REV_0264", id], ErrorCode = code };

    static readonly DriverPackage Package = new("CH341SER", "3.8.2023.2", "CH341SER.INF", ["USB\\VID_1A86&PID_7523"]);

    [Fact]
    public void Policy_tries_each_missing_driver_automatically_once_and_only_when_idle()
    {
        var policy = new DriverInstallPolicy();
        var device = Device("USB\\VID_1A86&PID_7523");
        // Each refusal breaks one condition: an open session, a busy state, no package, a manual
        // trigger, or error code 10 instead of 28. None of them uses up the single try, since the
        // idle automatic call after them still succeeds.
        Assert.False(policy.TryBegin(device, Package, sessionOpen: true, busy: false, automatic: true));
        Assert.False(policy.TryBegin(device, Package, false, busy: true, true));
        Assert.False(policy.TryBegin(device, null, false, false, true));
        Assert.False(policy.TryBegin(device, Package, false, false, automatic: false));
        Assert.False(policy.TryBegin(Device("USB\\VID_1A86&PID_7523", code: 10), Package, false, false, true));
        Assert.True(policy.TryBegin(device, Package, false, false, true));
        // A second automatic attempt for the same device is refused, while a device with another
        // ID still gets its own attempt.
        Assert.False(policy.TryBegin(device, Package, false, false, true));
        Assert.True(policy.TryBegin(Device("USB\\VID_10C4&PID_EA60"), Package, false, false, true));
    }

    [Fact]
    public void Catalog_matches_a_device_listed_in_a_shipped_inf()
    {
        Directory.CreateDirectory(DriverCatalog.Folder);
        var inf = Path.Combine(DriverCatalog.Folder, "CH341SER.INF");
        // The expected version 3.8.2023.11 shows that the trailing "; vendor release" comment is
        // cut from DriverVer. The PID_5523 ID fails to match below, which shows that lines
        // starting with ";" are ignored.
        File.WriteAllText(inf, """
            [Version]
            Signature = "$Windows NT$"
            Class     = Ports
            DriverVer = 11/02/2023,3.8.2023.11 ; vendor release
            [Manufacturer]
            %WinChipHead% = WinChipHead,NTamd64
            [WinChipHead.NTamd64]
            %CH340.DeviceDesc% = CH341SER_Inst, USB\VID_1A86&PID_7523
            ; %OLD.DeviceDesc% = CH341SER_Inst, USB\VID_1A86&PID_5523
            """);
        try
        {
            var package = DriverCatalog.Match(Device("USB\\VID_1A86&PID_7523"));
            Assert.Equal(("CH341SER", "3.8.2023.11", inf), (package?.Name, package?.Version, package?.Inf));
            // PID_752 is a prefix of the listed PID_7523 but does not match, so IDs are compared
            // whole.
            Assert.Null(DriverCatalog.Match(Device("USB\\VID_1A86&PID_752")));
            Assert.Null(DriverCatalog.Match(Device("USB\\VID_1A86&PID_5523")));
        }
        finally { Directory.Delete(DriverCatalog.Folder, true); }
    }
}
