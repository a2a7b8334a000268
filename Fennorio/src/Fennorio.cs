/*
 * Builds the main WPF window from a XAML file at runtime, wires its controls to handlers, and
 * keeps the screen in step with the farming state. The constructor loads the window and images,
 * binds the games collection through a filtered default view, and attaches handlers that branch on
 * CloudMode between cloud calls and local edits. It also starts a one-second ticker and hooks
 * Loaded and Closing. Update is the central refresher: it reads busy, active and games and
 * recomputes labels, counters, enabled states and the tri-state selection box. Local editing is
 * allowed only while not busy and with no active sessions, and the local selection is saved to
 * selection.txt through a temp file that then replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using Microsoft.Win32;

public partial class Fennorio
{
    /// <summary>
    /// Every control is reached by name through Find on this parsed window, so a renamed XAML
    /// element makes Find return null and helpers such as Text throw.
    /// </summary>
    readonly Window window;
    DiscordStatus discordStatus;
    readonly bool diagnosticMode;
    readonly ObservableCollection<Game> games = new ObservableCollection<Game>();
    /// <summary>
    /// Running processes keyed by game id; its Count decides whether editing is locked, what the
    /// Start button says and which games filter index 2 shows locally.
    /// </summary>
    readonly Dictionary<uint, Process> active = new Dictionary<uint, Process>();
    readonly Stopwatch session = new Stopwatch();
    /// <summary>
    /// Subtracted from session.Elapsed in Update to get the time passed to the Discord status.
    /// </summary>
    TimeSpan currentSessionOffset;
    bool sessionPaused;
    readonly HttpClient artworkClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Lets at most three holders through at once.
    /// </summary>
    readonly SemaphoreSlim artworkLimit = new SemaphoreSlim(3);
    readonly DispatcherTimer ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fennorio");
    readonly SessionHistory history;
    DateTime nextHistorySave;
    DateTime nextGoalSave;
    DateTime chartDay;
    long chartMinute = -1;
    bool busy, closing;
    int generation;
    bool playtimeBusy, selectingGames;
    /// <summary>
    /// Holds the active ids the view was last filtered with, so Update refreshes the "active"
    /// filter only when that set changes rather than on every tick.
    /// </summary>
    readonly HashSet<uint> filteredActiveIds = new HashSet<uint>();
    DateTime nextPlaytimeRead;
    System.Windows.Forms.NotifyIcon trayIcon;
    TimeSpan? durationLimit;
    readonly List<string> logs = new List<string>();
    DateTime nextAccountRead;
    uint accountId;
    readonly List<Game> catalogGames = new List<Game>();
    Dictionary<uint, string> farmMembership;
    readonly Dictionary<uint, long> catalogMinutes = new Dictionary<uint, long>();
    readonly HashSet<Game> pendingCovers = new HashSet<Game>();
    string steamCovers;
    bool catalogRequested, catalogLoading;
    uint requestedAccount;
    int catalogGeneration;
    string catalogStatus;
    LicenseApi cloudHttp;
    readonly DispatcherTimer cloudTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
    readonly List<Game> localDashboard = new List<Game>();
    readonly List<Game> cloudDashboard = new List<Game>();
    readonly HashSet<uint> cloudActive = new HashSet<uint>();
    Dictionary<string, object> cloudSnapshot;
    bool cloudRequestPending, cloudFresh, cloudRunning, cloudConnected, cloudBlocked, cloudInitialized, displayingCloud;
    Window cloudLoginWindow;
    Image cloudQrImage;
    TextBlock cloudLoginStatus;
    string cloudFailure = "Łączenie z VPS…";
    string displayedQr;
    LicenseApi licenseApi;
    readonly DispatcherTimer licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
    readonly Stopwatch licenseClock = new Stopwatch();
    string licenseDevice;
    string licenseToken = "";
    double licenseExpires;
    double licenseServerNow;
    bool licenseVerified, licensePending, licenseChecking, licenseRenewing;
    FrameworkElement licensedContent;
    Grid licenseOverlay;
    TextBlock licenseMessage;
    TextBox licenseInput;
    Button licenseActivate;
    Button licenseBack;

    /// <summary>
    /// The `as` cast makes this return null both for a missing name and for an element of another
    /// type.
    /// </summary>
    T Find<T>(string id) where T : class { return window.FindName(id) as T; }
    void Text(string id, string value) { Find<TextBlock>(id).Text = value; }
    /// <summary>
    /// The footer is blanked when showInFooter is false, but the tooltip and the log always get the
    /// full text. The log keeps at most 200 timestamped entries, so the 201st message drops the
    /// oldest one.
    /// </summary>
    void Notice(string value, bool showInFooter = true)
    {
        Text("Notice", showInFooter ? value : "");
        Find<TextBlock>("Notice").ToolTip = value;
        logs.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + value);
        if (logs.Count > 200) logs.RemoveAt(0);
    }
    /// <summary>
    /// True when at least one process named "steam" exists. Each Process object from the lookup is
    /// disposed so its handle is released right away.
    /// </summary>
    bool SteamReady
    {
        get
        {
            Process[] steams = Process.GetProcessesByName("steam");
            bool running = steams.Length > 0;
            foreach (Process steam in steams) steam.Dispose();
            return running;
        }
    }

    /// <summary>
    /// Passing null keeps the default data folder under LocalApplicationData and allows diagnostic
    /// mode.
    /// </summary>
    public Fennorio(bool diagnostics = false) : this(diagnostics, null) { }

    internal Fennorio(bool diagnostics, string dataDirectory)
    {
        // A custom directory replaces the field initializer's path; the readonly field may still
        // be assigned here.
        if (dataDirectory != null) data = Path.GetFullPath(dataDirectory);
        // Diagnostic mode is turned off whenever a custom data directory is given. In that mode
        // StoreSelectionAsync skips the disk and a failed first load ends the process.
        diagnosticMode = diagnostics && dataDirectory == null;
        // Sets TLS 1.2 for ServicePointManager, which applies to the whole process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        window = (Window)XamlReader.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "source", "Main.xaml")));
        history = new SessionHistory(data);
        var workArea = SystemParameters.WorkArea;
        // Shrinks the window to fit the work area and never enlarges it, using one factor so the
        // aspect ratio holds. Example: a 1200×800 window on a 1366×728 area gives min(1,
        // min(1.138, 0.91)) = 0.91, so the window becomes 1092×728.
        double scale = Math.Min(1, Math.Min(workArea.Width / window.Width, workArea.Height / window.Height));
        // Lowers the minimum size too, otherwise MinWidth or MinHeight could force the window back
        // past the work area.
        window.MinWidth = Math.Min(window.MinWidth, workArea.Width);
        window.MinHeight = Math.Min(window.MinHeight, workArea.Height);
        window.Width *= scale;
        window.Height *= scale;
        string marksDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "marks");
        // Each Mark*.png becomes a window resource keyed by its file name without extension, so
        // Mark1.png is stored under "Mark1". Freeze makes the bitmap immutable and usable from any
        // thread.
        foreach (string mark in Directory.GetFiles(marksDirectory, "Mark*.png"))
        {
            BitmapImage image = new BitmapImage(new Uri(mark));
            image.Freeze();
            window.Resources[Path.GetFileNameWithoutExtension(mark)] = image;
        }
        string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FennoRio-Violet.ico");
        window.Icon = BitmapFrame.Create(new Uri(iconPath));
        Find<Image>("HeroImage").Source = new BitmapImage(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "reference-background.png")));
        Find<ListBox>("Games").ItemsSource = games;
        Find<Button>("Close").Click += delegate { window.Close(); };
        Find<Button>("Minimize").Click += delegate { window.WindowState = WindowState.Minimized; };
        Find<Button>("Maximize").Click += delegate
        {
            // Caps the height at the work area before toggling, so a maximized window stops at the
            // work area's edge.
            window.MaxHeight = SystemParameters.WorkArea.Height;
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        };
        ICollectionView view = CollectionViewSource.GetDefaultView(games);
        // A game passes when the trimmed search text occurs in its name (case-insensitive) or in
        // its id, so "40" matches id 440. Filter 0 shows all, 1 only enabled games, and 2 only
        // running ones, read from cloudActive in cloud mode and from active otherwise.
        view.Filter = delegate(object value)
        {
            Game game = (Game)value;
            bool matches = game.Name.IndexOf(Find<TextBox>("Search").Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                game.Id.ToString().Contains(Find<TextBox>("Search").Text.Trim());
            int selectedFilter = Find<ComboBox>("Filter").SelectedIndex;
            return matches && (selectedFilter == 0 || selectedFilter == 1 && game.Enabled ||
                selectedFilter == 2 && (CloudMode ? cloudActive.Contains(game.Id) : active.ContainsKey(game.Id)));
        };
        // Update follows each refresh so counts, the empty caption and the select-visible box
        // match the new visible set.
        Find<ComboBox>("Filter").SelectionChanged += delegate { view.Refresh(); Update(); };
        Find<TextBox>("Search").TextChanged += delegate { view.Refresh(); Update(); };
        Popup libraryPopup = Find<Popup>("LibraryPopup");
        Popup gamePopup = Find<Popup>("GamePopup");
        Find<Button>("LibraryTools").Click += delegate { if (!CloudMode) libraryPopup.IsOpen = true; };
        Find<Button>("Add").Click += delegate { AddGames(); libraryPopup.IsOpen = false; };
        Find<Button>("Refresh").Click += async delegate { await RefreshGames(); if (games.Count > 0) Find<ListBox>("Games").SelectedIndex = 0; libraryPopup.IsOpen = false; };
        // In cloud mode a single entry keyed 0 is sent, with true when no game is enabled and
        // false otherwise. Locally the visible games are toggled and the selection saved.
        Find<Button>("SelectAll").Click += async delegate
        {
            if (CloudMode)
                await SetCloudFarmingAsync(new Dictionary<uint, bool> { { 0, !games.Any(g => g.Enabled) } }, false);
            else
            {
                ToggleVisibleGames();
                await StoreSelectionAsync();
            }
        };
        // Catches clicks bubbling up from the item templates and walks the visual tree to the
        // nearest ButtonBase; only a CheckBox reacts. Locally it selects that row and opens the
        // game popup. In cloud mode the call is queued at Background priority, so it runs after
        // the current click and higher-priority dispatcher work are done; its task is discarded.
        Find<ListBox>("Games").AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(delegate(object sender, RoutedEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            while (source != null && !(source is ButtonBase)) source = VisualTreeHelper.GetParent(source);
            if (source is CheckBox)
            {
                if (!CloudMode) { Find<ListBox>("Games").SelectedItem = ((CheckBox)source).DataContext; gamePopup.IsOpen = true; }
                else window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { _ = SetCloudFarmingAsync(null); }));
            }
        }));
        Find<Button>("ToggleGame").Click += async delegate
        {
            Game selected = Find<ListBox>("Games").SelectedItem as Game;
            if (CloudMode && selected != null) await SetCloudFarmingAsync(new Dictionary<uint, bool> { { selected.Id, !selected.Enabled } }, false);
            else if (!CloudMode && selected != null && selected.Editable) selected.Enabled = !selected.Enabled;
            gamePopup.IsOpen = false;
        };
        Find<Button>("RemoveGame").Click += async delegate
        {
            Game selected = Find<ListBox>("Games").SelectedItem as Game;
            if (CloudMode && selected != null) await RemoveCloudGameAsync(new[] { selected }, false);
            else if (!CloudMode) RemoveFromFarm(selected);
            gamePopup.IsOpen = false;
        };
        Find<Button>("ClearGoal").Click += delegate { ClearGoal(Find<ListBox>("Games").SelectedItem as Game); gamePopup.IsOpen = false; };
        Find<Button>("CopyGameId").Click += delegate { CopySelectedGameId(Find<ListBox>("Games").SelectedItem as Game); gamePopup.IsOpen = false; };
        // PreviewKeyDown on the popup content sees Escape before inner controls can handle it.
        foreach (Popup popup in new[] { libraryPopup, gamePopup })
            popup.Child.PreviewKeyDown += delegate(object sender, KeyEventArgs eventArgs) { if (eventArgs.Key == Key.Escape) popup.IsOpen = false; };
        // The cloud duration is saved first. Duration index 0 means no limit and indices 1 to 3
        // map to 1, 8 and 24 hours, so index 2 gives lengths[1], eight hours.
        Find<Button>("Start").Click += async delegate
        {
            await SaveCloudDurationAsync();
            int selected = Find<ComboBox>("Duration").SelectedIndex;
            if (selected == 0) durationLimit = null;
            else
            {
                TimeSpan[] lengths = { TimeSpan.FromHours(1), TimeSpan.FromHours(8), TimeSpan.FromHours(24) };
                durationLimit = lengths[selected - 1];
            }
            if (discordStatus != null) discordStatus.UpdateSetting(Find<ComboBox>("Duration").SelectedItem as ComboBoxItem);
            await ToggleSessionAsync();
        };
        Find<CheckBox>("SelectVisible").Click += async delegate { ToggleVisibleGames(); if (!CloudMode) await StoreSelectionAsync(); };
        InitializeCatalog();
        InitializeCloudDashboard();
        InitializeLicensing();
        Find<Button>("NavDashboard").Click += delegate { ShowCatalog(false); };
        Find<Button>("NavLibrary").Click += delegate { ShowCatalog(true); };
        Find<Button>("CopyAccount").Click += delegate
        {
            // Nothing is copied before an account id is known.
            if (accountId == 0) return;
            try
            {
                Clipboard.SetText(Find<TextBlock>("Account").Text);
                Notice("Skopiowano Steam ID.");
            }
            catch (ExternalException) { Notice("Schowek jest zajęty. Spróbuj ponownie."); }
        };
        Find<Button>("NavLogs").Click += delegate { ShowDetails("Logi sesji", string.Join(Environment.NewLine, logs)); };
        Popup settingsPopup = Find<Popup>("SettingsPopup");
        Find<Button>("NavSettings").Click += delegate { settingsPopup.IsOpen = true; };
        // The box shows whether the Run key has a "Fennorio" value; OpenSubKey may return null,
        // which `using` accepts and the check treats as not set.
        RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        using (run)
            Find<CheckBox>("Autostart").IsChecked = run != null && run.GetValue("Fennorio") != null;
        // Writes the executable path in quotes so a path with spaces starts correctly. Unchecking
        // deletes the value, and the false argument avoids an exception when it is absent. Any
        // failure unchecks the box and posts a notice.
        RoutedEventHandler toggleAutostart = delegate
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (Find<CheckBox>("Autostart").IsChecked == true)
                        key.SetValue("Fennorio", "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                    else
                        key.DeleteValue("Fennorio", false);
                }
            }
            catch
            {
                Find<CheckBox>("Autostart").IsChecked = false;
                Notice("Nie udało się zmienić autostartu.");
            }
        };
        Find<CheckBox>("Autostart").Click += toggleAutostart;
        Find<CheckBox>("SettingsAutostart").Click += toggleAutostart;
        // Stays hidden until the window is minimized with the Tray option checked.
        trayIcon = new System.Windows.Forms.NotifyIcon { Icon = new System.Drawing.Icon(iconPath, System.Windows.Forms.SystemInformation.SmallIconSize), Text = "FennoRio Pro", Visible = false };
        trayIcon.DoubleClick += delegate
        {
            // The WinForms double-click is marshalled through Dispatcher.Invoke before the WPF
            // window is shown again.
            window.Dispatcher.Invoke(new Action(delegate { window.Show(); window.WindowState = WindowState.Normal; trayIcon.Visible = false; }));
        };
        window.StateChanged += delegate
        {
            if (window.WindowState == WindowState.Minimized && Find<CheckBox>("Tray").IsChecked == true)
            {
                trayIcon.Visible = true;
                window.Hide();
            }
        };
        ticker.Tick += delegate { Tick(); };
        ticker.Start();
        discordStatus = new DiscordStatus();
        window.Loaded += StartCloud;
        // closing is set before Pause and StoreHistory run, so code they reach can tell shutdown
        // is under way. discordStatus is nulled after disposal so later Update calls skip it.
        window.Closing += delegate
        {
            CloseLicensing();
            CloseCloudDashboard();
            closing = true;
            if (discordStatus != null) { discordStatus.Dispose(); discordStatus = null; }
            Pause(false);
            StoreHistory();
            ticker.Stop();
            trayIcon.Dispose();
        };
        // A failed first load ends the process with FailFast in diagnostic mode and only posts a
        // notice otherwise.
        window.Loaded += async delegate
        {
            try
            {
                await RefreshGames();
                if (games.Count > 0) Find<ListBox>("Games").SelectedIndex = 0;
                Update();
            }
            catch (Exception exception) { if (diagnosticMode) Environment.FailFast("Fennorio nie uruchomił listy gier.", exception); else Notice("Nie udało się wczytać listy gier.", true); }
        };
    }

    void Update()
    {
        if (discordStatus != null && !CloudMode)
        {
            // Picks the running game with goal progress shown that has the fewest remaining goal
            // ticks, ties going to the lowest id. Cloud mode skips this block.
            Game best = active.Count == 0 ? null : games.Where(game => active.ContainsKey(game.Id) && game.ShowGoalProgress)
                .OrderBy(game => game.RemainingGoalTicks).ThenBy(game => game.Id).FirstOrDefault();
            discordStatus.Update(active.Count, best, session.Elapsed - currentSessionOffset,
                sessionPaused, busy, Find<Grid>("CatalogPage").IsVisible);
        }
        RefreshAccountCard();
        LoadCatalogWhenRequested();
        // Passes the idle flag (not busy, no active sessions) to the XAML through Tag.
        Find<ListBox>("CatalogShelves").Tag = !busy && active.Count == 0;
        Text("FooterMode", busy ? "Uruchamianie gier…" : active.Count > 0 ? "Naliczanie godzin…" : "Oczekiwanie");
        // Polish plural: 1 takes the singular, a last digit of 2–4 outside 12–14 takes the second
        // form, everything else the third. Thus 22 gives "aktywne sesje", and 12, 5 and 0 give
        // "aktywnych sesji".
        string sessionWord = active.Count == 1 ? " aktywna sesja" :
            active.Count % 10 >= 2 && active.Count % 10 <= 4 && !(active.Count % 100 >= 12 && active.Count % 100 <= 14) ?
            " aktywne sesje" : " aktywnych sesji";
        Text("FooterSessions", active.Count + sessionWord);
        // A stopwatch that has run before but has no active sessions reads as paused rather than
        // ready.
        Text("Activity", busy ? "Uruchamianie" : active.Count > 0 ? "Naliczanie" : session.ElapsedTicks > 0 ? "Wstrzymano" : "Gotowy");
        Text("GamesStat", games.Count(game => game.Enabled).ToString());
        Text("CardsStat", active.Count.ToString());
        UpdateTimeCard();
        ICollectionView view = CollectionViewSource.GetDefaultView(games);
        // Refreshes the filtered view only for the "active" filter and only when the set of
        // running ids has changed.
        if (Find<ComboBox>("Filter").SelectedIndex == 2 && !filteredActiveIds.SetEquals(active.Keys))
        {
            filteredActiveIds.Clear();
            filteredActiveIds.UnionWith(active.Keys);
            view.Refresh();
        }
        List<Game> visibleGames = view.Cast<Game>().ToList();
        CheckBox selectVisible = Find<CheckBox>("SelectVisible");
        int selectedInView = visibleGames.Count(g => g.Enabled);
        // None enabled gives false, all enabled true, and a mix null (indeterminate); e.g. 3
        // visible with 1 enabled shows null. An empty view reads as false.
        selectVisible.IsChecked = selectedInView == 0 ? (bool?)false : selectedInView == visibleGames.Count ? (bool?)true : null;
        selectVisible.IsEnabled = !busy && active.Count == 0 && visibleGames.Count > 0;
        Find<Button>("SelectAll").Content = visibleGames.Count > 0 && selectedInView == visibleGames.Count ? "Odznacz widoczne" : "Zaznacz widoczne";
        Find<StackPanel>("Empty").Visibility = visibleGames.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (visibleGames.Count == 0) Text("EmptyCaption", games.Count == 0 ? "Biblioteka jest pusta. Dodaj grę w opcjach biblioteki." : !string.IsNullOrWhiteSpace(Find<TextBox>("Search").Text) ? "Brak gier pasujących do wyszukiwania." : Find<ComboBox>("Filter").SelectedIndex == 2 ? "Brak aktywnych gier." : "Brak zaznaczonych gier.");
        // Stays enabled while sessions run so they can be paused, and otherwise only when idle
        // with at least one enabled game.
        Find<Button>("Start").IsEnabled = active.Count > 0 || !busy && games.Any(g => g.Enabled);
        Find<Button>("Start").Content = active.Count > 0 ? "Ⅱ  Wstrzymaj nabijanie" : "▶  Uruchom nabijanie";
        Find<RadioButton>("ModeStandard").IsEnabled = !busy && active.Count == 0;
        Find<ComboBox>("Duration").IsEnabled = !busy && active.Count == 0;
        Find<Button>("Add").IsEnabled = !busy && active.Count == 0;
        Find<Button>("Refresh").IsEnabled = !busy && active.Count == 0;
        Find<Button>("SelectAll").IsEnabled = selectVisible.IsEnabled;
        // Assigns Editable only when it differs from the idle flag.
        foreach (Game game in games)
            if (game.Editable != (!busy && active.Count == 0))
                game.Editable = !busy && active.Count == 0;
        UpdateCloudDashboard();
        UpdateLicenseGate();
    }

    /// <summary>
    /// Does nothing while busy or running. If any visible editable game is unchecked, all of them
    /// are checked; otherwise all are unchecked. selectingGames is true only for this batch and is
    /// reset in finally even if a setter throws.
    /// </summary>
    void ToggleVisibleGames()
    {
        if (busy || active.Count > 0) return;
        ICollectionView view = CollectionViewSource.GetDefaultView(games);
        List<Game> editableGames = view.Cast<Game>().Where(g => g.Editable).ToList();
        bool selectAll = editableGames.Any(g => !g.Enabled);
        selectingGames = true;
        try { foreach (Game game in editableGames) game.Enabled = selectAll; }
        finally { selectingGames = false; }
        // Under filter 1, changing Enabled changes which games qualify, so the view is refreshed.
        if (Find<ComboBox>("Filter").SelectedIndex == 1) view.Refresh();
        Update();
    }

    async Task RefreshGames()
    {
        if (CloudMode)
        {
            await RefreshCloud();
            return;
        }
        // At start the list is empty, and saving then would wipe goals.tsv.
        if (games.Count > 0) SaveGoals();
        // In cloud mode the method returns above, so the local library is loaded only outside it.
        LoadLibrary();
    }

    /// <summary>
    /// Closes the library popup first. Ids are collected on the UI thread before Task.Run, so the
    /// background work never touches the collection. Any failure in the write only posts a notice.
    /// </summary>
    async Task StoreSelectionAsync()
    {
        Find<Popup>("LibraryPopup").IsOpen = false;
        if (diagnosticMode) return;
        string[] ids = games.Where(g => g.Enabled).Select(g => g.Id.ToString()).ToArray();
        try
        {
            await Task.Run(delegate
            {
                Directory.CreateDirectory(data);
                string path = Path.Combine(data, "selection.txt");
                // Each save has a temp file of its own, since saves may follow each other quickly.
                string temp = Path.Combine(data, "selection." + Guid.NewGuid().ToString("N") + ".tmp");
                // As with goals.tsv, a failed write leaves the old selection intact.
                try
                {
                    File.WriteAllLines(temp, ids);
                    // File.Replace needs an existing target, so the first save moves the temp file
                    // into place instead.
                    if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            });
        }
        catch { Notice("Nie udało się zapisać zaznaczonych gier."); }
    }

    /// <summary>
    /// Ignored for a missing or locked game; otherwise the goal text is emptied and all goals are
    /// saved again.
    /// </summary>
    void ClearGoal(Game game)
    {
        if (game == null || !game.Editable) return;
        game.GoalText = "";
        SaveGoals();
    }

    void CopySelectedGameId(Game game)
    {
        if (game == null) return;
        try
        {
            Clipboard.SetText(game.Id.ToString());
            Notice("Skopiowano ID gry.");
        }
        catch (ExternalException) { Notice("Schowek jest zajęty. Spróbuj ponownie."); }
    }

    /// <summary>
    /// Cloud mode delegates to SetCloudRunning; locally, running sessions are paused and an idle
    /// state starts a new session.
    /// </summary>
    async Task ToggleSessionAsync()
    {
        if (CloudMode) await SetCloudRunning();
        else if (active.Count > 0) Pause(false);
        else await StartSession();
    }
}
