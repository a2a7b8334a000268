using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

/// <summary>
/// The "add more games" catalog backed by the signed-in user's linked Steam
/// library.
/// </summary>
public partial class Fennorio
{
    async void CatalogRefresh_Click(object sender, RoutedEventArgs args) => await ReloadCatalog();

    /// <summary>
    /// Catalog reads are driven by the visible tab. A request started while the
    /// page was hidden retries as soon as the page is displayed without needing
    /// a later account-link refresh.
    /// </summary>
    async void LoadCatalogWhenRequested()
    {
        if (closing) return;
        // A new account link supersedes any catalog read still in flight; the
        // generation stops the older task from clearing the new one's busy state.
        if (catalogRequested && requestedAccount != accountId)
        {
            catalogGeneration++;
            catalogRequested = false;
            catalogLoading = false;
            catalogGames.Clear();
            catalogMinutes.Clear();
            catalogStatus = null;
            FilterCatalog();
        }
        // Reads only while the catalog page is visible; otherwise the request waits for a later
        // call.
        if (!catalogRequested && Find<Grid>("CatalogPage").Visibility == Visibility.Visible) await ReloadCatalog();
    }

    /// <summary>
    /// Reads the active Steam library into the catalog. The window remains
    /// interactive while it is read, and a newer generation discards any late
    /// result.
    /// </summary>
    async Task ReloadCatalog()
    {
        // A call made while a read is running is dropped, not queued.
        if (catalogLoading || closing) return;
        catalogRequested = catalogLoading = true;
        requestedAccount = accountId;
        // Each read takes a new generation, so results, errors and busy-state resets from older
        // reads are ignored.
        int generation = ++catalogGeneration;
        Find<Button>("CatalogRefresh").IsEnabled = false;
        Text("CatalogStatus", "Wczytywanie gier z biblioteki Steam…");
        if (catalogGames.Count == 0) Text("CatalogEmpty", "");
        try
        {
            var library = await SteamLibraryCatalog.ReadActiveAsync();
            if (closing || generation != catalogGeneration) return;
            // A newer successful link consumes this queued request. If its read
            // is still running, its own generation controls the busy state.
            if (library.AccountId != 0 && requestedAccount != 0 && library.AccountId != requestedAccount)
            {
                // Clearing the request and zeroing the next-read time makes the next account read
                // due at once.
                catalogRequested = false;
                nextAccountRead = DateTime.MinValue;
                return;
            }

            // Objects already shown are reused so their state carries over; entries from games win
            // over catalog ones on a shared id.
            var existing = catalogGames.ToDictionary(g => g.Id);
            foreach (var g in games) existing[g.Id] = g;
            catalogGames.Clear();
            catalogMinutes.Clear();
            foreach (var source in library.Games.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                Game g;
                if (!existing.TryGetValue(source.Id, out g))
                    g = new Game { Id = source.Id, Name = source.Name };
                // A game without minutes keeps its earlier playtime and gets no catalogMinutes
                // entry.
                if (source.Minutes.HasValue)
                {
                    catalogMinutes[source.Id] = source.Minutes.Value;
                    g.SetPlaytime(source.Minutes);
                }
                catalogGames.Add(g);
            }
            catalogStatus = library.Status;
        }
        catch (Exception)
        {
            if (closing || generation != catalogGeneration) return;
            // The catalog is left untouched, so an earlier read stays on screen.
            catalogStatus = catalogGames.Count > 0
                ? "Odświeżenie nie powiodło się. Wyświetlono poprzedni odczyt."
                : "Nie udało się odczytać biblioteki. Sprawdź, czy Steam jest zalogowany, i kliknij Odśwież.";
        }
        finally
        {
            // Only the newest read releases the busy flag and the refresh button.
            if (!closing && generation == catalogGeneration)
            {
                catalogLoading = false;
                Find<Button>("CatalogRefresh").IsEnabled = true;
                FilterCatalog();
            }
        }
    }
}
