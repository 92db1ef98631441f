/*
 * Keeps string values by key in a ConcurrentDictionary, so callers on several threads can read and
 * write without locks. Each call finishes synchronously and ignores its cancellation token.
 */
using System.Collections.Concurrent;
using RalteNor.Core.Abstractions;

namespace RalteNor.Infrastructure;

/// <summary>
/// IStorage kept in memory for the life of the process.
/// </summary>
public sealed class InMemoryStorage : IStorage
{
    private readonly ConcurrentDictionary<string, string> _values = new();

    public Task<string?> ReadAsync(string key, CancellationToken cancellationToken = default)
        => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task WriteAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        // Writing a key that is already there replaces its value.
        _values[key] = value;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        // Deleting a key that is not there is not an error.
        _values.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
        => Task.FromResult(_values.ContainsKey(key));
}
