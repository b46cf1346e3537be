using System.IO;
using System.Text;
using System.Text.Json;

namespace TViewAlertsCopier;

/// <summary>
/// Appending to the JSON lines files of the journal and the application log.
/// </summary>
internal static class JsonLines
{
    /// <summary>
    /// A record cut short by a crash has no newline, so it is closed before the next one is added.
    /// </summary>
    internal static void EndCutLine(FileStream stream)
    {
        if (stream.Length == 0)
            return;
        stream.Seek(-1, SeekOrigin.End);
        if (stream.ReadByte() != '\n')
            stream.WriteByte((byte)'\n');
    }

    internal static void Append<T>(FileStream stream, T record, bool durable)
    {
        stream.Seek(0, SeekOrigin.End);
        stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record) + "\n"));
        stream.Flush(durable);
    }
}
