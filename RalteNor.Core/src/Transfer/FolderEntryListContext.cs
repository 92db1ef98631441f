using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Transfer;

[JsonSerializable(typeof(List<FolderEntry>))]
internal partial class FolderEntryListContext : JsonSerializerContext
{
}
