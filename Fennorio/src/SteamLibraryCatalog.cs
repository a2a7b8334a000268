/*
 * Builds a game list for the account that the running Steam client reports as active, using local
 * files and the client's own console output. ReadActiveAsync runs ReadLocal on a pool thread.
 * ReadLocal first gathers candidate app ids from recorded playtime and from the per-user library
 * cache folder. It then swaps them for the ids that ReadLicenses proves from a license report, and
 * keeps the candidates if that step throws one of the caught errors. ReadNames adds display names
 * from appinfo.vdf and drops excluded app types, and the binary readers share ReadString and a
 * nesting limit of 64.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

// Reads the signed-in account's Steam library from the local Steam client,
// without a Web API key or Steam Guard callback.
internal static class SteamLibraryCatalog {
    /// <summary>
    /// One library row; Minutes stays null when the playtime data has no entry for the app.
    /// </summary>
    internal sealed class Entry {
        public uint Id { get; set; }
        public string Name { get; set; }
        public long? Minutes { get; set; }
    }
    /// <summary>
    /// AccountId 0 means no active user was found; every return path of ReadLocal sets Status.
    /// </summary>
    internal sealed class Result {
        public List<Entry> Games = new List<Entry>();
        public uint AccountId;
        public string Status;
    }

    // ActiveProcess keeps the identity used by the current Steam client, unlike
    // LoginUsers' "MostRecent", which can name a different account.
    static uint CurrentAccount() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess")) {
            // A missing key gives 0, which ReadLocal treats as no signed-in account.
            return key == null ? 0 : (uint)Convert.ToInt64(key.GetValue("ActiveUser", 0));
        }
    }

    public static Task<Result> ReadActiveAsync() {
        // The account is read once here, and ReadLocal reads it again after the license report to
        // catch a switch in between.
        return Task.Run(() => ReadLocal(CurrentAccount()));
    }

    static Result ReadLocal(uint user) {
        Result r = new Result { AccountId = user };
        if (user == 0) {
            r.Status = "Zaloguj się w aplikacji Steam i odśwież bibliotekę.";
            return r;
        }

        string root;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            root = key == null ? null : key.GetValue("SteamPath") as string;

        // Starts empty, so a failed playtime read still leaves a usable empty candidate set;
        // exception types other than the two caught ones propagate.
        var openedByUser = new Dictionary<uint, long>();
        try {
            // These values can be stale, so they only select ownership candidates.
            openedByUser = SteamPlaytime.ReadActive();
        } catch (IOException) { } catch (FormatException) { }

        if (string.IsNullOrEmpty(root)) {
            r.Status = "Nie znaleziono instalacji Steam.";
            return r;
        }

        // Candidates are the union of apps with playtime and the numeric names of the *.json files
        // in librarycache, so "12345.json" adds 12345 and a non-numeric file name is skipped.
        var ids = new HashSet<uint>(openedByUser.Keys);
        string cache = Path.Combine(root, "userdata", user.ToString(), "config", "librarycache");
        if (Directory.Exists(cache))
            foreach (string file in Directory.GetFiles(cache, "*.json")) {
                uint id;
                if (uint.TryParse(Path.GetFileNameWithoutExtension(file), out id)) ids.Add(id);
            }

        bool licensesRead = false;
        try {
            HashSet<uint> owned = ReadLicenses(root, ids);
            // The console report describes whichever user the client is running as, so the account
            // is checked after it; the InvalidOperationException is not among the caught types and
            // faults the returned task.
            if (CurrentAccount() != user) throw new InvalidOperationException("Konto Steam uległo zmianie.");
            // On success only license-proven ids remain, so candidates without an active license
            // are dropped.
            ids = owned;
            licensesRead = true;
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        } catch (InvalidDataException) {
        } catch (Win32Exception) {}

        // Steam's app index supplies names and drops DLC, tools and other
        // non-game entries.
        var names = ReadNames(Path.Combine(root, "appcache", "appinfo.vdf"), ids);

        foreach (uint appId in ids) {
            // Ids 0 and 228980 are never listed.
            if (appId == 0 || appId == 228980) continue;
            string name;
            // A null name from ReadNames marks an excluded type; an id missing from names is still
            // listed under the fallback "Steam <id>".
            if (names.TryGetValue(appId, out name) && name == null) continue;
            long minutes;
            r.Games.Add(new Entry {
                Id = appId,
                Name = name ?? "Steam " + appId,
                Minutes = openedByUser.TryGetValue(appId, out minutes) ? (long?)minutes : null
            });
        }
        // licensesRead chooses between the full and the partial status text, and the count is the
        // number of entries actually added.
        r.Status = (licensesRead ? "Biblioteka konta Steam  ·  " : "Odczyt częściowy  ·  ") +
                   "Liczba pozycji: " + r.Games.Count;
        if (!licensesRead) r.Status += ". Odśwież po zalogowaniu w Steam.";
        return r;
    }

    // Asks the installed client for this account's typed license report. The
    // -ifrunning check never starts a second client.
    static HashSet<uint> ReadLicenses(string root, HashSet<uint> seenByUser) {
        string log = Path.Combine(root, "logs", "console_log.txt");
        // The log is opened and moved to its end before the command starts, so only text written
        // after the request is read; the sharing flags let the client keep writing and rotating
        // it.
        using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete)) {
            stream.Seek(0, SeekOrigin.End);
            // The process handle is disposed at once, because the output arrives through the
            // running client's console log and not from this process.
            using (Process process = Process.Start(new ProcessStartInfo(
                Path.Combine(root, "steam.exe"),
                "-ifrunning +licenses_print +app_status 7")
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden })) {}

            var text = new StringBuilder();
            using (var reader = new StreamReader(stream)) {
                var wait = Stopwatch.StartNew();
                // Polls every 120 ms for up to 10 seconds and rescans all accumulated text each
                // time; text beyond 32 MiB aborts with InvalidDataException.
                while (wait.Elapsed < TimeSpan.FromSeconds(10)) {
                    string more = reader.ReadToEnd();
                    if (more.Length > 0) {
                        text.Append(more);
                        if (text.Length > 32 * 1024 * 1024) throw new InvalidDataException();
                        // The periodic console tail can contain old packageIDs.
                        // Search only inside this command's complete report.
                        string all = text.ToString();
                        // The slice runs from the echoed command line to the first "App Status 7"
                        // line that follows it, so it holds only the license listing.
                        int start = all.IndexOf("-ifrunning +licenses_print +app_status 7",
                                                StringComparison.OrdinalIgnoreCase);
                        int end = start < 0 ? -1 : all.IndexOf("] App Status 7 ", start, StringComparison.Ordinal);
                        if (end >= 0)
                            return ParseLicenses(all.Substring(start, end - start), root, seenByUser);
                    }
                    Thread.Sleep(120);
                }
            }
        }
        // Reached when the closing marker never appears within the time limit; ReadLocal catches
        // this and keeps the candidates.
        throw new InvalidDataException("Steam nie zakończył raportu licencji.");
    }

    static HashSet<uint> ParseLicenses(string report, string root, HashSet<uint> seen) {
        // Console timestamps are prefixes, not an unindented left gutter.
        string text = Regex.Replace(report, @"(?m)^\[\d{4}-[^\]\r\n]+\] ", "");
        var licenses = Regex.Matches(text,
            @"(?ms)^License packageID (\d+):\s*(.*?)(?=^License packageID |\z)");
        // A report with no license blocks counts as unreadable, not as an empty library.
        if (licenses.Count == 0) throw new InvalidDataException();
        var ids = new HashSet<uint>();
        var partial = new Dictionary<uint, int>();

        foreach (Match license in licenses) {
            uint package = uint.Parse(license.Groups[1].Value, CultureInfo.InvariantCulture);
            string body = license.Groups[2].Value;
            if (!Regex.IsMatch(body, @"- State\s*:\s*Active\b", RegexOptions.IgnoreCase))
                continue;

            // The Apps line must list ids followed by a parenthesized total; an active license
            // without it fails the whole read.
            Match apps = Regex.Match(body, @"- Apps\s*:\s*([\d,\s.]*?)\(\s*(\d+) in total\)");
            if (!apps.Success) throw new InvalidDataException();
            int expected = int.Parse(apps.Groups[2].Value, CultureInfo.InvariantCulture);
            var parsed = Regex.Matches(apps.Groups[1].Value, @"\d+");
            // If the printed total differs from the ids found, for example "(12 in total)" with
            // only 10 ids shown, the package is resolved through packageinfo.vdf with 12 as its
            // expected size.
            if (expected != parsed.Count) { partial[package] = expected; continue; }
            foreach (Match value in parsed) {
                uint app = uint.Parse(value.Value, CultureInfo.InvariantCulture);
                // packageID 0 is the account's shared set; its apps only count
                // when they were already seen for this user.
                if (package != 0 || seen.Contains(app)) ids.Add(app);
            }
        }

        // A typed count mismatch means the printed app list is incomplete.
        // A missing entry means this installation cannot prove ownership.
        if (partial.Count > 0) {
            // Each deferred package must be found with exactly its expected app count, otherwise
            // the whole license read throws and ReadLocal falls back to the candidates.
            var resolved = ReadPackageApps(Path.Combine(root, "appcache", "packageinfo.vdf"), partial);
            foreach (var package in partial) {
                HashSet<uint> members;
                if (!resolved.TryGetValue(package.Key, out members) ||
                    members.Count != package.Value) throw new InvalidDataException();
                foreach (uint id in members)
                    if (package.Key != 0 || seen.Contains(id)) ids.Add(id);
            }
        }
        return ids;
    }

    /// <summary>
    /// Walks packageinfo.vdf records, each made of a package id, a fixed header of 24 or 32 bytes
    /// chosen by the magic value, and a KeyValues tree; it stops at the uint.MaxValue sentinel, at
    /// end of file, or once every wanted package is found.
    /// </summary>
    static Dictionary<uint, HashSet<uint>> ReadPackageApps(string path, Dictionary<uint, int> wanted) {
        var result = new Dictionary<uint, HashSet<uint>>();
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete))
        using (BinaryReader r = new BinaryReader(stream)) {
            uint magic = r.ReadUInt32();
            if (magic != 0x06565527 && magic != 0x06565528) throw new InvalidDataException();
            r.ReadUInt32();
            while (stream.Position + 4 <= stream.Length) {
                uint packageId = r.ReadUInt32();
                if (packageId == uint.MaxValue) break;
                stream.Position += magic == 0x06565528 ? 32 : 24;
                var apps = wanted.ContainsKey(packageId) ? new HashSet<uint>() : null;
                // Unwanted records are parsed with a null set, because their length is known only
                // by walking the tree.
                ReadPackageNode(r, 0, false, apps);
                if (apps != null) result[packageId] = apps;
                if (result.Count == wanted.Count) break;
            }
        }
        return result;
    }

    // Binary KeyValues v1. packageinfo value type 2 is UINT32.
    static void ReadPackageNode(BinaryReader r, int depth, bool inApps, HashSet<uint> apps) {
        // Limits recursion so that a corrupt file cannot nest without end.
        if (depth > 64) throw new InvalidDataException();
        while (r.BaseStream.Position < r.BaseStream.Length) {
            byte type = r.ReadByte();
            if (type == 8 || type == 11) return;
            string key = ReadString(r, r.BaseStream.Length);
            // Only a section named appids directly inside the record's top-level section collects
            // values; sections nested deeper under it pass inApps as false.
            if (type == 0) ReadPackageNode(r, depth + 1, depth == 1 && key == "appids", apps);
            else if (type == 1) ReadString(r, r.BaseStream.Length);
            else if (type == 2) { uint n = r.ReadUInt32(); if (inApps && apps != null) apps.Add(n); }
            else switch (type) {
                // Fixed-width values are skipped by size, and any unknown type makes the file
                // unreadable.
                case 3: case 4: case 6: r.BaseStream.Position += 4; break;
                case 7: case 10: r.BaseStream.Position += 8; break;
                default: throw new InvalidDataException();
            }
        }
        // Running out of stream without an end marker throws EndOfStreamException, an IOException,
        // which ReadLocal catches.
        throw new EndOfStreamException();
    }

    // Reads names and store types from appinfo.vdf. Apps without a name still
    // pass into the library list; excluded types map to null.
    static Dictionary<uint, string> ReadNames(string path, HashSet<uint> wanted) {
        var result = new Dictionary<uint, string>();
        // Without the file the map stays empty and every app gets the fallback name.
        if (!File.Exists(path)) return result;
        try {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (BinaryReader r = new BinaryReader(stream)) {
                uint header = r.ReadUInt32();
                int version = (int)(header & 0xff);
                // The low byte is the version; an unknown header or a version outside 0x27 to 0x29
                // returns an empty map instead of failing.
                if (header >> 8 != 0x075644 || version < 0x27 || version > 0x29) return result;
                r.ReadUInt32();

                string[] keys = null;
                // Version 0x29 keeps key strings in a table at a stored offset; it is loaded
                // first, the position is restored, and ReadCommon then resolves keys by index.
                if (version == 0x29) {
                    long tableOffset = r.ReadInt64();
                    if (tableOffset < 16 || tableOffset > stream.Length - 4) return result;
                    long current = stream.Position;
                    stream.Position = tableOffset;
                    int count = r.ReadInt32();
                    if (count < 0 || count > 1000000) return result;
                    keys = new string[count];
                    for (int i = 0; i < count; i++) keys[i] = ReadString(r, stream.Length);
                    stream.Position = current;
                }

                while (stream.Position + 4 <= stream.Length) {
                    uint appId = r.ReadUInt32();
                    // An app id of 0 ends the record list.
                    if (appId == 0) break;
                    uint size = r.ReadUInt32();
                    long end = stream.Position + size;
                    // Each record has a fixed prefix before its tree, 60 bytes from version 0x28
                    // and 40 before; a record smaller than that, or one running past the file,
                    // stops the scan.
                    int prefix = version >= 0x28 ? 60 : 40;
                    if (end > stream.Length || size < prefix) break;
                    if (wanted.Contains(appId)) {
                        stream.Position += prefix;
                        string name = null, appType = null;
                        // A malformed tree is abandoned with whatever it has set so far, and the
                        // scan continues because the record end is already known.
                        try { ReadCommon(r, end, keys, 0, false, ref name, ref appType); }
                        catch (InvalidDataException) {}
                        // Excluded types map to null so that ReadLocal skips them; a blank name
                        // adds no entry, which leads to the fallback name.
                        if (appType != null && new[] { "DLC", "Tool", "Config", "Driver", "Depot", "Music", "Advertising" }
                            .Contains(appType, StringComparer.OrdinalIgnoreCase)) result[appId] = null;
                        else if (!string.IsNullOrWhiteSpace(name)) result[appId] = name;
                    }
                    // Always jumps to the record end, however far parsing got.
                    stream.Position = end;
                }
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) { }
        catch (InvalidDataException) {}
        return result;
    }

    static string ReadString(BinaryReader reader, long end) {
        using (MemoryStream buffer = new MemoryStream()) {
            // Reads bytes up to a NUL as UTF-8; reaching end, or a buffer that grows past 1 MiB,
            // throws InvalidDataException.
            while (reader.BaseStream.Position < end && buffer.Length <= 1024 * 1024) {
                byte next = reader.ReadByte();
                if (next == 0) return Encoding.UTF8.GetString(buffer.ToArray());
                buffer.WriteByte(next);
            }
        }
        throw new InvalidDataException();
    }

    /// <summary>
    /// Walks an appinfo KeyValues tree to collect the name and type values of a "common" section
    /// found at the top level or one level below.
    /// </summary>
    static void ReadCommon(BinaryReader r, long end, string[] keys, int depth, bool common, ref string name, ref string appType) {
        if (depth > 64) throw new InvalidDataException();
        while (r.BaseStream.Position < end) {
            byte type = r.ReadByte();
            if (type == 8 || type == 11) return;
            string key;
            if (keys == null) key = ReadString(r, end);
            else {
                int index = r.ReadInt32();
                if (index < 0 || index >= keys.Length) throw new InvalidDataException();
                key = keys[index];
            }
            if (type == 0) ReadCommon(r, end, keys, depth + 1, depth <= 1 && key == "common", ref name, ref appType);
            else if (type == 1) {
                string value = ReadString(r, end);
                if (common && key == "name") name = value;
                if (common && key == "type") appType = value;
            } else switch (type) {
                // Unlike packageinfo, type 2 values are skipped here, since only string values are
                // needed.
                case 2: case 3: case 4: case 6: r.BaseStream.Position += 4; break;
                case 7: case 10: r.BaseStream.Position += 8; break;
                default: throw new InvalidDataException();
            }
            // The ref values are shared across levels, so after a nested call returns each outer
            // level sees both set and returns as well, ending the walk early.
            if (appType != null && name != null) return;
        }
    }
}
