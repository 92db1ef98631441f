/*
 * Whether this side received or sent; in JSON it is stored as the name string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.ReceiptVault;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TransferRole
{
    Receiver,
    Sender
}
