/*
 * Builds Discord Rich Presence text from session figures and publishes it through a DiscordRPC
 * client. Compose picks the details line from the game count and the state line from a fixed order
 * of cases. Update appends the chosen session length, skips text that has not changed, and waits
 * at least four seconds after each publish before sending again. UpdateSetting stores that length
 * and clears the wait, and Dispose clears the presence before closing the client.
 */
using System;
using System.Diagnostics;

// ===================================================================== Discord presence
sealed class DiscordStatus : IDisposable {
    private const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
    private readonly DiscordRPC.DiscordRpcClient client;
    private readonly Stopwatch sinceUpdate = new Stopwatch();
    private string publishedDetails, publishedState;
    private string sessionSetting;

    public DiscordStatus() {
        client = new DiscordRPC.DiscordRpcClient(ApplicationId);
        client.ShutdownOnly = true;
        client.Initialize();
    }

    private static string Details(int count) {
        if (count == 0) return "Brak aktywnych gier";
        if (count == 1) return "Nabijam 1 grę";
        int last = count % 10, tens = count % 100;
        // Polish-style plural: counts ending in 2 to 4 take "gry" except 12 to 14. For example, 22
        // gives last 2 and tens 22, so "Nabijam 22 gry", while 13 or 25 give "gier".
        bool plural = last >= 2 && last <= 4 && (tens < 12 || tens > 14);
        return "Nabijam " + count + (plural ? " gry" : " gier");
    }

    private static string SessionTime(TimeSpan elapsed) {
        // Integer division truncates, so 59 seconds counts as 0 minutes and shows "< 1 min".
        long minutes = elapsed.Ticks / TimeSpan.TicksPerMinute;
        return minutes == 0 ? "< 1 min" : FormatMinutes(minutes);
    }

    private static string FormatMinutes(long minutes) {
        // For example, 135 minutes gives "2 godz. 15 min".
        return minutes < 60 ? minutes + " min" : (minutes / 60) + " godz. " + (minutes % 60) + " min";
    }

    internal static DiscordRPC.RichPresence Compose(int count, Game nextGoal, TimeSpan elapsed, bool paused, bool starting, bool inLibrary) {
        string state;
        // Cases are checked in order: a goal when games run and one is given, then session time,
        // starting, paused, finished (elapsed above zero), and finally idle.
        if (count > 0 && nextGoal != null) {
            long ticks = nextGoal.RemainingGoalTicks, minutes = ticks / TimeSpan.TicksPerMinute;
            // Remaining goal time rounds up to a whole minute, so 90 seconds is 1 minute plus a
            // remainder and shows "2 min". Anything under one minute shows "< 1 min".
            string time = minutes == 0 ? "< 1 min" : FormatMinutes(minutes + (ticks % TimeSpan.TicksPerMinute == 0 ? 0 : 1));
            state = (count == 1 ? "Cel " : "Najbliższy cel ") + nextGoal.GoalPercent + " · zostało " + time;
        }
        else if (count > 0) state = "Czas sesji · " + SessionTime(elapsed);
        else if (starting) state = "Uruchamianie sesji";
        else if (paused) state = "Sesja wstrzymana · " + SessionTime(elapsed);
        else if (elapsed > TimeSpan.Zero) state = "Sesja zakończona · " + SessionTime(elapsed);
        else state = inLibrary ? "Przeglądam bibliotekę Steam" : "Gotowość do sesji";
        return new DiscordRPC.RichPresence {
            Details = Details(count),
            State = state
        };
    }

    public void Update(int count, Game nextGoal, TimeSpan elapsed, bool paused, bool starting, bool inLibrary) {
        // Calls within 4000 ms of the last publish are dropped even when the text changed. The
        // stopwatch first runs after the first publish, so the first call always passes.
        if (sinceUpdate.IsRunning && sinceUpdate.ElapsedMilliseconds < 4000) return;
        DiscordRPC.RichPresence presence = Compose(count, nextGoal, elapsed, paused, starting, inLibrary);
        if (sessionSetting != null) presence.Details += " · " + sessionSetting;
        // The comparison includes the appended setting, so identical text is not resent and does
        // not restart the wait.
        if (presence.Details == publishedDetails && presence.State == publishedState) return;
        client.SetPresence(presence);
        publishedDetails = presence.Details;
        publishedState = presence.State;
        sinceUpdate.Restart();
    }

    // Keeps the chosen session length for the presence; the next Update publishes at once.
    public void UpdateSetting(System.Windows.Controls.ComboBoxItem item) {
        sessionSetting = item == null ? null : Convert.ToString(item.Content);
        // Reset stops the stopwatch, so IsRunning is false and the next Update passes the wait.
        sinceUpdate.Reset();
    }

    public void Dispose() {
        // The finally block disposes the client even if clearing the presence throws.
        try { client.SetPresence(null); }
        finally { client.Dispose(); }
    }
}
