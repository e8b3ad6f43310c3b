/*
 * Three choices for an administrative state: keep, enable, or disable.
 */
namespace FieldConsole.Core;

public enum AdminState
{
    Keep,
    Enable,
    Disable
}
