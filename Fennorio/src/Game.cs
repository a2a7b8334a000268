/*
 * Tracks progress toward an hour-based playtime goal for one Steam game and exposes it to bound
 * views. Typed goal text is parsed into ticks. A stopwatch accrues time only between BeginRun and
 * EndRun, and EndRun folds that time into savedRunTicks. TickProgress refreshes the progress
 * properties while a run is active, and RestoreGoal reloads a saved goal and its progress only
 * while no run is timing. Each change raises PropertyChanged so displays stay current.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

public class Game : INotifyPropertyChanged
{
    private readonly System.Diagnostics.Stopwatch runTime = new System.Diagnostics.Stopwatch();
    private bool inFarm;
    private BitmapSource image;
    private string goalText = "";
    private long? steamMinutes;
    private long goalTicks, savedRunTicks;
    private bool editable = true, enabled;
    private string state = "Gotowa";

    public uint Id { get; set; }
    public string Name { get; set; }

    public bool InFarm
    {
        get { return inFarm; }
        internal set { if (inFarm != value) { inFarm = value; Notify("InFarm"); } }
    }

    public string Caption { get { return "Steam · " + Id; } }
    public BitmapSource Image { get { return image; } set { image = value; Notify("Image"); } }

    public string GoalText
    {
        get { return goalText; }
        set
        {
            value = value ?? "";
            // Null becomes empty text. Edits are dropped while the game is not editable or when
            // the text is unchanged.
            if (!Editable || value == goalText) return;
            long parsed = ParseGoalTicks(value);
            if (parsed != goalTicks) savedRunTicks = 0; // restored progress belongs to its original duration
            goalText = value; goalTicks = parsed;
            // Text that does not parse leaves goalTicks at 0 and Enabled untouched, so the
            // progress display is hidden.
            if (goalTicks > 0) { state = "Gotowa"; Enabled = true; }
            Notify("GoalText"); NotifyGoal();
        }
    }

    private static long ParseGoalTicks(string value)
    {
        // Commas become dots, so "1,5" and "1.5" both give 1.5 hours, which is 54,000,000,000
        // ticks. Unparsable, non-positive or too large values give 0, meaning no goal. The upper
        // bound keeps hours times ticks per hour within a long.
        decimal hours;
        // Dot remains accepted as the culture-independent software notation.
        if (!decimal.TryParse(value.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out hours) || hours <= 0 || hours > 256204778.80152155019444444444m)
            return 0;
        // Ceiling rounds a fractional tick count up, so a tiny positive goal never becomes 0.
        return (long)decimal.Ceiling(hours * TimeSpan.TicksPerHour);
    }

    public void RestoreGoal(string value, long elapsedTicks = 0)
    {
        if (runTime.IsRunning) return;
        goalText = value ?? "";
        goalTicks = ParseGoalTicks(goalText);
        // Restored progress is clamped to between 0 and the goal. For example, 3 elapsed hours
        // against a 2-hour goal restores as 2 hours, which counts as reached.
        savedRunTicks = Math.Min(goalTicks, Math.Max(0, elapsedTicks));
        Notify("GoalText"); NotifyGoal();
    }

    public double? GoalHours { get { return goalTicks > 0 ? (double?)TimeSpan.FromTicks(goalTicks).TotalHours : null; } }
    /// <summary>
    /// The stopwatch's share is capped at what is still owed, so the total never exceeds goalTicks
    /// and RemainingGoalTicks never goes negative.
    /// </summary>
    public long EarnedGoalTicks { get { return savedRunTicks + Math.Min(goalTicks - savedRunTicks, runTime.Elapsed.Ticks); } }
    public long RemainingGoalTicks { get { return goalTicks - EarnedGoalTicks; } }
    public bool GoalReached { get { return goalTicks > 0 && EarnedGoalTicks >= goalTicks; } }
    public double GoalProgress { get { return goalTicks > 0 ? 100.0 * EarnedGoalTicks / goalTicks : 0; } }
    /// <summary>
    /// Shows at most 99% until the goal is actually reached, so 99.7% reads "99%" rather than a
    /// premature "100%".
    /// </summary>
    public string GoalPercent { get { return (GoalReached ? 100d : Math.Min(99d, Math.Floor(GoalProgress))).ToString("0") + "%"; } }
    public bool ShowGoalProgress { get { return goalTicks > 0; } }

    public string GoalRemaining
    {
        get
        {
            // Rounds partial seconds up: 1.2 s left displays as "2 s", and exactly 60 s displays
            // as "1 min 00 s".
            long seconds = RemainingGoalTicks / TimeSpan.TicksPerSecond + (RemainingGoalTicks % TimeSpan.TicksPerSecond == 0 ? 0 : 1);
            long h = seconds / 3600, m = seconds / 60 % 60, s = seconds % 60;
            if (h > 0) return h + " godz. " + m.ToString("00") + " min";
            if (seconds >= 60) return m + " min " + s.ToString("00") + " s";
            return seconds + " s";
        }
    }

    public string GoalHint
    {
        get { return "Pozostało " + GoalRemaining + " do ukończenia tego zadania. Licznik działa podczas aktywnej sesji tej gry."; }
    }

    public string SteamHours { get { return SteamPlaytime.Format(steamMinutes); } }
    public string HoursHint
    {
        get { return steamMinutes.HasValue ? "Łączny czas zapisany przez klienta Steam." : "Steam nie zapisał jeszcze czasu tej gry dla aktywnego konta."; }
    }

    public void SetPlaytime(long? minutes)
    {
        if (steamMinutes == minutes) return;
        steamMinutes = minutes;
        Notify("SteamHours"); Notify("HoursHint");
    }

    /// <summary>
    /// State becomes "Naliczanie" even when no goal exists and the stopwatch stays stopped.
    /// </summary>
    public void BeginRun() { if (goalTicks > 0 && !GoalReached && !runTime.IsRunning) runTime.Start(); State = "Naliczanie"; }
    /// <summary>
    /// Stop, capture, then reset. Without the reset, the next run would count this run's elapsed
    /// time a second time on top of savedRunTicks.
    /// </summary>
    public void EndRun() { runTime.Stop(); savedRunTicks = EarnedGoalTicks; runTime.Reset(); NotifyGoal(); }
    public void TickProgress() { if (runTime.IsRunning) NotifyGoal(); }
    private void NotifyGoal()
    {
        Notify("GoalProgress"); Notify("GoalPercent"); Notify("GoalRemaining"); Notify("GoalHint");
        Notify("ShowGoalProgress"); Notify("State");
    }

    public bool Editable { get { return editable; } set { editable = value; Notify("Editable"); } }

    public bool Enabled
    {
        get { return enabled; }
        set
        {
            if (enabled == value) return;
            enabled = value;
            // An active "Naliczanie" state survives toggling Enabled, while other states fall back
            // to a derived value.
            if (state != "Naliczanie") state = "Gotowa";
            Notify("Enabled"); Notify("State"); Notify("ShowGoalProgress");
        }
    }

    public string State
    {
        get
        {
            // Goal progress is derived from configured status and accrued playtime.
            if (state != "Gotowa" && state != "W kolejce" && state != "Cel osiągnięty") return state;
            // These three states are recomputed from GoalReached and enabled. Any other stored
            // text is returned unchanged.
            return GoalReached ? "Cel osiągnięty" : enabled ? "W kolejce" : "Gotowa";
        }
        set { state = value; Notify("State"); Notify("ShowGoalProgress"); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void Notify(string property)
    {
        // Copying the handler first means an unsubscribe between the null check and the call
        // cannot cause a null invocation.
        var changed = PropertyChanged;
        if (changed != null) changed(this, new PropertyChangedEventArgs(property));
    }

    /// <summary>
    /// Hours come from TotalHours, so 27 hours shows as "27:05:09" instead of wrapping at a day.
    /// </summary>
    public static string Clock(TimeSpan time) { return ((int)time.TotalHours).ToString("00") + time.ToString(@"\:mm\:ss"); }
}
