/*
 * Keeps a local view of the remote farm in step with the server: a timer and a start handler poll
 * the "status" route, and each edit sends one change request. Every successful reply replaces
 * cloudSnapshot and is passed to ApplyCloudSnapshot. cloudRequestPending allows one request at a
 * time, and CloudEditable refuses edits while a request is pending, after a failed poll, or while
 * the farm runs. A failed poll clears cloudFresh, which blocks edits until a later poll succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

public partial class Fennorio
{
    async void cloudTimer_Tick(object s, EventArgs e) => await RefreshCloud();

    async void StartCloud(object s, RoutedEventArgs e)
    {
        // The timer keeps polling afterwards; the first refresh runs at once instead of waiting
        // for a tick.
        cloudTimer.Start();
        await RefreshCloud();
    }

    async Task RefreshCloud()
    {
        // A tick that arrives while a request is outstanding is dropped, not queued.
        if (cloudHttp == null || cloudRequestPending || closing) return;
        if (string.IsNullOrEmpty(licenseToken))
        {
            // Without a license the snapshot counts as stale, so CloudEditable refuses edits.
            cloudFresh = false;
            cloudFailure = "Aktywuj licencję FennoRio Pro, aby połączyć swoje konto Steam.";
            return;
        }
        cloudRequestPending = true;
        try
        {
            cloudSnapshot = await CloudRequest("status", null);
            if (closing) return;
            cloudFresh = true;
            ApplyCloudSnapshot(false);
        }
        catch (Exception error)
        {
            cloudFresh = false;
            // InvalidOperationException messages are shown as they are; any other failure gets a
            // generic retry message, and the next tick tries again.
            cloudFailure = error is InvalidOperationException ? error.Message : "Brak połączenia z VPS. Trwa ponawianie…";
        }
        finally
        {
            cloudRequestPending = false;
            if (!closing) Update();
        }
    }

    // The guards of SetCloudRunning; nothing changes either while the farm runs.
    bool CloudEditable()
    {
        if (!LicenseValid)
        {
            Notice("Aktywuj licencję FennoRio Pro.", true);
            return false;
        }
        // Edits are allowed only with a client, no request in flight, a successful last reply, and
        // the farm stopped.
        return cloudHttp != null && !cloudRequestPending && cloudFresh && !cloudRunning;
    }

    // Sends one change of the farm; the answer is the new snapshot.
    async Task SendCloudChange(string route, object payload, bool force)
    {
        // Setting this first makes RefreshCloud and CloudEditable refuse overlapping requests
        // until the reply or failure.
        cloudRequestPending = true;
        Update();
        try
        {
            cloudSnapshot = await CloudRequest(route, payload);
            if (!closing)
            {
                cloudFresh = true;
                ApplyCloudSnapshot(force);
            }
        }
        catch (Exception error) { Notice(error.Message, true); }
        finally
        {
            cloudRequestPending = false;
            if (!closing) Update();
        }
    }

    async Task SaveCloudDurationAsync()
    {
        if (!CloudMode || cloudRunning || !CloudEditable()) return;
        // Duration indexes 0–3 are no limit, 1 h, 8 h and 24 h.
        await SendCloudChange("duration", new { hours = new[] { 0, 1, 8, 24 }[Find<ComboBox>("Duration").SelectedIndex] }, false);
    }

    async Task SetCloudFarmingAsync(Dictionary<uint, bool> changes, bool force = true)
    {
        if (!CloudEditable()) return;
        // Id 0 stands for every game; null means the checkbox has already changed its game.
        if (changes != null)
        {
            // The flag is reset in finally even if an assignment throws.
            selectingGames = true;
            try
            {
                foreach (Game game in games)
                {
                    bool enabled;
                    // A game's own entry is tried before id 0, so {0: true, 730: false} enables
                    // every game except 730.
                    if (changes.TryGetValue(game.Id, out enabled) || changes.TryGetValue(0, out enabled)) game.Enabled = enabled;
                }
            }
            finally { selectingGames = false; }
        }
        // The full enabled list is sent, not just the changes; a game without a goal sends 0.0
        // hours.
        await SendCloudChange("games", new { games = games.Where(g => g.Enabled).Select(g => new { id = g.Id, name = g.Name, hours = g.GoalHours == null ? 0.0 : g.GoalHours.Value }).ToArray() }, force);
    }

    async Task RemoveCloudGameAsync(Game[] games, bool force)
    {
        if (!CloudEditable()) return;
        foreach (Game game in games)
        {
            game.PropertyChanged -= GameSelectionChanged;
            this.games.Remove(game);
        }
        // Only the ids are sent; the reply snapshot is applied as with any other change.
        await SendCloudChange("remove", new { ids = games.Select(g => g.Id).ToArray() }, force);
    }
}
