using System.IO;
using System.Text.Json;

namespace TViewAlertsCopier;

internal sealed record SupportReminderState(
    int Version,
    DateTimeOffset FirstRunUtc,
    DateTimeOffset NextDueUtc,
    DateTimeOffset? LastReminderUtc,
    int AutomaticShows,
    int NextImageIndex,
    bool MonthlySchedule,
    bool Disabled)
{
    internal static SupportReminderState Create(DateTimeOffset now) => new(1, now, now, null, 0, 0, false, false);
    internal bool IsDue(DateTimeOffset now) => !Disabled && now >= NextDueUtc;
    internal SupportReminderState Shown(DateTimeOffset now)
    {
        var shows = checked(AutomaticShows + 1);
        // Weekly phase stays anchored to the first run but never comes sooner than 7 days from
        // now. For example, with a first run on day 0 and the first show on day 10, the next is
        // due on day 17, not day 7. From the third show on, reminders are 30 days apart.
        var nextDue = MonthlySchedule || shows >= 3 ? now.AddDays(30) : Later(FirstRunUtc.AddDays(shows * 7), now.AddDays(7));
        return this with { AutomaticShows = shows, LastReminderUtc = now, NextDueUtc = nextDue, MonthlySchedule = MonthlySchedule || shows >= 3 };
    }
    internal SupportReminderState Choose(SupportChoice choice, DateTimeOffset now) => choice switch
    {
        SupportChoice.MaybeLater => this with { MonthlySchedule = true, NextDueUtc = Later(NextDueUtc, now.AddDays(30)) },
        SupportChoice.Supported => this with { MonthlySchedule = true, NextDueUtc = Later(NextDueUtc, now.AddDays(90)) },
        _ => this
    };
    /// <summary>
    /// Re-enabling switches to monthly and pushes the next reminder at least 30 days out.
    /// </summary>
    internal SupportReminderState SetDisabled(bool disabled, DateTimeOffset now) => Disabled && !disabled ? this with { Disabled = false, MonthlySchedule = true, NextDueUtc = Later(NextDueUtc, now.AddDays(30)) } : this with { Disabled = disabled };
    private static DateTimeOffset Later(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}

internal sealed record SupportPresentation(int ImageIndex, bool RemindersDisabled);

internal sealed class SupportReminderStore(string filePath)
{
    internal string FilePath { get; } = Path.GetFullPath(filePath);
    private T Transaction<T>(DateTimeOffset now, Func<SupportReminderState, (SupportReminderState Updated, T Result)> change)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The exclusive lock file serializes processes across the read, change and replace steps.
        using var lockStream = new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var existed = File.Exists(FilePath);
        SupportReminderState state;
        try { state = existed ? JsonSerializer.Deserialize<SupportReminderState>(File.ReadAllText(FilePath)) ?? throw new JsonException("Empty reminder preferences.") : SupportReminderState.Create(now); }
        catch (JsonException ex) { throw new IOException("Support reminder preferences could not be read. The original file was retained.", ex); }
        // Rejecting int.MaxValue keeps the checked increment in Shown from overflowing. The year
        // cap leaves room for AddDays(90) below DateTimeOffset.MaxValue. Index 0 to 5 matches the
        // % 6 rotation.
        if (state.Version != 1 || state.FirstRunUtc == default || state.NextDueUtc == default || state.FirstRunUtc.Year > 9900 || state.NextDueUtc.Year > 9900 || state.AutomaticShows is < 0 or int.MaxValue || state.NextImageIndex is < 0 or > 5)
            throw new IOException("Unsupported or invalid support reminder preferences. The original file was retained.");
        var (updated, result) = change(state);
        // Record equality compares every field, so unchanged state causes no rewrite.
        if (!existed || updated != state)
        {
            var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Flushing to disk before the move ensures the replaced file always holds complete
                // JSON.
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(output, updated); output.Flush(true); }
                File.Move(temp, FilePath, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        return result;
    }
    internal void Initialize(DateTimeOffset now) => Transaction(now, state => (state, true));
    internal SupportReminderState Read(DateTimeOffset now) => Transaction(now, state => (state, state));
    internal SupportPresentation? Reserve(DateTimeOffset now, bool automatic) => Transaction(now, state =>
    {
        if (automatic && !state.IsDue(now)) return (state, null);
        var image = state.NextImageIndex;
        // A manual request that is not due advances the image but leaves the schedule and count
        // untouched.
        var current = state.IsDue(now) ? state.Shown(now) : state;
        current = current with { NextImageIndex = (image + 1) % 6 };
        return (current, new SupportPresentation(image, current.Disabled));
    });
    internal void Choose(SupportChoice choice, DateTimeOffset now) => Transaction(now, state => (state.Choose(choice, now), true));
    internal void SetDisabled(bool disabled, DateTimeOffset now) => Transaction(now, state => (state.SetDisabled(disabled, now), true));
}
