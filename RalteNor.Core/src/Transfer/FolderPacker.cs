using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteNor.Core.Transfer;

/// <summary>
/// One file in a packed archive. RelativePath uses '/' as separator.
/// </summary>
public sealed class FolderEntry
{
    [JsonPropertyName("relativePath")]
    public string RelativePath { get; init; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; init; }
}

/// <summary>
/// A packed archive, positioned at its start.
/// </summary>
public sealed class FolderPackResult
{
    public required Stream Stream { get; init; }
    public int EntryCount { get; init; }
    public long TotalSize { get; init; }
}

/// <summary>
/// Packs files into one archive: a header listing the entries (a 4-byte little-endian length,
/// then the JSON list of entries), followed by the data of each entry in header order.
/// </summary>
public static class FolderPacker
{
    /// <summary>Packs every file under the folder, keeping its tree of relative paths.</summary>
    public static Task<FolderPackResult> PackAsync(string folderPath, CancellationToken ct = default)
    {
        var files = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .Select(f => (f, Path.GetRelativePath(folderPath, f).Replace(Path.DirectorySeparatorChar, '/')));
        return PackEntriesAsync(files, ct);
    }

    /// <summary>Packs a list of files by file name.</summary>
    public static Task<FolderPackResult> PackFilesAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
        => PackEntriesAsync(filePaths.Select(f => (f, Path.GetFileName(f))), ct);

    private static async Task<FolderPackResult> PackEntriesAsync(IEnumerable<(string Path, string RelativePath)> files, CancellationToken ct)
    {
        var list = files.ToList();
        var entries = list.Select(f => new FolderEntry { RelativePath = f.RelativePath, Size = new FileInfo(f.Path).Length }).ToList();
        var header = JsonSerializer.SerializeToUtf8Bytes(entries, FolderEntryListContext.Default.ListFolderEntry);

        // A temporary file, deleted when the stream is closed, holds the archive, so its size is
        // not bounded by what a MemoryStream can hold (2 GB).
        var stream = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, header.Length);
        stream.Write(length);
        stream.Write(header);
        foreach (var (path, _) in list)
        {
            await using var file = File.OpenRead(path);
            await file.CopyToAsync(stream, ct);
        }
        stream.Position = 0;
        return new FolderPackResult { Stream = stream, EntryCount = entries.Count, TotalSize = stream.Length };
    }

    /// <summary>Reads the entry list; the stream is left just past the header.</summary>
    public static async Task<List<FolderEntry>> ReadHeaderAsync(Stream stream, CancellationToken ct = default)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, ct);
        var header = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        await stream.ReadExactlyAsync(header, ct);
        return JsonSerializer.Deserialize(header, FolderEntryListContext.Default.ListFolderEntry)
            ?? throw new InvalidDataException("Archive header is empty.");
    }

    /// <summary>
    /// Writes every entry under the destination folder. An entry whose path leaves that folder is
    /// refused.
    /// </summary>
    public static async Task UnpackAsync(Stream stream, string destinationDirectory, CancellationToken ct = default)
    {
        var entries = await ReadHeaderAsync(stream, ct);
        var root = Path.GetFullPath(destinationDirectory);
        var buffer = new byte[81920];
        foreach (var entry in entries)
        {
            var target = Path.GetFullPath(Path.Combine(root, entry.RelativePath));
            if (!target.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException($"Archive entry outside destination: {entry.RelativePath}");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            await using var output = File.Create(target);
            for (var remaining = entry.Size; remaining > 0;)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), ct);
                if (read == 0)
                    throw new EndOfStreamException($"Archive ends inside {entry.RelativePath}");
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                remaining -= read;
            }
        }
    }
}
