/*
 * Exercises SessionHistory in a fresh temporary folder that Dispose deletes. Record takes a
 * session length and the time the session ended, and splits that span across calendar days.
 * TicksOn gives one day's total and Total gives the sum over all days. Save writes activity.tsv as
 * date and tick-count lines, which a new SessionHistory reads back, skipping each invalid line on
 * its own.
 */
using System;
using System.IO;
using Xunit;

public class SessionHistoryTests : IDisposable
{
    /// <summary>
    /// The Guid gives every test instance its own folder, so Dispose removes only that test's data.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "fennorio-history-" + Guid.NewGuid().ToString("N"));
    readonly DateTime midnight = new DateTime(2026, 11, 15);

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void SessionOverMidnightIsSplitAndCountedOnce()
    {
        var history = new SessionHistory(folder);
        // 90 s ending 30 s after midnight started 60 s before it, so 60 s count on the previous
        // day and 30 s on the new one.
        history.Record(TimeSpan.FromSeconds(90), midnight.AddSeconds(30));
        history.Record(TimeSpan.FromSeconds(90), midnight.AddSeconds(30));
        // This session also started 60 s before midnight, as did the two records above, so it
        // replaces them rather than adding to them. The total is 100 s, not 280 s: 40 s after
        // midnight and 60 s before.
        history.Record(TimeSpan.FromSeconds(100), midnight.AddSeconds(40));
        Assert.Equal(TimeSpan.FromSeconds(100), history.Total);
        Assert.Equal(TimeSpan.FromSeconds(40).Ticks, history.TicksOn(midnight.AddHours(5)));
        Assert.Equal(TimeSpan.FromMinutes(1).Ticks, history.TicksOn(midnight.AddDays(-1)));
    }

    [Fact]
    public void SavedDaysAreReadBack()
    {
        var history = new SessionHistory(folder);
        // Two hours ending at 01:00 split into one hour on each day, and both days survive Save
        // and reload.
        history.Record(TimeSpan.FromHours(2), midnight.AddHours(1));
        history.Save();
        var restored = new SessionHistory(folder);
        Assert.Equal(TimeSpan.FromHours(2), restored.Total);
        Assert.Equal(TimeSpan.FromHours(1).Ticks, restored.TicksOn(midnight));
        Assert.Equal(TimeSpan.FromHours(1).Ticks, restored.TicksOn(midnight.AddDays(-1)));
    }

    [Fact]
    public void AHistoryFileThatCouldNotBeReadIsNotReplaced()
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "activity.tsv");
        File.WriteAllLines(file, new[] { "2026-11-14\t" + TimeSpan.FromHours(3).Ticks });
        SessionHistory history;
        // The exclusive lock makes the constructor's read fail. Save must then throw rather than
        // overwrite the three stored hours with the one hour recorded here.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            history = new SessionHistory(folder);
        history.Record(TimeSpan.FromHours(1), midnight.AddHours(12));
        Assert.Throws<IOException>(() => history.Save());
        Assert.Equal(TimeSpan.FromHours(3), new SessionHistory(folder).Total);
    }

    [Fact]
    public void BadLinesAreSkippedOneByOne()
    {
        Directory.CreateDirectory(folder);
        // Only the first line is valid: 600000000 ticks is one minute. A negative count, 27 hours
        // in a day, a non-ISO date, an extra field and a non-numeric count are each dropped
        // without losing the other lines.
        File.WriteAllLines(Path.Combine(folder, "activity.tsv"), new[]
        {
            "2026-11-14\t600000000",
            "2026-11-15\t-1",
            "2026-11-16\t" + TimeSpan.FromHours(27).Ticks,
            "15.11.2026\t600000000",
            "2026-11-17\t1\textra",
            "2026-11-18\tmany",
        });
        var history = new SessionHistory(folder);
        Assert.Equal(TimeSpan.FromMinutes(1), history.Total);
        Assert.Equal(TimeSpan.FromMinutes(1).Ticks, history.TicksOn(new DateTime(2026, 11, 14)));
    }
}
