/*
 * Device dialect choices; Unknown is listed first, so it is the default value.
 */
namespace FieldConsole.Core;

public enum DeviceDialect
{
    Unknown,
    Maipu,
    Ruijie
}
