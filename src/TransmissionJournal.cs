using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TViewAlertsCopier;

/// <summary>
/// Append-only JSON lines of reservations and completions. An alert id is reserved, durably,
/// before its click, so a crash or restart can never send it a second time.
/// </summary>
internal sealed class TransmissionJournal : IDisposable
{
    private sealed record Record(string Id, string Event, string? Status = null, DateTimeOffset? At = null);

    private readonly FileStream writerLock;
    private readonly FileStream stream;
    private readonly HashSet<string> reserved;

    internal TransmissionJournal(string path)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The exclusive lock file keeps a second copier from writing the same journal; it goes away
        // with its writer.
        writerLock = new FileStream(full + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        try
        {
            stream = new FileStream(full, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            reserved = [.. Read(stream).Select(record => record.Id)];
            JsonLines.EndCutLine(stream);
        }
        catch
        {
            writerLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// False when the id was ever reserved. True only after the reservation is on disk.
    /// </summary>
    internal bool Reserve(string id)
    {
        if (reserved.Contains(id))
            return false;
        Append(new(id, "reserved"));
        reserved.Add(id);
        return true;
    }

    internal void Complete(string id, string status, DateTimeOffset at) => Append(new(id, "completed", status, at));

    /// <summary>
    /// The last known state of each id: a reservation without completion is never retried.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ReadStatuses(string path)
    {
        var statuses = new Dictionary<string, string>();
        if (!File.Exists(path))
            return statuses;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        foreach (var record in Read(input))
            statuses[record.Id] = record.At is { } at
                ? $"{record.Status} {at.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)}"
                : "Reserved, click not confirmed; no retry";
        return statuses;
    }

    public void Dispose()
    {
        stream.Dispose();
        writerLock.Dispose();
    }

    private void Append(Record record) => JsonLines.Append(stream, record, durable: true);

    /// <summary>
    /// A line that does not parse is one that a crash cut short before its write returned.
    /// </summary>
    private static List<Record> Read(Stream input)
    {
        var records = new List<Record>();
        using var reader = new StreamReader(input, Encoding.UTF8, false, 4096, leaveOpen: true);
        while (reader.ReadLine() is { } line)
        {
            try
            {
                if (JsonSerializer.Deserialize<Record>(line) is { Id: not null } record)
                    records.Add(record);
            }
            catch (JsonException) { }
        }
        return records;
    }
}
