// Stand-in for the Steam client's Steamworks API (Steamworks.NET is not served by the package
// registry). It holds only the members that the engine calls. The "client" is read from the
// environment: STEAM_STANDIN_USER is the signed-in account id (unset: Steam is not running;
// 0: running, nobody signed in) and STEAM_STANDIN_APPS the account's app ids, comma-separated.
using System;
using System.Linq;

namespace Steamworks {
    public struct AppId_t {
        public readonly uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
    }

    public static class SteamAPI {
        internal static bool initialized;

        public static bool IsSteamRunning() {
            return Environment.GetEnvironmentVariable("STEAM_STANDIN_USER") != null;
        }

        // Like the client, Init needs a running Steam and the app id that the caller set.
        public static bool Init() {
            uint app;
            initialized = IsSteamRunning() && uint.TryParse(Environment.GetEnvironmentVariable("SteamAppId"), out app);
            return initialized;
        }

        public static void RunCallbacks() { Require(); }

        public static void Shutdown() { initialized = false; }

        internal static void Require() {
            if (!initialized) throw new InvalidOperationException("Steamworks is not initialized.");
        }
    }

    public static class SteamUser {
        public static bool BLoggedOn() {
            SteamAPI.Require();
            uint user;
            return uint.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_USER"), out user) && user != 0;
        }
    }

    public static class SteamApps {
        public static bool BIsSubscribedApp(AppId_t appId) {
            SteamAPI.Require();
            string apps = Environment.GetEnvironmentVariable("STEAM_STANDIN_APPS") ?? "";
            return apps.Split(',').Any(id => id.Trim() == appId.m_AppId.ToString());
        }
    }
}
