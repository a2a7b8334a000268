/*
 * Builds a Steam folder for account 42 holding localconfig playtimes and a library-cache entry,
 * then reads it through SteamLibraryCatalog.ReadActiveAsync. When a licence report and appinfo.vdf
 * are present, the listed games follow the licences and take their names from appinfo. Without a
 * licence report, the apps seen in config and cache are listed under placeholder names with a
 * partial-read status. No signed-in account, or no Steam installation, gives an empty list and a
 * fixed status text.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class SteamLibraryCatalogTests
{
    /// <summary>
    /// Playtime minutes per app, including 0 for app 20. The tests keep that 0 apart from unknown
    /// minutes, which print as an empty string.
    /// </summary>
    const string Config = @"""UserLocalConfigStore"" { ""Software"" { ""Valve"" { ""Steam"" { ""apps"" {
        ""10"" { ""Playtime"" ""150"" } ""20"" { ""Playtime"" ""0"" } ""228980"" { ""Playtime"" ""5"" } } } } } }";

    static SteamLibraryCatalog.Result Read()
    {
        // Blocks on the asynchronous read through Result.
        return SteamLibraryCatalog.ReadActiveAsync().Result;
    }

    // Played apps 10, 20 and 228980, and 40 seen in the library cache.
    static SteamFolder Library()
    {
        var steam = new SteamFolder(42);
        steam.Write("userdata/42/config/localconfig.vdf", Config);
        steam.Write("userdata/42/config/librarycache/40.json", "{}");
        return steam;
    }

    // appinfo.vdf version 0x27: per app its size, a 40-byte prefix, then binary KeyValues with
    // appinfo/common/name and type.
    static void WriteAppInfo(SteamFolder steam, params string[][] apps)
    {
        Directory.CreateDirectory(Path.Combine(steam.Root, "appcache"));
        using (var w = new BinaryWriter(File.Create(Path.Combine(steam.Root, "appcache", "appinfo.vdf"))))
        {
            w.Write(0x07564427u);
            w.Write(1u);
            foreach (string[] app in apps)
            {
                var kv = new MemoryStream();
                using (var k = new BinaryWriter(kv, Encoding.UTF8, true))
                {
                    // Type byte 0 opens a nested section and 1 holds a string value, each key and
                    // value null-terminated. The three 8 bytes close common, appinfo and the outer
                    // level.
                    k.Write((byte)0); k.Write(Encoding.UTF8.GetBytes("appinfo\0"));
                    k.Write((byte)0); k.Write(Encoding.UTF8.GetBytes("common\0"));
                    k.Write((byte)1); k.Write(Encoding.UTF8.GetBytes("name\0" + app[1] + "\0"));
                    k.Write((byte)1); k.Write(Encoding.UTF8.GetBytes("type\0" + app[2] + "\0"));
                    k.Write((byte)8); k.Write((byte)8); k.Write((byte)8);
                }
                w.Write(uint.Parse(app[0]));
                // The size field counts the 40-byte prefix plus the KeyValues bytes, for example
                // 40 + 60 when the KeyValues take 60 bytes.
                w.Write((uint)(40 + kv.Length));
                w.Write(new byte[40]);
                w.Write(kv.ToArray());
            }
            // A zero app id ends the list of apps.
            w.Write(0u);
        }
    }

    [Fact]
    public void LicenceReportGivesTheOwnedGames()
    {
        using (var steam = Library())
        {
            File.Copy(SteamFolder.FromCheckout("stubs/steam-console/steam.sh"), Path.Combine(steam.Root, "steam.exe"));
            // The console log holds a licence report for package 300 with app 90, and app 90 must
            // not appear in the result.
            steam.Write("logs/console_log.txt", "[2026-11-15 10:00:00] -ifrunning +licenses_print +app_status 7\n[2026-11-15 10:00:00] License packageID 300:\n[2026-11-15 10:00:00]  - State : Active\n[2026-11-15 10:00:00]  - Apps : 90, (1 in total)\n[2026-11-15 10:00:00] App Status 7 printed\n");
            // Three packages: package 0 whose state text carries flags, package 100, and package
            // 200, which is expired.
            steam.Write("licenses.txt", string.Join("\n",
                "License packageID 0:", " - State : Active( flags 0 )", " - Apps : 10, 50, (2 in total)",
                "License packageID 100:", " - State : Active", " - Apps : 20, 228980, 60, 80, (4 in total)",
                "License packageID 200:", " - State : Expired", " - Apps : 70, (1 in total)"));
            // Per app: id, name and type. The type is Game for app 20, DLC for app 60, and
            // lower-case game for app 80.
            WriteAppInfo(steam, new[] { "20", "Twenty", "Game" }, new[] { "60", "Sixty", "DLC" }, new[] { "80", "Eighty", "game" });
            var library = Read();
            Assert.StartsWith("Biblioteka konta Steam", library.Status);
            // App 10 keeps its placeholder name and 150 minutes, 20 takes its appinfo name, and 80
            // is listed despite its lower-case type and unknown minutes. Apps 50, 60, 70, 90,
            // 228980 and 40 are absent.
            Assert.Equal(new[] { "10 Steam 10 150", "20 Twenty 0", "80 Eighty " },
                library.Games.OrderBy(g => g.Id).Select(g => g.Id + " " + g.Name + " " + g.Minutes));
        }
    }

    [Fact]
    public void WithoutALicenceReportTheSeenAppsArePartial()
    {
        using (var steam = Library())
        {
            var library = Read();
            Assert.StartsWith("Odczyt częściowy", library.Status);
            // App 40, known only from the library cache, is listed with unknown minutes next to
            // the two apps that have playtimes.
            Assert.Equal(new[] { "10 Steam 10 150", "20 Steam 20 0", "40 Steam 40 " },
                library.Games.OrderBy(g => g.Id).Select(g => g.Id + " " + g.Name + " " + g.Minutes));
        }
    }

    [Fact]
    public void NoAccountOrNoSteamFolderReadsNothing()
    {
        using (new SteamFolder(0))
        {
            var library = Read();
            Assert.Empty(library.Games);
            Assert.Equal("Zaloguj się w aplikacji Steam i odśwież bibliotekę.", library.Status);
        }
        using (new SteamFolder(42, named: false))
        {
            var library = Read();
            Assert.Empty(library.Games);
            // The account id is still reported when no Steam installation is found.
            Assert.Equal(42u, library.AccountId);
            Assert.Equal("Nie znaleziono instalacji Steam.", library.Status);
        }
    }
}
