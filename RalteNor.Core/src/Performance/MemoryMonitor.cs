namespace RalteNor.Core.Performance;

/// <summary>
/// Tracks approximate memory usage and triggers backpressure when the
/// configured target is exceeded. Uses GC.GetTotalMemory for lightweight estimation.
///
/// Designed so the transfer engine can check memory before reading the next chunk,
/// preventing out-of-control memory growth on very large files.
/// </summary>
public sealed class MemoryMonitor
{
    private readonly long _targetBytes;

    /// <summary>
    /// Create a monitor with a target memory budget in megabytes.
    /// If the managed heap exceeds this, backpressure is triggered.
    /// </summary>
    public MemoryMonitor(int targetMemoryMb)
    {
        // The long multiplication avoids int overflow; 256 MB gives 268435456 bytes.
        _targetBytes = targetMemoryMb * 1024L * 1024L;
    }

    /// <summary>Current managed heap size in bytes (estimated).</summary>
    public long CurrentManagedBytes => GC.GetTotalMemory(forceFullCollection: false);

    /// <summary>Target budget in bytes.</summary>
    public long TargetBytes => _targetBytes;

    /// <summary>True if managed memory is well within budget.</summary>
    public bool IsWithinBudget => CurrentManagedBytes < _targetBytes;

    /// <summary>
    /// Usage fraction: 0.0 = empty, 1.0 = at limit, >1.0 = over budget.
    /// </summary>
    public double UsageFraction => _targetBytes > 0 ? (double)CurrentManagedBytes / _targetBytes : 1.0;

    /// <summary>
    /// True if the monitor recommends applying backpressure
    /// (usage above 80% of target).
    /// </summary>
    public bool ShouldApplyBackpressure => UsageFraction > 0.8;

    /// <summary>
    /// Attempt to reclaim memory by triggering a GC collection.
    /// For use during long transfers where memory is tight.
    /// </summary>
    public void TryReclaim()
    {
        // This is a non-blocking, optimized gen-2 request, so the runtime may postpone or skip it.
        GC.Collect(2, GCCollectionMode.Optimized, blocking: false);
    }

    /// <summary>
    /// Summarize the current memory state.
    /// </summary>
    public MemorySnapshot GetSnapshot()
    {
        var info = GC.GetGCMemoryInfo();
        return new MemorySnapshot
        {
            ManagedBytes = GC.GetTotalMemory(false),
            TargetBytes = _targetBytes,
            Gen0Collections = GC.CollectionCount(0),
            Gen1Collections = GC.CollectionCount(1),
            Gen2Collections = GC.CollectionCount(2),
            TotalAvailableMemoryBytes = info.TotalAvailableMemoryBytes,
        };
    }
}

/// <summary>
/// Point-in-time memory snapshot.
/// </summary>
public sealed class MemorySnapshot
{
    public long ManagedBytes { get; init; }
    public long TargetBytes { get; init; }
    public int Gen0Collections { get; init; }
    public int Gen1Collections { get; init; }
    public int Gen2Collections { get; init; }
    public long TotalAvailableMemoryBytes { get; init; }

    /// <summary>
    /// This uses the same zero-target rule as the monitor, so both report 1.0 rather than dividing
    /// by zero.
    /// </summary>
    public double UsageFraction => TargetBytes > 0 ? (double)ManagedBytes / TargetBytes : 1.0;
}
