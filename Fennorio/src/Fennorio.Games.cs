/*
 * Connects the game library's popup menus, farm start and stop, cover artwork, playtime refresh
 * and the add-game dialog to the main Fennorio window. OpenGameOptions puts the clicked Game into
 * gamePopup.DataContext, and the other GameMenu item handlers read it back from there, so they
 * rely on it having run first. LoadCover tries a local cached file, then a Steam cover, then a
 * store download that it caches again, limited by artworkLimit and deduplicated through
 * pendingCovers. Async methods check the shared closing flag so that late results are dropped
 * during shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;

public partial class Fennorio {
    private sealed partial class GameMenu {
        /// <summary>
        /// Receives clicks bubbling up from library buttons. It acts only for a button tagged
        /// "GameOptions" whose DataContext is a Game: it closes the library popup, then anchors the
        /// game popup to that button.
        /// </summary>
        public void OpenGameOptions(object s, RoutedEventArgs e) {
            Button button = e.OriginalSource as Button;
            if (button == null || !Equals(button.Tag, "GameOptions")) return;
            Game game = button.DataContext as Game;
            if (game == null) return;
            libraryPopup.IsOpen = false;
            gamePopup.DataContext = game;
            gamePopup.PlacementTarget = button;
            // The caption follows the current Enabled state, and the toggle is disabled for games
            // that are not Editable.
            owner.fennorio.Find<Button>("ToggleGame").Content = game.Enabled ? "Odznacz grę" : "Zaznacz grę";
            owner.fennorio.Find<Button>("ToggleGame").IsEnabled = game.Editable;
            // Removal is blocked while busy, and in cloud mode also while the cloud farm is
            // running.
            owner.fennorio.Find<Button>("RemoveGame").IsEnabled = !owner.fennorio.busy && (!owner.fennorio.CloudMode || !owner.fennorio.cloudRunning);
            owner.fennorio.Find<Button>("ClearGoal").IsEnabled = game.Editable && !string.IsNullOrWhiteSpace(game.GoalText);
            gamePopup.IsOpen = true;
            (game.Editable ? owner.fennorio.Find<Button>("ToggleGame") : owner.fennorio.Find<Button>("CopyGameId")).Focus();
            e.Handled = true;
        }

        public void ToggleGame(object s, RoutedEventArgs e) {
            Game game = (Game)gamePopup.DataContext;
            gamePopup.IsOpen = false;
            // The popup closes either way, but a non-editable game keeps its state.
            if (game.Editable) game.Enabled = !game.Enabled;
        }

        public void RemoveGame(object s, RoutedEventArgs e) {
            Game game = (Game)gamePopup.DataContext;
            gamePopup.IsOpen = false;
            owner.fennorio.RemoveFromFarm(game);
        }

        public void ClearGoal(object s, RoutedEventArgs e) {
            Game game = (Game)gamePopup.DataContext;
            gamePopup.IsOpen = false;
            if (game.Editable) {
                // An emptied goal is saved at once through SaveGoals rather than waiting for a
                // later save.
                game.GoalText = "";
                owner.fennorio.SaveGoals();
            }
        }

        public void CopyGameId(object s, RoutedEventArgs e) {
            Game game = (Game)gamePopup.DataContext;
            gamePopup.IsOpen = false;
            try {
                Clipboard.SetText(game.Id.ToString());
                owner.fennorio.Notice("Skopiowano ID gry.", true);
            } catch (ExternalException) {
                owner.fennorio.Notice("Schowek jest zajęty. Spróbuj ponownie.", true);
            }
        }

        public void ToggleSettings(object s, RoutedEventArgs e) {
            settingsPopup.IsOpen = !settingsPopup.IsOpen;
        }

        public async void ReloadLibrary(object s, RoutedEventArgs e) {
            libraryPopup.IsOpen = false;
            if (owner.fennorio.CloudMode) {
                await owner.fennorio.RefreshCloud();
            } else {
                // Goals are saved before LoadLibrary rebuilds the list.
                owner.fennorio.SaveGoals();
                owner.fennorio.LoadLibrary();
            }
        }
    }

    private sealed partial class GameMenu {
        public Popup libraryPopup, gamePopup, settingsPopup;
        public Owner owner;

        public sealed class Owner {
            public Fennorio fennorio;
        }
    }

    private sealed class PopupEscape {
        public Popup popup;

        /// <summary>
        /// Escape closes the popup and moves focus back to its PlacementTarget, so keyboard users
        /// land on the button that opened it.
        /// </summary>
        public void CloseOnEscape(object s, KeyEventArgs e) {
            if (e.Key != Key.Escape) return;
            popup.IsOpen = false;
            if (popup.PlacementTarget != null) popup.PlacementTarget.Focus();
            e.Handled = true;
        }
    }

    private async void ToggleFarm(object s, RoutedEventArgs e) {
        if (CloudMode) {
            await SetCloudRunning();
            return;
        }
        // Any active games mean a farm is running, so the button pauses it instead of starting a
        // new one.
        if (active.Count > 0) {
            Pause(false);
            return;
        }
        // Index 0 means no limit. Indices 1 to 3 map to 1, 4 or 8 hours added to the session's
        // elapsed time. For example, index 2 with 0:30 elapsed gives a limit of 4:30.
        durationLimit = Find<ComboBox>("Duration").SelectedIndex != 0
            ? session.Elapsed.Add(TimeSpan.FromHours(new[] { 0, 1, 4, 8 }[Find<ComboBox>("Duration").SelectedIndex]))
            : default(TimeSpan?);
        await StartSession();
    }

    private sealed class HistoryDay {
        public DateTime now;
        public Fennorio owner;

        public long TicksOn(int i) {
            // The offset i - 6 makes index 6 today and index 0 six days earlier, so i = 4 reads
            // two days ago.
            return owner.history.TicksOn(now.Date.AddDays(i - 6));
        }
    }

    private sealed class HistoryPlot {
        public double peak;

        public Point ToPoint(long ticks, int index) {
            // x advances 12.5 per index. y maps 0 ticks to 34 and peak ticks to 4, so busier days
            // plot higher; half the peak lands at 19.
            return new Point(index * 12.5, 34d - 30L * ticks / peak);
        }
    }

    private sealed class GameMatch {
        public Game game;

        public bool Matches(Game g) {
            return g.Id == game.Id;
        }

        public bool MatchesEntry(Game g) {
            return g.Id == game.Id;
        }
    }

    private sealed class GameIdMatch {
        public uint id;

        public bool Matches(Game g) {
            return g.Id == id;
        }
    }

    private async void LoadCover(Game game) {
        // HashSet.Add returns false when a load for this game is already pending, so duplicate
        // requests return without touching the semaphore.
        if (game.Image != null || !pendingCovers.Add(game)) return;
        // artworkLimit caps concurrent cover loads. It is released in the outer finally together
        // with the pendingCovers entry.
        await artworkLimit.WaitAsync();
        try {
            try {
                if (closing) return;
                string folder = Path.Combine(data, "artwork");
                string cached = Path.Combine(folder, game.Id + ".jpg");
                string steamCover = FindSteamCover(game.Id);
                // The cached file is tried before the Steam cover. A file that fails to decode
                // falls through to the next candidate, and the first success ends the method.
                foreach (string candidate in new[] { cached, steamCover }) {
                    if (!File.Exists(candidate)) continue;
                    try {
                        BitmapSource image = await Task.Run(() => DecodeArtwork(File.ReadAllBytes(candidate)));
                        if (!closing) game.Image = image;
                        return;
                    } catch {
                    }
                }
                // The store details JSON is passed to ArtworkUrl; a null URL ends the load quietly
                // without an image.
                string details = await artworkClient.GetStringAsync("https://store.steampowered.com/api/appdetails?appids=" + game.Id + "&filters=basic");
                string url = ArtworkUrl(details, game.Id);
                if (url == null) return;
                byte[] bytes = await artworkClient.GetByteArrayAsync(url);
                BitmapSource downloaded = await Task.Run(() => DecodeArtwork(bytes));
                if (closing) return;
                game.Image = downloaded;
                try {
                    Directory.CreateDirectory(folder);
                    // The bytes go to a uniquely named temp file and are then moved or replaced
                    // into place, so the cached file is never left half written. The finally
                    // removes the temp file if it is still there.
                    string temp = cached + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try {
                        File.WriteAllBytes(temp, bytes);
                        if (File.Exists(cached)) File.Replace(temp, cached, null);
                        else File.Move(temp, cached);
                    } finally {
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                } catch {
                }
            } catch {
            }
        } finally {
            artworkLimit.Release();
            pendingCovers.Remove(game);
        }
    }

    private async void RefreshPlaytime() {
        // playtimeBusy prevents overlapping reads.
        if (playtimeBusy || closing) return;
        playtimeBusy = true;
        try {
            try {
                // The read runs off the UI thread and yields minutes keyed by app id.
                Dictionary<uint, long> minutes = await Task.Run(() => SteamPlaytime.ReadActive());
                if (closing) return;
                foreach (Game game in games) {
                    long value;
                    // Games missing from the read fall back to CatalogMinutes.
                    game.SetPlaytime(minutes.TryGetValue(game.Id, out value) ? value : CatalogMinutes(game.Id));
                }
            } catch {
                // If the read fails, every game falls back to catalog minutes.
                if (!closing) {
                    foreach (Game game in games) game.SetPlaytime(CatalogMinutes(game.Id));
                }
            }
        } finally {
            playtimeBusy = false;
            // The next read is scheduled 30 seconds after this one finishes, whether it succeeded
            // or not.
            nextPlaytimeRead = DateTime.UtcNow.AddSeconds(30);
        }
    }

    private sealed class AddGameDialog {
        public Window dialog;
        public TextBox id;
        public TextBox name;
        public Fennorio owner;

        public void Confirm(object s, RoutedEventArgs e) {
            string text = id.Text.Trim();
            // Accepts either a bare id or a store link. For example, ".../app/730/..." reduces to
            // "730".
            Match match = Regex.Match(text, "store\\.steampowered\\.com/app/(\\d+)");
            if (match.Success) text = match.Groups[1].Value;
            uint appId;
            // Non-numeric input and zero are rejected, and the dialog stays open.
            if (!uint.TryParse(text, out appId) || appId == 0u) {
                MessageBox.Show(dialog, "Wpisz ID gry lub link do jej strony w sklepie Steam.");
                return;
            }
            Game existing = owner.games.FirstOrDefault(g => g.Id == appId);
            if (existing != null) {
                // A game already in the list is re-enabled rather than added twice.
                existing.Enabled = true;
            } else {
                // The catalog entry is reused when one exists. Otherwise a new Game is named from
                // the typed text, or "Steam " plus the id when the name is blank.
                Game entry = owner.catalogGames.FirstOrDefault(g => g.Id == appId);
                if (entry == null) {
                    entry = new Game { Id = appId, Name = string.IsNullOrWhiteSpace(name.Text) ? "Steam " + appId : name.Text.Trim() };
                }
                owner.AddToFarm(entry);
            }
            dialog.Close();
            owner.Update();
            // Refreshing playtime gives the newly added game its minutes, though the call returns
            // at once if a read is already running.
            owner.RefreshPlaytime();
        }
    }
}
