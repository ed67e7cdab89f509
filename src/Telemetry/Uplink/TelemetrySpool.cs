namespace Shared.Telemetry.Uplink;

public record SpoolEntry(string Id, byte[] Payload);

/// <summary>
/// Payloads waiting for a collector, one file each in a directory, kept over restarts. The file
/// names sort oldest first.
/// </summary>
public class TelemetrySpool
{
    private readonly string _directory;
    private long _sequence;

    public TelemetrySpool(string directory)
    {
        _directory = Directory.CreateDirectory(directory).FullName;
        _sequence = DateTime.UtcNow.Ticks;
    }

    public void Enqueue(byte[] payload)
    {
        var id = $"{Interlocked.Increment(ref _sequence):D20}.json";
        File.WriteAllBytes(Path.Combine(_directory, id), payload);
    }

    public IReadOnlyList<SpoolEntry> PeekOldestFirst(int max) =>
        Directory.GetFiles(_directory, "*.json").Order(StringComparer.Ordinal).Take(max)
            .Select(path => new SpoolEntry(Path.GetFileName(path), File.ReadAllBytes(path))).ToList();

    public void Remove(string id) => File.Delete(Path.Combine(_directory, id));
}
