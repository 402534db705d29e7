/* Catalog.cs – what can be backed up: built-in drivers for iRacing, LMU, ACC,
   AMS2, rFactor 2, SimHub, Stream Deck, Simucube. Each path is found on its
   own: Documents, %appdata%, Steam libraries, or SimHub's install folder. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace QuareDex.RigBackup
{
    /// <summary>
    /// Every path is resolved when Build runs, so a program installed afterwards only appears after
    /// Build is called again; ListFiles and RunningProcesses work on the Items it returns.
    /// </summary>
    public static class Catalog
    {
        /// <summary>
        /// Folder names, compared without case, that Walk never descends into for roots that pass
        /// this list as SkipDirs; they only apply below a root's Dirs entries, never to the Dirs
        /// entries themselves or to the top-level Files patterns.
        /// </summary>
        static readonly string[] Junk = { "logs","log","replay","replays","telemetry","screenshots",
            "videos","temp","cache","sentry","crashdumps","motec","results","lapfiles","debug" };
        /// <summary>
        /// Wildcard names added to every root's own SkipFiles in ListFiles and matched against the
        /// bare file name, so a .log or .tmp file is dropped even inside a folder that is otherwise
        /// kept.
        /// </summary>
        static readonly string[] AlwaysSkip = { "*.log","*.tmp","*.bak","*.part","desktop.ini","thumbs.db" };
        const long MaxFile = 200L * 1024 * 1024;   // anything bigger is almost certainly not a setting

        /// <summary>
        /// Resolved on each access rather than cached.
        /// </summary>
        static string Docs { get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } }
        static string Roaming { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }

        /// <summary>
        /// Steam libraries are scanned once up front and shared by every entry; a game not found
        /// there gets an empty root path, which ListFiles later skips instead of failing.
        /// </summary>
        public static List<Item> Build()
        {
            var steam = SteamGameDirs();
            // steamDir returns "" for a folder name missing from the Steam map; the lookup ignores
            // case because SteamGameDirs builds its dictionary with OrdinalIgnoreCase.
            Func<string, string> steamDir = n => steam.TryGetValue(n, out var p) ? p : "";
            var items = new List<Item>();

            items.Add(new Item { Id = "iracing", Name = "iRacing", Group = "Sims", CanFixDevices = true,
                Processes = new[] { "iRacingSim64DX11", "iRacingUI" },
                Roots = { new Root { Path = Path.Combine(Docs, "iRacing"), Files = new[] { "*.ini" }, Dirs = new[] { "profiles", "setups", "cameras" }, SkipDirs = Junk } } });

            string lmu = steamDir("Le Mans Ultimate");
            // The Path.Combine is guarded because combining "" with "UserData" would give the
            // relative path UserData, which resolves against the current directory instead of
            // staying empty.
            items.Add(new Item { Id = "lmu", Name = "Le Mans Ultimate", Group = "Sims",
                Processes = new[] { "Le Mans Ultimate", "LMU" },
                Roots = { new Root { Path = lmu == "" ? "" : Path.Combine(lmu, "UserData"), Files = new[] { "*.ini", "*.json" }, Dirs = new[] { "player", "Controller" }, SkipDirs = Junk } } });

            // This root lists only Dirs, so just those three folders are walked; account.json is
            // excluded by name wherever it appears under them.
            items.Add(new Item { Id = "acc", Name = "Assetto Corsa Competizione", Group = "Sims", CanFixDevices = true,
                Processes = new[] { "AC2-Win64-Shipping" },
                Roots = { new Root { Path = Path.Combine(Docs, "Assetto Corsa Competizione"),
                    Dirs = new[] { "Config", "Customs", "Setups" }, SkipDirs = Junk, SkipFiles = new[] { "account.json" } } } });

            items.Add(new Item { Id = "ams2", Name = "Automobilista 2", Group = "Sims",
                Processes = new[] { "AMS2AVX", "AMS2" },
                Roots = { new Root { Path = Path.Combine(Docs, "Automobilista 2"), Files = new[] { "*.txt", "*.xml" }, Dirs = new[] { "savegame" }, SkipDirs = Junk } } });

            string rf = steamDir("rFactor 2");
            items.Add(new Item { Id = "rf2", Name = "rFactor 2", Group = "Sims", Processes = new[] { "rFactor2" },
                Roots = { new Root { Path = rf == "" ? "" : Path.Combine(rf, "UserData"), Files = new[] { "*.ini", "*.json" }, Dirs = new[] { "player", "Controller" }, SkipDirs = Junk } } });

            string hub = SimHubDir();
            // Both SimHub entries share the folder found by SimHubDir; when neither install
            // location exists the path is "" and the entries list no files.
            items.Add(new Item { Id = "simhub", Name = "SimHub settings & profiles", Group = "Apps",
                Processes = new[] { "SimHubWPF" },
                Roots = { new Root { Path = hub, Dirs = new[] { "PluginsData" }, SkipDirs = new[] { "logs", "temp", "cache", "_Backups" },
                    SkipFiles = new[] { "tmp_*", "*Cache*.json", "*.Router.CatalogState.json" } } } });
            // Points at the same install folder as the entry above but walks only DashTemplates
            // and passes no skip lists of its own, so only the global skip names and the size cap
            // filter it.
            items.Add(new Item { Id = "simhubdash", Name = "SimHub dashboards (can be large)", Group = "Apps", DefaultOn = false,
                Processes = new[] { "SimHubWPF" },
                Roots = { new Root { Path = hub, Dirs = new[] { "DashTemplates" } } } });

            items.Add(new Item { Id = "streamdeck", Name = "Stream Deck profiles", Group = "Apps",
                Processes = new[] { "StreamDeck" },
                Roots = { new Root { Path = Path.Combine(Roaming, "Elgato", "StreamDeck"), Dirs = new[] { "ProfilesV3", "ProfilesV2" } } } });

            // Two roots, so each FileEntry keeps its root index (0 or 1) and restores back to the
            // matching folder.
            items.Add(new Item { Id = "simucube", Name = "Simucube Tuner", Group = "Apps",
                Processes = new[] { "Simucube Tuner", "SimucubeTuner" },
                Roots = { new Root { Path = Path.Combine(Docs, "SimucubeTuner"), Files = new[] { "*.json", "*.ini" }, Dirs = new[] { "game_configs", "led_profiles", "wheels" }, SkipDirs = Junk },
                          new Root { Path = Path.Combine(Roaming, "Simucube"), Files = new[] { "*.ini", "*.json" } } } });
            return items;
        }

        /// <summary>
        /// Checks only the two fixed install locations, in this order, and returns "" when neither
        /// exists.
        /// </summary>
        static string SimHubDir()
        {
            foreach (var d in new[] { @"C:\Program Files (x86)\SimHub", @"C:\Program Files\SimHub" })
                if (Directory.Exists(d)) return d;
            return "";
        }

        // folder name -> full path for every Steam library on the machine
        public static Dictionary<string, string> SteamGameDirs()
        {
            // The first library to list a folder name wins, so a game present in two libraries
            // resolves to the earliest one: the registry path, then the default install, then the
            // libraries named in libraryfolders.vdf.
            var dirs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var libs = new List<string>();
            try
            {
                // Every failure here, such as a missing key or denied access, is swallowed,
                // leaving only the fixed default below.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    var p = k == null ? null : k.GetValue("SteamPath") as string;
                    // The registry value uses forward slashes; they become backslashes so Distinct
                    // can match it against the same library spelled out elsewhere.
                    if (!string.IsNullOrEmpty(p)) libs.Add(p.Replace('/', '\\'));
                }
            }
            catch { }
            libs.Add(@"C:\Program Files (x86)\Steam");
            // Iterates a copy because the loop appends the libraries it discovers to libs; those
            // additions are not scanned for a vdf file of their own.
            foreach (var lib in libs.ToList())
            {
                try
                {
                    var vdf = Path.Combine(lib, @"steamapps\libraryfolders.vdf");
                    if (!File.Exists(vdf)) continue;
                    // The regex pulls every quoted "path" value out of the vdf text; the file
                    // doubles its backslashes, so "D:\\SteamLibrary" becomes D:\SteamLibrary.
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s*""([^""]+)"""))
                        libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                }
                catch { }
            }
            // Each library's steamapps\common subfolders are keyed by their plain folder name,
            // e.g. ...\steamapps\common\rFactor 2 under "rFactor 2", which is the name Build looks
            // up.
            foreach (var lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var common = Path.Combine(lib, @"steamapps\common");
                    if (!Directory.Exists(common)) continue;
                    foreach (var d in Directory.GetDirectories(common))
                    {
                        var name = Path.GetFileName(d);
                        if (!dirs.ContainsKey(name)) dirs[name] = d;
                    }
                }
                catch { }
            }
            return dirs;
        }

        /// <summary>
        /// Top-level Files patterns match only in the root folder itself, while each Dirs entry is
        /// walked recursively; hashing is optional because Create hashes while zipping and only
        /// ChangeState asks for hashes here.
        /// </summary>
        public static List<FileEntry> ListFiles(Item item, bool hash)
        {
            var list = new List<FileEntry>();
            for (var ri = 0; ri < item.Roots.Count; ri++)
            {
                var root = item.Roots[ri];
                // A root with no path or a missing folder contributes nothing, so an absent
                // program yields an empty list rather than an error.
                if (root.Path == "" || !Directory.Exists(root.Path)) continue;
                var skipD = new HashSet<string>(root.SkipDirs, StringComparer.OrdinalIgnoreCase);
                var skipF = Patterns(root.SkipFiles.Concat(AlwaysSkip));
                foreach (var pat in root.Files)
                {
                    string[] fs;
                    // A bad pattern or unreadable folder drops only this pattern and moves on.
                    try { fs = Directory.GetFiles(root.Path, pat, SearchOption.TopDirectoryOnly); }
                    catch { continue; }
                    foreach (var f in fs) Add(list, item, ri, root.Path, f, skipF, hash);
                }
                foreach (var d in root.Dirs)
                {
                    var full = Path.Combine(root.Path, d);
                    if (Directory.Exists(full)) Walk(list, item, ri, root.Path, full, skipD, skipF, hash, 0);
                }
            }
            // A path listed twice is kept once; the key combines root index and lower-cased
            // relative path, the same key ChangeState builds when comparing.
            return list.GroupBy(f => f.Root + "|" + f.Rel.ToLowerInvariant()).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Turns a wildcard such as tmp_* into ^tmp_.*$: everything is escaped first, then only the
        /// escaped * and ? are reopened as .* and ., so dots and other characters stay literal.
        /// </summary>
        static List<Regex> Patterns(IEnumerable<string> pats)
        {
            return pats.Select(p => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase)).ToList();
        }

        /// <summary>
        /// depth counts levels below the Dirs entry, so recursion stops past twelve nested folders;
        /// any failure abandons the rest of that folder silently.
        /// </summary>
        static void Walk(List<FileEntry> list, Item item, int idx, string root, string dir, HashSet<string> skipD, List<Regex> skipF, bool hash, int depth)
        {
            if (depth > 12) return;
            try
            {
                // Junctions and symbolic links are not followed, which keeps the walk from looping
                // or leaving the root.
                if ((new DirectoryInfo(dir).Attributes & FileAttributes.ReparsePoint) != 0) return;
                foreach (var f in Directory.GetFiles(dir)) Add(list, item, idx, root, f, skipF, hash);
                foreach (var d in Directory.GetDirectories(dir))
                    if (!skipD.Contains(Path.GetFileName(d)))
                        Walk(list, item, idx, root, d, skipD, skipF, hash, depth + 1);
            }
            catch { }
        }

        static void Add(List<FileEntry> list, Item item, int idx, string root, string f, List<Regex> skipF, bool hash)
        {
            try
            {
                var fi = new FileInfo(f);
                // Size and skip checks come before hashing, so oversized or excluded files are
                // never read.
                if (fi.Length > MaxFile || skipF.Any(rx => rx.IsMatch(fi.Name))) return;
                // Rel is relative to the root, e.g. root C:\X and file C:\X\setups\a.sto give
                // setups\a.sto; the Root index, not the path, records which root the file came
                // from.
                var rel = f.Substring(root.Length).TrimStart('\\', '/');
                list.Add(new FileEntry { Item = item.Id, Root = idx, Rel = rel, Size = fi.Length, Hash = hash ? Sha1(f) : "" });
            }
            catch { }
        }

        /// <summary>
        /// Opens with ReadWrite and Delete sharing so a file the running program holds open can
        /// still be hashed; any failure returns an empty string instead of throwing.
        /// </summary>
        public static string Sha1(string path)
        {
            try
            {
                // The result is uppercase hex with BitConverter's dashes removed, the same form
                // Create stores in the manifest.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sha = System.Security.Cryptography.SHA1.Create())
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the names from item.Processes that have at least one running instance; a lookup
        /// that throws counts as not running.
        /// </summary>
        public static string[] RunningProcesses(Item item)
        {
            var hit = new List<string>();
            foreach (var p in item.Processes)
                try { if (System.Diagnostics.Process.GetProcessesByName(p).Length > 0) hit.Add(p); } catch { }
            return hit.ToArray();
        }
    }
}
