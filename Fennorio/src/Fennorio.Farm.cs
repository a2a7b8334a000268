/*
 * Runs either a console self-test of the parsers, goal arithmetic and session history, or a
 * single-instance WPF window with optional test handlers attached to its Loaded event. The rest of
 * the partial class builds the Steam catalog page, keeps farm membership in games.txt, and adds or
 * removes farm games. It also swaps the shared games collection between a local and a cloud
 * dashboard and applies server snapshots to it. Most methods share the same state: the games
 * collection, the active process map, the busy flag, farmMembership and the cloud flags. Adding,
 * removing and switching modes all check these flags before acting.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
public partial class Fennorio {
  /// <summary>
  /// WPF needs a single-threaded apartment on the UI thread; the returned int becomes the process
  /// exit code.
  /// </summary>
  [STAThread]
  public static int Main(string[] args) {
    // Each failed check returns its own code, so the exit code names the first broken check; 0
    // means every check passed.
    if (args.Contains("--selftest")) {
      // A GUID-named temp folder keeps parallel runs from sharing manifest or history files.
      var temp = Path.Combine(Path.GetTempPath(), "Fennorio-parser-" + Guid.NewGuid());
      Directory.CreateDirectory(temp);
      try {
        File.WriteAllText(Path.Combine(temp, "appmanifest_620.acf"), @"""appid"" ""620"" ""name"" ""Portal 2""");
        File.WriteAllText(Path.Combine(temp, "appmanifest_228980.acf"), @"""appid"" ""228980"" ""name"" ""Steamworks Common Redistributables""");
        // Two manifests are written, but the check below expects only one result, so ReadManifests
        // must drop the redistributables entry and keep 620.
        var manifests = ReadManifests(temp);
    if (manifests.Count != 1 || manifests[0].Id != 620 || manifests[0].Name != "Portal 2") return 7;
        // Sesja dłuższa niż doba nie może zawijać się na zegarze.
        if (Game.Clock(TimeSpan.FromHours(25)) != "25:00:00") return 8;

        // App 620 has both totals, app 7 has a zero total and app 8 has no Playtime key, so the
        // parse must yield exactly two entries, with 0 kept and 8 absent.
        const string localConfig = @"""UserLocalConfigStore"" { ""Software"" { ""Valve"" { ""Steam"" { ""apps"" { ""620"" { ""Playtime"" ""150"" ""Playtime2wks"" ""10"" } ""7"" { ""Playtime"" ""0"" } ""8"" { ""LastPlayed"" ""99"" } } } } } }";
        var historical = SteamPlaytime.Parse(localConfig);
        if (historical.Count != 2 || historical[620] != 150 || historical[7] != 0 || historical.ContainsKey(8)) return 12;
        // Steam przechowuje także minuty dwóch ostatnich tygodni; pole całkowity czas musi mieć pierwszeństwo.
        // Minuty ÷ 60, do 1 miejsca po przecinku.
        if (SteamPlaytime.Format(150) != "2,5 godz." || SteamPlaytime.Format(null) != "—") return 13;
        // Removing the final closing brace must make Parse throw FormatException; returning
        // normally gives code 14.
        try { SteamPlaytime.Parse(localConfig.Substring(0,localConfig.Length - 1)); return 14; } catch (FormatException) { }

        // Plakaty pochodzą z odpowiedzi Store tylko dla aktualnie żądanego AppID.
        const string appDetails = @"{""620"":{""success"":true,""data"":{""header_image"":""https://shared.akamai.steamstatic.com/store_item_assets/steam/apps/620/hash/header.jpg""}}}";
        // The URL is accepted for the steamstatic host, rejected once the host is swapped, and
        // rejected when success is false.
        if (ArtworkUrl(appDetails, 620) == null) return 9;
    if (ArtworkUrl(appDetails.Replace("steamstatic.com", "example.org"), 620) != null) return 10;
    if (ArtworkUrl("{\"620\":{\"success\":false}}", 620) != null) return 11;
        // Setting a total playtime alone earns nothing toward a 50-hour goal: progress stays 0 and
        // the full 50 hours remain.
        var timed = new Game { GoalText = "50" };
        timed.SetPlaytime(9000);
        if (timed.GoalReached || timed.GoalProgress != 0 || timed.GoalRemaining != "50 godz. 00 min") return 15;
        // Pusta wartość oznacza brak celu, nie oczekiwanie na następny odczyt czasu.
        timed.GoalText = "";
        if (timed.GoalReached || timed.ShowGoalProgress) return 16;
        var staleBaseline = new Game();
        // 750 minutes earned is 12.5 of 50 hours, giving 25% and 37 h 30 min left; restoring a
        // goal leaves the game disabled.
        staleBaseline.RestoreGoal("50", TimeSpan.FromMinutes(750).Ticks);
        if (staleBaseline.Enabled || staleBaseline.GoalPercent != "25%" || staleBaseline.GoalRemaining != "37 godz. 30 min") return 24;

        // A comma decimal is accepted, and retyping the same 50-hour goal enables the game while
        // keeping the earned 25%.
        staleBaseline.GoalText = "50,0";
        if (!staleBaseline.Enabled || !staleBaseline.ShowGoalProgress || staleBaseline.GoalPercent != "25%" || staleBaseline.State != "W kolejce") return 25;
        // During a run, a new total playtime does not move goal progress.
        staleBaseline.BeginRun();
        staleBaseline.SetPlaytime(7_440);
        if (staleBaseline.State != "Naliczanie" || staleBaseline.GoalPercent != "25%") return 26;
        staleBaseline.EndRun();
        // After the run, a different goal value resets earned time to zero, so the whole 1.5 hours
        // remain.
        staleBaseline.GoalText="1,5";
        if(staleBaseline.EarnedGoalTicks!=0||staleBaseline.GoalRemaining!="1 godz. 30 min") return 27;
        // Two earned hours against a 1.5-hour goal clamp to 100% and "0 s" remaining.
        staleBaseline.RestoreGoal("1,5", TimeSpan.FromHours(2).Ticks);
        if(!staleBaseline.GoalReached||staleBaseline.GoalPercent!="100%"||staleBaseline.GoalRemaining!="0 s") return 30;
        // Unparsable text clears GoalHours and hides the progress bar.
        staleBaseline.GoalText = "x";
        if (staleBaseline.ShowGoalProgress || staleBaseline.GoalHours.HasValue) return 28;
        var day = new DateTime(2026, 11, 15);
        var history = new SessionHistory(temp);
        // A 90-second session ending 30 s after midnight splits into 30 s on that day and 60 s on
        // the day before; the duplicate record must not double the total after a save and reload.
        history.Record(TimeSpan.FromSeconds(90), day.AddSeconds(30));
        history.Record(TimeSpan.FromSeconds(90), day.AddSeconds(30));
        history.Save();
        var restored = new SessionHistory(temp);
        // Sesja z przełomu nocy dzieli się między oba dni, a powtórzony zapis nie jest liczony dwa razy.
        if (restored.Total != TimeSpan.FromSeconds(90) || restored.TicksOn(day) != TimeSpan.FromSeconds(30).Ticks || restored.TicksOn(day.AddDays(-1)) != TimeSpan.FromMinutes(1).Ticks) return 17;
        }
      finally {
        // Cleanup removes only the files written here before deleting the now-empty folder.
        foreach (var path in Directory.GetFiles(temp)) File.Delete(path);
        Directory.Delete(temp);
      }
      return 0;
    }
    // The mutex is requested as initially owned; when another process already holds the name,
    // created is false and this instance exits with 0 without showing a window.
    using(var mutex=new System.Threading.Mutex(true,"Local.Fennorio.TestApp",out bool created)){
      var checks=new LaunchChecks();
      if(!created)return 0;
      var wpf=new Application();
      // The constructor flag is true when any argument starts with --preview or ends with -test.
      checks.ui=new Fennorio(args.Any(arg=>arg.StartsWith("--preview")||arg.EndsWith("-test")));
      checks.checkResult=0;
      if(args.Contains("--catalog-test"))checks.ui.window.Loaded+=checks.CatalogTest;
      if(args.Contains("--preview-goal"))checks.ui.window.Loaded+=checks.PreviewGoal;
      if(args.Contains("--playtime-test"))checks.ui.window.Loaded+=checks.PlaytimeTest;
      if(args.Contains("--artwork-test"))checks.ui.window.Loaded+=checks.ArtworkTest;
      if(args.Contains("--ui-test"))checks.ui.window.Loaded+=checks.UiTest;
      checks.small=args.Contains("--preview-small");
      // A small preview resizes the window before Run, so Loaded handlers see the 1100×619 size.
      if(checks.small){checks.ui.window.Width=1100;checks.ui.window.Height=619;}
      if(args.Contains("--preview")||checks.small)checks.ui.window.Loaded+=checks.Preview;
      // Run blocks until the window closes; any handler can set checkResult, which then becomes
      // the exit code.
      wpf.Run(checks.ui.window);
      return checks.checkResult;
    }
  }
  // Kontrolki są w CANVAS z absolutnym rozmieszczeniem: nie zgadujemy kolejności potomków.
  static T FindDescendant<T>(DependencyObject parent, Predicate<T> match) where T : DependencyObject {
    for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++) {
      var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
      var found = child as T;
      if (found != null && match(found)) return found;
      found = FindDescendant(child, match);
      if (found != null) return found;
    }
    return null;
  }

  void InitializeCatalog() {
    // The Steam root comes from HKCU; without a SteamPath value, steamCovers is not assigned here.
    using (var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) {
      var root = steam == null ? null : steam.GetValue("SteamPath") as string;
      if (!string.IsNullOrEmpty(root)) steamCovers = Path.Combine(root, "appcache", "librarycache");
    }
    var shelves = Find<ListBox>("CatalogShelves");
    var tile = new Style(typeof(ListBoxItem));
    tile.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
    tile.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
    // Klikalne półki nie mogą przejmować fokusu klawiatury.
    tile.Setters.Add(new Setter(UIElement.FocusableProperty, false));
    // Replacing the template with a bare ContentPresenter removes the default ListBoxItem border
    // and selection highlight around each shelf.
    var template=new ControlTemplate(typeof(ListBoxItem));
    template.VisualTree=new FrameworkElementFactory(typeof(ContentPresenter));
    tile.Setters.Add(new Setter(Control.TemplateProperty, template));
    // Plakaty wiersza pobieraj dopiero, gdy jego kontener zostanie załadowany.
    tile.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, args) => {
      // Each item is a row array built by FilterCatalog, so one Loaded event loads covers for up
      // to four games.
      var row=((ListBoxItem)sender).DataContext as Game[];
      if(row!=null)foreach(var game in row)LoadCover(game);
    })));
    shelves.ItemContainerStyle = tile;
    // One handler on the list catches Click events bubbling from every tile button; only buttons
    // tagged CatalogAdd are acted on.
    shelves.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, args) => {
      var button = args.OriginalSource as Button;
      if (button == null || !object.Equals(button.Tag, "CatalogAdd")) return;
      var requested = button.DataContext as Game;
      // These conditions repeat AddToFarm's own guards. The click is marked handled even when
      // nothing is added.
      if (requested != null && !requested.InFarm && !busy && active.Count == 0 && (!CloudMode || (!cloudRunning && cloudFresh))) AddToFarm(requested);
      args.Handled = true;
    }));
    Find<TextBox>("CatalogSearch").TextChanged += (sender, args) => FilterCatalog();
    Find<Button>("CatalogRefresh").Click += async (sender, args) => await ReloadCatalog();
  }

  string FindSteamCover(uint appId) {
    if (steamCovers == null) return null;
    var id = appId.ToString(CultureInfo.InvariantCulture);
    var capsule = Path.Combine(steamCovers, id, "header.jpg");
    // Prefers the per-app folder layout; otherwise it returns the flat id_header.jpg path without
    // checking that it exists.
    return File.Exists(capsule) ? capsule : Path.Combine(steamCovers, id + "_header.jpg");
  }

  void ShowCatalog(bool show) {
    Find<Popup>("LibraryPopup").IsOpen = false;
    Find<Popup>("GamePopup").IsOpen = false;
    Find<Canvas>("DashboardPage").Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    Find<Grid>("CatalogPage").Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    // Moves the navigation highlight to the catalog entry at 192 or back to the dashboard entry at
    // 136.
    Canvas.SetTop(Find<Border>("NavHighlight"), show ? 192 : 136);
    if (show) {
      LoadCatalogWhenRequested();
      Find<TextBox>("CatalogSearch").Focus();
    }
  }

  long? CatalogMinutes(uint id) {
    long ticks;
    // Returns null when no value was read for the id.
    return catalogMinutes.TryGetValue(id, out ticks) ? (long?)ticks : null;
  }

  void FilterCatalog() {
    string filter = Find<TextBox>("CatalogSearch").Text.Trim();
    var filtered = catalogGames.Where(g =>
      filter.Length == 0 || (g.Name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || g.Id.ToString().Contains(filter)).ToList();
    var shelves = new List<Game[]>();
    // Groups matches into rows of four, e.g. 10 games give rows of 4, 4 and 2.
    for (int i = 0; i < filtered.Count; i += 4) shelves.Add(filtered.GetRange(i, Math.Min(4, filtered.Count-i)).ToArray());
    var list=Find<ListBox>("CatalogShelves");
    list.ItemsSource=shelves;
    // Scrolls to the first row, so each new search starts at the top.
    if (shelves.Count != 0) list.ScrollIntoView(shelves[0]);
    if (!catalogLoading) Text("CatalogStatus", catalogStatus ?? "");
    // The no-match message appears only when the library has games but the filter hides them all;
    // an empty library shows nothing.
    Text("CatalogEmpty", !catalogLoading && filtered.Count == 0 ? (catalogGames.Count > 0 ? "Brak gier pasujących do wyszukiwania." : "") : "");
  }

  void ReadFarmMembership() {
    // The list is read once and cached; SetFarmMembership then replaces the cache after each
    // successful save.
    if (farmMembership != null) return;
    var path = Path.Combine(data, "games.txt");
    var old = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    // The older Cardroom folder is read only when the default Fennorio folder has no list; later
    // saves always go to data.
    if (!File.Exists(path) && string.Equals(data, Path.Combine(old, "Fennorio"), StringComparison.OrdinalIgnoreCase)) path = Path.Combine(old, "Cardroom", "games.txt");
    var result = new Dictionary<uint, string>();
    // appid<TAB>nazwa zapisuje członkostwo, a linia „-appid” usunięcie gry.
    // Sam appid bez nazwy jest pomijany.
    if (File.Exists(path)) foreach (var line in File.ReadAllLines(path)) {
      // Splitting into at most two fields keeps any later tab inside the name.
      var fields = line.Split(new[] { '\t' }, 2);
      bool removed = fields[0].StartsWith("-", StringComparison.Ordinal);
      // Later lines overwrite earlier ones, e.g. "620<TAB>Portal 2" followed by "-620" leaves 620
      // mapped to null; zero or unparsable ids are ignored.
      uint id; if (uint.TryParse(removed ? fields[0].Substring(1) : fields[0], out id) && id > 0 && (removed || fields.Length == 2)) result[id] = removed ? null : fields[1];
    }
    farmMembership = result;
  }

  bool IncludeInstalledGame(uint id) {
    // Gra usunięta z nabijarki nie wraca przy odczycie zainstalowanych gier.
    string name;
    // Unlisted games and games listed with a name are included; only an entry marked removed (null
    // name) excludes a game.
    return !farmMembership.TryGetValue(id, out name) || name != null;
  }

  /// <summary>
  /// Returns true only when the change is stored, or when diagnosticMode skips the disk and only
  /// the cached copy changes.
  /// </summary>
  bool SetFarmMembership(uint id, string name) {
    string temp = null;
    try {
      // Zmiana trafia do kopii słownika; bieżący stan pozostaje nietknięty aż do udanego zapisu.
      ReadFarmMembership();
      var updated = new Dictionary<uint, string>(farmMembership);
      updated[id] = name;
      if(!diagnosticMode) {
        Directory.CreateDirectory(data);
        var path = Path.Combine(data, "games.txt");
        temp = Path.Combine(data, "games." + Guid.NewGuid().ToString("N") + ".tmp");
        // Plik tymczasowy zastępuje listę w całości.
        File.WriteAllLines(temp, updated.Select(entry => entry.Value == null ? "-" + entry.Key : entry.Key + "\t" + entry.Value.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ")).ToArray());
        // File.Replace swaps the complete temp file over the existing list; when there is no list
        // yet, the temp file is moved into place.
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
      }
      // Lokalny widok nabijarek zmienia się dopiero po udanym zapisie.
      farmMembership = updated;
      return true;
    }
    catch (IOException) { Notice("Nie udało się zapisać listy gier na dysku.", true); }
    catch (UnauthorizedAccessException) { Notice("Brak uprawnień do zapisania listy gier na dysku.", true); }
    finally { if (temp != null && File.Exists(temp)) { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
    return false;
  }

  void AddToFarm(Game requested) {
    // Adding is refused while the cloud farm runs or its snapshot is stale, and while any local
    // process is active.
    if (CloudMode && (cloudRunning || !cloudFresh)) return;
    if (busy || active.Count > 0) return;
    var result = games.FirstOrDefault(g => g.Id == requested.Id);
    if (result == null) {
      // A game not yet on the dashboard is inserted only after its membership is saved; an
      // existing one is just enabled.
      if (!SetFarmMembership(requested.Id, requested.Name)) return;
      result = Insert(requested);
    }
    result.Enabled = true;
    Update();
    Notice("Dodano do nabijarki: " + result.Name + ".", true);
  }

  void RemoveFromFarm(Game game) {
    if (CloudMode && cloudRunning) return;
    // Unlike adding, removing is allowed while processes run: the game's own process is stopped,
    // and the session ends with the last one.
    if (game == null || !game.InFarm || busy) return;
    if (!SetFarmMembership(game.Id, null)) return;
    Process process;
    if (active.TryGetValue(game.Id, out process)) { game.EndRun(); Stop(process); active.Remove(game.Id); if (active.Count == 0) session.Stop(); }
    // Unsubscribing first keeps the following resets of goal, enabled and state from reaching
    // GameSelectionChanged.
    game.PropertyChanged-=GameSelectionChanged;
    game.Editable = true;
    game.GoalText = "";
    game.Enabled = false;
    game.State = "Gotowa";
    game.InFarm=false;
    games.Remove(game);
    SaveGoals();
    Update();
    Notice("Usunięto z nabijarki: " + game.Name + ".", true);
  }
    /// <summary>
    /// Reads the radio button, which can change before displayingCloud follows it in
    /// SwitchCloudDashboard.
    /// </summary>
    bool CloudMode => Find<RadioButton>("ModeCloud").IsChecked==true;
  void InitializeCloudDashboard() {
    cloudHttp = new LicenseApi();
    Find<RadioButton>("ModeCloud").Checked += (s,e)=>SwitchCloudDashboard(true);
    Find<RadioButton>("ModeStandard").Checked += (s,e)=>SwitchCloudDashboard(false);
    // When connected, the button logs out. Because games is cleared before the switch, an empty
    // cloud list is stored, and the next cloud visit copies the local list again.
    Find<Button>("CloudLogin").Click += async (s,e)=>{
      if(cloudConnected){
        cloudConnected=false;
        cloudSnapshot=null;
        games.Clear();
        Find<RadioButton>("ModeStandard").IsChecked=true;
        SwitchCloudDashboard(false);
        Notice("Cloud Farm zamknięty.",true);
        return;
      }
      try{await BeginCloudLogin();}
      catch(Exception error){Text("CloudStatus",ApiResponse.Message(error));}
    };
    // Refresh errors are shown in CloudStatus instead of stopping the timer; the dashboard is
    // redrawn only while the cloud view is shown.
    cloudTimer.Tick+=async(s,e)=>{
      try{await RefreshCloud();}catch(Exception error){Text("CloudStatus",ApiResponse.Message(error));}
      if(displayingCloud)Update();
    };
    window.Loaded+=async(s,e)=>{try{await RefreshCloud();}catch(Exception error){Text("CloudStatus",ApiResponse.Message(error));}};
  }

  void SwitchCloudDashboard(bool remote){
    if(remote==displayingCloud)return;
    // Aktywne sesje odrębnych kolekcji nie są wymienne w jednej wizualnej kolejce.
    if(remote&&(busy||active.Count!=0)){Find<RadioButton>("ModeStandard").IsChecked=true;return;}
    // selectingGames stays true for the whole swap and is restored in finally even if copying
    // throws.
    selectingGames=true;
    try{
      // Zachowaj listę gier opuszczanego trybu.
      var source=remote?localDashboard:cloudDashboard;
      source.Clear();
      source.AddRange(games);
      games.Clear();
      displayingCloud=remote;
      // Chart, account and catalog state are reset so they are read again for the collection being
      // shown.
      chartDay=DateTime.MinValue;
      nextAccountRead=DateTime.MinValue;
      accountId=0;
      catalogGeneration++;
      catalogRequested=false;
      catalogLoading=false;
      catalogGames.Clear();
      if(remote&&cloudDashboard.Count==0){
        foreach(var game in localDashboard){
          // Pierwsze wejście do trybu chmury kopiuje gry i cele z trybu lokalnego, bez naliczonego czasu.
          var snapshot=new Game{Id=game.Id,Name=game.Name,Image=game.Image,InFarm=true,Enabled=game.Enabled};
          snapshot.RestoreGoal(game.GoalText,0);
          snapshot.PropertyChanged+=GameSelectionChanged;
          cloudDashboard.Add(snapshot);
        }
      }
      foreach(var game in remote?cloudDashboard:localDashboard)games.Add(game);
      // The stored snapshot is applied without force, so server goals overwrite local edits only
      // while the farm runs or before the first snapshot.
      if(remote&&cloudSnapshot!=null)ApplyCloudSnapshot(false);
    }finally{selectingGames=false;}
    System.Windows.Data.CollectionViewSource.GetDefaultView(games).Refresh();
    Update();
  }

  Task<Dictionary<string,object>> CloudRequest(string route,object payload){
    return cloudHttp.Request(route,payload,LicenseHeaders());
  }

  void ApplyCloudSnapshot(bool force){
    // cloudActive is rebuilt on every call, even when the cloud view is hidden, so the running and
    // active flags stay current.
    cloudRunning=Convert.ToBoolean(cloudSnapshot["running"]);
    cloudConnected=Convert.ToBoolean(cloudSnapshot["connected"]);
    cloudBlocked=Convert.ToBoolean(cloudSnapshot["blocked"]);
    cloudActive.Clear();
    bool wasSelecting=selectingGames;
    selectingGames=true;
    try{
      foreach(Dictionary<string,object> item in (IList)cloudSnapshot["games"]){
        uint id=Convert.ToUInt32(item["id"]);
        double target=Convert.ToDouble(item["target"]),earned=Convert.ToDouble(item["earned"]);
        // A game counts as unfinished while the farm runs and it has no target or has earned less
        // than the target.
        bool unfinished=cloudRunning&&(target==0||earned<target);
        if(unfinished)cloudActive.Add(id);
        if(!displayingCloud)continue;
        var game=games.FirstOrDefault(g=>g.Id==id);
        if(game==null){
          game=new Game{Id=id,Name=(string)item["name"],InFarm=true};
          game.PropertyChanged+=GameSelectionChanged;
          games.Add(game);
          LoadCover(game);
        }
        // Gdy farma stoi, cele z serwera wczytuje tylko pierwszy odczyt, by nie nadpisywać zmian w oknie.
        if(!cloudInitialized||cloudRunning||force){
          // Target and earned are milliseconds, e.g. target 5400000 restores the goal "1.5" hours,
          // and earned 1800000 becomes 30 minutes of ticks; a zero target clears the goal.
          game.RestoreGoal(target==0?"":(target/3600000.0).ToString("0.##########",CultureInfo.InvariantCulture),TimeSpan.FromMilliseconds(earned).Ticks);
          game.Enabled=unfinished||!cloudRunning;
        }
        // Within 1 ms the local goal matches the server target, so a goal edited in the window but
        // not yet sent keeps its local state.
        if(cloudRunning||force||Math.Abs((game.GoalHours??0)*3600000-target)<1)
          game.State=unfinished?(cloudConnected&&!cloudBlocked?"Naliczanie":"Wstrzymano"):(target>0&&earned>=target?"Cel osiągnięty":"Wstrzymano");
      }
      if(displayingCloud){
        // While the farm runs, games the server is not counting are disabled and shown as reached
        // or ready.
        foreach(var game in games.Where(g=>!cloudActive.Contains(g.Id))){
          if(cloudRunning){game.Enabled=false;game.State=game.GoalReached?"Cel osiągnięty":"Gotowa";}
        }
        cloudInitialized=true;
      }
    }finally{selectingGames=wasSelecting;}
    if(displayingCloud)System.Windows.Data.CollectionViewSource.GetDefaultView(games).Refresh();
    UpdateCloudLogin();
  }
}
