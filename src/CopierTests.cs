/*
 * Self-test harness for the alert copier, run as a set of entry points that each return 0 on
 * success and 1 on the first failure. Core works on synthetic in-memory data. It covers signal
 * parsing, new-signal tracking across history and rebuilt UI rows, log continuity, paged history
 * merging, the transmission journal and the application log. VisualDesktop, TargetCheckDesktop and
 * Desktop first require Core to pass. They then build synthetic WPF windows that stand in for the
 * alert source and the order-entry target, and drive them with real mouse input, UI Automation,
 * screenshots, reflection into CopierWindow and the copier's own timers. Every assertion goes
 * through Check, which throws, so a run stops at the first broken expectation. Each desktop method
 * does its work inside a ContentRendered handler, so window handles and layout exist before
 * anything is measured, and ends the application explicitly with its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Automation = System.Windows.Automation;

namespace TViewAlertsCopier;
/// <summary>
/// Entry points report through return codes rather than exceptions: Core catches everything itself,
/// and each desktop method stores its outcome in a local result that starts at 1 and becomes 0 only
/// after the last check.
/// </summary>
internal static class CopierTests
{
    /// <summary>
    /// Mouse-event flag for a left-button press, placed in the Flags field of the mouse record
    /// passed to SendInput.
    /// </summary>
    private const uint MouseLeftDown = 0x0002;
    /// <summary>
    /// Matching flag for the left-button release. A press and a release sent together form one
    /// click.
    /// </summary>
    private const uint MouseLeftUp = 0x0004;

    /// <summary>
    /// Single assertion helper for the whole harness. A false condition throws
    /// InvalidOperationException carrying the message, so the remaining steps are skipped and the
    /// message reaches the FAIL line printed by the caller.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        // InvalidOperationException is also what many tested methods throw to reject input. So the
        // negative tests catch it around the tested call only, never around a Check.
        if (!ok) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Builds an alert row whose id is both its Number and the seconds of its time text, formatted
    /// to two digits: Entry(5) reads "NOVEMBER 8 10:00:05". The message is a valid BUY signal for
    /// quantity 5, and the name defaults to Alpha. Rows built from the same id and name are equal
    /// in content, which the duplicate-row tests rely on.
    /// </summary>
    private static AlertLogEntry Entry(int id, string name = "Alpha") => new(
        id, $"NOVEMBER 8 10:00:{id:00}", name, "TEST, 1m", "{\"quantity\":\"5\",\"data\":\"buy\"}",
        "Synthetic test record", "Delivered", null);

    /// <summary>
    /// Only the mouse flags are set; the record carries no coordinates of its own. Callers
    /// therefore move the real cursor with SetCursorPos before sending, and the button event lands
    /// wherever the cursor is.
    /// </summary>
    private static Native.Input Input(uint flags) => new()
    {
        Data = new Native.InputData { Mouse = new Native.MouseInput { Flags = flags } }
    };

    /// <summary>
    /// Sends the press and release in one SendInput call. SendInput returns how many events it
    /// inserted, so anything other than 2 means the click did not fully enter the input stream, and
    /// the test stops instead of acting on a half click.
    /// </summary>
    private static void RawClick() =>
        Check(Native.SendInput(2, [Input(MouseLeftDown), Input(MouseLeftUp)], Marshal.SizeOf<Native.Input>()) == 2,
            "Synthetic mouse click");

    /// <summary>
    /// Exercises template matching purely on in-memory frames, with no window or screen: a found
    /// match, a moved match, ambiguity, absence, DPI scaling, low-detail rejection and
    /// cancellation.
    /// </summary>
    private static void VisualCore()
    {
        // Creates a frame of width × height pixels at 4 bytes each. Byte 3 of every pixel is 255
        // and the other three are 24, giving a flat dark image with no detail to match against. A
        // 72×36 frame holds 10368 bytes.
        PixelFrame Blank(int width, int height) => new(width, height,
            Enumerable.Range(0, width * height * 4).Select(value => (byte)(value % 4 == 3 ? 255 : 24)).ToArray());
        // Copies the patch one row at a time because the two frames have different row lengths.
        // The patch must fit inside the frame at left/top, otherwise BlockCopy throws.
        void Paste(PixelFrame frame, PixelFrame patch, int left, int top)
        {
            // Destination offset of each row is ((top + row) × frame width + left) × 4. For the
            // first paste at (25, 30) into a 280-wide frame, row 0 starts at (30 × 280 + 25) × 4 =
            // 33700.
            for (var row = 0; row < patch.Height; row++)
                Buffer.BlockCopy(
                    patch.Pixels, row * patch.Width * 4,
                    frame.Pixels, ((top + row) * frame.Width + left) * 4,
                    patch.Width * 4);
        }

        // A 72×36 template that is textured below so it has enough detail to be accepted as an
        // anchor, unlike the flat 80×40 region rejected further down.
        var template = Blank(72, 36);
        for (var y = 0; y < template.Height; y++)
            for (var x = 0; x < template.Width; x++)
            {
                // Pixels are grouped into 4×4 blocks with block coordinates bx = x / 4 and by = y
                // / 4. A block is bright (235) when (17·bx + 31·by + bx·by) mod 7 is below 3,
                // otherwise dark (35). Block (0,0) gives 0, which is bright. Block (1,0) gives 17
                // mod 7 = 3, which is dark. Block (1,1) gives 49 mod 7 = 0, which is bright.
                var value = (byte)(((x / 4 * 17 + y / 4 * 31 + x / 4 * (y / 4)) % 7) < 3
                    ? 235 : 35);
                // Byte index of pixel (x, y) in a frame 72 pixels wide; the fourth byte keeps the
                // 255 written by Blank.
                var offset = (y * template.Width + x) * 4;
                // The same value goes into the three colour bytes, so the template is gray.
                template.Pixels[offset] = template.Pixels[offset + 1] = template.Pixels[offset + 2] = value;
            }
        // 280×160 search surface with the template pasted at (25, 30). The template covers x 25–96
        // and y 30–65, well inside the frame.
        var surface = Blank(280, 160);
        Paste(surface, template, 25, 30);
        // Saves an anchor from exactly the pasted rectangle at 96 DPI. The point (60, 48) lies
        // inside that rectangle.
        var anchor = VisualAnchor.Create(
            surface, new System.Windows.Int32Rect(25, 30, 72, 36),
            new System.Windows.Point(60, 48), 96);
        // Searching the full frame at the anchor's own DPI must report the area at its original
        // corner.
        var match = VisualMatcher.Find(
            surface, anchor, new System.Windows.Int32Rect(0, 0, 280, 160), 96, CancellationToken.None);
        Check(match.Area.X == 25 && match.Area.Y == 30,
            "Find the saved visual template at its original position");

        // Fresh frame with the template at (145, 94). It ends at x 216 and y 129, inside 280×160,
        // so the search must follow the move.
        var candidate = Blank(280, 160);
        Paste(candidate, template, 145, 94);
        match = VisualMatcher.Find(candidate, anchor, new System.Windows.Int32Rect(0, 0, 280, 160), 96, CancellationToken.None);
        Check(match.Area.X == 145 && match.Area.Y == 94, "Locate a visual template after movement");

        // Pasting a second copy back at (25, 30) leaves two pixel-identical candidates in the same
        // frame.
        Paste(candidate, template, 25, 30); // A byte-for-byte identical duplicate.
        // Find must throw InvalidOperationException for two equal matches rather than pick one;
        // only that exception type counts as the expected rejection.
        var rejected = false;
        try
        {
            VisualMatcher.Find(candidate, anchor, new System.Windows.Int32Rect(0, 0, 280, 160), 96, CancellationToken.None);
        }
        catch (InvalidOperationException) { rejected = true; }
        Check(rejected, "Identical visual matches must be rejected");

        // A flat frame contains no copy of the template, which must also be rejected with
        // InvalidOperationException rather than returning a weak best guess.
        rejected = false;
        try
        {
            VisualMatcher.Find(Blank(280, 160), anchor, new System.Windows.Int32Rect(0, 0, 280, 160), 96, CancellationToken.None);
        }
        catch (InvalidOperationException) { rejected = true; }
        Check(rejected, "Missing visual template must be rejected");

        // Gray(90, 45) is written into a 90×45 frame below, so its values stand for the template
        // resampled to 1.25 times its size: 72 × 1.25 = 90 and 36 × 1.25 = 45.
        var gray = template.Gray(90, 45);
        var scaledSource = Blank(90, 45);
        // Each gray value is rounded and copied into the three colour bytes of the matching pixel.
        // The fourth byte stays at 255 from Blank.
        for (var index = 0; index < gray.Values.Length; index++)
            scaledSource.Pixels[index * 4] = scaledSource.Pixels[index * 4 + 1] = scaledSource.Pixels[index * 4 + 2] = (byte)Math.Round(gray.Values[index]);
        var scaled = Blank(280, 160);
        // The scaled copy sits at (150, 65) and spans x 150–239, y 65–109, inside the 280×160
        // frame.
        Paste(scaled, scaledSource, 150, 65);
        // Searching at 120 DPI against an anchor saved at 96 DPI must report a scale near 120 / 96
        // = 1.25 and the pasted corner.
        match = VisualMatcher.Find(scaled, anchor, new System.Windows.Int32Rect(0, 0, 280, 160), 120, CancellationToken.None);
        Check(Math.Abs(match.Scale - 1.25) < 0.01 && match.Area.X == 150 && match.Area.Y == 65,
            "Visual search accounts for DPI scaling");
        rejected = false;
        // A flat 80×40 region has nothing distinctive to match, so creating an anchor from it must
        // throw InvalidOperationException.
        try { VisualAnchor.Create(Blank(80, 40), new System.Windows.Int32Rect(0, 0, 80, 40), new System.Windows.Point(20, 20), 96); }
        catch (InvalidOperationException) { rejected = true; }
        Check(rejected, "A uniform region is not a usable visual button template");

        // The token is cancelled before the search starts, so Find must observe it and throw
        // OperationCanceledException even though the template is present.
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        rejected = false;
        try { VisualMatcher.Find(surface, anchor, new System.Windows.Int32Rect(0, 0, 280, 160), 96, cancellation.Token); }
        catch (OperationCanceledException) { rejected = true; }
        Check(rejected, "Visual search honors cancellation");
        Console.WriteLine("PASS: visual template movement, DPI scaling, duplicate/missing matches, low-detail rejection and cancellation");
    }

    /// <summary>
    /// Runs all non-visual checks in sequence and returns 0 when all pass. Any exception, whether
    /// from Check or from the code under test, is caught below, its message printed, and 1
    /// returned.
    /// </summary>
    internal static int Core()
    {
        try
        {
            // The shared support checks run first; if they throw, the catch below reports the
            // failure and nothing else runs.
            SupportTests.Core();
            VisualCore();
            // A quantity given as the string "5" and a lower-case side must parse to quantity 5
            // and side SELL. The comparison uses record equality with a new Signal.
            Check(Signal.TryParse("{\"quantity\":\"5\",\"data\":\"sell\"}", out var signal, out _)
                && signal == new Signal(5m, "SELL"), "Parse SELL");
            // A numeric JSON quantity is accepted too, and its text form keeps the written decimal
            // "0.25".
            Check(Signal.TryParse("{\"quantity\":0.25,\"data\":\"BUY\"}", out signal, out _)
                && signal.QuantityText == "0.25", "Parse decimal QTY");
            // Each of these must fail to parse: an empty object, an array, non-JSON text, zero, a
            // negative quantity, a comma decimal "1,5", an unsupported side "close", a repeated
            // quantity key, and keys that differ only in case ("data" and "DATA").
            string[] ambiguous = ["{}", "[]", "not-json", "{\"quantity\":0,\"data\":\"buy\"}",
                "{\"quantity\":-1,\"data\":\"buy\"}", "{\"quantity\":\"1,5\",\"data\":\"buy\"}",
                "{\"quantity\":1,\"data\":\"close\"}", "{\"quantity\":1,\"quantity\":2,\"data\":\"buy\"}",
                "{\"quantity\":1,\"data\":\"buy\",\"DATA\":\"sell\"}"];
            foreach (var text in ambiguous)
                Check(!Signal.TryParse(text, out _, out _), "Reject ambiguous signal");
            Console.WriteLine("PASS: quantity/data parsing, decimals, invalid and duplicate fields");

            // Rows are passed newest first, as the log lists them. Baseline marks 4, 3, 2 and 1 as
            // history, so the same snapshot must yield nothing new.
            var tracker = new NewSignalTracker();
            var first = new[] { Entry(4), Entry(3), Entry(2), Entry(1) };
            tracker.Baseline(first);
            Check(tracker.Advance(first).Count == 0, "History must not transmit");
            // Two rows appear above the known history. Advance must return them oldest first, so 5
            // before 6, which is the order they would be sent.
            var next = new[] { Entry(6), Entry(5) }.Concat(first).ToArray();
            Check(tracker.Advance(next).Select(e => e.Number).SequenceEqual([5, 6]), "Oldest-first new signals");
            // Re-reading the same snapshot must return nothing. This shows the previous Advance
            // moved the boundary up to 6.
            Check(tracker.Advance(new[] { Entry(6), Entry(5) }.Concat(first).ToArray()).Count == 0,
                "Repeated snapshot must not transmit");
            var skipped = false;
            // None of 30, 29 or 28 overlaps the known rows, so continuity cannot be shown. Advance
            // must throw rather than treat the whole page as new.
            try { tracker.Advance([Entry(30), Entry(29), Entry(28)]); }
            catch (InvalidOperationException) { skipped = true; }
            Check(skipped, "Lost continuity must stop");
            // With an empty baseline there is no history to overlap, so the first row seen counts
            // as new.
            tracker.Baseline([]);
            Check(tracker.Advance([Entry(1)]).Count == 1, "New signal after empty baseline");
            skipped = false;
            // After row 1 is known, an empty snapshot means the log was cleared, which must stop
            // with InvalidOperationException rather than reset silently.
            try { tracker.Advance([]); }
            catch (InvalidOperationException) { skipped = true; }
            Check(skipped, "Clearing log must stop");
            // Two content-identical rows numbered 3 are history. Adding row 4 on top must produce
            // exactly one new row, so identical history rows are counted as separate rows, not
            // merged.
            var duplicateHistory = new[] { Entry(3), Entry(3), Entry(2), Entry(1) };
            tracker.Baseline(duplicateHistory);
            Check(tracker.Advance(new[] { Entry(4) }.Concat(duplicateHistory).ToArray()).Count == 1,
                "Identical historical rows must be preserved");
            Console.WriteLine("PASS: baseline, ordered batches, duplicate rows, empty and replaced logs");

            // Same content as the first four rows, with SourceId values standing for UI objects.
            // The two arrays model the same log before and after its rows were recreated with new
            // identities.
            var rebuiltHistory = first.Select((entry, index) =>
                entry with { SourceId = "old-" + index }).ToArray();
            var rebuilt = first.Select((entry, index) =>
                entry with { SourceId = "rebuilt-" + index }).ToArray();
            tracker.Baseline(rebuiltHistory);
            // The second argument marks a recovery read. New UI identities over unchanged content
            // must not be treated as new alerts.
            Check(tracker.Advance(rebuilt, true).Count == 0, "Rebuilding UI objects must not replay history");
            // After that recovery, a row with a fresh SourceId above the rebuilt rows is accepted
            // exactly once.
            Check(tracker.Advance(new[] { Entry(5) with { SourceId = "new-5" } }.Concat(rebuilt).ToArray()).Count == 1,
                "A new signal after rebuilding is accepted once");
            // Resetting the baseline to the old identities lets the next call model a recovery in
            // which new rows also arrived while the UI was rebuilt.
            tracker.Baseline(rebuiltHistory);
            var recovered = tracker.Advance(new[]
            {
                Entry(6) with { SourceId = "new-6" },
                Entry(5) with { SourceId = "new-5" }
            }.Concat(rebuilt).ToArray(), recovered: true);
            // Recovery must still return the rows above the rebuilt history, oldest first, instead
            // of discarding them as part of the rebuild.
            Check(recovered.Select(e => e.Number).SequenceEqual([5, 6]),
                "Recovery must retain ordered signals arriving while UI objects were replaced");
            // The same snapshot read again without the recovery flag yields nothing, so the
            // recovered rows were added to the boundary.
            Check(tracker.Advance(new[] { Entry(6) with { SourceId = "new-6" }, Entry(5) with { SourceId = "new-5" } }
                .Concat(rebuilt).ToArray()).Count == 0, "A recovered batch must not repeat");
            // The rebuilt history appears twice in one page, giving two equally good anchors. The
            // tests treat a negative Prefix result as "no unambiguous continuation".
            var ambiguousRecovered = rebuilt.Concat(rebuilt).ToArray();
            Check(LogContinuity.Prefix(ambiguousRecovered, rebuiltHistory, recovered: true) < 0,
                "Ambiguous recovery anchors must be rejected");
            // A page holding only an unrelated row has no anchor in the saved history and must be
            // refused during recovery, not adopted as a new baseline.
            Check(LogContinuity.Prefix(new[] { Entry(30) }, rebuiltHistory, recovered: true) < 0,
                "A genuinely replaced log must not be rebaselined during copying");
            // Two rows with identical content but different old identities. When both get new
            // identities, content alone cannot tell which old row maps to which new one.
            var realDuplicateHistory = new[] { Entry(3) with { SourceId = "same-old-1" },
                Entry(3) with { SourceId = "same-old-2" } };
            Check(LogContinuity.Prefix(
                realDuplicateHistory.Select((entry, index) =>
                    entry with { SourceId = "same-new-" + index }).ToArray(),
                realDuplicateHistory, recovered: true) < 0,
                "Identical content cannot disambiguate recreated duplicate UI rows");
            // Starting from a fresh baseline, a recovery attempt with an unrelated page throws.
            // The following valid recovery must still return both new rows, showing the failed
            // attempt left the old boundary untouched.
            tracker.Baseline(rebuiltHistory);
            var unrelatedRejected = false;
            try { tracker.Advance([Entry(30)], recovered: true); }
            catch (InvalidOperationException) { unrelatedRejected = true; }
            Check(unrelatedRejected && tracker.Advance(new[] { Entry(6) with { SourceId = "new-6" },
                Entry(5) with { SourceId = "new-5" } }.Concat(rebuilt).ToArray(),
                recovered: true).Count == 2, "A failed recovery must preserve the old boundary");
            // Changing only Status and RawText must still give Prefix 0, meaning a full match with
            // no new rows. Delivery state and display text therefore do not count toward a row's
            // identity.
            Check(LogContinuity.Prefix(rebuilt.Select(e =>
                    e with { Status = "Changed delivery", RawText = "Changed display" }).ToArray(),
                rebuiltHistory, recovered: true) == 0, "Delivery text is not part of immutable alert identity");
            Console.WriteLine("PASS: UI identity rebuild, recovery batches, no replay, ambiguous and missing anchors, failed-recovery state preserved");

            // Pages are newest first. Merging page 4, 3, 2, 1 into 5, 4, 3 must append only 2 and
            // 1, giving five rows ending in 1.
            var ordered = new List<AlertLogEntry> { Entry(5), Entry(4), Entry(3) };
            HistoryReader.MergePage(ordered, [Entry(4), Entry(3), Entry(2), Entry(1)]);
            Check(ordered.Count == 5 && ordered.Last().Number == 1, "Paged history merge");
            // A page made entirely of rows already held must leave the list at five.
            HistoryReader.MergePage(ordered, [Entry(4), Entry(3)]);
            Check(ordered.Count == 5, "Repeated history page");

            // A unique directory per run (GUID in "N" form, 32 hex digits) keeps parallel or
            // repeated runs from sharing journal files. The finally below deletes it recursively.
            var directory = Path.Combine(Path.GetTempPath(), "TViewAlertsCopier-tests-" + Guid.NewGuid().ToString("N"));
            var journal = Path.Combine(directory, "journal.jsonl");
            try
            {
                // Reserve returns true only the first time an id is seen. A second
                // TransmissionJournal opened on the same path while this one is open must fail
                // with IOException, allowing a single writer per journal.
                using (var writer = new TransmissionJournal(journal))
                {
                    Check(writer.Reserve("test-1"), "Initial reservation");
                    Check(!writer.Reserve("test-1"), "No duplicate reservation");
                    var second = false;
                    try { using var blocker = new TransmissionJournal(journal); }
                    catch (IOException) { second = true; }
                    Check(second, "Single copier writer");
                }
                // Reopening after the first writer is disposed models a restart. The reservation
                // was persisted, so the same id must not be reservable again.
                using (var restarted = new TransmissionJournal(journal))
                    Check(!restarted.Reserve("test-1"), "No retry after restart");
                // A reservation left without completion must be reported with a status containing
                // "no retry".
                Check(TransmissionJournal.ReadStatuses(journal)["test-1"].Contains("no retry"), "Read reserved status");
                // Completing with a known timestamp lets the check below require the millisecond
                // time "HH:mm:ss.fff", in invariant culture, to survive in the stored status.
                var preciseClick = DateTimeOffset.Now;
                using (var writer = new TransmissionJournal(journal))
                    writer.Complete("test-1", "Click sent", preciseClick);
                Check(TransmissionJournal.ReadStatuses(journal)["test-1"].Contains(
                    preciseClick.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)),
                    "Restore exact sent time");
                // Application-log checks use their own file in the same temporary directory.
                var diagnosticPath = Path.Combine(directory, "application-log.jsonl");
                // The message includes a line break and non-ASCII text, so the round trip has to
                // preserve both exactly.
                const string multiline = "Synthetic error\nFull message: проверка.";
                DateTimeOffset diagnosticTime;
                using (var diagnostics = new ApplicationLog(diagnosticPath))
                {
                    diagnostics.Record("Connected to a synthetic chart.", "INFO");
                    diagnostics.Record(multiline, "ERROR");
                    // Snapshot index 1 is the second record, the error. Its timestamp is kept to
                    // compare exactly after reopening.
                    diagnosticTime = diagnostics.Snapshot()[1].Timestamp;
                    // Both records must be visible in memory right after Record returns,
                    // independent of when they reach disk.
                    Check(diagnostics.Snapshot().Count == 2,
                        "Diagnostic records appear immediately without waiting for disk writes");
                }
                using (var restartedDiagnostics = new ApplicationLog(diagnosticPath))
                {
                    var restored = restartedDiagnostics.Snapshot();
                    // A new ApplicationLog on the same file must restore both records with the
                    // identical timestamp, level and full multiline message.
                    Check(restored.Count == 2 && restored[1].Timestamp == diagnosticTime
                        && restored[1].Level == "ERROR" && restored[1].Message == multiline,
                        "Diagnostic history survives restart with exact timestamps and multiline Unicode");
                }
                // Appends text with no line ending, leaving a malformed, unterminated last record
                // as a crash mid-write would.
                File.AppendAllText(diagnosticPath, "invalid log record");
                using (var corruptDiagnostics = new ApplicationLog(diagnosticPath))
                {
                    // Loading must keep the one valid ERROR record and add some WARNING entry,
                    // rather than failing or dropping the valid history.
                    Check(corruptDiagnostics.Snapshot().Count(entry => entry.Level == "ERROR") == 1
                        && corruptDiagnostics.Snapshot().Any(entry => entry.Level == "WARNING"),
                        "A malformed diagnostic record must not hide valid history");
                    // Written straight after the unterminated fragment. The next reopen checks
                    // that this message was stored as its own readable record.
                    corruptDiagnostics.Record("The first message after a truncated record must be retained.", "INFO");
                }
                using (var afterCorrupt = new ApplicationLog(diagnosticPath))
                {
                    Check(afterCorrupt.Snapshot().Any(entry => entry.Message
                        == "The first message after a truncated record must be retained."),
                        "Appending after an incomplete crash record must not corrupt the next message");
                }
                // A regular file is created where the log's parent directory should be, so any
                // write to that log path fails.
                var unavailable = Path.Combine(directory, "blocked");
                File.WriteAllText(unavailable, "This is a file, not a log directory.");
                using (var failed = new ApplicationLog(Path.Combine(unavailable, "log.jsonl")))
                {
                    // Record must not throw even though the file cannot be written.
                    failed.Record("An unavailable diagnostic file must not interrupt copying.", "INFO");
                    // Disposed before the check so the write attempt has finished and StorageError
                    // can be read. The using block calls Dispose a second time on exit.
                    failed.Dispose();
                    // The failure is exposed through StorageError while the message stays
                    // available in memory.
                    Check(failed.StorageError != null && failed.Snapshot().Count == 1,
                        "Failed diagnostic writes retain messages in memory without throwing");
                }
                Console.WriteLine("PASS: application log persistence, exact timestamps, multiline messages, malformed records and nonfatal disk errors");
            }
            finally { Directory.Delete(directory, true); }
            Console.WriteLine("PASS: history paging, durable reservation, restart deduplication and process lock");
            return 0;
        }
        catch (Exception exception)
        {
            // Core prints only the exception message; the desktop methods print the full exception
            // instead.
            Console.WriteLine("FAIL: " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Builds a window with a quantity box and a painted order panel that has no automation
    /// children, so BUY and SELL can only be located by pixels. It then drives the visual binding
    /// end to end: screenshot anchors, the crop dialog, sends, moved, duplicate and missing
    /// buttons, passive resolution and covered targets. It returns the result set by the
    /// ContentRendered handler once app.Run ends.
    /// </summary>
    internal static int VisualDesktop(System.Windows.Application app)
    {
        // The desktop scenario runs only after the in-memory checks pass; a Core failure returns 1
        // without opening windows.
        if (Core() != 0) return 1;
        var result = 1;
        // Each painted click appends "SIDE:quantity" using the box text at click time, so the list
        // proves which side was clicked and that the quantity was entered first.
        var actions = new List<string>();
        var quantity = new TextBox { Text = "1", Width = 180, Margin = new System.Windows.Thickness(16) };
        // A name and an automation id let TargetBinding find the box again through UI Automation.
        Automation.AutomationProperties.SetName(quantity, "Quantity");
        Automation.AutomationProperties.SetAutomationId(quantity, "visual-test-qty");
        var surface = new VisualSurface(side => actions.Add(side + ":" + quantity.Text))
        { Width = 320, Height = 140, Margin = new System.Windows.Thickness(16) };
        var panel = new StackPanel();
        panel.Children.Add(quantity);
        panel.Children.Add(surface);
        var window = new System.Windows.Window
        {
            Title = "Synthetic visual target — no broker connection",
            Content = panel, Width = 420, Height = 320, Left = 70, Top = 70, Topmost = true
        };
        // With explicit shutdown, closing windows does not end the application. app.Run returns
        // only after the handler calls Shutdown with the result.
        app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        // ContentRendered fires after the first render, when the handle, layout and screen
        // positions needed by PointToScreen exist. The async handler catches everything itself so
        // failures become a FAIL line and a shutdown, not an unhandled exception.
        window.ContentRendered += async (_, _) =>
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                // Activate alone may not make the window the foreground window. The check below
                // falls back to a real click on its own title bar.
                window.Activate();
                await Task.Delay(200);

                if (Native.GetForegroundWindow() != hwnd)
                {
                    Native.GetWindowRect(hwnd, out var rect);
                    // A point 80 pixels right of the window's left edge and 14 below its top, in
                    // the title bar. The root window under it must be this test window before
                    // clicking, so the synthetic click cannot land in another application.
                    var title = new Native.Point { X = rect.Left + 80, Y = rect.Top + 14 };
                    Check(Native.GetAncestor(Native.WindowFromPoint(title), Native.GetAncestorRoot) == hwnd,
                        "Synthetic activation must not click another application");
                    Native.SetCursorPos(title.X, title.Y);
                    // The click is sent from a worker thread while the UI thread stays free to
                    // process it; the short delay lets activation take effect.
                    await Task.Run(RawClick);
                    await Task.Delay(150);
                }

                // Converts a point in element units to screen pixels, truncating to whole pixels,
                // and records it as a click in this window.
                MouseClick Capture(System.Windows.FrameworkElement element, System.Windows.Point point)
                {
                    var screen = element.PointToScreen(point);
                    return MouseClick.Capture(hwnd, new Native.Point { X = (int)screen.X, Y = (int)screen.Y });
                }
                // The quantity box is bound at its centre. The BUY and SELL points are 45 across
                // and 20 down inside each 100×40 painted rectangle.
                var qtyPoint = Capture(quantity, new(quantity.ActualWidth / 2, quantity.ActualHeight / 2));
                var buyPoint = Capture(surface, new(surface.Buy.Left + 45, surface.Buy.Top + 20));
                var sellPoint = Capture(surface, new(surface.Sell.Left + 45, surface.Sell.Top + 20));
                // UI Automation queries against this process's own window run off the UI thread,
                // so the dispatcher stays free to answer them.
                var qty = await Task.Run(() => TargetBinding.Capture(qtyPoint, true));
                var buy = await Task.Run(() => TargetBinding.Capture(buyPoint, false));
                var sell = await Task.Run(() => TargetBinding.Capture(sellPoint, false));
                // One screenshot of the target is taken through the BUY binding and serves as the
                // source for both anchors and for the crop dialog.
                var shot = await Task.Run(() => buy.CaptureImage(CancellationToken.None));
                // Maps a rectangle on the surface to pixel coordinates inside the screenshot. It
                // insets one unit on each side, converts both corners to screen pixels, then
                // subtracts the screenshot origin. At 96 DPI the unmoved BUY rectangle (12, 15,
                // 100, 40) becomes a 98×38 area starting one pixel inside the painted edge.
                System.Windows.Int32Rect Screen(System.Windows.Rect area)
                {
                    var leftTop = surface.PointToScreen(new(area.Left + 1, area.Top + 1));
                    var rightBottom = surface.PointToScreen(new(area.Right - 1, area.Bottom - 1));
                    return new System.Windows.Int32Rect((int)Math.Round(leftTop.X - shot.Origin.X), (int)Math.Round(leftTop.Y - shot.Origin.Y),
                        (int)Math.Round(rightBottom.X - leftTop.X), (int)Math.Round(rightBottom.Y - leftTop.Y));
                }
                // The bindings are records, so each gets a copy carrying a visual anchor built
                // from its painted rectangle and its saved client point.
                buy = buy with { Visual = VisualAnchor.Create(shot.Frame, Screen(surface.Buy), new(buy.ClientX, buy.ClientY), shot.Dpi) };
                sell = sell with { Visual = VisualAnchor.Create(shot.Frame, Screen(surface.Sell), new(sell.ClientX, sell.ClientY), shot.Dpi) };

                // Opens the real crop dialog over the screenshot and then performs the user's drag
                // with synthetic input to check that screen drags map back to screenshot pixels.
                var crop = new VisualCropWindow(window, shot, new(buy.ClientX, buy.ClientY), "BUY");
                var expectedArea = Screen(surface.Buy);
                Exception? cropError = null;
                crop.ContentRendered += async (_, _) =>
                {
                    try
                    {
                        // ScreenPoint converts a screenshot pixel to where that pixel is shown on
                        // screen inside the dialog. Dragging between the converted corners should
                        // select exactly the expected area.
                        var start = crop.ScreenPoint(new(expectedArea.X, expectedArea.Y));
                        var end = crop.ScreenPoint(new(expectedArea.X + expectedArea.Width,
                            expectedArea.Y + expectedArea.Height));
                        var cropHandle = new System.Windows.Interop.WindowInteropHelper(crop).Handle;
                        // Input is sent only when the dialog itself is the root window under the
                        // drag start.
                        Check(Native.GetAncestor(Native.WindowFromPoint(new() { X = (int)start.X, Y = (int)start.Y }), Native.GetAncestorRoot)
                            == cropHandle, "The crop drag must target only the screenshot window");
                        Native.SetCursorPos((int)start.X, (int)start.Y);
                        // Press, move and release are sent separately with pauses, so the dialog
                        // receives a drag rather than a single click at one point.
                        Native.SendInput(1, [Input(MouseLeftDown)], Marshal.SizeOf<Native.Input>());
                        await Task.Delay(60);
                        Native.SetCursorPos((int)end.X, (int)end.Y);
                        await Task.Delay(80);
                        Native.SendInput(1, [Input(MouseLeftUp)], Marshal.SizeOf<Native.Input>());
                        await Task.Delay(80);
                        // Each of X, Y, width and height may differ by up to 2 pixels, allowing
                        // for rounding between displayed units and captured pixels.
                        Check(Math.Abs(crop.SelectedArea.X - expectedArea.X) <= 2
                            && Math.Abs(crop.SelectedArea.Y - expectedArea.Y) <= 2
                            && Math.Abs(crop.SelectedArea.Width - expectedArea.Width) <= 2
                            && Math.Abs(crop.SelectedArea.Height - expectedArea.Height) <= 2,
                            "Crop selection must map correctly from displayed image to captured physical pixels");
                        // The "Use selection" button is found by control type and name and invoked
                        // through UI Automation from a worker thread. It must already be enabled,
                        // showing that the drag produced a usable selection.
                        await Task.Run(() =>
                        {
                            var useSelection = Automation.AutomationElement.FromHandle(cropHandle).FindFirst(
                                Automation.TreeScope.Descendants, new Automation.AndCondition(
                                    new Automation.PropertyCondition(Automation.AutomationElement.ControlTypeProperty,
                                        Automation.ControlType.Button),
                                    new Automation.PropertyCondition(Automation.AutomationElement.NameProperty, "Use selection")));
                            Check(useSelection != null && useSelection.Current.IsEnabled,
                                "The selected crop must enable Use selection");
                            ((Automation.InvokePattern)useSelection!.GetCurrentPattern(Automation.InvokePattern.Pattern)).Invoke();
                        });
                    }
                    catch (Exception exception)
                    {
                        // The error is kept for the check after ShowDialog. Closing the dialog
                        // ends its modal loop so the test can report instead of waiting.
                        cropError = exception;
                        crop.Close();
                    }
                };
                // ShowDialog blocks in a nested loop while the handler above runs, and must return
                // true. The failure message is built before the check runs, so cropError is read
                // as it stands once the dialog has closed.
                Check(crop.ShowDialog() == true && cropError == null,
                    "The crop selection dialog must complete: " + cropError?.Message);
                await Task.Delay(200);
                // The BUY anchor is rebuilt from the area the dialog actually selected, replacing
                // the one computed from the rectangle.
                buy = buy with { Visual = VisualAnchor.Create(shot.Frame, crop.SelectedArea,
                    new(buy.ClientX, buy.ClientY), shot.Dpi) };
                Console.WriteLine("PASS: real screenshot crop dialog, drag-to-pixel mapping and Use selection");

                // The send must write 2 into the quantity box and click the painted BUY area,
                // leaving exactly one action.
                await Task.Run(() => SignalSender.SendAsync(new Signal(2, "BUY"), qty, buy, CancellationToken.None));
                Check(actions.SequenceEqual(["BUY:2"]), "Visual BUY must enter quantity and click the saved painted button");

                // A new surface instance replaces the old one, so its automation peer is new too.
                // With Moved set, BUY and SELL swap corners and drop to the lower row, and the
                // window grows by 70 units, so only the pixels can lead to the button.
                panel.Children.Remove(surface);
                surface = new VisualSurface(side => actions.Add(side + ":" + quantity.Text))
                { Width = 320, Height = 140, Margin = new System.Windows.Thickness(16), Moved = true };
                panel.Children.Add(surface);
                window.Width += 70;
                await Task.Delay(200);
                // The score of the saved SELL anchor at the moved rectangle is only printed to
                // help diagnose failures; no check depends on it.
                var movedShot = await Task.Run(() => sell.CaptureImage(CancellationToken.None));
                Console.WriteLine($"VISUAL DIAGNOSTIC: expected moved SELL score={VisualMatcher.At(movedShot.Frame, sell.Visual, Screen(surface.Sell)):F3}");
                // SELL must be found at its new painted position and receive quantity 3.
                await Task.Run(() => SignalSender.SendAsync(new Signal(3, "SELL"), qty, sell, CancellationToken.None));
                Check(actions.SequenceEqual(["BUY:2", "SELL:3"]),
                    "Visual SELL must follow a moved painted button after its UIA surface was recreated");

                // With Duplicate set, the SELL rectangle is painted as a second green BUY. The
                // send must throw before touching the quantity, which stays "3" from the previous
                // send.
                surface.Duplicate = true;
                surface.InvalidateVisual();
                await Task.Delay(150);
                var blocked = false;
                try { await Task.Run(() => SignalSender.SendAsync(new Signal(8, "BUY"), qty, buy, CancellationToken.None)); }
                catch (InvalidOperationException) { blocked = true; }
                Check(blocked && actions.Count == 2 && quantity.Text == "3",
                    "Duplicate visual buttons must block before editing QTY");
                surface.Duplicate = false;
                // With Missing set, only the background is painted and clicks are ignored. The
                // send must again stop before writing the quantity.
                surface.Missing = true;
                surface.InvalidateVisual();
                await Task.Delay(150);
                blocked = false;
                try { await Task.Run(() => SignalSender.SendAsync(new Signal(8, "BUY"), qty, buy, CancellationToken.None)); }
                catch (InvalidOperationException) { blocked = true; }
                Check(blocked && actions.Count == 2 && quantity.Text == "3", "Missing visual buttons must block before editing QTY");
                // Both flags are cleared and the surface repainted so the normal layout is back
                // for the passive checks.
                surface.Missing = false;
                surface.InvalidateVisual();
                await Task.Delay(150);

                // Passive visual matching must not activate the target or click to focus/restore it.
                var observer = new System.Windows.Window
                {
                    Title = "Synthetic foreground observer",
                    Content = "No order controls", Width = 230, Height = 130,
                    Left = 1050, Top = 70, Topmost = true
                };
                // A separate topmost window, placed away from the target, is made the foreground
                // window. Passive resolution can then be checked not to steal focus.
                observer.Show();
                observer.Activate();
                await Task.Delay(150);
                try
                {
                    var observerHandle = new System.Windows.Interop.WindowInteropHelper(observer).Handle;
                    // Same title-bar fallback as for the target window, limited to the observer's
                    // own title bar.
                    if (Native.GetForegroundWindow() != observerHandle)
                    {
                        Native.GetWindowRect(observerHandle, out var rect);
                        var title = new Native.Point { X = rect.Left + 80, Y = rect.Top + 14 };
                        Check(Native.GetAncestor(Native.WindowFromPoint(title), Native.GetAncestorRoot) == observerHandle,
                            "Observer activation must target only its synthetic title bar");
                        Native.SetCursorPos(title.X, title.Y);
                        await Task.Run(RawClick);
                        await Task.Delay(100);
                    }
                    Check(Native.GetForegroundWindow() == observerHandle,
                        "The passive visual test requires a different foreground window");
                    // Resolve with false as its second argument must match the BUY anchor with a
                    // score of at least 0.965. The observer must still be the foreground window,
                    // no action is recorded and the quantity stays "3".
                    var passiveResolved = await Task.Run(() => buy.Resolve(CancellationToken.None, false));
                    Check(passiveResolved.VisualScore >= 0.965 && Native.GetForegroundWindow() == observerHandle
                        && actions.Count == 2 && quantity.Text == "3",
                        "Passive visual resolution must not focus the target or send input");
                    // The observer is moved and enlarged over the target's painted panel. The BUY
                    // pixels are then hidden, and resolving must fail without focusing or clicking
                    // the target.
                    observer.Left = window.Left + 20;
                    observer.Top = window.Top + 45;
                    observer.Width = 330;
                    observer.Height = 220;
                    await Task.Delay(150);
                    blocked = false;
                    try { await Task.Run(() => buy.Resolve(CancellationToken.None, false)); }
                    catch (InvalidOperationException) { blocked = true; }
                    Check(blocked && Native.GetForegroundWindow() == observerHandle
                        && actions.Count == 2 && quantity.Text == "3",
                        "A covered visual target must be reported unavailable without focusing or clicking it");
                }
                finally { observer.Close(); }
                // The target is reactivated after the observer closes so the next send starts from
                // the usual state.
                window.Activate();
                await Task.Delay(200);
                Console.WriteLine("PASS: passive visual checks preserve foreground/QTY, send no clicks and reject covered targets");

                // When the send writes "9" into the box, this handler moves the painted buttons.
                // The layout then changes between quantity entry and the side click, and the send
                // must refuse to click.
                var moveDuringEntry = new TextChangedEventHandler((_, _) =>
                {
                    if (quantity.Text == "9") { surface.Moved = !surface.Moved; surface.InvalidateVisual(); }
                });
                quantity.TextChanged += moveDuringEntry;
                blocked = false;
                try { await Task.Run(() => SignalSender.SendAsync(new Signal(9, "BUY"), qty, buy, CancellationToken.None)); }
                catch (InvalidOperationException) { blocked = true; }
                // The handler is removed right after the attempt so later quantity changes do not
                // move the panel.
                quantity.TextChanged -= moveDuringEntry;
                Check(blocked && actions.Count == 2, "Visual movement during QTY entry must block the side click");
                Console.WriteLine("PASS: native screenshot capture, visual BUY/SELL clicks, moved painted buttons, duplicate/missing blocking before QTY, and mid-entry movement blocking");
                result = 0;
            }
            catch (Exception exception) { Console.WriteLine("FAIL: " + exception); }
            finally { window.Close(); app.Shutdown(result); }
        };
        window.Show();
        // Blocks until Shutdown is called from the handler; result holds its final value by then.
        app.Run();
        return result;
    }

    /// <summary>
    /// Checks CopierWindow's periodic target check with copying stopped. Bindings are injected by
    /// reflection and the real one-minute timer is waited for; the run takes over a minute. The
    /// timer must refresh a moved BUY position without writing the quantity, clicking or changing
    /// the foreground window. The test also checks that a check defers while the target gate is
    /// held and releases it when cancelled.
    /// </summary>
    internal static int TargetCheckDesktop(System.Windows.Application app)
    {
        if (Core() != 0) return 1;
        var result = 1;
        var clicks = 0;
        // Private temporary directory for this run's transmission journal and application log,
        // cleaned up in the finally block.
        var directory = Path.Combine(Path.GetTempPath(), "TViewAlertsCopier-minute-" + Guid.NewGuid().ToString("N"));
        var quantity = new TextBox { Text = "1", Width = 160, Margin = new System.Windows.Thickness(12) };
        Automation.AutomationProperties.SetName(quantity, "Quantity");
        Automation.AutomationProperties.SetAutomationId(quantity, "minute-qty");
        var buy = new Button { Content = "BUY", Width = 150, Height = 40, Margin = new System.Windows.Thickness(12) };
        var sell = new Button { Content = "SELL", Width = 150, Height = 40, Margin = new System.Windows.Thickness(12) };
        Automation.AutomationProperties.SetAutomationId(buy, "minute-buy");
        Automation.AutomationProperties.SetAutomationId(sell, "minute-sell");
        // Any click on either button counts, so a non-zero count shows the passive check sent
        // input.
        buy.Click += (_, _) => clicks++;
        sell.Click += (_, _) => clicks++;
        var panel = new StackPanel();
        panel.Children.Add(quantity); panel.Children.Add(buy); panel.Children.Add(sell);
        var target = new System.Windows.Window
        {
            Title = "Synthetic passive target check",
            Content = panel, Width = 310, Height = 300, Left = 50, Top = 70, Topmost = true
        };
        // Declared outside the handler so the finally block can close the copier window if it was
        // created.
        CopierWindow? main = null;
        app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        target.ContentRendered += async (_, _) =>
        {
            try
            {
                // Started just before the copier window is created, so the elapsed time below
                // measures how long the window's timer took to fire.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                main = new CopierWindow(Path.Combine(directory, "transmissions.jsonl"));
                main.Show();
                await Task.Delay(150);
                var hwnd = new System.Windows.Interop.WindowInteropHelper(target).Handle;
                MouseClick Capture(System.Windows.FrameworkElement element)
                {
                    var screen = element.PointToScreen(new System.Windows.Point(
                        element.ActualWidth / 2, element.ActualHeight / 2));
                    return MouseClick.Capture(hwnd, new Native.Point { X = (int)screen.X, Y = (int)screen.Y });
                }
                // The tuples hold the private CopierWindow field names, the centre click for each
                // control, and whether it is the quantity binding. Bindings are written by
                // reflection, bypassing the interactive countdown selection.
                var points = new[] { ("qty", Capture(quantity), true), ("buy", Capture(buy), false), ("sell", Capture(sell), false) };
                foreach (var (field, expected, quantityBinding) in points)
                {
                    var binding = await Task.Run(() => TargetBinding.Capture(expected, quantityBinding));
                    typeof(CopierWindow).GetField(field,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(main, binding);
                }
                // The BUY binding as saved, kept so its ClientX can be compared after the timer
                // has refreshed it.
                var original = (TargetBinding)typeof(CopierWindow).GetField("buy",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(main)!;
                var timer = (DispatcherTimer)typeof(CopierWindow).GetField("targetTimer",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(main)!;
                // The production timer interval is read from the private field and must be exactly
                // one minute.
                Check(timer.Interval == TimeSpan.FromMinutes(1), "Production target check interval must be one minute");

                // The target is widened and the BUY margin changed so the button moves inside the
                // window before the timer fires.
                target.Width += 100;
                buy.Margin = new System.Windows.Thickness(45, 20, 10, 10);
                await Task.Delay(100);
                var label = (TextBlock)System.Windows.LogicalTreeHelper.FindLogicalNode(main, "TargetCheckStatus")!;
                Console.WriteLine("WAIT: verifying the real 60-second target timer with copying stopped; no orders will be sent.");
                // The status label is polled every 200 ms for up to 78 seconds until it starts
                // with "Targets checked". The check then requires at least 59 seconds, ruling out
                // an early run.
                while (!label.Text.StartsWith("Targets checked", StringComparison.Ordinal) && clock.Elapsed < TimeSpan.FromSeconds(78))
                    await Task.Delay(200);
                Check(label.Text.StartsWith("Targets checked", StringComparison.Ordinal)
                    && clock.Elapsed >= TimeSpan.FromSeconds(59),
                    "The actual minute timer must resolve targets while copying is stopped: " + label.Text);
                // After the timer ran, the stored BUY binding must carry a different ClientX. No
                // quantity write and no click may have happened.
                Check(((TargetBinding)typeof(CopierWindow).GetField("buy",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(main)!).ClientX != original.ClientX
                    && quantity.Text == "1" && clicks == 0,
                    "The minute timer must update moved target coordinates without quantity input or side clicks");

                // CheckTargetsAsync is invoked directly and returns a Task. Run outside the timer,
                // it must leave the foreground window, the quantity and the click count unchanged.
                var method = typeof(CopierWindow).GetMethod("CheckTargetsAsync",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                var foreground = Native.GetForegroundWindow();
                await (Task)method.Invoke(main, null)!;
                Check(Native.GetForegroundWindow() == foreground && quantity.Text == "1" && clicks == 0,
                    "A passive target check must not activate another window or send input");
                // Taking targetGate here stands for a transmission holding the target. While it is
                // held, the check must return without waiting; otherwise the awaited call would
                // never finish. The gate count stays 0 because the check did not take or release
                // it.
                var gate = (SemaphoreSlim)typeof(CopierWindow).GetField("targetGate",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(main)!;
                await gate.WaitAsync();
                try
                {
                    await (Task)method.Invoke(main, null)!;
                    Check(gate.CurrentCount == 0, "A check must defer while transmission owns the target gate");
                }
                finally { gate.Release(); }
                // Starts a check, cancels it at once through CancelTargetCheck, then awaits it.
                // Cancelling must hand the gate back (count 1) and send nothing.
                var pending = (Task)method.Invoke(main, null)!;
                typeof(CopierWindow).GetMethod("CancelTargetCheck",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(main, null);
                await pending;
                Check(gate.CurrentCount == 1 && clicks == 0 && quantity.Text == "1",
                    "Canceling a periodic check must release the target gate without input");
                Console.WriteLine("PASS: actual one-minute timer, updated coordinates, unchanged QTY, no clicks, no foreground change, transmission deferral and cancellation");
                result = 0;
            }
            catch (Exception exception) { Console.WriteLine("FAIL: " + exception); }
            finally
            {
                // Cleanup runs after pass or fail. Delete errors of type IOException are ignored
                // so they cannot change the reported result.
                main?.Close();
                target.Close();
                var diagnosticPath = Path.Combine(directory, "application-log.jsonl");
                try
                {
                    if (File.Exists(diagnosticPath)) File.Delete(diagnosticPath);
                    if (Directory.Exists(directory)) Directory.Delete(directory);
                }
                catch (IOException) { }
                app.Shutdown(result);
            }
        };
        target.Show();
        app.Run();
        return result;
    }

    /// <summary>
    /// Full end-to-end run against synthetic windows: an order-entry target with QTY, BUY and SELL,
    /// and a browser-like source with an Alerts panel and Log list. Unless monitorOnly is set, it
    /// first tests pointer selection and sending. In both modes it then tests the copier window:
    /// LOG, check intervals, fast polling, rebuilt logs, tab return, the active copy loop with
    /// reconnection, and the final rejection cases.
    /// </summary>
    internal static int Desktop(System.Windows.Application app, bool monitorOnly = false)
    {
        if (Core() != 0) return 1;
        var result = 1;
        var buys = 0;
        var sells = 0;
        var alertsOpened = 0;
        // Quantity box with a name and automation id so QTY bindings can be found again, including
        // after it is recreated later with the same id.
        var qty = new TextBox { Text = "1", Width = 180, Margin = new System.Windows.Thickness(12) };
        Automation.AutomationProperties.SetName(qty, "Quantity");
        Automation.AutomationProperties.SetAutomationId(qty, "order-quantity");
        var buy = new Button { Content = "BUY", Width = 180, Height = 45, Margin = new System.Windows.Thickness(12) };
        var sell = new Button { Content = "SELL", Width = 180, Height = 45, Margin = new System.Windows.Thickness(12) };
        Automation.AutomationProperties.SetAutomationId(buy, "order-buy");
        Automation.AutomationProperties.SetAutomationId(sell, "order-sell");
        var actions = new List<string>();
        var clickPoints = new List<Native.Point>();
        // Records each click with the quantity text at that moment and the cursor position. Later
        // checks can then prove the quantity came first and the exact saved point was clicked.
        buy.Click += (_, _) =>
        {
            buys++;
            actions.Add("BUY:" + qty.Text);
            // The click fires while the synthetic press and release are at the cursor, so the
            // cursor position is where the click was sent.
            Native.GetCursorPos(out var point);
            clickPoints.Add(point);
        };
        sell.Click += (_, _) =>
        {
            sells++;
            actions.Add("SELL:" + qty.Text);
            Native.GetCursorPos(out var point);
            clickPoints.Add(point);
        };
        var coordinateActions = new List<string>();
        var coordinatePoints = new List<Native.Point>();
        // A painted, non-Button target: clicks on its left half count as BUY and on its right half
        // as SELL. Each click is recorded with the quantity text and cursor position.
        var coordinateSurface = new CoordinateOrderSurface(side =>
        {
            coordinateActions.Add(side + ":" + qty.Text);
            Native.GetCursorPos(out var point);
            coordinatePoints.Add(point);
        }) { Width = 180, Height = 55, Margin = new System.Windows.Thickness(12) };
        var targetLayout = new StackPanel();
        targetLayout.Children.Add(qty);
        targetLayout.Children.Add(buy);
        targetLayout.Children.Add(sell);
        Automation.AutomationProperties.SetAutomationId(targetLayout, "order-entry-controls");
        targetLayout.Children.Add(coordinateSurface);

        // Two tabs share the header "Order entry", so a binding cannot tell them apart by title
        // alone. The order tab is selected first.
        var targetTabs = new TabControl();
        var targetOrderTab = new TabItem { Header = "Order entry", Content = targetLayout };
        var targetOtherTab = new TabItem { Header = "Order entry", Content = new TextBlock { Text = "Another target page" } };
        Automation.AutomationProperties.SetAutomationId(targetOrderTab, "order-entry-page");
        targetTabs.Items.Add(targetOrderTab);
        targetTabs.Items.Add(targetOtherTab);
        targetTabs.SelectedItem = targetOrderTab;
        var target = new System.Windows.Window
        {
            Title = "TView copier · synthetic target",
            Content = targetTabs,
            Width = 300, Height = 430, Left = 50, Top = 60, Topmost = true
        };

        // The Log list starts with two identical rows whose text blocks carry the automation ids
        // title, message, ticker, time and delivery. The group holding the tabs is collapsed until
        // the Alerts button is clicked.
        var alerts = new Button { Content = "Alerts", Margin = new System.Windows.Thickness(12) };
        var logTab = new TabItem { Header = "Log counter" };
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Alerts", Content = "Alert settings" });
        tabs.Items.Add(logTab);
        var logList = new ListBox();
        logTab.Content = logList;
        for (var index = 0; index < 2; index++)
        {
            var row = new StackPanel();
            foreach (var pair in new[] { ("Alpha", "title"), ("{\"quantity\":\"5\",\"data\":\"buy\"}", "message"),
                ("TEST, 1m", "ticker"), ("10:00:01", "time"), ("Webhook successfully delivered", "delivery") })
            {
                var item = new TextBlock { Text = pair.Item1 };
                Automation.AutomationProperties.SetAutomationId(item, pair.Item2);
                row.Children.Add(item);
            }
            logList.Items.Add(row);
        }
        var group = new GroupBox { Header = "Alerts", Content = tabs,
            Visibility = System.Windows.Visibility.Collapsed };
        // Each click on Alerts is counted, so the test can show a repeated read does not click it
        // again.
        alerts.Click += (_, _) => { alertsOpened++; group.Visibility = System.Windows.Visibility.Visible; };
        var sourcePanel = new StackPanel();
        sourcePanel.Children.Add(alerts);
        sourcePanel.Children.Add(group);

        // Browser-like tabs, again with one shared title, so returning to the saved tab must not
        // rely on the title.
        var browserTabs = new TabControl();
        var chartTab = new TabItem { Header = "TradingView chart", Content = sourcePanel };
        var otherBrowserTab = new TabItem { Header = "TradingView chart", Content = new TextBlock { Text = "A different page with the same tab title" } };
        browserTabs.Items.Add(chartTab);
        browserTabs.Items.Add(otherBrowserTab);
        browserTabs.SelectedItem = chartTab;
        var source = new System.Windows.Window
        {
            Title = "TView copier · synthetic Alerts",
            Content = browserTabs,
            Width = 600, Height = 500, Left = 380, Top = 60, Topmost = true
        };
        app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        // Directory for the copier window's journal and application log, removed in the finally
        // block.
        var monitorJournalDirectory = Path.Combine(Path.GetTempPath(), "TViewAlertsCopier-monitor-" + Guid.NewGuid().ToString("N"));
        source.ContentRendered += async (_, _) =>
        {
            try
            {
                var targetHwnd = new System.Windows.Interop.WindowInteropHelper(target).Handle;
                var sourceHwnd = new System.Windows.Interop.WindowInteropHelper(source).Handle;
                // Pointer capture and sending run only for a full run; monitorOnly skips straight
                // to the copier window part.
                if (!monitorOnly)
                {
                    Native.ShowWindowAsync(targetHwnd, 5);
                    target.Activate();
                    await Task.Delay(150);

                    // Captures a point a quarter of the way across and half way down, off centre
                    // on purpose. Later checks compare the exact clicked coordinates with these
                    // points.
                    MouseClick CapturePoint(System.Windows.FrameworkElement element)
                    {
                        var screen = element.PointToScreen(new System.Windows.Point(
                            element.ActualWidth / 4, element.ActualHeight / 2));
                        return MouseClick.Capture(targetHwnd, new Native.Point { X = (int)screen.X, Y = (int)screen.Y });
                    }

                    // Runs the real five-second pointer countdown. When the callback reports 4 the
                    // cursor is moved to the expected point, and the position at the end of the
                    // countdown is captured. The ticks must run 5, 4, 3, 2, 1 over at least five
                    // seconds, and the capture must match the expected window and pixel.
                    async Task<TargetBinding> CaptureWithCountdown(MouseClick expected, bool quantity)
                    {
                        var ticks = new List<int>();
                        var countdown = System.Diagnostics.Stopwatch.StartNew();
                        var point = await PointerSelection.AfterCountdownAsync(seconds =>
                        {
                            ticks.Add(seconds);
                            if (seconds == 4) // The pointer position at the end of the countdown is what gets captured.
                                Check(Native.SetCursorPos(expected.Screen.X, expected.Screen.Y), "Move test pointer during countdown");
                        });
                        Check(ticks.SequenceEqual([5, 4, 3, 2, 1]) && countdown.Elapsed >= TimeSpan.FromSeconds(5),
                            "Five-second countdown");
                        Check(point.Window == targetHwnd && point.Screen.X == expected.Screen.X && point.Screen.Y == expected.Screen.Y,
                            $"Capture pointer at countdown completion: expected {targetHwnd} @ {expected.Screen.X},{expected.Screen.Y}; got {point.Window} @ {point.Screen.X},{point.Screen.Y}");
                        // Capturing a binding must not click the target or write into its quantity
                        // box.
                        Check(buys == 0 && sells == 0 && qty.Text == "1", "Binding must not click or write to the target");
                        return await Task.Run(() => TargetBinding.Capture(point, quantity));
                    }

                    var qtyPoint = CapturePoint(qty);
                    var buyPoint = CapturePoint(buy);
                    var sellPoint = CapturePoint(sell);
                    var qtyTarget = await CaptureWithCountdown(qtyPoint, true);
                    var buyTarget = await CaptureWithCountdown(buyPoint, false);
                    var sellTarget = await CaptureWithCountdown(sellPoint, false);

                    // The token is cancelled after 150 ms, part way through the countdown, which
                    // must end with OperationCanceledException and no effect on the target.
                    using (var cancelled = new CancellationTokenSource(TimeSpan.FromMilliseconds(150)))
                    {
                        var stopped = false;
                        try { await PointerSelection.AfterCountdownAsync(_ => { }, cancelled.Token); }
                        catch (OperationCanceledException) { stopped = true; }
                        Check(stopped && buys == 0 && sells == 0 && qty.Text == "1", "Cancelled selection has no target side effects");
                    }
                    Console.WriteLine("PASS: QTY / BUY / SELL capture after 5→4→3→2→1 with no click or input; cancellation stops capture");

                    // The result source runs continuations asynchronously, so setting it from the
                    // hook callback does not run the awaiting code inline on that callback.
                    var chosen = new TaskCompletionSource<MouseClick>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // With the hook active and set to suppress, a real click on BUY must reach the
                    // hook but not the button, leaving the buy count at 0. WaitAsync fails the
                    // step if no click arrives within 3 seconds.
                    using (new SelectionHook(click => chosen.TrySetResult(click), true))
                    {
                        Native.SetCursorPos(buyPoint.Screen.X, buyPoint.Screen.Y);
                        await Task.Delay(100);
                        await Task.Run(RawClick);
                        await chosen.Task.WaitAsync(TimeSpan.FromSeconds(3));
                        await Task.Delay(100);
                        Check(buys == 0, "Selecting BUY must suppress the click");
                    }
                    Console.WriteLine("PASS: source-window selection click remains suppressed");

                    // Reads the source window once, then reads its Alerts log twice under a
                    // 45-second budget shared by this whole block.
                    var captured = await Task.Run(() => WindowCapture.Read(sourceHwnd));
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                    {
                        var first = await Task.Run(() => AlertsLog.ReadAsync(captured, timeout.Token));
                        // Both identical rows must be returned, not merged, each named Alpha with
                        // a message containing "quantity".
                        Check(first.Entries.Count == 2 && first.Entries.All(e => e.Name == "Alpha"
                            && e.Message.Contains("quantity")), "Alerts data extraction");
                        await Task.Run(() => AlertsLog.ReadAsync(captured, timeout.Token));
                        // The panel was opened by the first read; the second read must find it
                        // open and not click Alerts again.
                        Check(alertsOpened == 1, "Repeated read must not close Alerts");
                        Console.WriteLine("PASS: Alerts opens, Log selects, duplicate messages extracted, repeated read keeps panel open");

                        // The target is activated and the box focused before the sends start.
                        target.Activate();
                        qty.Focus();
                        await Task.Delay(150);
                        // SendAsync returns a time for each send. The SELL time must not be
                        // earlier than the BUY time.
                        var buyAt = await Task.Run(() => SignalSender.SendAsync(new Signal(5, "BUY"),
                            qtyTarget, buyTarget, timeout.Token));
                        Check(buys == 1 && sells == 0 && qty.Text == "5", "BUY quantity and click");
                        var sellAt = await Task.Run(() => SignalSender.SendAsync(new Signal(2, "SELL"),
                            qtyTarget, sellTarget, timeout.Token));
                        Check(buys == 1 && sells == 1 && qty.Text == "2" && sellAt >= buyAt,
                            "SELL quantity and click");
                        Check(actions.SequenceEqual(["BUY:5", "SELL:2"]),
                            "QTY must be set before the corresponding side click");
                        // Both clicks must land exactly on the quarter-width points saved during
                        // capture, not on the button centres.
                        Check(clickPoints[0].X == buyPoint.Screen.X && clickPoints[0].Y == buyPoint.Screen.Y
                            && clickPoints[1].X == sellPoint.Screen.X && clickPoints[1].Y == sellPoint.Screen.Y,
                            "Side clicks must use the exact saved off-center coordinates");
                        Console.WriteLine("PASS: QTY precedes each BUY / SELL click; exact saved off-center coordinates and timestamps verified");

                        // When the send writes "9", this handler immediately resets the box to
                        // "1", modelling a target that refuses the quantity. The send must notice
                        // and throw before clicking, so the counts stay 1 and 1.
                        var rejectQuantity = new TextChangedEventHandler((_, _) => { if (qty.Text == "9") qty.Text = "1"; });
                        qty.TextChanged += rejectQuantity;
                        var rejectedQuantity = false;
                        try
                        {
                            await Task.Run(() => SignalSender.SendAsync(new Signal(9, "BUY"), qtyTarget, buyTarget, timeout.Token));
                        }
                        catch (InvalidOperationException)
                        {
                            rejectedQuantity = true;
                        }
                        finally
                        {
                            qty.TextChanged -= rejectQuantity;
                        }
                        Check(rejectedQuantity && buys == 1 && sells == 1, "Unaccepted QTY must block the side click");
                        Console.WriteLine("PASS: rejected QTY blocks BUY / SELL dispatch");

                        // BUY is taken at a quarter of the width (left half) and SELL at three
                        // quarters (right half), both on the one custom element.
                        var customBuyPoint = CapturePoint(coordinateSurface);
                        var sellSurfacePoint = coordinateSurface.PointToScreen(new System.Windows.Point(
                            coordinateSurface.ActualWidth * 3 / 4, coordinateSurface.ActualHeight / 2));
                        var customSellPoint = MouseClick.Capture(targetHwnd,
                            new Native.Point { X = (int)sellSurfacePoint.X, Y = (int)sellSurfacePoint.Y });
                        var customBuy = await Task.Run(() => TargetBinding.Capture(customBuyPoint, false));
                        var customSell = await Task.Run(() => TargetBinding.Capture(customSellPoint, false));
                        // The surface is not a Button, so both bindings must keep their saved
                        // coordinates instead of a semantic control.
                        Check(customBuy.CoordinateOnly && customSell.CoordinateOnly, "Non-Button controls must save their coordinates");
                        // Both bindings refer to the same automation element yet must not count as
                        // the same click target, because their coordinates differ.
                        Check(await Task.Run(() => Automation.Automation.Compare(customBuy.Element, customSell.Element)
                            && !customBuy.IsSameClickTarget(customSell)), "Separate BUY / SELL coordinates on a shared custom element must be allowed");
                        // A binding compared with itself is the same target, so one exact point
                        // cannot serve as both sides.
                        Check(customBuy.IsSameClickTarget(customBuy), "The exact same coordinate must not be used for both sides");
                        // For a semantic Button, a point 2 client units away is still the same
                        // button and must be treated as the same target.
                        Check(await Task.Run(() => buyTarget.IsSameClickTarget(buyTarget with { ClientX = buyTarget.ClientX + 2 })),
                            "Two points on one semantic button must still be rejected");
                        Check(coordinateActions.Count == 0, "Saving custom coordinates must not click");
                        // The surface's automation name changes before sending. The sends below
                        // must still succeed and click the saved points.
                        Automation.AutomationProperties.SetName(coordinateSurface, "Updated painted panel summary");
                        await Task.Delay(100);

                        // Each custom side must receive its own quantity before its click: BUY
                        // with 3, then SELL with 4, at the exact saved pixels.
                        await Task.Run(() => SignalSender.SendAsync(new Signal(3, "BUY"), qtyTarget, customBuy, timeout.Token));
                        await Task.Run(() => SignalSender.SendAsync(new Signal(4, "SELL"), qtyTarget, customSell, timeout.Token));
                        Check(coordinateActions.SequenceEqual(["BUY:3", "SELL:4"]),
                            "Custom coordinates must receive QTY before the correct side click");
                        Check(coordinatePoints[0].X == customBuyPoint.Screen.X && coordinatePoints[0].Y == customBuyPoint.Screen.Y
                            && coordinatePoints[1].X == customSellPoint.Screen.X && coordinatePoints[1].Y == customSellPoint.Screen.Y,
                            "Custom targets must be clicked at the exact saved coordinates");
                        Console.WriteLine("PASS: non-Button BUY / SELL coordinates saved without clicking, distinct points on one Custom element dispatched correctly");

                        // Resizing and changing the BUY margin reflows the panel. The semantic BUY
                        // binding must click the button's new quarter-width point.
                        target.Width += 80;
                        target.Height += 50;
                        buy.Margin = new System.Windows.Thickness(40, 25, 12, 12);
                        await Task.Delay(150);
                        var movedBuyPoint = CapturePoint(buy);
                        await Task.Run(() => SignalSender.SendAsync(new Signal(3, "BUY"), qtyTarget, buyTarget, timeout.Token));
                        Check(buys == 2 && sells == 1 && qty.Text == "3" && clickPoints[^1].X == movedBuyPoint.Screen.X
                            && clickPoints[^1].Y == movedBuyPoint.Screen.Y,
                            "Semantic controls must follow window resize and internal layout changes");
                        // The same reflow moves the painted surface, which has no semantic
                        // children to follow. Its binding must refuse before writing the quantity,
                        // which stays "3".
                        var blocked = false;
                        try { await Task.Run(() => SignalSender.SendAsync(new Signal(8, "BUY"), qtyTarget, customBuy, timeout.Token)); }
                        catch (InvalidOperationException) { blocked = true; }
                        Check(blocked && coordinateActions.Count == 2 && qty.Text == "3",
                            "Painted coordinate controls must still reject layout changes before editing QTY");
                        // A SELL send records a click point, then the window moves. The next SELL
                        // click must shift by the same amount as the window rectangle, within 1
                        // pixel on each axis.
                        await Task.Run(() => SignalSender.SendAsync(new Signal(2, "SELL"), qtyTarget, sellTarget, timeout.Token));
                        var beforeMovePoint = clickPoints[^1];
                        Native.GetWindowRect(targetHwnd, out var beforeMoveRect);
                        target.Left += 35;
                        target.Top += 20;
                        await Task.Delay(150);
                        Native.GetWindowRect(targetHwnd, out var afterMoveRect);
                        await Task.Run(() => SignalSender.SendAsync(new Signal(2, "SELL"), qtyTarget, sellTarget, timeout.Token));
                        // Worked as new X − old X − (new left − old left): a window moved 35
                        // pixels right with the click also 35 pixels right gives 0.
                        Check(sells == 3 && qty.Text == "2"
                            && Math.Abs(clickPoints[^1].X - beforeMovePoint.X - afterMoveRect.Left + beforeMoveRect.Left) <= 1
                            && Math.Abs(clickPoints[^1].Y - beforeMovePoint.Y - afterMoveRect.Top + beforeMoveRect.Top) <= 1,
                            $"Window movement must preserve the chosen physical point: sells={sells}; QTY={qty.Text}; before={beforeMovePoint.X},{beforeMovePoint.Y}; after={clickPoints[^1].X},{clickPoints[^1].Y}");
                        Console.WriteLine("PASS: tracked QTY/BUY/SELL follow resize, reflow and window movement; painted targets reject changed layouts");

                        // Recreate QTY and BUY with the same automation IDs; a new UI runtime ID must not matter.
                        var recreatedQuantity = new TextBox { Text = "1", Width = 160, Margin = new System.Windows.Thickness(12) };
                        // QTY and BUY are rebuilt as new controls reusing the old automation ids
                        // and name, so their UI runtime identities change while the ids stay.
                        Automation.AutomationProperties.SetName(recreatedQuantity, "Quantity");
                        Automation.AutomationProperties.SetAutomationId(recreatedQuantity, "order-quantity");
                        var recreatedBuy = new Button
                        {
                            Content = "BUY", Width = 180, Height = 45,
                            Margin = new System.Windows.Thickness(28, 15, 12, 12)
                        };
                        Automation.AutomationProperties.SetAutomationId(recreatedBuy, "order-buy");
                        // Same recording as the original BUY handler; it reads the variable qty,
                        // which is reassigned to the new box just below.
                        recreatedBuy.Click += (_, _) =>
                        {
                            buys++;
                            actions.Add("BUY:" + qty.Text);
                            Native.GetCursorPos(out var point);
                            clickPoints.Add(point);
                        };
                        // The new controls are inserted at the old positions, 0 and 1. Reassigning
                        // qty and buy makes the handlers and the later layout test use the new
                        // controls.
                        targetLayout.Children.Remove(qty);
                        targetLayout.Children.Insert(0, recreatedQuantity);
                        qty = recreatedQuantity;
                        targetLayout.Children.Remove(buy);
                        targetLayout.Children.Insert(1, recreatedBuy);
                        buy = recreatedBuy;
                        await Task.Delay(150);
                        // The old bindings must find the recreated controls again by id and
                        // context, and send quantity 5 with one more BUY click.
                        await Task.Run(() => SignalSender.SendAsync(new Signal(5, "BUY"), qtyTarget, buyTarget, timeout.Token));
                        Check(buys == 3 && qty.Text == "5", "Recreated controls with unique stable IDs must be reacquired in the original target context");

                        // A second control with the "order-buy" id makes the match ambiguous. The
                        // send must stop before writing the quantity, which stays "5".
                        var ambiguousBuy = new Button { Content = "BUY" };
                        Automation.AutomationProperties.SetAutomationId(ambiguousBuy, "order-buy");
                        targetLayout.Children.Add(ambiguousBuy);
                        await Task.Delay(100);
                        blocked = false;
                        try { await Task.Run(() => SignalSender.SendAsync(new Signal(8, "BUY"), qtyTarget, buyTarget, timeout.Token)); }
                        catch (InvalidOperationException) { blocked = true; }
                        Check(blocked && buys == 3 && qty.Text == "5", "Ambiguous matching BUY buttons must block before quantity entry");
                        targetLayout.Children.Remove(ambiguousBuy);

                        // Selecting the other tab with the same header hides the order controls;
                        // the send must be blocked rather than act on the wrong page.
                        targetTabs.SelectedItem = targetOtherTab;
                        await Task.Delay(100);
                        blocked = false;
                        try { await Task.Run(() => SignalSender.SendAsync(new Signal(8, "BUY"), qtyTarget, buyTarget, timeout.Token)); }
                        catch (InvalidOperationException) { blocked = true; }
                        Check(blocked && buys == 3 && qty.Text == "5", "A different target tab with the same title must not receive a signal");
                        targetTabs.SelectedItem = targetOrderTab;
                        await Task.Delay(100);

                        // When the box reaches "11", the BUY margin changes, moving the button
                        // between quantity entry and the click. The send must stop without
                        // clicking.
                        var changeLayout = new TextChangedEventHandler((_, _) =>
                        { if (qty.Text == "11") buy.Margin = new System.Windows.Thickness(60, 30, 12, 12); });
                        qty.TextChanged += changeLayout;
                        blocked = false;
                        try { await Task.Run(() => SignalSender.SendAsync(new Signal(11, "BUY"), qtyTarget, buyTarget, timeout.Token)); }
                        catch (InvalidOperationException) { blocked = true; }
                        finally { qty.TextChanged -= changeLayout; }
                        Check(blocked && buys == 3, "Layout changes after quantity entry must stop before clicking BUY");
                        Console.WriteLine("PASS: stable-ID control recreation, ambiguous buttons, wrong target tab and mid-transmission layout changes");
                    }
                }

                // Everything from here runs in both modes, using a real CopierWindow with its
                // journal in the temporary directory.
                var journalPath = Path.Combine(monitorJournalDirectory, "journal.jsonl");
                var copierWindow = new CopierWindow(journalPath);
                var sentBuysBeforeUi = buys;
                var sentSellsBeforeUi = sells;
                copierWindow.Show();
                await Task.Delay(250);
                // Window title and background are compared with the program's values; the
                // background brush is compared by reference.
                Check(copierWindow.Title == Program.WindowTitle, "Window title includes the application version");
                Check(copierWindow.Background == Theme.Background, "Main application must have a dark background");
                var copierHandle = new System.Windows.Interop.WindowInteropHelper(copierWindow).Handle;

                // Finds a button in the copier window by name through UI Automation and invokes it
                // from a worker thread. QTY, BUY and SELL are found by their visible captions
                // "Click to set … coordinates".
                async Task Ui(string name)
                {
                    await Task.Run(() =>
                    {
                        var element = Automation.AutomationElement.FromHandle(copierHandle);
                        var buttonKind = new Automation.PropertyCondition(Automation.AutomationElement.ControlTypeProperty, Automation.ControlType.Button);
                        var visibleName = name is "QTY" or "BUY" or "SELL" ? "Click to set " + name + " coordinates" : name;
                        var nameCondition = new Automation.PropertyCondition(Automation.AutomationElement.NameProperty, visibleName);
                        var button = element.FindFirst(
                            Automation.TreeScope.Descendants, new Automation.AndCondition(buttonKind, nameCondition));
                        Check(button != null, "Find UI button " + name);
                        ((Automation.InvokePattern)button!.GetCurrentPattern(Automation.InvokePattern.Pattern)).Invoke();
                    });
                }
                // True when any text element in the copier window has a name starting with the
                // given prefix, compared ordinally.
                async Task<bool> HasStatus(string prefix)
                {
                    return await Task.Run(() =>
                    {
                        var element = Automation.AutomationElement.FromHandle(copierHandle);
                        var texts = element.FindAll(Automation.TreeScope.Descendants,
                            new Automation.PropertyCondition(Automation.AutomationElement.ControlTypeProperty, Automation.ControlType.Text));
                        return texts.Cast<Automation.AutomationElement>().Any(text =>
                            text.Current.Name.StartsWith(prefix, StringComparison.Ordinal));
                    });
                }
                // Row count reported by the grid pattern of the first data grid found in the
                // copier window.
                async Task<int> LogRows()
                {
                    return await Task.Run(() =>
                    {
                        var grid = Automation.AutomationElement.FromHandle(copierHandle).FindFirst(
                            Automation.TreeScope.Descendants,
                            new Automation.PropertyCondition(Automation.AutomationElement.ControlTypeProperty, Automation.ControlType.DataGrid));
                        return ((Automation.GridPattern)grid.GetCurrentPattern(Automation.GridPattern.Pattern)).Current.RowCount;
                    });
                }
                // Polls the status every 100 ms for up to 12 seconds, then checks once more so a
                // timeout fails with the prefix in its message.
                async Task WaitForStatus(string prefix)
                {
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (!await HasStatus(prefix) && watch.Elapsed < TimeSpan.FromSeconds(12))
                        await Task.Delay(100);
                    Check(await HasStatus(prefix), "Wait for active status: " + prefix);
                }

                // The LOG button must open one owned log window whose grid columns are exactly
                // DATE, TIME, LEVEL and MESSAGE.
                await Ui("LOG");
                await Task.Delay(100);
                var diagnosticWindow = copierWindow.OwnedWindows.OfType<ApplicationLogWindow>().Single();
                var diagnosticGrid = (DataGrid)System.Windows.LogicalTreeHelper.FindLogicalNode(diagnosticWindow, "ApplicationLogRows")!;
                var messageBox = (TextBox)System.Windows.LogicalTreeHelper.FindLogicalNode(diagnosticWindow, "ApplicationLogMessage")!;
                Check(diagnosticGrid.Columns.Select(column => column.Header?.ToString()).SequenceEqual(["DATE", "TIME", "LEVEL", "MESSAGE"]),
                    "LOG window must display date, time, level and application message");
                const string uiMessage = "Synthetic diagnostic error.\nThe complete message remains readable.";
                // The private State method is invoked with the message and true. The test expects
                // the resulting entry at ERROR level to appear in the open log window at once.
                var diagnosticState = typeof(CopierWindow).GetMethod("State",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                diagnosticState.Invoke(copierWindow, [uiMessage, true]);
                var liveEntry = diagnosticGrid.Items.Cast<ApplicationLogEntry>().Single(entry => entry.Message == uiMessage);
                // The date must have the form dddd-dd-dd and the time must contain a '.', marking
                // the millisecond part.
                Check(liveEntry.Level == "ERROR" && System.Text.RegularExpressions.Regex.IsMatch(liveEntry.Date, @"^\d{4}-\d{2}-\d{2}$")
                    && liveEntry.Time.Contains('.'),
                    "New errors must appear live with date and millisecond time");
                // Selecting the row must show the full multiline message in the detail box.
                diagnosticGrid.SelectedItem = liveEntry;
                Check(messageBox.Text == uiMessage, "LOG must show the full selected message");
                // A second LOG click must reuse the open window. After closing and reopening, the
                // earlier error must be listed exactly once.
                await Ui("LOG");
                Check(copierWindow.OwnedWindows.OfType<ApplicationLogWindow>().Count() == 1,
                    "Repeated LOG clicks must reuse the same window");
                diagnosticWindow.Close();
                await Ui("LOG");
                diagnosticWindow = copierWindow.OwnedWindows.OfType<ApplicationLogWindow>().Single();
                diagnosticGrid = (DataGrid)System.Windows.LogicalTreeHelper.FindLogicalNode(diagnosticWindow, "ApplicationLogRows")!;
                Check(diagnosticGrid.Items.Cast<ApplicationLogEntry>().Count(entry => entry.Message == uiMessage) == 1,
                    "Closing and reopening LOG must retain history without duplicate entries");
                diagnosticWindow.Close();
                Console.WriteLine("PASS: real LOG button opens a live dated error/message table, full selected text, single window and retained history");

                if (!monitorOnly)
                {
                    // For each selection button, the status must show the countdown at 5 seconds
                    // and again at 4 seconds after one more second. "Cancel selection" must then
                    // report the cancellation, with no trades sent throughout.
                    foreach (var name in new[] { "QTY", "BUY", "SELL" })
                    {
                        await Ui(name);
                        await Task.Delay(150);
                        Check(await HasStatus(name + " · 5s"), "The real " + name + " button must display the countdown");
                        await Task.Delay(1000);
                        Check(await HasStatus(name + " · 4s"), "The status countdown must advance");
                        await Ui("Cancel selection");
                        await Task.Delay(100);
                        Check(await HasStatus(name + " selection cancelled."), "The real UI must cancel pointer selection");
                        Check(buys == sentBuysBeforeUi && sells == sentSellsBeforeUi,
                            "UI coordinate setup must not dispatch trades");
                    }
                }

                // The interval selector must list exactly these five options in this order; index
                // 1 is 5 seconds.
                var intervalSelector = (ComboBox)System.Windows.LogicalTreeHelper.FindLogicalNode(copierWindow, "CheckIntervalSelector")!;
                Check(intervalSelector.Items.Cast<CheckInterval>().Select(option => option.Label)
                    .SequenceEqual(["1 sec", "5 sec", "15 sec", "30 sec", "1 min"]),
                    "The UI must offer all requested check intervals");
                intervalSelector.SelectedIndex = 1; // 5 seconds.

                // Drive the real Log subtab and automatic interval while copying remains stopped.
                var previousBuys = buys;
                var previousSells = sells;
                var previousCoordinateActions = coordinateActions.Count;
                // ConnectAsync loads the source's current log into the grid, which must start with
                // the two rows.
                await copierWindow.ConnectAsync(sourceHwnd);
                Check(await LogRows() == 2, "The initial log must load");
                // A separate source binding and reader are driven directly by the test against the
                // same source window. A second tracker follows which rows count as new.
                var fastSource = await Task.Run(() => SourceBinding.Capture(sourceHwnd, CancellationToken.None));
                var fastReader = new LatestAlertsReader(fastSource);
                var batchTracker = new NewSignalTracker();
                var fastBaseline = await Task.Run(() => fastReader.Baseline(CancellationToken.None));
                batchTracker.Baseline(fastBaseline.Entries);
                // Three idle polls must each read just the newest row and report neither new rows
                // nor an update. Discovery of the page scope must have happened once only, during
                // the baseline.
                for (var idle = 0; idle < 3; idle++)
                {
                    var unchangedLatest = await Task.Run(() => fastReader.Check(CancellationToken.None));
                    Check(unchangedLatest.Changed == null && unchangedLatest.LatestUpdate == null
                        && unchangedLatest.RowsRead == 1, "An unchanged poll must read exactly the newest row");
                }
                Check(fastReader.DiscoveryScans == 1, "Unchanged polls must not rediscover the page or read historical rows");
                Console.WriteLine("PASS: unchanged polling reads one row, with one initial scope discovery and no repeated page scan");
                // Switching to 1 second and back to 5 restarts the automatic schedule, and the
                // stopwatch measures from that restart.
                intervalSelector.SelectedIndex = 0; // 1 second.
                intervalSelector.SelectedIndex = 1; // Switching to 5 seconds reschedules from now.
                var elapsedCheck = System.Diagnostics.Stopwatch.StartNew();
                // Adds a row at index 0, the newest position, with a BUY signal for 7 and no
                // delivery text.
                void AddAlert(string name, string time)
                {
                    var entryRow = new StackPanel();
                    foreach (var pair in new[] { (name, "title"),
                        ("{\"quantity\":\"7\",\"data\":\"buy\"}", "message"),
                        ("TEST, 1m", "ticker"), (time, "time") })
                    {
                        var text = new TextBlock { Text = pair.Item1 };
                        Automation.AutomationProperties.SetAutomationId(text, pair.Item2);
                        entryRow.Children.Add(text);
                    }
                    // Inserting at the top matches the newest-first order the reader and tracker
                    // expect.
                    logList.Items.Insert(0, entryRow);
                }
                // Replaces the Log list with a new ListBox holding fresh copies of every row with
                // the same text and ids, so all UI identities change while content stays. logList
                // is reassigned so later AddAlert calls reach the replacement.
                void RebuildLog()
                {
                    var replacement = new ListBox();
                    foreach (StackPanel current in logList.Items)
                    {
                        var copy = new StackPanel();
                        foreach (TextBlock item in current.Children)
                        {
                            var text = new TextBlock { Text = item.Text };
                            Automation.AutomationProperties.SetAutomationId(text, Automation.AutomationProperties.GetAutomationId(item));
                            copy.Children.Add(text);
                        }
                        replacement.Items.Add(copy);
                    }
                    logList = replacement;
                    logTab.Content = replacement;
                }

                // The direct reader must report exactly one new row, and the tracker must accept
                // it through the previous boundary.
                AddAlert("Alpha", "10:00:02");
                var refreshed = await Task.Run(() => fastReader.Check(CancellationToken.None));
                Check(refreshed.NewCount == 1 && refreshed.Changed != null
                    && batchTracker.Advance(refreshed.Changed.Entries).Count == 1,
                    "Read the single new row through the previous boundary");
                // One second after scheduling, the 5-second timer must not have run yet, so the
                // grid still shows two rows.
                await Task.Delay(1000);
                Check(await LogRows() == 2, "A 5-second interval must not poll after 1 second");
                while (await LogRows() < 3 && elapsedCheck.Elapsed < TimeSpan.FromSeconds(9)) await Task.Delay(150);
                // The third row must arrive within 9 seconds but not before 4.5, consistent with
                // the 5-second interval.
                Check(await LogRows() == 3 && elapsedCheck.Elapsed >= TimeSpan.FromSeconds(4.5),
                    "A new row must appear on the 5-second automatic check");

                // With the interval at 1 second, two new rows must be reported together and
                // ordered oldest first: Beta, then Gamma.
                intervalSelector.SelectedIndex = 0; // Switching to 1 second reschedules from now.
                AddAlert("Beta", "10:00:03");
                AddAlert("Gamma", "10:00:04");
                elapsedCheck.Restart();
                var batch = await Task.Run(() => fastReader.Check(CancellationToken.None));
                Check(batch.Changed != null && batch.NewCount == 2
                    && batchTracker.Advance(batch.Changed.Entries).Select(e => e.Name)
                        .SequenceEqual(["Beta", "Gamma"]), "Multiple new alerts must be retained and ordered oldest first");
                while (await LogRows() < 5 && elapsedCheck.Elapsed < TimeSpan.FromSeconds(4)) await Task.Delay(150);
                // The grid must reach five rows within 4 seconds, showing the shorter interval
                // took effect.
                Check(await LogRows() == 5, "Switching to 1 second must reschedule automatic checks");
                var strategySelector = (ComboBox)System.Windows.LogicalTreeHelper.FindLogicalNode(copierWindow, "StrategySelector")!;
                // A name first seen in the log, Beta, must appear in the strategy list.
                Check(strategySelector.Items.Contains("Beta"), "Automatically discovered alert names must be selectable");

                // A row with the same name, message and time as the previous newest row is still a
                // separate alert: one new row, shown once.
                AddAlert("Gamma", "10:00:04");
                var duplicateBatch = await Task.Run(() => fastReader.Check(CancellationToken.None));
                Check(duplicateBatch.Changed != null && duplicateBatch.NewCount == 1
                    && batchTracker.Advance(duplicateBatch.Changed.Entries).Count == 1,
                    "An identical message in a new UI row is a distinct alert");
                elapsedCheck.Restart();
                while (await LogRows() < 6 && elapsedCheck.Elapsed < TimeSpan.FromSeconds(4)) await Task.Delay(150);
                Check(await LogRows() == 6, "Duplicate new records must be displayed once each");

                // A delivery text added to the newest existing row must be reported as an update
                // to that row alone, with no new alert and one row read.
                var deliveryChanged = new TextBlock { Text = "Webhook successfully delivered" };
                Automation.AutomationProperties.SetAutomationId(deliveryChanged, "delivery");
                ((StackPanel)logList.Items[0]).Children.Add(deliveryChanged);
                var statusOnly = await Task.Run(() => fastReader.Check(CancellationToken.None));
                Check(statusOnly.Changed == null && statusOnly.LatestUpdate?.Status
                    == "Webhook successfully delivered" && statusOnly.RowsRead == 1,
                    "Delivery-only changes must update one row without creating a new signal");
                // Counts full-refresh notifications on the alert table. Over 2.3 seconds of
                // 1-second polls there must be none and the row count must stay at 6.
                var alertTable = (DataGrid)System.Windows.LogicalTreeHelper.FindLogicalNode(copierWindow, "AlertRows")!;
                var resets = 0;
                ((System.Collections.Specialized.INotifyCollectionChanged)alertTable.Items)
                    .CollectionChanged += (_, e) => { if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset) resets++; };
                await Task.Delay(2300);
                Check(resets == 0 && await LogRows() == 6,
                    "Unchanged and delivery-only polls must not rebuild the table");
                Check(fastReader.DiscoveryScans == 1, "New rows must not trigger another full page discovery");
                Console.WriteLine("PASS: ordered new batches, identical consecutive records, delivery-only updates and no table rebuild on unchanged polls");

                // Twelve new rows, more than fit on screen, added at once with times 10:01:01 to
                // 10:01:12.
                for (var burst = 1; burst <= 12; burst++) AddAlert("Burst", $"10:01:{burst:00}");
                // All twelve must be read through the old boundary and accepted, without a second
                // page discovery.
                var largeBatch = await Task.Run(() => fastReader.Check(CancellationToken.None));
                Check(largeBatch.Changed != null && largeBatch.NewCount == 12
                    && batchTracker.Advance(largeBatch.Changed.Entries).Count == 12,
                    "A batch larger than the visible area must retain every new record through its old boundary");
                Check(fastReader.DiscoveryScans == 1, "A large batch must still avoid a new page discovery");
                Console.WriteLine("PASS: larger new batch read through offscreen anchor rows without a page scan");

                // After the Log list is replaced, the next read must flag a recovery with zero new
                // rows, and the tracker in recovery mode must accept none.
                RebuildLog();
                await Task.Delay(200);
                var rebuilt = await Task.Run(() => fastReader.Check(CancellationToken.None));
                Check(rebuilt.Recovered && rebuilt.Changed != null && rebuilt.NewCount == 0
                    && batchTracker.Advance(rebuilt.Changed.Entries, rebuilt.Recovered).Count == 0,
                    "Recreated Log panel and UI rows must reconnect without replaying history");
                // The first real row after recovery is accepted once, and the following poll
                // returns to reading a single row.
                AddAlert("After rebuild", "10:02:00");
                var afterRebuild = await Task.Run(() => fastReader.Check(CancellationToken.None));
                Check(afterRebuild.NewCount == 1 && afterRebuild.Changed != null
                    && batchTracker.Advance(afterRebuild.Changed.Entries).Count == 1,
                    "Accept the first genuinely new alert after recovery once");
                Check((await Task.Run(() => fastReader.Check(CancellationToken.None))).RowsRead == 1,
                    "Recovered reading must return to the one-row fast path");
                Console.WriteLine("PASS: recreated Log panel and row runtime IDs reconnect, history is not replayed, fast one-row polling resumes");

                // Automatic tab return is on by default. Here it is turned off both in the window
                // and on the direct source.
                var autoReturnSelector = (CheckBox)System.Windows.LogicalTreeHelper.FindLogicalNode(copierWindow, "AutoReturnTab")!;
                Check(autoReturnSelector.IsChecked == true, "Automatic return must be enabled by default");
                autoReturnSelector.IsChecked = false;
                fastSource.AutoReturn = false;
                // With return disabled and another browser tab selected, reading must throw
                // LogReadUnavailableException and leave the user's tab alone.
                browserTabs.SelectedItem = otherBrowserTab;
                await Task.Delay(100);
                var tabUnavailable = false;
                try { await Task.Run(() => fastReader.Check(CancellationToken.None)); }
                catch (LogReadUnavailableException) { tabUnavailable = true; }
                Check(tabUnavailable && browserTabs.SelectedItem == otherBrowserTab,
                    "Disabled automatic return must leave the user's other tab selected");
                // Return is enabled again, but a pre-cancelled token must stop the restore before
                // it selects any tab.
                fastSource.AutoReturn = true;
                using (var cancelledReturn = new CancellationTokenSource())
                {
                    cancelledReturn.Cancel();
                    var cancelled = false;
                    try { await Task.Run(() => fastSource.RestoreSavedTab(cancelledReturn.Token)); }
                    catch (OperationCanceledException) { cancelled = true; }
                    Check(cancelled && browserTabs.SelectedItem == otherBrowserTab,
                        "Cancelled recovery must not select a tab");
                }
                // A normal read must now reselect the saved chart tab, even though another tab
                // shares its title, and report a recovery with no new rows.
                var returnedReading = await Task.Run(() => fastReader.Check(CancellationToken.None));
                Check(browserTabs.SelectedItem == chartTab && returnedReading.Recovered
                    && returnedReading.NewCount == 0, "Recover the exact saved browser tab, including when another tab has the same title");
                if (returnedReading.Changed != null)
                    Check(batchTracker.Advance(returnedReading.Changed.Entries, returnedReading.Recovered).Count == 0,
                        "Tab return must not replay history");
                // Selecting the Alerts subtab instead of Log must be undone by the next read,
                // again with no new rows.
                tabs.SelectedIndex = 0; // Select the Alerts subtab instead of Log.
                await Task.Delay(100);
                var returnedLog = await Task.Run(() => fastReader.Check(CancellationToken.None));
                Check(logTab.IsSelected && returnedLog.Recovered && returnedLog.NewCount == 0,
                    "Automatically restore the Log subtab inside the saved browser tab");
                // Any recovered rows are fed to the tracker so its boundary stays in step for any
                // later use.
                if (returnedLog.Changed != null) batchTracker.Advance(returnedLog.Changed.Entries, returnedLog.Recovered);
                autoReturnSelector.IsChecked = true;
                Console.WriteLine("PASS: exact saved tab return, duplicate tab titles, disabled return, cancellation and Alerts Log selection; no history replay");

                // Binds the copier window's private qty, buy and sell fields to the centres of the
                // current controls, which include the recreated QTY and BUY in a full run.
                target.Activate();
                await Task.Delay(100);
                MouseClick Capture(System.Windows.FrameworkElement element)
                {
                    var screen = element.PointToScreen(new System.Windows.Point(
                        element.ActualWidth / 2, element.ActualHeight / 2));
                    return MouseClick.Capture(targetHwnd, new Native.Point { X = (int)screen.X, Y = (int)screen.Y });
                }
                var qtyCenter = Capture(qty);
                var buyCenter = Capture(buy);
                var sellCenter = Capture(sell);
                var points = new[] { ("qty", qtyCenter, true), ("buy", buyCenter, false), ("sell", sellCenter, false) };
                foreach (var (field, expected, quantityBinding) in points)
                {
                    var binding = await Task.Run(() => TargetBinding.Capture(expected, quantityBinding));
                    typeof(CopierWindow).GetField(field,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                        .SetValue(copierWindow, binding);
                }
                // Only Alpha is selected as strategy. The rows added below carry other names, and
                // the test expects them listed as "Other alert".
                strategySelector.SelectedItem = "Alpha";

                // Start the real loop and switch to another tab; the session must return to the saved tab
                // and keep the alert received meanwhile.
                var activeCopy = (Task)typeof(CopierWindow).GetMethod("StartAsync",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(copierWindow, null)!;
                // StartAsync, invoked by reflection just above, returns a task that stays running
                // until Stop. The status must first reach COPYING.
                await WaitForStatus("COPYING");
                // Another browser tab is selected and a row added while it is away. The loop must
                // bring back the saved tab and still list that row.
                browserTabs.SelectedItem = otherBrowserTab;
                AddAlert("While on another tab", "10:02:01");
                var tabReturnWatch = System.Diagnostics.Stopwatch.StartNew();
                while ((!chartTab.IsSelected || !alertTable.Items.Cast<LogRow>()
                        .Any(row => row.Name == "While on another tab"))
                    && tabReturnWatch.Elapsed < TimeSpan.FromSeconds(12))
                    await Task.Delay(100);
                Check(chartTab.IsSelected && !activeCopy.IsCompleted
                    && alertTable.Items.Cast<LogRow>()
                        .Single(row => row.Name == "While on another tab").Status == "Other alert",
                    "The active session must return to the saved tab and retain alerts received while another tab was selected");
                // Opening LOG during copying must give exactly one log window and leave the
                // session running.
                await Ui("LOG");
                Check(copierWindow.OwnedWindows.OfType<ApplicationLogWindow>().Count() == 1 && !activeCopy.IsCompleted,
                    "LOG must be available during copying without stopping the active session");
                copierWindow.OwnedWindows.OfType<ApplicationLogWindow>().Single().Close();
                // Hiding the alerts group makes reads fail. The session must show RECONNECTING and
                // keep running.
                group.Visibility = System.Windows.Visibility.Collapsed;
                await WaitForStatus("RECONNECTING");
                Check(!activeCopy.IsCompleted, "Read failure must keep the active session waiting instead of stopping it");
                // While disconnected, the log is rebuilt and a new row added. After the group
                // reappears, the session must resume and treat that row as new, not as history.
                RebuildLog();
                AddAlert("Recovery signal", "10:03:00");
                group.Visibility = System.Windows.Visibility.Visible;
                await Task.Delay(100);
                await WaitForStatus("COPYING");
                var recoveryWatch = System.Diagnostics.Stopwatch.StartNew();
                while (!alertTable.Items.Cast<LogRow>()
                    .Any(row => row.Name == "Recovery signal") && recoveryWatch.Elapsed < TimeSpan.FromSeconds(6))
                    await Task.Delay(100);
                Check(alertTable.Items.Cast<LogRow>()
                    .Single(row => row.Name == "Recovery signal").Status == "Other alert",
                    "The active session must preserve new records arriving during recovery instead of baselining them as history");

                // Replace the rows with unrelated history that lacks the saved anchor; the session must keep
                // waiting instead of accepting it, then continue once the original rows return.
                var retainedRows = logList.Items.Cast<StackPanel>().ToArray();
                // The current rows are kept aside and replaced by one unrelated row with no link
                // to the saved boundary. The session must keep reconnecting and must not list the
                // unrelated row.
                logList.Items.Clear();
                AddAlert("Unrelated history", "12:00:00");
                await WaitForStatus("RECONNECTING");
                Check(!activeCopy.IsCompleted && !alertTable.Items.Cast<LogRow>()
                    .Any(row => row.Name == "Unrelated history"), "A real continuity gap must stay waiting without accepting an unrelated log");
                // The kept rows are restored and a new row added on top. The session must resume,
                // list "After gap" and still list "Recovery signal" exactly once.
                logList.Items.Clear();
                foreach (var retained in retainedRows)
                    logList.Items.Add(retained);
                AddAlert("After gap", "10:03:01");
                await Task.Delay(100);
                await WaitForStatus("COPYING");
                recoveryWatch.Restart();
                while (!alertTable.Items.Cast<LogRow>()
                    .Any(row => row.Name == "After gap") && recoveryWatch.Elapsed < TimeSpan.FromSeconds(6))
                    await Task.Delay(100);
                Check(alertTable.Items.Cast<LogRow>()
                    .Single(row => row.Name == "After gap").Status == "Other alert"
                    && alertTable.Items.Cast<LogRow>()
                        .Count(row => row.Name == "Recovery signal") == 1,
                    "Restoring a real gap must preserve the new prefix without replaying the last recovered signal");

                // Stop ends the active session; its task must finish within 3 seconds or WaitAsync
                // throws.
                typeof(CopierWindow).GetMethod("Stop",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(copierWindow, null);
                await activeCopy.WaitAsync(TimeSpan.FromSeconds(3));

                // Stopping while reconnecting must end the session.
                var secondCopy = (Task)typeof(CopierWindow).GetMethod("StartAsync",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(copierWindow, null)!;
                // A second session is started and put into RECONNECTING. Stop must end it from
                // that state too, within 3 seconds.
                await WaitForStatus("COPYING");
                group.Visibility = System.Windows.Visibility.Collapsed;
                await WaitForStatus("RECONNECTING");
                typeof(CopierWindow).GetMethod("Stop",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(copierWindow, null);
                await secondCopy.WaitAsync(TimeSpan.FromSeconds(3));
                group.Visibility = System.Windows.Visibility.Visible;
                // No BUY, SELL or painted-surface click may have happened since the copier window
                // part began.
                Check(buys == previousBuys && sells == previousSells && coordinateActions.Count == previousCoordinateActions,
                    "Reconnecting, history matching and Stop must not dispatch any target input");
                Console.WriteLine("PASS: real active loop waits through unavailable Log and missing anchors, resumes with preserved new records, Stop cancels recovery, no target clicks");

                Check(buys == previousBuys && sells == previousSells && coordinateActions.Count == previousCoordinateActions,
                    "Automatic checks without Start must never dispatch a signal");
                Console.WriteLine("PASS: all intervals offered; 5-second idle polling, switch to 1 second, new strategy discovery and no transmission before Start");
                // The window is closed before its application log file is reopened here.
                copierWindow.Close();
                using (var diagnostics = new ApplicationLog(Path.Combine(monitorJournalDirectory, "application-log.jsonl")))
                {
                    // The persisted log must hold the earlier ERROR message and at least one
                    // message starting with "RECONNECTING".
                    Check(diagnostics.Snapshot().Any(entry => entry.Message == uiMessage && entry.Level == "ERROR")
                        && diagnostics.Snapshot().Any(entry => entry.Message.StartsWith("RECONNECTING", StringComparison.Ordinal)),
                        "UI errors and automatic reconnection messages must persist to the application log");
                }

                // A readable log whose previous boundary is missing must not be accepted as new history.
                logList.Items.Clear();
                // A readable log whose only row has no link to the reader's saved boundary must
                // make Check throw rather than return a batch of new rows.
                AddAlert("Replaced log", "11:00:00");
                var boundaryLost = false;
                try { await Task.Run(() => fastReader.Check(CancellationToken.None)); }
                catch (InvalidOperationException) { boundaryLost = true; }
                Check(boundaryLost, "A lost previous boundary must not be treated as a new batch");
                Console.WriteLine("PASS: replaced log is rejected instead of replaying historical signals");

                // A closed saved tab must fail clearly; another tab with the same title remains untouched.
                browserTabs.Items.Remove(chartTab);
                // With the saved chart tab removed and a same-title tab selected, restoring must
                // fail with a provider error and keep the other tab selected.
                browserTabs.SelectedItem = otherBrowserTab;
                var closedTabRejected = false;
                try { await Task.Run(() => fastSource.RestoreSavedTab(CancellationToken.None)); }
                catch (Exception exception) when (PageElements.IsProviderError(exception)) { closedTabRejected = true; }
                Check(closedTabRejected && browserTabs.SelectedItem == otherBrowserTab,
                    "A closed saved tab must not be replaced by a different tab with the same title");
                Console.WriteLine("PASS: closed saved tab is rejected without selecting a same-title replacement");

                if (!monitorOnly)
                    Console.WriteLine("PASS: real QTY / BUY / SELL buttons display a ticking status countdown and Cancel selection stops it");
                Console.WriteLine("PASS: dark application window rendered");

                result = 0;
            }
            catch (Exception exception) { Console.WriteLine("FAIL: " + exception); }
            finally
            {
                // Cleanup closes both windows and deletes the journal, log and directory;
                // IOException from deletion is ignored. Shutdown with the result runs last, ending
                // app.Run.
                target.Close();
                source.Close();
                var journalPath = Path.Combine(monitorJournalDirectory, "journal.jsonl");
                var diagnosticPath = Path.Combine(monitorJournalDirectory, "application-log.jsonl");
                try
                {
                    if (File.Exists(journalPath)) File.Delete(journalPath);
                    if (File.Exists(diagnosticPath)) File.Delete(diagnosticPath);
                    if (Directory.Exists(monitorJournalDirectory)) Directory.Delete(monitorJournalDirectory);
                }
                catch (IOException) { }
                app.Shutdown(result);
            }
        };
        // Both windows are shown before Run. The test work starts from the source window's
        // ContentRendered handler.
        target.Show();
        source.Show();
        app.Run();
        return result;
    }

    /// <summary>
    /// Painted order panel with no automation children, so its buttons can only be found by their
    /// pixels. Moved swaps the BUY and SELL corners and drops them to the lower row, Duplicate
    /// paints SELL as a second BUY, and Missing paints only the background. Clicks are decided by
    /// hit-testing the current rectangles.
    /// </summary>
    private sealed class VisualSurface : System.Windows.FrameworkElement
    {
        private readonly Action<string> clicked;
        /// <summary>
        /// Flags read by OnRender and the mouse handler. Callers call InvalidateVisual after
        /// changing them so the new painting takes effect.
        /// </summary>
        internal bool Moved, Duplicate, Missing;
        /// <summary>
        /// Unmoved BUY is at (12, 15) and moved BUY at (190, 65), each 100×40, inside the 320×140
        /// surface.
        /// </summary>
        internal System.Windows.Rect Buy => Moved
            ? new(190, 65, 100, 40)
            : new(12, 15, 100, 40);
        /// <summary>
        /// SELL takes the opposite corner, so moving swaps the sides horizontally as well as
        /// dropping them.
        /// </summary>
        internal System.Windows.Rect Sell => Moved
            ? new(12, 65, 100, 40)
            : new(190, 15, 100, 40);
        public VisualSurface(Action<string> clicked) => this.clicked = clicked;
        /// <summary>
        /// The surface exposes a single custom automation element, with nothing beneath it that
        /// names the buttons.
        /// </summary>
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Peer(this);
        protected override void OnRender(System.Windows.Media.DrawingContext drawing)
        {
            // Fills the rectangle with the given colour and writes the label 14 across and 9 down
            // from its corner. It uses the element's pixels-per-dip so the text scales with DPI.
            void Button(System.Windows.Rect area, string label, string color)
            {
                drawing.DrawRectangle(Theme.Brush(color), null, area);
                drawing.DrawText(new System.Windows.Media.FormattedText(label,
                    System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Segoe UI"), 16, System.Windows.Media.Brushes.White,
                    System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip),
                    new System.Windows.Point(area.Left + 14, area.Top + 9));
            }
            // The theme background is painted first over the whole surface, so Missing leaves a
            // uniform area with no button pixels.
            drawing.DrawRectangle(Theme.Background, null, new System.Windows.Rect(0, 0, ActualWidth, ActualHeight));
            // Pixels alone provide the proof. No semantic child identifies the button coordinates.
            if (Missing) return;
            // In Duplicate mode, the SELL slot gets BUY's label and colour, producing two
            // identical BUY images.
            Button(Buy, "BUY", "#15683D");
            Button(Sell, Duplicate ? "BUY" : "SELL", Duplicate ? "#15683D" : "#863231");
        }
        /// <summary>
        /// Hit-tests the release point against the current rectangles. Releases outside both, or
        /// any release while Missing, do nothing, and the event is always marked handled.
        /// </summary>
        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            var point = e.GetPosition(this);
            if (!Missing && Buy.Contains(point)) clicked("BUY");
            else if (!Missing && Sell.Contains(point)) clicked("SELL");
            e.Handled = true;
        }
        /// <summary>
        /// Reports the surface as a control and content element of custom type with a fixed name,
        /// so it appears in the automation tree only as one panel.
        /// </summary>
        private sealed class Peer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer
        {
            public Peer(VisualSurface owner) : base(owner) { }
            protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
                => System.Windows.Automation.Peers.AutomationControlType.Custom;
            protected override string GetClassNameCore() => "VisualTestSurface";
            protected override string GetNameCore() => "Painted order panel";
            protected override bool IsControlElementCore() => true;
            protected override bool IsContentElementCore() => true;
        }
    }

    /// <summary>
    /// Painted surface split into halves, with BUY on the left and SELL on the right. Any release
    /// inside it reports a side. Its peer offers Invoke, which does nothing, so only real clicks at
    /// saved coordinates record an action.
    /// </summary>
    private sealed class CoordinateOrderSurface : System.Windows.FrameworkElement
    {
        private readonly Action<string> clicked;
        public CoordinateOrderSurface(Action<string> clicked) => this.clicked = clicked;

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
            => new SurfacePeer(this);

        protected override void OnRender(System.Windows.Media.DrawingContext drawing)
        {
            // Base rendering runs first, then the two halves are filled and labelled.
            base.OnRender(drawing);
            // A non-Button target: BUY on the left half, SELL on the right half.
            drawing.DrawRectangle(Theme.Brush("#253E35"), null,
                new System.Windows.Rect(0, 0, ActualWidth / 2, ActualHeight));
            // The right half starts at exactly half the width, matching the split used by the
            // mouse handler.
            drawing.DrawRectangle(Theme.Brush("#543139"), null,
                new System.Windows.Rect(ActualWidth / 2, 0, ActualWidth / 2, ActualHeight));
            // Draws white 12-point text at height 15 using the element's pixels-per-dip.
            void Text(string text, double x) => drawing.DrawText(new System.Windows.Media.FormattedText(
                text, System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"),
                12, System.Windows.Media.Brushes.White,
                System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip), new System.Windows.Point(x, 15));
            Text("BUY", 10);
            Text("SELL", ActualWidth / 2 + 10);
        }

        /// <summary>
        /// Splits at half the width: a release at x below ActualWidth / 2 is BUY, anything else is
        /// SELL, including the exact midpoint.
        /// </summary>
        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            clicked(e.GetPosition(this).X < ActualWidth / 2 ? "BUY" : "SELL");
            e.Handled = true;
        }

        /// <summary>
        /// Automation peer that presents the surface as an invokable custom control, so UI
        /// Automation sees a single actionable element covering both halves.
        /// </summary>
        private sealed class SurfacePeer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer,
            System.Windows.Automation.Provider.IInvokeProvider
        {
            /// <summary>
            /// Returns itself for the Invoke pattern and leaves every other pattern to the base
            /// peer.
            /// </summary>
            public override object? GetPattern(System.Windows.Automation.Peers.PatternInterface patternInterface)
                => patternInterface == System.Windows.Automation.Peers.PatternInterface.Invoke ? this
                    : base.GetPattern(patternInterface);
            /// <summary>
            /// Invoking through UI Automation does nothing; only a mouse release on the surface
            /// records a side.
            /// </summary>
            public void Invoke() { }
            public SurfacePeer(CoordinateOrderSurface owner) : base(owner) { }
            protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
                => System.Windows.Automation.Peers.AutomationControlType.Custom;
            protected override string GetClassNameCore() => "CoordinateOrderSurface";
            /// <summary>
            /// Uses the automation name set on the owner when there is one, otherwise "Custom order
            /// surface". This lets the test rename the element through AutomationProperties.
            /// </summary>
            protected override string GetNameCore()
            {
                var name = System.Windows.Automation.AutomationProperties.GetName(Owner);
                return string.IsNullOrEmpty(name) ? "Custom order surface" : name;
            }
            protected override bool IsControlElementCore() => true;
            protected override bool IsContentElementCore() => true;
        }
    }
}
