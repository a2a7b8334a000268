/*
 * Starts a local idle session by launching one engine process per selected game, and keeps only
 * the processes that report they are ready. It also holds self-test handlers that drive the UI by
 * raising click events and then render the window to a PNG. StartSession checks the license, cloud
 * state, Steam and goals before anything launches. It then sets busy and increments the shared
 * generation counter, so a later call or closing can abandon the launch loop between awaits. The
 * LaunchChecks handlers store a nonzero checkResult on failure and close the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public partial class Fennorio
{
    private async Task StartSession()
    {
        if (!LicenseValid)
        {
            Notice("Aktywuj licencję FennoRio Pro.", true);
            return;
        }
        if (cloudRunning)
        {
            Notice("Zatrzymaj farmę VPS przed rozpoczęciem lokalnej sesji.", true);
            return;
        }
        // Returns without a notice while a launch is in progress or processes are running, so two
        // sessions never fill the active map at once.
        if (busy || active.Count > 0) return;
        if (!SteamReady)
        {
            Notice("Uruchom klienta Steam i zaloguj się na swoje konto.", true);
            return;
        }
        // A blank goal means no goal, but non-blank text that yields no GoalHours blocks the
        // start.
        if (games.Any(g => g.Enabled && !string.IsNullOrWhiteSpace(g.GoalText) && !g.GoalHours.HasValue))
        {
            Notice("Cel godzinowy musi być dodatnią liczbą albo pustym polem.", true);
            return;
        }
        SaveGoals();
        // Games that have reached their goal are left out of the launch, although the loop below
        // still marks them as reached.
        var selected = this.games.Where(g => g.Enabled && !g.GoalReached).ToList();
        if (selected.Count == 0)
        {
            Notice(this.games.Any(g => g.Enabled) ? "Cele zaznaczonych gier są ukończone. Aby zacząć kolejny cel, wyczyść pole i wpisz liczbę godzin do nabicia." : "Zaznacz grę do nabijania.", true);
            return;
        }
        if (selected.Count > 32)
        {
            Notice("Zaznacz maksymalnie 32 gry w jednej sesji.", true);
            return;
        }
        foreach (Game game in this.games.Where(g => g.Enabled)) game.State = game.GoalReached ? "Cel osiągnięty" : "W kolejce";
        busy = true;
        // The local copy is compared with the field after each await, so a newer call or a stop
        // invalidates this loop.
        int generation = ++this.generation;
        Update();
        List<string> failures = new List<string>();
        // Stays true until the first engine reports ready, so the session offset is captured once
        // per call.
        bool started = true;
        try
        {
            foreach (Game game in selected)
            {
                if (closing || generation != this.generation) break;
                // The engine gets the app id as its only argument and runs windowless, with its
                // streams redirected so its first output line can be read.
                Process process = new Process { StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine", "fennorio-idle.exe"), game.Id.ToString()) { WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine"), UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
                bool launched = false;
                try
                {
                    process.Start();
                    Task<string> task = process.StandardOutput.ReadLineAsync();
                    // Waits at most 10 seconds for the first line of output; on timeout the status
                    // stays empty and counts as a failure.
                    Task finished = await Task.WhenAny(task, Task.Delay(10000));
                    string status = finished == task ? await task : "";
                    // Breaking here still runs the finally, which stops this process because it
                    // was never marked launched.
                    if (closing || generation != this.generation) break;
                    // Only an exact READY from a live process counts as started; NOT_OWNED gets
                    // its own state, and any other status, including a timeout, counts as a Steam
                    // error.
                    if (status != "READY" || process.HasExited)
                    {
                        game.State = status == "NOT_OWNED" ? "Brak licencji" : "Błąd Steam"; failures.Add(game.Name); continue;
                    }
                    if (started)
                    {
                        // Records the stopwatch time from earlier runs, because the stopwatch is
                        // resumed rather than reset; after an earlier 5-minute run the offset is 5
                        // minutes.
                        currentSessionOffset = session.Elapsed;
                        sessionPaused = false;
                        started = false;
                    }
                    active.Add(game.Id, process);
                    game.BeginRun();
                    session.Start();
                    launched = true;
                }
                catch
                {
                    game.State = "Błąd"; failures.Add(game.Name);
                }
                finally { if (!launched) Stop(process); }
                Update();
            }
            // Reports only when this call is still the current generation, listing all failed
            // games in one notice.
            if (!closing && generation == this.generation) Notice(failures.Count == 0 ? "Naliczanie uruchomione. Zmiana czasu na profilu Steam może pojawić się z opóźnieniem." : "Nie uruchomiono: " + string.Join(", ", failures) + ". Sprawdź licencję gry i aktywne konto Steam.", true);
        }
        finally { busy = false; Update(); }
    }

    /// <summary>
    /// Waits two seconds so layout and bindings can settle, then renders the whole window at 96 DPI
    /// to a PNG in the base directory and closes the window. A null filename picks the default name
    /// from small.
    /// </summary>
    private async Task Preview(bool small, string filename)
    {
        await Task.Delay(2000);
        window.UpdateLayout();
        // The casts truncate fractional window sizes to whole pixels.
        var rendered = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rendered));
        using (FileStream output = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename ?? (small ? "preview-small.png" : "preview.png")))) encoder.Save(output);
        window.Close();
    }

    private sealed partial class LaunchChecks
    {
        public Fennorio ui;
        /// <summary>
        /// Left at its initial value on success; each test stores its own nonzero code on failure.
        /// </summary>
        public int checkResult;
        public bool small;

        /// <summary>
        /// Opens the library and waits up to 18 seconds (180 polls of 100 ms) for the catalog. It
        /// adds the first catalog game not already owned and confirms the dashboard allows a start
        /// with no engines running. It then saves a library preview. Any failure stores 29 and
        /// closes the window.
        /// </summary>
        public async void CatalogTest(object sender, RoutedEventArgs e)
        {
            try
            {
                ui.Find<Button>("NavLibrary").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                for (int wait = 0; wait < 180 && ui.catalogLoading; wait++) await Task.Delay(100);
                if (ui.catalogLoading || ui.catalogGames.Count == 0 || ui.Find<Canvas>("DashboardPage").IsVisible) throw new InvalidOperationException();
                Game chosen = ui.catalogGames.FirstOrDefault(g => !ui.games.Any(existing => existing.Id == g.Id));
                if (chosen == null) throw new InvalidOperationException();
                ui.Find<TextBox>("CatalogSearch").Text = chosen.Id.ToString();
                ui.window.UpdateLayout();
                // Gives the shelves time to rebuild for the new search before looking for the add
                // button.
                await Task.Delay(150);
                var shelves = ui.Find<ListBox>("CatalogShelves");
                // The button is matched by its Tag and by being bound to the chosen game, so a
                // button from another shelf item cannot be clicked by mistake.
                var add = FindDescendant<Button>(shelves, control => Equals(control.Tag, "CatalogAdd") && control.DataContext == chosen);
                if (add == null) throw new InvalidOperationException();
                add.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (!chosen.Enabled || !ui.games.Contains(chosen)) throw new InvalidOperationException();
                ui.Find<Button>("NavDashboard").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (!ui.Find<Canvas>("DashboardPage").IsVisible || !ui.Find<Button>("Start").IsEnabled || ui.active.Count != 0) throw new InvalidOperationException();
                ui.Find<TextBox>("CatalogSearch").Clear();
                ui.Find<Button>("NavLibrary").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await ui.Preview(false, "preview-library.png");
            }
            catch
            {
                checkResult = 29;
                ui.window.Close();
            }
        }

        /// <summary>
        /// Waits up to five seconds for playtime loading, then sets a goal of 200 on a fixed game
        /// id, or on the first game, and renders the default preview.
        /// </summary>
        public async void PreviewGoal(object sender, RoutedEventArgs e)
        {
            for (int wait = 0; wait < 50 && ui.playtimeBusy; wait++) await Task.Delay(100);
            Game game = ui.games.FirstOrDefault(g => g.Id == 4262460u) ?? ui.games.FirstOrDefault();
            if (game != null) game.GoalText = "200";
            await ui.Preview(false, null);
        }

        /// <summary>
        /// Inserts a fixture game and checks search, filters, selection state, the library menu and
        /// the header checkbox against it. Any failure stores 20, and the window closes either way.
        /// </summary>
        public void UiTest(object sender, RoutedEventArgs e)
        {
            try
            {
                ui.Insert(new Game { Id = 123456789u, Name = "Fennorio test fixture" });
                ui.Find<TextBox>("Search").Text = "Fennorio test fixture";
                // Captured as a list so that visible[0] keeps pointing at the fixture after the
                // filters change the view.
                List<Game> visible = CollectionViewSource.GetDefaultView(ui.games).Cast<Game>().ToList();
                if (visible.Count != 1) throw new InvalidOperationException("Search");
                ui.Find<ComboBox>("Filter").SelectedIndex = 2;
                if (CollectionViewSource.GetDefaultView(ui.games).Cast<Game>().Any()) throw new InvalidOperationException("Active filter");
                ui.Find<ComboBox>("Filter").SelectedIndex = 0;
                visible[0].Enabled = true;
                if (!ui.Find<Button>("Start").IsEnabled) throw new InvalidOperationException("Selection");
                visible[0].Enabled = false;
                if (visible[0].State != "Gotowa") throw new InvalidOperationException("Idle state");
                ui.Find<Button>("LibraryTools").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (!ui.Find<Popup>("LibraryPopup").IsOpen) throw new InvalidOperationException("Library menu");
                int enabledBefore = ui.games.Count(g => g.Enabled);
                ui.Find<Button>("SelectAll").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // SelectAll must close the popup and enable exactly one more game, the fixture,
                // even though the search is still applied.
                if (ui.Find<Popup>("LibraryPopup").IsOpen || !visible[0].Enabled || visible[0].State != "W kolejce" || ui.games.Count(g => g.Enabled) != enabledBefore + 1) throw new InvalidOperationException("Menu selection outside filter");
                ui.Find<TextBox>("Search").Text = "";
                // With some games unselected, the header checkbox must be indeterminate, so
                // IsChecked is expected to be null.
                if (ui.games.Any(g => !g.Enabled) && ui.Find<CheckBox>("SelectVisible").IsChecked.HasValue) throw new InvalidOperationException("Mixed header");
                ui.Find<TextBox>("Search").Text = "Fennorio test fixture";
                ui.Find<ComboBox>("Filter").SelectedIndex = 1;
                ui.Find<CheckBox>("SelectVisible").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Clicking the header under filter 1 must deselect the fixture, empty the view and
                // show the empty-state panel.
                if (visible[0].Enabled || CollectionViewSource.GetDefaultView(ui.games).Cast<Game>().Any() || ui.Find<StackPanel>("Empty").Visibility != Visibility.Visible) throw new InvalidOperationException("Selection filter stale");
                ui.Find<ComboBox>("Filter").SelectedIndex = 0;
                ui.Find<TextBox>("Search").Text = "";
                if (ui.active.Count != 0) throw new InvalidOperationException("Unexpected engine");
            }
            catch
            {
                checkResult = 20;
            }
            ui.window.Close();
        }
    }
}
