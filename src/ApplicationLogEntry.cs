/*
 * Log record holding an identifier, timestamp, level and message; Date and Time format the
 * timestamp invariantly for display and are left out of JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TViewAlertsCopier;

sealed record ApplicationLogEntry(Guid Id, DateTimeOffset Timestamp, string Level, string Message)
{
    [JsonIgnore]
    public string Date => Timestamp.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    [JsonIgnore]
    public string Time => Timestamp.ToString("HH:mm:ss.fff zzz", System.Globalization.CultureInfo.InvariantCulture);
}
