using System.Text.Json.Serialization;

namespace RalteNor.Core.Logging;

[JsonSerializable(typeof(LogLevelSetting))]
internal partial class LogLevelSettingContext : JsonSerializerContext
{
}
