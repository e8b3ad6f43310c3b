/*
 * Contract for snapshotting prior install state, registering an install, rolling back to a
 * snapshot, and removing.
 */
namespace FieldConsole.Deployment;

public interface IInstallIntegration
{
    object? Capture(string root);
    void Register(string root, Installation state, long size);
    void Restore(object? snapshot);
    void Remove(string root, Installation state);
}
