using System.Globalization;

namespace TViewAlertsCopier.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "TViewAlertsCopier-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void JournalReservesOnceAcrossRestartsWithOneWriter()
    {
        var journal = Path.Combine(directory, "journal.jsonl");
        using (var writer = new TransmissionJournal(journal))
        {
            Assert.True(writer.Reserve("test-1"));
            Assert.False(writer.Reserve("test-1"));
            Assert.Throws<IOException>(() => new TransmissionJournal(journal));
        }
        using (var restarted = new TransmissionJournal(journal))
            Assert.False(restarted.Reserve("test-1"));
        Assert.Contains("no retry", TransmissionJournal.ReadStatuses(journal)["test-1"]);
    }

    [Fact]
    public void JournalStatusKeepsExactClickTime()
    {
        var journal = Path.Combine(directory, "journal.jsonl");
        var click = DateTimeOffset.Now;
        using (var writer = new TransmissionJournal(journal))
        {
            writer.Reserve("test-1");
            writer.Complete("test-1", "Click sent", click);
            Assert.Contains(click.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), TransmissionJournal.ReadStatuses(journal)["test-1"]);
        }
        // A reservation cut short by a crash neither hides the records before it nor the next one.
        File.AppendAllText(journal, "{\"Id\":\"cut");
        using (var restarted = new TransmissionJournal(journal))
            Assert.True(restarted.Reserve("test-2"));
        Assert.Equal(["test-1", "test-2"], TransmissionJournal.ReadStatuses(journal).Keys);
    }

    [Fact]
    public void ApplicationLogSurvivesRestartExactly()
    {
        var path = Path.Combine(directory, "application-log.jsonl");
        const string multiline = "Synthetic error\nFull message: проверка.";
        ApplicationLogEntry recorded;
        using (var log = new ApplicationLog(path))
        {
            var live = new List<ApplicationLogEntry>();
            log.Added += live.Add;
            log.Record("Connected.", "INFO");
            log.Record(multiline, "ERROR");
            recorded = log.Snapshot()[1];
            Assert.Equal(log.Snapshot(), live);
        }
        using var restarted = new ApplicationLog(path);
        Assert.Equal(recorded, restarted.Snapshot()[1]);
        Assert.Equal(multiline, restarted.Snapshot()[1].Message);
    }

    [Fact]
    public void ApplicationLogReportsMalformedLineAndAppendsOnAFreshLine()
    {
        var path = Path.Combine(directory, "application-log.jsonl");
        using (var log = new ApplicationLog(path))
            log.Record("Before the crash.", "ERROR");
        File.AppendAllText(path, "invalid log record");
        using (var corrupt = new ApplicationLog(path))
        {
            Assert.Single(corrupt.Snapshot(), entry => entry.Level == "ERROR");
            Assert.Contains(corrupt.Snapshot(), entry => entry.Level == "WARNING");
            corrupt.Record("After the crash.", "INFO");
        }
        using var after = new ApplicationLog(path);
        Assert.Contains(after.Snapshot(), entry => entry.Message == "After the crash.");
    }

    [Fact]
    public void ApplicationLogKeepsMessagesWhenTheFileCannotBeWritten()
    {
        Directory.CreateDirectory(directory);
        var blocked = Path.Combine(directory, "blocked");
        File.WriteAllText(blocked, "A file, not a directory.");
        using var log = new ApplicationLog(Path.Combine(blocked, "log.jsonl"));
        log.Record("Copying goes on.", "INFO");
        log.Dispose();
        Assert.NotNull(log.StorageError);
        Assert.Single(log.Snapshot());
    }
}
