/*
 * Protocol version 1 and a message size cap of 1,048,576 bytes, which is 1 MiB.
 */
namespace RalteNor.Core.Protocol;

public static class ProtocolConstants
{
    public const int Version = 1;
    public const int MaxMessageBytes = 1024 * 1024;
}
