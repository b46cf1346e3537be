using System.IO;

namespace TViewAlertsCopier;

/// <summary>
/// The support-reminder part of the self-test. Throws InvalidOperationException naming the first
/// failed rule.
/// </summary>
internal static class SupportTests
{
    private static void Check(bool ok, string message)
    {
        if (!ok) throw new InvalidOperationException(message);
    }

    internal static void Core()
    {
        var start = new DateTimeOffset(2025, 1, 1, 9, 0, 0, TimeSpan.Zero);
        var state = SupportReminderState.Create(start);
        Check(state.IsDue(start), "A new installation is due at once");
        // Weekly from the first run, but never sooner than 7 days after a show.
        state = state.Shown(start.AddDays(10));
        Check(state.NextDueUtc == start.AddDays(17) && !state.MonthlySchedule, "The second reminder comes a week after a late first one");
        state = state.Shown(start.AddDays(17));
        Check(state.NextDueUtc == start.AddDays(24), "The weekly phase keeps at least 7 days between shows");
        state = state.Shown(start.AddDays(24));
        Check(state.MonthlySchedule && state.NextDueUtc == start.AddDays(54), "From the third show on, reminders are monthly");

        var fresh = SupportReminderState.Create(start);
        Check(fresh.Choose(SupportChoice.MaybeLater, start).NextDueUtc == start.AddDays(30)
            && fresh.Choose(SupportChoice.Supported, start).NextDueUtc == start.AddDays(90)
            && fresh.Choose(SupportChoice.ContinueFree, start) == fresh, "Choices postpone by 30 and 90 days; continuing changes nothing");
        var disabled = fresh.SetDisabled(true, start);
        Check(!disabled.IsDue(start.AddYears(1)), "Disabled reminders are never due");
        var enabled = disabled.SetDisabled(false, start.AddDays(5));
        Check(enabled.MonthlySchedule && enabled.NextDueUtc == start.AddDays(35), "Re-enabling waits at least 30 days");

        var directory = Path.Combine(Path.GetTempPath(), "TViewAlertsCopier-support-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new SupportReminderStore(Path.Combine(directory, "support.json"));
            var first = store.Reserve(start, automatic: true);
            Check(first is { ImageIndex: 0 } && store.Reserve(start.AddDays(1), automatic: true) is null,
                "An automatic reminder is shown when due and not again before the next due date");
            // Manual requests rotate the artwork without touching the schedule.
            var images = Enumerable.Range(0, 6).Select(_ => store.Reserve(start.AddDays(1), automatic: false)!.ImageIndex).ToArray();
            Check(images.SequenceEqual([1, 2, 3, 4, 5, 0]) && store.Read(start).AutomaticShows == 1, "Artwork rotates through six images");
            store.SetDisabled(true, start.AddDays(1));
            Check(store.Reserve(start.AddDays(400), automatic: true) is null && store.Reserve(start.AddDays(400), automatic: false)!.RemindersDisabled,
                "Disabled reminders stay off but can be opened on request");
            File.WriteAllText(store.FilePath, "not json");
            var kept = false;
            try { store.Read(start); }
            catch (IOException) { kept = File.ReadAllText(store.FilePath) == "not json"; }
            Check(kept, "An invalid preferences file is reported and kept");
        }
        finally { Directory.Delete(directory, true); }
        Console.WriteLine("PASS: support reminder weekly then monthly schedule, choices, disable/enable, image rotation and invalid file kept");
    }
}
