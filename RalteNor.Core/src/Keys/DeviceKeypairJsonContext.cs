using System.Text.Json.Serialization;

namespace RalteNor.Core.Keys;

[JsonSerializable(typeof(StoredDeviceKeypair))]
internal partial class DeviceKeypairJsonContext : JsonSerializerContext
{
}
