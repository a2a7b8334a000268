/*
 * Keeps per-day totals of session time in activity.tsv, one "yyyy-MM-dd", tab, tick-count line per
 * day. The constructor loads valid lines and skips malformed ones. Record takes a session's
 * running elapsed time, adds only its growth since the previous call and splits that growth across
 * the calendar days ending at now. Save rewrites the file through a temporary copy only when
 * something changed, and Total sums the loaded days plus later growth.
 */
using System;
using System.Linq;

sealed class SessionHistory {
    private readonly string file;
    private readonly System.Collections.Generic.SortedDictionary<DateTime, long> dailyTicks = new System.Collections.Generic.SortedDictionary<DateTime, long>();
    /// <summary>
    /// This holds the elapsed value at the last Record and is never reset here, so a smaller
    /// elapsed value adds nothing until it passes this mark.
    /// </summary>
    private long recordedTicks;
    private long storedTicks;
    private bool hasChanges;
    /// <summary>
    /// This is set when reading failed, and it makes Save throw rather than overwrite the file.
    /// </summary>
    private bool unreadable;

    public SessionHistory(string dataFolder) {
        file = System.IO.Path.Combine(dataFolder, "activity.tsv");
        if (!System.IO.File.Exists(file)) return;
        try {
            foreach (string line in System.IO.File.ReadAllLines(file)) {
                string[] fields = line.Split('\t');
                DateTime day;
                long ticks;
                // A line counts only with exactly two fields, an invariant-culture date and a tick
                // count from zero to 26 hours. A later line for the same day overwrites an earlier
                // one.
                if (fields.Length == 2 && DateTime.TryParseExact(fields[0], "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out day) &&
                    long.TryParse(fields[1], out ticks) && ticks >= 0 && ticks <= TimeSpan.FromHours(26).Ticks)
                    dailyTicks[day] = ticks;
            }
            storedTicks = dailyTicks.Values.Sum();
        } catch (System.IO.IOException) {
            unreadable = true;
        } catch (UnauthorizedAccessException) {
            unreadable = true;
        }
    }

    public void Record(TimeSpan elapsed, DateTime now) {
        long delta = elapsed.Ticks - recordedTicks;
        if (delta <= 0) return;
        recordedTicks = elapsed.Ticks;
        storedTicks += delta;
        // The growth is laid back from now day by day. With 3 hours and now at 01:00, start is
        // 22:00 the day before, so 2 hours go to that day. The loop then puts the remaining hour,
        // from 00:00, on today.
        while (delta > 0) {
            DateTime start = now.AddTicks(-delta);
            DateTime nextDay = start.Date.AddDays(1);
            long ticks = Math.Min(delta, (nextDay - start).Ticks);
            dailyTicks[start.Date] = TicksOn(start.Date) + ticks;
            delta -= ticks;
        }
        hasChanges = true;
    }

    public long TicksOn(DateTime day) {
        long ticks;
        // Keys are bare dates, so a time of day in the argument is dropped before the lookup.
        return dailyTicks.TryGetValue(day.Date, out ticks) ? ticks : 0;
    }

    public TimeSpan Total { get { return TimeSpan.FromTicks(storedTicks); } }

    public void Save() {
        if (!hasChanges) return;
        // A history file that could not be read is never replaced, or its past days would be lost.
        if (unreadable) throw new System.IO.IOException("The history file could not be read, so it is not replaced.");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        string temp = file + ".tmp";
        // Writing a temporary file first leaves the old history intact if the write fails partway.
        System.IO.File.WriteAllLines(temp, dailyTicks.Select(day =>
            day.Key.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "\t" +
            day.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // File.Replace needs an existing target, so the first save moves the temporary file into
        // place instead.
        if (System.IO.File.Exists(file)) System.IO.File.Replace(temp, file, null);
        else System.IO.File.Move(temp, file);
        hasChanges = false;
    }
}
