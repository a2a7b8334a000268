using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The registry is one for the whole process, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A Steam folder of the test's own, named in the registry as the Steam client names its own;
// Dispose puts the registry values back as they were and deletes the folder.
sealed class SteamFolder : IDisposable
{
    const string SteamKey = @"Software\Valve\Steam", ProcessKey = @"Software\Valve\Steam\ActiveProcess";
    readonly object oldPath, oldUser;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "fennorio-steam-" + Guid.NewGuid().ToString("N"));

    public SteamFolder(uint user, bool named = true)
    {
        oldPath = Swap(SteamKey, "SteamPath", named ? Root : null);
        oldUser = Swap(ProcessKey, "ActiveUser", (int)user);
        Directory.CreateDirectory(Root);
    }

    static object Swap(string path, string name, object value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
        {
            object old = key.GetValue(name);
            if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value);
            return old;
        }
    }

    public string Write(string relative, string text)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    // A file of this checkout, such as a stand-in under stubs/.
    public static string FromCheckout(string relative)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
        return Path.Combine(folder, relative);
    }

    public void Dispose()
    {
        Swap(SteamKey, "SteamPath", oldPath);
        Swap(ProcessKey, "ActiveUser", oldUser);
        Directory.Delete(Root, true);
    }
}
