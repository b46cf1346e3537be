using System.IO;
using System.Text;
using System.Text.Json;

namespace TViewAlertsCopier;

/// <summary>
/// The application's own LOG: JSON lines of ApplicationLogEntry. A write failure never interrupts
/// copying; it is kept in StorageError and the entry stays in memory.
/// </summary>
internal sealed class ApplicationLog : IDisposable
{
    private readonly object sync = new();
    private readonly List<ApplicationLogEntry> entries = [];
    private FileStream? stream;

    /// <summary>
    /// Raised on the recording thread after the entry is in Snapshot, so the LOG window can show it
    /// live.
    /// </summary>
    internal event Action<ApplicationLogEntry>? Added;

    internal string? StorageError { get; private set; }

    internal ApplicationLog(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true))
                while (reader.ReadLine() is { } line)
                    if (line.Length > 0)
                        entries.Add(Parse(line));
            JsonLines.EndCutLine(stream);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            StorageError = error.Message;
            stream?.Dispose();
            stream = null;
        }
    }

    private static ApplicationLogEntry Parse(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<ApplicationLogEntry>(line) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            return new(Guid.NewGuid(), DateTimeOffset.Now, "WARNING", "A malformed application log record was skipped: " + line);
        }
    }

    internal void Record(string message, string level)
    {
        var entry = new ApplicationLogEntry(Guid.NewGuid(), DateTimeOffset.Now, level, message);
        lock (sync)
        {
            entries.Add(entry);
            try
            {
                if (stream is not null)
                    JsonLines.Append(stream, entry, durable: false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                StorageError = error.Message;
            }
        }
        Added?.Invoke(entry);
    }

    internal IReadOnlyList<ApplicationLogEntry> Snapshot()
    {
        lock (sync)
            return [.. entries];
    }

    public void Dispose()
    {
        lock (sync)
        {
            stream?.Dispose();
            stream = null;
        }
    }
}
