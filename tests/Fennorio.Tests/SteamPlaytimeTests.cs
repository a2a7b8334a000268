/*
 * Checks SteamPlaytime, which parses text KeyValues from localconfig.vdf into minutes per app id
 * and formats minutes as hours with a decimal comma. ReadActive reads only the signed-in account's
 * userdata file, and account 0 gives an empty result.
 */
using System;
using Xunit;

public class SteamPlaytimeTests
{
    /// <summary>
    /// App 620 has 150 minutes, app 7 has 0, and app 8 has no Playtime key.
    /// </summary>
    const string Config = @"""UserLocalConfigStore"" { ""Software"" { ""Valve"" { ""Steam"" { ""apps"" {
        ""620"" { ""Playtime"" ""150"" ""Playtime2wks"" ""10"" }
        ""7"" { ""Playtime"" ""0"" }
        ""8"" { ""LastPlayed"" ""99"" } } } } } }";

    [Fact]
    public void ReadActiveReadsTheSignedInAccountsHours()
    {
        using (var steam = new SteamFolder(42))
        {
            // Account 41 gets 999 minutes, so reading 150 proves that only account 42's file was
            // used.
            steam.Write(@"userdata/41/config/localconfig.vdf", Config.Replace("150", "999"));
            steam.Write(@"userdata/42/config/localconfig.vdf", Config);
            var hours = SteamPlaytime.ReadActive();
            Assert.Equal(150, hours[620]);
            // 150 minutes divided by 60 is 2.5 hours, written with a decimal comma.
            Assert.Equal("2,5 godz.", SteamPlaytime.Format(hours[620]));
        }
    }

    [Fact]
    public void ReadActiveWithoutAnAccountIsEmpty()
    {
        using (var steam = new SteamFolder(0))
        {
            steam.Write(@"userdata/0/config/localconfig.vdf", Config);
            Assert.Empty(SteamPlaytime.ReadActive());
        }
    }

    [Fact]
    public void ZeroMinutesStayApartFromUnknown()
    {
        var hours = SteamPlaytime.Parse(Config);
        Assert.Equal(0, hours[7]);
        // App 8 has no entry at all while app 7 maps to 0, and a null value formats as a dash.
        Assert.False(hours.ContainsKey(8));
        Assert.Equal("0,0 godz.", SteamPlaytime.Format(hours[7]));
        Assert.Equal("—", SteamPlaytime.Format(null));
    }

    [Fact]
    public void KeysMatchInAnyCaseAndCommentsAreSkipped()
    {
        // The first line is a comment that would otherwise add app 1. Keys match in any case, and
        // the trailing note holds a brace and quotes that must not count.
        var hours = SteamPlaytime.Parse(@"// ""UserLocalConfigStore"" { ""apps"" { ""1"" { ""Playtime"" ""5"" } }
""userlocalconfigstore"" { ""SOFTWARE"" { ""valve"" { ""steam"" { ""Apps"" { // a note with { and ""quotes""
  ""620"" { ""playtime"" ""150"" } } } } } }");
        Assert.Equal(150, hours[620]);
        Assert.Single(hours);
    }

    [Theory]
    [InlineData("\"a\" { \"b\" \"c\"")]
    [InlineData("\"a\" { \"b\" \"c\" } }")]
    [InlineData("\"a\" { \"b\" }")]
    public void CutOrStrayBraceIsRefused(string text)
    {
        Assert.Throws<FormatException>(() => SteamPlaytime.Parse(text));
    }
}
