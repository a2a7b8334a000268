/*
 * Drives two parts of the main window: the cloud (VPS) dashboard and the license gate, plus a few
 * window and game-list handlers. UpdateCloudDashboard and UpdateCloudLogin repaint controls from
 * shared cloud fields such as cloudSnapshot, cloudFresh, cloudConnected and cloudRunning.
 * InitializeLicensing wraps the existing window content in a grid under an overlay. CheckLicense
 * and ActivateLicense then feed server replies to AcceptLicense, and UpdateLicenseGate shows or
 * hides the overlay from the stored result. OnClosing tears things down in a set order: license
 * timer, cloud dashboard, Discord status, then pausing sessions and storing history.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

public partial class Fennorio
{
    /// <summary>
    /// Sets captions and control states for the current mode. In standard mode it only swaps
    /// captions and visibility, then returns early; a still-running cloud farm keeps Start disabled
    /// there.
    /// </summary>
    void UpdateCloudDashboard()
    {
        bool cloud = CloudMode;
        Text("FarmPanelTitle", cloud ? "Farma VPS 24/7" : "Nabijarka godzin");
        Text("FarmListTitle", cloud ? "Gry na VPS" : "Gry w nabijarce");
        Text("TimeCaption", cloud ? "Postęp zadań na VPS" : "Łączny czas nabijania");
        Text("FarmLocationTitle", cloud ? "Serwerowa" : "Lokalna");
        Text("FarmLocationDetail", cloud ? "Na VPS przez całą dobę" : "Przez klienta Steam");
        // Switching to cloud mode is blocked while busy or while any local session is in the
        // active map.
        Find<RadioButton>("ModeCloud").IsEnabled = !busy && active.Count == 0;
        Find<Border>("CloudPanel").Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
        Find<TextBlock>("DurationLabel").Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        Find<ComboBox>("Duration").Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        // Hides the parent container of each checkbox, not the checkbox alone, so its whole row
        // disappears.
        foreach (string id in new[] { "Autostart", "Tray" }) ((FrameworkElement)Find<CheckBox>(id).Parent).Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        if (!cloud)
        {
            if (cloudRunning) Find<Button>("Start").IsEnabled = false;
            return;
        }
        Text("CloudAccount", cloudConnected ? "Steam · zalogowano" : "Konto Steam na VPS");
        // The nested conditional takes the first matching case in order: stale data shows
        // cloudFailure, then a blocked farm, then running with or without a Steam connection, then
        // idle connected or not connected.
        Text("CloudStatus", !cloudFresh ? cloudFailure : cloudBlocked ? "Pauza podczas grania na innym urządzeniu." : cloudRunning ? cloudConnected ? "Farma na VPS działa 24/7." : "Przywracanie połączenia ze Steam…" : cloudConnected ? "Konto połączone. Wybierz gry na dashboardzie." : "Zaloguj się kodem QR w aplikacji Steam.");
        // A non-empty error string in a fresh snapshot overrides the status chosen just above.
        if (cloudFresh && cloudSnapshot != null && cloudSnapshot.ContainsKey("error") && !string.IsNullOrEmpty(cloudSnapshot["error"] as string)) Text("CloudStatus", (string)cloudSnapshot["error"]);
        Find<Button>("CloudLogin").Content = cloudConnected ? "Steam połączony" : "Zaloguj się na Steam";
        // Login is offered only when an HTTP client exists, data is fresh, no account is connected
        // and no request is in flight.
        Find<Button>("CloudLogin").IsEnabled = cloudHttp != null && cloudFresh && !cloudConnected && !cloudRequestPending;
        Find<Button>("Start").Content = cloudRequestPending ? "Łączenie z VPS…" : cloudRunning ? "Ⅱ  Zatrzymaj farmę VPS" : "▶  Uruchom na VPS";
        // Stopping is allowed whenever the farm runs; starting also needs a connected account and
        // at least one enabled game.
        Find<Button>("Start").IsEnabled = cloudFresh && !cloudRequestPending && (cloudRunning || cloudConnected && games.Any(g => g.Enabled));
        // Game selection and catalog edits are locked while the farm runs, while a request waits
        // or while data is stale; the catalog list receives the flag through its Tag.
        bool editable = !cloudRunning && !cloudRequestPending && cloudFresh;
        foreach (Game g in games) g.Editable = editable;
        foreach (string id in new[] { "Add", "Refresh", "SelectAll" }) Find<Button>(id).IsEnabled = editable;
        Find<CheckBox>("SelectVisible").IsEnabled = editable && games.Count > 0; Find<ListBox>("CatalogShelves").Tag = editable;
        // The session count falls to zero when data is stale, the account is disconnected or the
        // farm is blocked, even if cloudActive still holds IDs.
        int sessions = cloudFresh && cloudConnected && !cloudBlocked ? cloudActive.Count : 0;
        Text("CardsStat", sessions.ToString()); Text("FooterSessions", sessions + " aktywnych gier na VPS");
        Text("FooterMode", !cloudFresh ? "Brak połączenia z VPS" : cloudRunning ? "Farma VPS 24/7" : "Gotowy · VPS");
        Text("Activity", cloudRunning ? cloudBlocked ? "Wstrzymano" : "VPS 24/7" : "Gotowy");
        Text("SteamStatus", cloudConnected ? "VPS połączony" : "VPS rozłączony"); Find<TextBlock>("SteamStatus").Foreground = cloudConnected ? Brushes.SpringGreen : Brushes.LightSlateGray;
        Text("FooterSteam", cloudConnected ? "Połączono Steam na VPS" : "Oczekiwanie na Steam VPS");
        Text("Account", cloudSnapshot == null ? "—" : (string)cloudSnapshot["steamId"]); Find<System.Windows.Shapes.Rectangle>("AccountAvatar").Fill = null; Find<Button>("CopyAccount").IsEnabled = false;
        double maxEarned = 0;
        // Each game row's earned value is read as milliseconds, and only the largest is kept, not
        // the sum.
        if (cloudSnapshot != null) foreach (Dictionary<string, object> row in (System.Collections.IEnumerable)cloudSnapshot["games"]) maxEarned = Math.Max(maxEarned, Convert.ToDouble(row["earned"]));
        // Converts milliseconds to hours with Polish formatting, e.g. 5400000 / 3600000 = 1.5,
        // shown as "1,5 godz."; the chart paths are cleared because cloud mode draws no time
        // series here.
        Text("TimeStat", (maxEarned / 3600000.0).ToString("0.##", CultureInfo.GetCultureInfo("pl-PL")) + " godz."); Find<TextBlock>("TimeStat").ToolTip = "Postęp bieżących zadań na VPS.";
        Find<System.Windows.Shapes.Path>("TimeTrace").Data = null; Find<System.Windows.Shapes.Path>("TimeArea").Data = null;
        // Discord gets the active cloud game that shows goal progress and has the fewest remaining
        // goal ticks, or null when none matches.
        if (discordStatus != null) discordStatus.Update(sessions, games.Where(g => cloudActive.Contains(g.Id) && g.ShowGoalProgress).OrderBy(g => g.RemainingGoalTicks).FirstOrDefault(), TimeSpan.FromMilliseconds(maxEarned), cloudBlocked, false, false);
    }
    /// <summary>
    /// Refreshes the QR login window from the latest snapshot; with no open window nothing happens,
    /// and a connected account closes the window.
    /// </summary>
    void UpdateCloudLogin()
    {
        if (cloudLoginWindow == null) return;
        if (cloudConnected) { cloudLoginWindow.Close(); return; }
        string qr = cloudSnapshot["qr"] as string; string state = cloudSnapshot["loginState"] as string;
        // Any login state other than "waiting" is treated as a finished attempt; a snapshot error
        // text replaces either message.
        cloudLoginStatus.Text = state == "waiting" ? "Zeskanuj QR w aplikacji Steam i zatwierdź logowanie." : "Próba logowania zakończona. Zamknij okno i spróbuj ponownie.";
        if (cloudSnapshot.ContainsKey("error") && !string.IsNullOrEmpty(cloudSnapshot["error"] as string)) cloudLoginStatus.Text = (string)cloudSnapshot["error"];
        // The image is rebuilt only when the QR string changes, so repeated polls with the same
        // code do not reload the bitmap.
        if (qr == displayedQr) return; displayedQr = qr; cloudQrImage.Source = null;
        // OnLoad caching makes the bitmap read the whole stream during EndInit, which lets the
        // stream be disposed right after.
        if (qr == null) return; BitmapImage image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
        // Only the text after the first comma is Base64-decoded, so the QR string must carry a
        // comma-separated prefix.
        using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(qr.Split(',')[1]))) { image.StreamSource = stream; image.EndInit(); }
        cloudQrImage.Source = image;
    }
    /// <summary>
    /// Stops polling, closes the login window and, if cloud games are on screen, puts back the
    /// saved local game list.
    /// </summary>
    void CloseCloudDashboard()
    {
        cloudTimer.Stop(); if (cloudLoginWindow != null) cloudLoginWindow.Close();
        // selectingGames stays true for the whole swap, including the ModeStandard check, and
        // displayingCloud is cleared before that check.
        if (displayingCloud) { selectingGames = true; games.Clear(); foreach (Game game in localDashboard) games.Add(game); displayingCloud = false; Find<RadioButton>("ModeStandard").IsChecked = true; selectingGames = false; }
        if (cloudHttp != null) cloudHttp.Dispose();
    }
    /// <summary>
    /// Diagnostic mode always passes. Otherwise the last server answer must be active and no older
    /// than 15 minutes by the stopwatch, and server time plus elapsed time must stay before expiry,
    /// all in milliseconds. Example: serverTime 1000000 and expiresAt 1600000; after 600000 ms the
    /// sum equals expiry, so the license is no longer valid.
    /// </summary>
    bool LicenseValid { get { return diagnosticMode || (licenseVerified && licenseClock.Elapsed < TimeSpan.FromMinutes(15) && licenseServerNow + licenseClock.Elapsed.TotalMilliseconds < licenseExpires); } }
    /// <summary>
    /// Skipped entirely in diagnostic mode, leaving licenseApi null, which turns UpdateLicenseGate
    /// into a no-op.
    /// </summary>
    void InitializeLicensing()
    {
        if (diagnosticMode) return;
        licenseApi = new LicenseApi();
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) using (SHA256 sha = SHA256.Create()) {
            // Without the Cryptography key, the machine name stands in for MachineGuid.
            string machine = key == null ? Environment.MachineName : Convert.ToString(key.GetValue("MachineGuid"));
            // The device ID is the lowercase hex SHA-256 of the machine text, a colon and the
            // current user's SID: 64 characters that differ per machine and per Windows account.
            licenseDevice = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machine + ":" + WindowsIdentity.GetCurrent().User.Value))).Replace("-", "").ToLowerInvariant();
        }
        string licenseFile = Path.Combine(data, "license.dat");
        // The token file is DPAPI-protected for the current user; any read or decrypt failure
        // leaves an empty token, while an absent file leaves licenseToken unchanged.
        try { if (File.Exists(licenseFile)) licenseToken = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(licenseFile), null, DataProtectionScope.CurrentUser)); } catch { licenseToken = ""; }
        // The original content moves into a new grid so the overlay can sit on top of it in the
        // same cell.
        licensedContent = (FrameworkElement)window.Content; window.Content = null;
        Grid shell = new Grid(); shell.Children.Add(licensedContent);
        licenseOverlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(190, 8, 10, 18)) };
        Border card = new Border { Width = 450, MaxWidth = 450, Padding = new Thickness(32), CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(Color.FromRgb(22, 23, 39)), BorderBrush = new SolidColorBrush(Color.FromRgb(103, 77, 149)), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        StackPanel panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "FennoRio Pro", FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
        panel.Children.Add(new TextBlock { Text = "Aktywuj licencję", FontSize = 20, Foreground = new SolidColorBrush(Color.FromRgb(194, 166, 255)), Margin = new Thickness(0,6,0,18) });
        licenseMessage = new TextBlock { Text = "Sprawdzanie licencji…", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightSteelBlue, Margin = new Thickness(0,0,0,18), FontSize = 15 };
        licenseInput = new TextBox { Height = 43, Padding = new Thickness(10), FontSize = 15, MaxLength = 80, Background = new SolidColorBrush(Color.FromRgb(12, 15, 26)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(83,73,108)) };
        licenseInput.SetValue(AutomationProperties.NameProperty, "Kod licencyjny");
        licenseActivate = new Button { Content = "Aktywuj licencję", Height = 45, Margin = new Thickness(0,12,0,0), Background = new SolidColorBrush(Color.FromRgb(117, 78, 214)), Foreground = Brushes.White };
        Button refreshButton = new Button { Content = "Sprawdź ponownie", Height = 38, Padding = new Thickness(0), FontSize = 14, Margin = new Thickness(0,8,0,0) };
        Button closeButton = new Button { Content = "Zamknij aplikację", Height = 38, Padding = new Thickness(0), FontSize = 14, Margin = new Thickness(0,8,0,0) };
        licenseBack = new Button { Content = "Wróć do aplikacji", Height = 38, Padding = new Thickness(0), FontSize = 14, Margin = new Thickness(0,8,0,0) };
        panel.Children.Add(licenseMessage); panel.Children.Add(licenseInput); panel.Children.Add(licenseActivate); panel.Children.Add(refreshButton); panel.Children.Add(closeButton); panel.Children.Add(licenseBack);
        // Leaving renewal mode just re-evaluates the gate; this button is visible only while the
        // license is valid and renewal is on.
        licenseBack.Click += (s, e) => { licenseRenewing = false; UpdateLicenseGate(); };
        card.Child = panel; licenseOverlay.Children.Add(card); shell.Children.Add(licenseOverlay); window.Content = shell;
        licenseActivate.Click += async (s, e) => await ActivateLicense();
        refreshButton.Click += async (s, e) => await CheckLicense();
        closeButton.Click += (s, e) => window.Close();
        // The badge opens the overlay in renewal mode even with a valid license, and the message
        // set after UpdateLicenseGate replaces any text the gate wrote.
        Find<Button>("LicenseBadge").Click += (s,e) => { licenseRenewing = true; UpdateLicenseGate(); licenseMessage.Text = "Wpisz kolejny kod, aby przedłużyć licencję. Pozostały czas zostanie zachowany."; };
        licenseTimer.Tick += async (s, e) => await CheckLicense();
        // The periodic check starts only after the window loads, and one check runs at once
        // instead of waiting for the first tick.
        window.Loaded += async (s, e) => { licenseTimer.Start(); await CheckLicense(); };
    }
    /// <summary>
    /// A missing device ID becomes an empty header value; the token is sent as it stands.
    /// </summary>
    Dictionary<string,string> LicenseHeaders() { return new Dictionary<string,string>{{ "X-License-Device", licenseDevice ?? "" }, { "X-License-Token", licenseToken }}; }
    /// <summary>
    /// Stores the server's expiry, server time and active flag, then restarts the stopwatch, so
    /// later checks measure elapsed time from this reply and not from the local clock.
    /// </summary>
    void AcceptLicense(Dictionary<string,object> result)
    {
        licenseExpires = Convert.ToDouble(result["expiresAt"]); licenseServerNow = Convert.ToDouble(result["serverTime"]); licenseVerified = Convert.ToBoolean(result["active"]); licenseClock.Restart();
        licenseMessage.Text = licenseVerified ? "Licencja aktywna." : "Licencja wygasła. Wpisz nowy kod, aby wrócić do aplikacji.";
    }
    void UpdateLicenseGate()
    {
        if (licenseApi == null) return;
        bool valid = LicenseValid;
        licenseBack.Visibility = valid && licenseRenewing ? Visibility.Visible : Visibility.Collapsed;
        // Reports expiry from the stopwatch alone, before any new server check answers.
        if (licenseVerified && licenseServerNow + licenseClock.Elapsed.TotalMilliseconds >= licenseExpires) licenseMessage.Text = "Licencja wygasła. Wpisz nowy kod, aby wrócić do aplikacji.";
        // The app content is enabled and unblurred only when valid and not renewing; otherwise the
        // overlay covers it and input to it is disabled.
        bool show = valid && !licenseRenewing; licenseOverlay.Visibility = show ? Visibility.Collapsed : Visibility.Visible; licensedContent.IsEnabled = show; licensedContent.Effect = show ? null : new BlurEffect { Radius = 13 };
        // An invalid license pauses running local sessions; licensePending blocks re-entry while
        // Pause runs, and finally clears it even if Pause throws.
        if (!valid && active.Count > 0 && !licensePending) { licensePending = true; try { Pause(false); } finally { licensePending = false; } }
        // The badge shows days and hours, hours and minutes, or rounded-up minutes. Example:
        // 90000000 ms left is 25 hours, TotalDays 1.04, so "1 dni 1 godz."; 30.2 minutes left
        // shows "31 min".
        if (!valid) Find<Button>("LicenseBadge").Content = "Licencja · aktywuj";
        else { double remaining = Math.Max(0, licenseExpires - licenseServerNow - licenseClock.Elapsed.TotalMilliseconds); TimeSpan span = TimeSpan.FromMilliseconds(remaining); Find<Button>("LicenseBadge").Content = "Licencja · " + (span.TotalDays >= 1 ? (int)span.TotalDays + " dni " + span.Hours + " godz." : span.TotalHours >= 1 ? (int)span.TotalHours + " godz. " + span.Minutes + " min" : Math.Ceiling(span.TotalMinutes) + " min"); }
    }
    void CloseLicensing() { licenseTimer.Stop(); if (licenseApi != null) licenseApi.Dispose(); }
    void CloseWindow(object s, RoutedEventArgs e) { window.Close(); }
    void MinimizeWindow(object s, RoutedEventArgs e) { window.WindowState = WindowState.Minimized; }
    void MaximizeWindow(object s, RoutedEventArgs e)
    {
        // MaxHeight is capped to the work area before toggling, so a maximized window is no taller
        // than the work area.
        window.MaxHeight = SystemParameters.WorkArea.Height;
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
    /// <summary>
    /// The game list filter: the search text must match the name case-insensitively or appear in
    /// the numeric ID, and an empty search matches every game because IndexOf of an empty string
    /// returns 0. The Filter index then picks all (0), enabled (1) or running (2) games.
    /// </summary>
    bool CardFilter(object value)
    {
        Game game = (Game)value; bool visible = game.Name.IndexOf(Find<TextBox>("Search").Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0 || game.Id.ToString().Contains(Find<TextBox>("Search").Text.Trim());
        int mode = Find<ComboBox>("Filter").SelectedIndex;
        if (!visible) return false;
        if (mode == 0) return true;
        if (mode == 1 && game.Enabled) return true;
        // Running means present in cloudActive in cloud mode and in the local active map
        // otherwise; any other index hides the game.
        return mode == 2 && (CloudMode ? cloudActive.Contains(game.Id) : active.ContainsKey(game.Id));
    }
    void SelectVisible(object s, RoutedEventArgs e) { ToggleVisibleGames(); }
    void CatalogStandard(object s, RoutedEventArgs e) { ShowCatalog(false); }
    void CatalogAdd(object s, RoutedEventArgs e) { ShowCatalog(true); }
    void CopyAccount(object s, RoutedEventArgs e)
    {
        // Nothing is copied while accountId is 0; the Account text, not accountId, is what goes to
        // the clipboard.
        if (accountId == 0) return;
        // ExternalException is caught because another process can hold the clipboard.
        try { Clipboard.SetText(Find<TextBlock>("Account").Text); Notice("Skopiowano Steam ID.", true); }
        catch (ExternalException) { Notice("Schowek jest zajęty. Spróbuj ponownie.", true); }
    }
    void ShowLogs(object s, RoutedEventArgs e) { ShowDetails("Logi sesji", String.Join(Environment.NewLine, logs)); }
    void Autostart(object s, RoutedEventArgs e)
    {
        // Checking Autostart writes the quoted assembly path under the user's Run key; unchecking
        // deletes the value and tolerates its absence. Any failure reverts the checkbox.
        try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) if (Find<CheckBox>("Autostart").IsChecked == true) key.SetValue("Fennorio", "\"" + Assembly.GetExecutingAssembly().Location + "\""); else key.DeleteValue("Fennorio", false); }
        catch { Find<CheckBox>("Autostart").IsChecked = false; Notice("Nie udało się zmienić autostartu.", true); }
    }
    /// <summary>
    /// Dispatcher.Invoke runs the restore on the window's thread whichever thread raised the tray
    /// event, and the tray icon is hidden once the window is back.
    /// </summary>
    void RestoreWindow(object s, EventArgs e) { window.Dispatcher.Invoke(new Action(delegate { window.Show(); window.WindowState = WindowState.Normal; trayIcon.Visible = false; })); }
    void OnResize(object s, EventArgs e)
    {
        // Minimizing with Tray checked hides the window and shows the tray icon in place of the
        // taskbar entry.
        if (window.WindowState == WindowState.Minimized && Find<CheckBox>("Tray").IsChecked == true) { trayIcon.Visible = true; window.Hide(); }
    }
    void OnTick(object s, EventArgs e) { Tick(); }
    /// <summary>
    /// Licensing and cloud polling stop first; closing is set before Pause and StoreHistory run,
    /// and history is stored only after sessions are paused.
    /// </summary>
    void OnClosing(object s, CancelEventArgs e)
    {
        CloseLicensing();
        CloseCloudDashboard();
        closing = true;
        if (discordStatus != null) { discordStatus.Dispose(); discordStatus = null; }
        Pause(false); StoreHistory(); ticker.Stop(); trayIcon.Dispose();
    }
    /// <summary>
    /// A goal counts as unreadable when an enabled game has goal text that yielded no GoalHours.
    /// </summary>
    static bool HasUnreadableGoal(Game g) { return g.Enabled && !string.IsNullOrWhiteSpace(g.GoalText) && !g.GoalHours.HasValue; }
    static bool NeedsHours(Game g) { return g.Enabled && !g.GoalReached; }
    static bool IsEnabled(Game g) { return g.Enabled; }
    static bool IsSelected(Game g) { return g.Enabled; }
    /// <summary>
    /// Drops references to the login window and its controls, and resets displayedQr so a new
    /// window redraws the QR even when the code is unchanged.
    /// </summary>
    void OnCloudLoginClosed(object s, EventArgs e) { cloudLoginWindow = null; cloudQrImage = null; cloudLoginStatus = null; displayedQr = null; }
}
