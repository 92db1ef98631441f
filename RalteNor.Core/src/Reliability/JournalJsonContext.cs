#nullable enable annotations

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RalteNor.Core.Reliability
{
    /// <summary>
    /// Source-generated JSON context for journal snapshot serialization.
    /// </summary>
    [JsonSerializable(typeof(JournalEntry))]
    [JsonSerializable(typeof(JournalSnapshot))]
    internal partial class JournalJsonContext : JsonSerializerContext
    {
    }
}
