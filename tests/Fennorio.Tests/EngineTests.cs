/*
 * Runs the fennorio-idle executable from the test output folder as a child process, then checks
 * the first line it prints and its exit code. Start sets STEAM_STANDIN_USER and
 * STEAM_STANDIN_APPS, which describe the signed-in user and the owned apps. Run waits for the
 * process to end by itself. Only the ready case keeps the engine running and ends it by writing
 * STOP.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The engine as StartSession runs it: one app id, the first output line, then STOP on standard input.
public class EngineTests
{
    static Process Start(string arguments, string user, string apps)
    {
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fennorio-idle.exe"), arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, CreateNoWindow = true
        };
        // The variable is removed first so a value inherited from the test runner cannot leak in.
        // A null user leaves it unset, and the probe test reads that as Steam being offline.
        info.EnvironmentVariables.Remove("STEAM_STANDIN_USER");
        if (user != null) info.EnvironmentVariables["STEAM_STANDIN_USER"] = user;
        // The apps variable is always set, and is empty when no apps are given.
        info.EnvironmentVariables["STEAM_STANDIN_APPS"] = apps ?? "";
        return Process.Start(info);
    }

    static Tuple<string, int> Run(string arguments, string user = null, string apps = null)
    {
        using (var process = Start(arguments, user, apps))
        {
            // ReadToEnd returns only after the process closes standard output, so the wait below
            // acts as a timeout guard.
            string output = process.StandardOutput.ReadToEnd().Trim();
            Assert.True(process.WaitForExit(10000));
            return Tuple.Create(output, process.ExitCode);
        }
    }

    [Fact]
    public void OwnedGameIsReadyUntilStop()
    {
        using (var process = Start("620", "5", "440,620"))
        {
            Assert.Equal("READY", process.StandardOutput.ReadLine());
            // The 300 ms wait must time out, which shows the engine keeps running after READY
            // instead of exiting.
            Assert.False(process.WaitForExit(300));
            process.StandardInput.WriteLine("STOP");
            Assert.True(process.WaitForExit(10000));
            Assert.Equal(0, process.ExitCode);
        }
    }

    [Fact]
    public void ProbeTellsWhetherSteamRuns()
    {
        Assert.Equal(Tuple.Create("STEAM_RUNNING", 0), Run("--probe", "0"));
        Assert.Equal(Tuple.Create("STEAM_OFFLINE", 0), Run("--probe"));
    }

    [Fact]
    public void UnownedGameOrNobodySignedInIsNotOwned()
    {
        Assert.Equal(Tuple.Create("NOT_OWNED", 4), Run("620", "5", "440"));
        // User 0 still gives NOT_OWNED with exit code 4, even though the app is listed.
        Assert.Equal(Tuple.Create("NOT_OWNED", 4), Run("620", "0", "620"));
    }

    [Fact]
    public void SteamNotRunningIsAnError()
    {
        Assert.Equal(Tuple.Create("ERROR", 3), Run("620", null, "620"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("620 440")]
    [InlineData("0")]
    [InlineData("abc")]
    public void BadArgumentsExitTwo(string arguments)
    {
        // An empty argument list, two ids, id 0 and a non-numeric id each print nothing and exit
        // with code 2.
        Assert.Equal(Tuple.Create("", 2), Run(arguments, "5", "620"));
    }
}
