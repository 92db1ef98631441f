using System.Text.Json;
using System.Text.Json.Serialization;
using RalteNor.Core.Policies;
using RalteNor.Core.StateMachine;

namespace RalteNor.Core.Security;

/// <summary>
/// Represents a detected incomplete transfer for user resume/discard options.
/// </summary>
public sealed record IncompleteTransferInfo(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("state")]
    [property: JsonConverter(typeof(JsonStringEnumConverter<TransferMachineState>))]
    TransferMachineState State,
    [property: JsonPropertyName("completedChunks")] long CompletedChunks,
    [property: JsonPropertyName("totalChunks")] long TotalChunks,
    [property: JsonPropertyName("savedAt")] DateTimeOffset SavedAt);

/// <summary>
/// Source-generated JSON serialization context for <see cref="IncompleteTransferInfo"/>.
/// </summary>
[JsonSerializable(typeof(IncompleteTransferInfo))]
internal partial class IncompleteTransferInfoJsonContext : JsonSerializerContext
{
}

/// <summary>
/// Fail-safe guard that blocks unsafe configuration changes and detects incomplete transfers.
/// Thread-safe.
/// </summary>
public sealed class FailSafeGuard
{
    private volatile bool _transferActive;
    /// <summary>
    /// Starts true, so config changes are blocked by default whenever a transfer is active.
    /// Blocking still needs both flags set, so with no transfer running nothing is blocked.
    /// </summary>
    private volatile bool _blockConfigChanges = true;

    /// <summary>Gets whether a transfer is currently active.</summary>
    public bool IsTransferActive => _transferActive;

    /// <summary>Gets whether config changes are blocked.</summary>
    public bool AreConfigChangesBlocked => _transferActive && _blockConfigChanges;

    /// <summary>Sets whether config changes should be blocked during transfers.</summary>
    public void SetBlockConfigChanges(bool block) => _blockConfigChanges = block;

    /// <summary>Marks a transfer as active (called when transfer starts).</summary>
    public void MarkTransferActive() => _transferActive = true;

    /// <summary>Marks a transfer as inactive (called when transfer ends).</summary>
    public void MarkTransferInactive() => _transferActive = false;

    /// <summary>
    /// Checks whether a config change is allowed. Returns the ARX-7002 error if blocked.
    /// </summary>
    public ArxError? CheckConfigChangeAllowed(string settingName)
    {
        // The settingName argument does not affect the result. Every setting is allowed or refused
        // together.
        if (!AreConfigChangesBlocked)
        {
            return null;
        }

        return ArxErrorCodes.ConfigChangeDuringTransfer();
    }

    /// <summary>
    /// Detects whether an incomplete transfer exists by checking the sidecar state.
    /// Returns null if no incomplete transfer is found.
    /// </summary>
    public static IncompleteTransferInfo? DetectIncomplete(TransferSessionState? state)
    {
        // A missing sidecar state means there is nothing to resume. It is reported the same as a
        // finished transfer.
        if (state is null)
        {
            return null;
        }

        // Only flag as incomplete if transfer was still in progress
        if (state.MachineState is TransferMachineState.Idle or TransferMachineState.Completed
            or TransferMachineState.Cancelled)
        {
            // Idle, Completed and Cancelled are the only states treated as finished. Any other
            // machine state, including a failure state, is reported as incomplete.
            return null;
        }

        // CompletedChunks is the length of the completed-chunk array. For example, 3 chunks done
        // out of 10 gives CompletedChunks 3 and TotalChunks 10.
        return new IncompleteTransferInfo(
            SessionId: state.SessionId,
            State: state.MachineState,
            CompletedChunks: state.CompletedChunks.Length,
            TotalChunks: state.TotalChunks,
            SavedAt: state.SavedAt);
    }
}
