/*
 * Supplies the current time as a UTC offset through an interface instead of a static call.
 */
namespace RalteNor.Core.Abstractions;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
