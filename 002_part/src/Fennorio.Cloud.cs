using System;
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
        cloudTimer.Start();
        await RefreshCloud();
    }

    async Task RefreshCloud()
    {
        // Timer ticks that arrive while a request is pending are skipped.
        if (cloudHttp == null || cloudRequestPending || closing) return;
        if (string.IsNullOrEmpty(licenseToken))
        {
            cloudFresh = false;
            cloudFailure = "Aktywuj licencję FennoRio Pro, aby połączyć swoje konto Steam.";
            return;
        }
        cloudRequestPending = true;
        try
        {
            cloudSnapshot = await CloudRequest("status", null);
            // The window may have closed during the request.
            if (closing) return;
            cloudFresh = true;
            ApplyCloudSnapshot(false);
        }
        catch (Exception error)
        {
            cloudFresh = false;
            // InvalidOperationException messages are shown as they are; any other failure counts
            // as lost connection and the timer retries.
            cloudFailure = error is InvalidOperationException ? error.Message : "Brak połączenia z VPS. Trwa ponawianie…";
        }
        finally
        {
            cloudRequestPending = false;
            if (!closing) Update();
        }
    }
}
