/*
 * A proposed configuration change: the commands to send, its warnings and blocking errors, and a
 * preview with tagged error and warning lines and redacted commands.
 */
namespace FieldConsole.Core;

public sealed record ChangePlan(string Title, string BaselineHash, IReadOnlyList<string> Commands, IReadOnlyList<string> Warnings, IReadOnlyList<string> Errors,
    string? Source = null, string? Target = null, string? Address = null)
{
    public DeviceDialect Dialect { get; init; } = DeviceDialect.Ruijie;
    public IReadOnlyList<ConfigAssertion> Assertions { get; init; } = Array.Empty<ConfigAssertion>();
    public bool CanApply => Errors.Count == 0 && Commands.Count > 0;
    /// <summary>
    /// Empty sections are dropped, so a plan with no errors shows no blank error block.
    /// </summary>
    public string Preview => string.Join("\n\n", new[] { Title, string.Join("\n", Errors.Select(x => "[阻止] " + x)),
        string.Join("\n", Warnings.Select(x => "[变更] " + x)), RouterConfig.Redact(string.Join("\n", Commands)) }.Where(x => x.Length > 0));
}
