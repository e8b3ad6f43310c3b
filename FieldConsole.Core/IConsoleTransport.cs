/*
 * Disposable console channel with a name, a demo flag, and cancellable text write and read.
 */
namespace FieldConsole.Core;

public interface IConsoleTransport : IDisposable
{
    string Name { get; }
    bool IsDemo { get; }
    Task WriteAsync(string text, CancellationToken cancellationToken);
    Task<string> ReadAsync(CancellationToken cancellationToken);
}
