using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

public partial class Fennorio
{
    private sealed partial class LaunchChecks
    {
    /// <summary>
    /// Compares the Steam hours shown for each game with the hours read from
    /// the active Steam account.
    /// </summary>
    public async void PlaytimeTest(object s, RoutedEventArgs e)
    {
        // Waits at most 30 × 100 ms = 3 s for a running playtime read to finish, then reads
        // regardless.
        for (int wait = 0; wait < 30 && ui.playtimeBusy; wait++) await Task.Delay(100);
        var hours = SteamPlaytime.ReadActive();
        // Code 22 marks an empty read, but any mismatch found below overwrites it with 23.
        if (hours.Count == 0) checkResult = 22;
        foreach (var game in ui.games)
        {
            long minutes;
            // A game missing from the read is compared against the formatted null value.
            var expected = SteamPlaytime.Format(hours.TryGetValue(game.Id, out minutes) ? (long?)minutes : null);
            if (game.SteamHours != expected) checkResult = 23;
        }

        await ui.Preview(false, null);
    }

    /// <summary>
    /// Waits for the artwork of three specific games to load.
    /// </summary>
    public async void ArtworkTest(object s, RoutedEventArgs e)
    {
        var picked = ui.games.Where(g => g.Id == 4262460 || g.Id == 431960 || g.Id == 1551360).ToList();
        // Polls up to 40 × 500 ms = 20 s for the three images.
        for (int wait = 0; wait < 40 && picked.Any(g => g.Image == null); wait++) await Task.Delay(500);
        // Also fails when fewer than three of these ids are in the list, since no image can load
        // for them.
        if (picked.Count != 3 || picked.Any(g => g.Image == null)) checkResult = 21;

        await ui.Preview(false, null);
    }

    public async void Preview(object s, RoutedEventArgs e) => await ui.Preview(small, null);
    }
}
