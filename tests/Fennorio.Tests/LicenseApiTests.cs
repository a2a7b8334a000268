using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

public class LicenseApiTests
{
    [Fact]
    public void StandInServerIsRefused()
    {
        // The script path is quoted so that a checkout path containing spaces stays a single
        // argument.
        var info = new ProcessStartInfo("python3", "\"" + SteamFolder.FromCheckout("stubs/licence-server/server.py") + "\" 0")
        {
            UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
        };
        using (var server = Process.Start(info))
        {
            string previous = Environment.GetEnvironmentVariable("FENNORIO_SERVER");
            try
            {
                string listening = server.StandardOutput.ReadLine();
                Assert.StartsWith("listening 127.0.0.1:", listening);
                // Everything after "listening " (host and port) becomes the server address.
                Environment.SetEnvironmentVariable("FENNORIO_SERVER", listening.Substring("listening ".Length));
                using (var api = new LicenseApi())
                {
                    var headers = new Dictionary<string, string> { { "X-License-Device", "device" }, { "X-License-Token", "token" } };
                    Exception error = Record.Exception(() => api.Request("license/status", null, headers).Wait());
                    // The pinned certificate stops the request before any answer of the server
                    // reaches the caller: the stand-in saw the connection, the caller no 403.
                    Assert.NotNull(error);
                    Assert.IsNotType<InvalidOperationException>(error.GetBaseException());
                }
                // The server writes "connection" once it is reached, and the 5-second wait keeps a
                // silent server from hanging the test.
                var seen = server.StandardOutput.ReadLineAsync();
                Assert.True(seen.Wait(5000));
                Assert.Equal("connection", seen.Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("FENNORIO_SERVER", previous);
                server.Kill();
            }
        }
    }
}
