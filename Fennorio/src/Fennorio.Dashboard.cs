/*
 * Drives a Polish-language dashboard for a Steam play-time session. It records session time into a
 * history and draws a seven-day chart, and it shows the signed-in Steam account from the registry.
 * It builds the game list from installed Steam manifests and from saved membership, goals and
 * selection files, and it fetches header artwork through a line cache. Tick and Pause run the
 * per-game processes and stop them, and goals are saved to a temporary file and swapped in.
 * PreviewPages steps the UI through scripted states and saves each rendered page as a PNG.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using Path = System.IO.Path;

public partial class Fennorio
{
  /// <summary>
  /// Called repeatedly: it records elapsed session time, shows the total in hours with Polish
  /// formatting, and rebuilds the chart only when the date or the whole-minute total has changed,
  /// so most calls skip the geometry work.
  /// </summary>
  private void UpdateTimeCard()
  {
    var now = DateTime.Now;
    history.Record(session.Elapsed, now);
    var total = history.Total;
    Text("TimeStat", total.TotalHours.ToString("0.#", CultureInfo.GetCultureInfo("pl-PL")) + " godz.");
    Find<TextBlock>("TimeStat").ToolTip = Game.Clock(total);
    if (chartDay != now.Date || chartMinute != (long)total.TotalMinutes)
    {
      chartDay = now.Date;
      chartMinute = (long)total.TotalMinutes;
      // Seven values, one per index 0–6, each taken from HistoryDay.TicksOn bound to the same
      // current time.
      var ticks = Enumerable.Range(0, 7).Select(new HistoryDay { now = now, owner = this }.TicksOn).ToArray();
      // The peak has a floor of one minute, so a quiet week is not stretched to full height and an
      // all-zero week never divides by zero.
      var peak = Math.Max(TimeSpan.TicksPerMinute, ticks.Max());
      // The x step of 12.5 puts index 6 at 75, the chart's right edge; y maps 0 to the baseline 38
      // and the peak to 4, so a value of half the peak lands at 38 − 17 = 21.
      var points = ticks.Select((value, index) =>
      new Point(index * 12.5, 38 - 34d * value / peak)).ToArray();
      var area = new StreamGeometry();
      var line = new StreamGeometry();
      // Both shapes share the same curve; only the area is filled and closed, and the line stays
      // an open stroke.
      foreach (var geometry in new StreamGeometry[] { line,area })
      {
        var fill = ReferenceEquals(geometry, area);
        using (var context = geometry.Open())
        {
          context.BeginFigure(points[0], fill, fill);
          for (var index = 1; index < points.Length; index++)
          {
            var previous = points[index - 1];
            var next = points[index];
            // Both control points sit at the horizontal midpoint, one at each end's height, so the
            // curve leaves and enters every point flat; between x 0 and 12.5 they sit at x 6.25.
            var middle = (previous.X + next.X) / 2;
            context.BezierTo(new Point(middle, previous.Y),
            new Point(middle, next.Y), next, true, true);
          }
          if (fill)
          {
            // Drops from the last point to the baseline at the right edge and back to the left
            // edge, closing the area under the curve.
            context.LineTo(new Point(75, 38), false, false);
            context.LineTo(new Point(0, 38), false, false);
          }
        }
        // Freezing makes the geometry read-only before it is handed to both Path shapes.
        geometry.Freeze();
      }
      Find<System.Windows.Shapes.Path>("TimeTrace").Data = line;
      Find<System.Windows.Shapes.Path>("TimeArea").Data = area;
    }
    // History is written only while the session runs and once its one-minute deadline has passed.
    if (session.IsRunning && DateTime.UtcNow >= nextHistorySave) StoreHistory();
  }
  private void StoreHistory()
  {
    if (diagnosticMode) return;
    // The deadline is moved before the save, so a failing save is retried after a minute rather
    // than on every update.
    nextHistorySave = DateTime.UtcNow.AddMinutes(1);
    try { history.Save(); }
    catch (IOException) { Notice("Nie udało się zapisać statystyk sesji.",true); }
    catch (UnauthorizedAccessException) { Notice("Brak dostępu do zapisu statystyk sesji.",true); }
  }
  private void RefreshAccountCard()
  {
    // Throttles registry reads to one every five seconds.
    if (DateTime.UtcNow < nextAccountRead) return;
    nextAccountRead = DateTime.UtcNow.AddSeconds(5);
    var steam = SteamReady; uint id = 0;
    // Registry access errors leave id at 0, which is then shown the same as no signed-in account.
    if (steam) try { using (var process = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess"))
          if (process != null) id = (uint)Convert.ToInt64(process.GetValue("ActiveUser", 0)); } catch (SecurityException) { } catch (UnauthorizedAccessException) { }
    var connected = id != 0;
    // Three states: an account id is present, Steam is ready but no one is signed in, or Steam is
    // off.
    Text("SteamStatus", connected ? "Połączono" : steam ? "Brak konta" : "Wyłączony");
    Find<TextBlock>("SteamStatus").Foreground = connected ? Brushes.SpringGreen : Brushes.LightSlateGray;
    Text("FooterSteam", connected ? "Połączono ze Steam" : steam ? "Zaloguj się do Steam" : "Steam wyłączony");
    Find<Button>("CopyAccount").IsEnabled = connected;
    if (!connected)
    {
      accountId = 0; Text("Account", "—");
      Find<Rectangle>("AccountAvatar").Fill = null;
      return;
    }
    // The same account as last time needs no new id text or avatar load.
    if (accountId == id) return;
    accountId = id;
    // The account id is added to a fixed 64-bit base and printed in invariant culture; the same
    // string is shown and used as the avatar file name.
    var steamId = (76561197960265728UL + id).ToString(CultureInfo.InvariantCulture);
    Text("Account", steamId);
    // The fill is cleared first, so the avatar stays empty if no cached image is found.
    var avatar = Find<Rectangle>("AccountAvatar"); avatar.Fill = null;
    // Any failure reading the Steam path or decoding the file is swallowed, leaving the avatar
    // empty.
    try { using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
    {
      var steamPath = key == null ? null : key.GetValue("SteamPath") as string;
      if (string.IsNullOrEmpty(steamPath)) return;
      // The .png file is tried before .jpg, and the first one that exists is used.
      foreach (var extension in new[]{".png",".jpg"})
      {
        var path = Path.Combine(steamPath,"config","avatarcache",steamId + extension);
        if (!File.Exists(path)) continue;
        avatar.Fill = new ImageBrush(DecodeArtwork(File.ReadAllBytes(path)))
          {Stretch=Stretch.UniformToFill}; break;
      }
    } } catch (Exception) { }
  }
  /// <summary>
  /// Returns the first quoted value after the quoted key, or an empty string when there is no
  /// match; doubled backslashes are unescaped, so a value written as C:\\Games comes back as
  /// C:\Games.
  /// </summary>
  private static string ReadValue(string vdf, string key)
  {
    return Regex.Match(vdf,"\""+Regex.Escape(key)+"\"\\s*\"([^\"]*)\"").Groups[1].Value
      .Replace(@"\\",@"\");
  }
  /// <summary>
  /// A missing directory gives an empty list, while an unreadable manifest throws to the caller.
  /// </summary>
  public static List<Game> ReadManifests(string directory)
  {
    var result = new List<Game>();
    if (!Directory.Exists(directory)) return result;
    foreach (var file in Directory.GetFiles(directory,"appmanifest_*.acf"))
    {
      var text = File.ReadAllText(file); uint id;
      // Skips manifests whose id does not parse or is zero, and also one fixed id.
      if (!uint.TryParse(ReadValue(text,"appid"), out id) || id == 0 || id == 228980) continue;
      var name = ReadValue(text,"name");
      // A blank name falls back to "Steam " plus the id.
      result.Add(new Game {Id=id,Name=string.IsNullOrWhiteSpace(name)?"Steam "+id:name});
    }
    return result;
  }
  /// <summary>
  /// Returns the game already in the list when the id is present, so repeated inserts never
  /// duplicate; otherwise it prefers the catalog's instance over the one passed in.
  /// </summary>
  private Game Insert(Game game)
  {
    var existing = games.FirstOrDefault(item => item.Id == game.Id);
    if (existing != null) return existing;
    game = catalogGames.FirstOrDefault(item=>item.Id==game.Id) ?? game;
    if (CloudMode)
      game=new Game{Id=game.Id,Name=game.Name,Image=game.Image};
    game.PropertyChanged += GameSelectionChanged;
    game.InFarm = true;
    games.Add(game);
    LoadCover(game);
    return game;
  }
  private void GameSelectionChanged(object sender,
    System.ComponentModel.PropertyChangedEventArgs e)
  {
    // Only Enabled changes count, and they are ignored while a batch selection restore sets
    // selectingGames.
    if (e.PropertyName != "Enabled" || selectingGames) return;
    // The selection save is not awaited, and it is skipped in cloud mode.
    if (!CloudMode) _ = StoreSelectionAsync();
    // The default view is refreshed only when the filter combo is at index 1.
    if (Find<ComboBox>("Filter").SelectedIndex==1)
      CollectionViewSource.GetDefaultView(games).Refresh();
    Update();
  }
  private static BitmapSource DecodeArtwork(byte[] bytes)
  {
    using (var stream = new MemoryStream(bytes))
    {
      var image = new BitmapImage();
      image.BeginInit();
      // OnLoad reads the whole stream inside EndInit, so the stream can be disposed when the
      // method returns; the decode width of 328 limits the memory used for large images.
      image.CacheOption = BitmapCacheOption.OnLoad;
      image.DecodePixelWidth = 328;
      image.StreamSource = stream;
      image.EndInit(); image.Freeze(); return image;
    }
  }
  /// <summary>
  /// Follows the store reply from the id key (for id 10, root["10"]) to success true, then data,
  /// then header_image. A missing or wrong-typed step gives null, and malformed JSON throws to the
  /// caller.
  /// </summary>
  public static string ArtworkUrl(string json,uint id)
  {
    var serializer=new JavaScriptSerializer();
    var root=serializer.DeserializeObject(json) as Dictionary<string,object>;
    if (root==null)return null;
    object app;
    if (!root.TryGetValue(id.ToString(),out app)) return null;
    var entry=app as Dictionary<string,object>;
    // The serializer turns JSON true into a boxed bool, so object.Equals with true matches only a
    // real boolean true.
    if (entry==null||!entry.ContainsKey("success")||!object.Equals(entry["success"],true))return null;
    object details;
    if (!entry.TryGetValue("data",out details))return null;
    var game=details as Dictionary<string,object>;
    if (game==null || !game.TryGetValue("header_image",out app))return null;
    var url=app as string; Uri uri;
    // Only absolute https URLs whose host ends with one of the two dotted suffixes are accepted,
    // so a bare host without a subdomain is rejected.
    return Uri.TryCreate(url,UriKind.Absolute,out uri)&&uri.Scheme=="https"&&
      (uri.Host.EndsWith(".steamstatic.com",StringComparison.OrdinalIgnoreCase)||
        uri.Host.EndsWith(".steamusercontent.com",StringComparison.OrdinalIgnoreCase))?url:null;
  }
  /// <summary>
  /// async void with a catch-all: any network, parse, decode or file error simply leaves the game
  /// without an image, and the client is disposed in finally.
  /// </summary>
  private async void LoadArtwork(Game game)
  {
    var client = new HttpClient{Timeout=TimeSpan.FromSeconds(4)};
    try
    {
      var cache = Path.Combine(data, "artwork-cache.json");
      // Without a cache file the text "{}" holds no tab, so the lookup fails and the store API is
      // asked.
      var text = File.Exists(cache) ? File.ReadAllText(cache) : "{}"; string url;
      if (!TryFindUrl(text, out url))
      {
        var response = await client.GetStringAsync(
          "https://store.steampowered.com/api/appdetails?appids="+game.Id+"&filters=basic");
        url = ArtworkUrl(response, game.Id);
        if (url == null) return;
        // The image is set before the cache write, so a failing write still keeps the fetched
        // image.
        game.Image = DecodeArtwork(await client.GetByteArrayAsync(url));
        try
        {
          Directory.CreateDirectory(data);
          // Rebuilds the entry list from the file, dropping lines with no valid id and any older
          // entry for this game.
          var entries = new List<string>();
          if (File.Exists(cache))
          foreach (var line in File.ReadAllLines(cache))
          {
            var tab = line.IndexOf('\t');
            uint id;
            if (tab <= 0 || !uint.TryParse(line.Substring(0, tab), out id) || id == game.Id) continue;
            entries.Add(line);
          }
          entries.Add(game.Id + "\t" + url);
          // Only the new line is appended, so older lines for this game stay in the file until a
          // rewrite; TryFindUrl takes the last match, so the new url wins.
          File.AppendAllText(cache, entries[entries.Count - 1] + "\n");
          // Past 500 entries the file is rewritten with the newest 500; with 501 entries the
          // oldest one is skipped.
          if (entries.Count > 500) File.WriteAllLines(cache, entries.Skip(entries.Count - 500));
        }
        catch (IOException) { return; }
        return;
      }
      game.Image = DecodeArtwork(await client.GetByteArrayAsync(url));
    }
    catch {}
    finally { client.Dispose(); }
    // Finds this game's url in the "id<TAB>url" lines; the last line for the game wins.
    bool TryFindUrl(string lines, out string found)
    {
      found = null;
      foreach (var line in lines.Split('\n'))
      {
        var tab = line.IndexOf('\t'); uint id;
        // Trim strips the carriage return that WriteAllLines leaves before each split newline.
        if (tab > 0 && uint.TryParse(line.Substring(0, tab), out id) && id == game.Id) found = line.Substring(tab + 1).Trim();
      }
      return !string.IsNullOrEmpty(found);
    }
  }
  private void LoadLibrary()
  {
    // The library is not reloaded while busy or while any game process is running.
    if (busy || active.Count > 0) return;
    try
    {
      // The case-insensitive set keeps the registry path and the default folder from being scanned
      // twice when they differ only in letter case.
      var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
      {
        var path = key == null ? null : key.GetValue("SteamPath") as string;
        if (!string.IsNullOrWhiteSpace(path)) roots.Add(path);
      }
      var defaultSteam = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
      if (Directory.Exists(defaultSteam)) roots.Add(defaultSteam);
      // Enumerating a copy allows library paths to be added to the set inside the loop; only the
      // first roots' libraryfolders.vdf files are read.
      foreach (var root in roots.ToArray())
      {
        var folders = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(folders)) continue;
        foreach (Match match in Regex.Matches(File.ReadAllText(folders), "\"path\"\\s*\"([^\"]+)\""))
          roots.Add(match.Groups[1].Value.Replace(@"\\", @"\"));
      }
      ReadFarmMembership();
      // Installed games are inserted per library, sorted by name, when IncludeInstalledGame
      // allows. Saved members with a name follow, and Insert's id check keeps duplicates out.
      foreach (var root in roots)
        foreach (var game in ReadManifests(Path.Combine(root, "steamapps")).OrderBy(g => g.Name))
          if (IncludeInstalledGame(game.Id)) Insert(game);
      foreach (var member in farmMembership)
        if (member.Value != null) Insert(new Game{Id=member.Key,Name=member.Value});
      var goals = Path.Combine(data, "goals.tsv");
      if (File.Exists(goals))
      {
        foreach (var line in File.ReadAllLines(goals))
        {
          Game target = null;
          var fields = line.Split('\t');
          long earned = 0;
          // Lines hold id and goal, with an optional third field for earned ticks that defaults to
          // 0, so "5\t10\t600" calls RestoreGoal("10", 600). A third field that does not parse
          // skips the line, and ids not in the list are ignored.
          if ((fields.Length == 2 || (fields.Length == 3 && long.TryParse(fields[2], out earned))) && uint.TryParse(fields[0], out var id))
            target = games.FirstOrDefault(match => match.Id == id);
          if (target != null) target.RestoreGoal(fields[1], earned);
        }
      }
      var selection = Path.Combine(data, "selection.txt");
      if (File.Exists(selection))
      {
        // The games selected before are selected again, without a refresh for each one.
        selectingGames = true;
        // The finally block clears the flag even when reading the file throws, so later selection
        // changes are handled again.
        try
        {
          foreach (var line in File.ReadAllLines(selection))
          {
            uint id; var target = uint.TryParse(line, out id) ? games.FirstOrDefault(match => match.Id == id) : null;
            if (target != null) target.Enabled = true;
          }
        }
        finally { selectingGames = false; }
      }
      Notice("Gry możesz dodać z zakładki Biblioteka gier.",false);
    }
    catch (Exception) { Notice("Nie udało się odczytać części biblioteki. Gry możesz dodać ręcznie po ID.",true); }
    // The view and play time refresh whether loading succeeded or not.
    Update();
    RefreshPlaytime();
  }
  private void AddGames()
  {
    // A modal dialog that reuses the main window's resources; the Confirm handler receives the
    // dialog and both text boxes.
    var dialog = new Window {
      Owner = window, Title = "Fennorio · dodaj grę", Width = 420, Height = 320,
      ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
      Background = new SolidColorBrush(Color.FromRgb(25, 28, 32)), Foreground = Brushes.White,
      Resources = window.Resources
    };
    var panel = new StackPanel { Margin = new Thickness(24) };
    var id = new TextBox { Margin = new Thickness(0,6,0,15), Padding=new Thickness(9), Tag="ID lub link ze sklepu Steam" };
    var name = new TextBox { Margin = new Thickness(0,6,0,18), Padding=new Thickness(7) };
    var add = new Button { Content = "Dodaj do biblioteki", Padding=new Thickness(12),
      Foreground = new SolidColorBrush(Color.FromRgb(35,26,18)),
      Background = new SolidColorBrush(Color.FromRgb(239,171,120))
    };
    panel.Children.Add(new TextBlock { Text = "ID gry ze sklepu Steam" });
    panel.Children.Add(id);
    panel.Children.Add(new TextBlock { Text = "Nazwa (opcjonalnie)" });
    panel.Children.Add(name); panel.Children.Add(add);
    add.Click += new AddGameDialog { dialog = dialog, id = id, name = name, owner = this }.Confirm;
    dialog.Content = panel; dialog.ShowDialog();
  }

  /// <summary>
  /// Asks the process to end by writing STOP to its standard input and closing it, and kills it
  /// after one second. Any error, such as input not being redirected, falls back to a kill. The
  /// process is always disposed, so callers must not use it afterwards.
  /// </summary>
  private static void Stop(Process process)
  {
    try
    {
      try
      {
        if (!process.HasExited)
        {
          process.StandardInput.WriteLine("STOP");
          process.StandardInput.Close();
          if (!process.WaitForExit(1000)) process.Kill();
        }
      }
      catch
      {
        try { if (!process.HasExited) process.Kill(); }
        catch { }
      }
    }
    finally { process.Dispose(); }
  }

  private void ShowDetails(string title, string text)
  {
    var window = new Window { Owner = this.window, Title = title, Width = 650, Height = 430, Background = new SolidColorBrush(Color.FromRgb(18, 23, 36)), Foreground = Brushes.White, WindowStartupLocation=WindowStartupLocation.CenterOwner };
    // Null or empty text shows a fixed placeholder in a read-only, wrapping, scrollable box.
    window.Content = new TextBox { Text = string.IsNullOrEmpty(text) ? "Brak wpisów." : text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(18), Background = Brushes.Transparent, Foreground = Brushes.White };
    window.ShowDialog();
  }

  private void Pause(bool scheduledEnd=false)
  {
    // sessionPaused changes only when games were running, and a scheduled end leaves it false.
    generation++; if (active.Count>0) sessionPaused=!scheduledEnd;
    foreach (var pair in active.ToArray())
    {
      // Every id in active must have a game in games; First throws otherwise.
      var game = games.First(item => item.Id == pair.Key);
      game.EndRun(); game.State=game.GoalReached?"Cel osiągnięty":"Wstrzymano";
    }
    session.Stop(); SaveGoals();
    // Processes are stopped after the session has stopped and the goals are saved, and then the
    // active map is cleared.
    foreach (var process in active.Values) Stop(process); active.Clear();
    // The notice is suppressed while the program is closing.
    if(!closing)Notice("Naliczanie godzin wstrzymane.",true); Update(); RefreshPlaytime();
  }
  private void Tick()
  {
    if (closing) return;
    // Only time past currentSessionOffset counts: with an offset of 1 h, 3 h elapsed and a 2 h
    // limit, the session pauses.
    if (active.Count>0 && durationLimit.HasValue && session.Elapsed - currentSessionOffset>=durationLimit.Value)
    {
      Pause(true);Notice("Zaplanowana długość sesji została osiągnięta.",true);return;
    }
    // When Steam is not ready, pollHealth is false, so every running game is treated as unhealthy
    // and stopped on this tick.
    var changed = false; var goalSaved=false; var pollHealth=active.Count>0&&SteamReady;
    // Iterating a copy allows entries to be removed inside the loop.
    foreach (var pair in active.ToArray())
    {
      var game = games.First(item => item.Id == pair.Key);
      game.TickProgress();
      var healthy=pair.Value.HasExited==false&&pollHealth;
      if (!healthy||game.GoalReached)
      {
        game.EndRun(); Stop(pair.Value); active.Remove(pair.Key); changed = true;
        game.State=game.GoalReached?"Cel osiągnięty":"Przerwano";
        Notice(game.GoalReached?"Osiągnięto cel dla gry "+game.Name:"Utracono połączenie dla gry " + game.Name, true);
      }
      else goalSaved|=game.GoalHours.HasValue;
    }
    if (active.Count == 0) session.Stop();
    // Saves at once on any stop; otherwise it saves only when a running game has a goal and the
    // ten-second deadline that SaveGoals sets has passed.
    if (changed || goalSaved&&DateTime.UtcNow>=nextGoalSave) SaveGoals();
    // Only RefreshPlaytime is gated by its deadline; Update runs on every tick.
    if (DateTime.UtcNow>=nextPlaytimeRead) RefreshPlaytime(); Update();
  }
  private void SaveGoals()
  {
    if (CloudMode) return;
    if (diagnosticMode) return;
    // The deadline is set before the write, so a failure also waits ten seconds before the next
    // periodic try.
    nextGoalSave=DateTime.UtcNow.AddSeconds(10);
    try
    {
      Directory.CreateDirectory(data);
      var path=Path.Combine(data,"goals.tsv");
      var temp=path+".tmp";
      // Each line has the id, the goal text with commas turned into dots, and the earned ticks in
      // invariant culture, which is the three-field form that LoadLibrary reads back.
      File.WriteAllLines(temp,games.Where(g=>g.GoalHours.HasValue).Select(g=>string.Join("\t",new[]
        {g.Id.ToString(),g.GoalText.Trim().Replace(',','.'),
        g.EarnedGoalTicks.ToString(CultureInfo.InvariantCulture)})));
      // The finished temporary file is swapped in whole with File.Replace, or moved into place
      // when no goals file exists yet.
      if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
    }
    catch { Notice("Nie udało się zapisać celów godzinowych.",true); }
  }

  public async Task PreviewPages(bool small, string filename = null)
  {
    // Two steps for the small preview and twelve for the full one: the first, then eleven filled
    // by ++index.
    var pages=new Action[small?2:12];
    pages[0]=()=>Find<ListBox>("nav").SelectedIndex=2;
    if (small)
      pages[1]=()=>Find<ListBox>("cards").SelectedIndex=Find<ListBox>("cards").Items.Count-1;
    else
    {
      var index=0;
      // Clears any running opacity animation on the account menu, then restarts the named
      // storyboard from the window resources.
      Action<string> play=name=>
      {Find<Border>("AccountMenu").BeginAnimation(UIElement.OpacityProperty,null);
      var animation=(Storyboard)window.FindResource(name);
      animation.Stop();animation.Begin();};
      pages[++index]=()=>Find<ListBox>("filter-bar").SelectedIndex=1;
      pages[++index]=()=>Find<Button>("playgame").Content="▶  Licznik rozpoczęty";
      pages[++index]=()=>
        Find<Button>("playgame").Content="Rozpocznij naliczanie  ▶";
      pages[++index]=()=>Find<ListBox>("cards").SelectedIndex=2;
      pages[++index]=()=>Find<Button>("playgame").Content="▶  Licznik rozpoczęty";
      pages[++index]=()=>{Find<ListBox>("cards").SelectedIndex=2;
        Find<Slider>("SessionTarget").Value=22;};
      pages[++index]=()=>play("SessionCooling");
      pages[++index]=()=>Find<Button>("playgame").Content="Rozpocznij naliczanie  ▶";
      pages[++index]=()=>play("SessionTarget2");
      pages[++index]=()=>play("SessionGap");
      pages[++index]=()=>{Find<Button>("playgame").Content="▶  Licznik rozpoczęty";play("SessionTarget2");};
      // Adds a second action to the last step, so it sets the button text and plays the
      // storyboard, then resets the text.
      pages[index]+=()=>Find<Button>("playgame").Content="Rozpocznij naliczanie  ▶";
    }
    var tcs=new TaskCompletionSource<bool>();
    // The loop runs off the UI thread and routes every change and render through the dispatcher;
    // the completion source passes failures on to the awaiting caller.
    Task.Run(async () =>
    {
      try
      {
        await Task.Delay(1300);
        foreach(var page in pages)
        {
          await window.Dispatcher.InvokeAsync(page);
          await Task.Delay(1800);
          object response=null;
          await window.Dispatcher.InvokeAsync(() =>
          {
            var visual=window.Content as FrameworkElement;
            // A missing content element is passed back as an exception object and rethrown outside
            // the dispatcher call, which fails the whole preview.
            if (visual==null) { response=new SecurityException("Nie udało się odczytać zawartości okna."); return; }
            // Math.Max keeps the render target at least 1×1 when the content has not been measured
            // yet.
            var bitmap=new RenderTargetBitmap(Math.Max(1,(int)visual.ActualWidth),Math.Max(1,(int)visual.ActualHeight),96,96,PixelFormats.Pbgra32);
            bitmap.Render(visual); bitmap.Freeze(); response=bitmap;
          });
          if (response is Exception error) throw error;
          await SaveScreenshot((RenderTargetBitmap)response,filename??"");
          // The font and size change only after the first capture, so the first page is rendered
          // at the window's current size.
          await window.Dispatcher.InvokeAsync(() =>
          {window.FontSize=small?13d:14d;window.Width=small?900:1180;
            window.Height=small?620:760;});
          await Task.Delay(small?0:1200);
        }
        tcs.SetResult(true);
      }
      catch (Exception error){tcs.SetException(error);}
    });
    await tcs.Task;
  }

  // Writes one captured page as a PNG into the program folder; an empty name means preview.png.
  private Task SaveScreenshot(RenderTargetBitmap bitmap, string filename)
  {
    // Encoding runs on the thread pool, which works because the bitmap was frozen after rendering;
    // File.Create overwrites an existing file of the same name.
    return Task.Run(() =>
    {
      var encoder = new PngBitmapEncoder();
      encoder.Frames.Add(BitmapFrame.Create(bitmap));
      using (var output = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename.Length == 0 ? "preview.png" : filename))) encoder.Save(output);
    });
  }
}
