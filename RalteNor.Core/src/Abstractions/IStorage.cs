/*
 * Key-value storage of strings with asynchronous read, write, delete and existence checks; a read
 * may return null.
 */
namespace RalteNor.Core.Abstractions;

public interface IStorage
{
    Task<string?> ReadAsync(string key, CancellationToken cancellationToken = default);
    Task WriteAsync(string key, string value, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);
}
