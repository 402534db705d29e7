/* Store.cs – snapshots: one zip per backup in Documents, newest list in memory,
   restore with a preview of what would change. */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace QuareDex.RigBackup
{
    /// <summary>
    /// Snapshots live as zips in SnapFolder; Create writes them, Read and All load their manifests,
    /// Plan and Restore put files back, and ChangeState compares live files with the newest
    /// snapshot that holds an item.
    /// </summary>
    public static class Store
    {
        /// <summary>
        /// The one entry that is not a backed-up file; Read returns null for a zip without it, so
        /// All leaves such zips out.
        /// </summary>
        const string Manifest = "manifest.txt";

        public static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "QuareDex Rig Backup"); } }
        public static string SnapFolder { get { return Path.Combine(Folder, "Snapshots"); } }

        /// <summary>
        /// Writes into a .part file and renames it only after the archive is closed, so an
        /// interrupted run never leaves a half-written .zip for All to pick up; on failure the
        /// partial file is deleted and the exception rethrown.
        /// </summary>
        public static Snapshot Create(List<Item> items, string note, bool auto, Action<string> progress)
        {
            Directory.CreateDirectory(SnapFolder);
            // The name starts with a sortable local timestamp to the second, and automatic
            // snapshots get an _auto suffix.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + (auto ? "_auto" : "");
            var zipPath = Path.Combine(SnapFolder, stamp + ".zip");
            var snap = new Snapshot { ZipPath = zipPath, Note = note ?? "", Created = DateTime.Now, Auto = auto };
            var partial = zipPath + ".part";
            try
            {
                using (var fs = new FileStream(partial, FileMode.Create))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    foreach (var item in items)
                    {
                        if (progress != null) progress("Backing up " + item.Name + "…");
                        // Root paths are recorded for every root, even one that yields no files,
                        // so a restore can fall back to them when the catalog can't locate the
                        // folder later.
                        for (int ri = 0; ri < item.Roots.Count; ri++) snap.RootPaths[item.Id + "|" + ri] = item.Roots[ri].Path;
                        foreach (var f in Catalog.ListFiles(item, false))
                        {
                            var full = Path.Combine(item.Roots[f.Root].Path, f.Rel);
                            try
                            {
                                // Entry names take the form item/rootIndex/rel, e.g.
                                // acc/0/Setups/x.json, which Restore rebuilds through EntryName to
                                // find the file again.
                                var entry = zip.CreateEntry(EntryName(f), CompressionLevel.Optimal);
                                entry.LastWriteTime = File.GetLastWriteTime(full);
                                using (var src = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                using (var sha = SHA1.Create())
                                using (var dst = entry.Open())
                                {
                                    var buf = new byte[81920]; int n;
                                    // Hashes exactly the bytes written into the archive in the
                                    // same pass, so the recorded hash matches the stored content
                                    // even if the file changes on disk afterwards.
                                    while ((n = src.Read(buf, 0, buf.Length)) > 0) { sha.TransformBlock(buf, 0, n, null, 0); dst.Write(buf, 0, n); }
                                    // A zero-length final block finishes the hash; sha.Hash is
                                    // only available after it.
                                    sha.TransformFinalBlock(buf, 0, 0);
                                    f.Hash = BitConverter.ToString(sha.Hash).Replace("-", "");
                                }
                                // Only files copied without an exception are listed in the
                                // manifest.
                                snap.Files.Add(f);
                            }
                            catch { }   // file locked or vanished; skip
                        }
                    }
                    // Each device line is a key, a tab, then the values in "B" format, upper-cased
                    // and joined by commas.
                    snap.DeviceLines.AddRange(Devices.Current().Select(d => d.Key + "\t" + string.Join(",", d.Value.Select(g => g.ToString("B").ToUpperInvariant()))));
                    // Written after every file so it lists only what was actually added; UTF-8
                    // without a byte-order mark keeps the first line starting with the format tag.
                    using (var manifest = new StreamWriter(zip.CreateEntry(Manifest).Open(), new UTF8Encoding(false)))
                        manifest.Write(WriteManifest(snap));
                }
                // Runs after the using blocks have closed the archive, so the renamed zip is
                // complete.
                File.Move(partial, zipPath);
            }
            catch { try { File.Delete(partial); } catch { } throw; }
            snap.Bytes = new FileInfo(zipPath).Length;
            return snap;
        }

        static string EntryName(FileEntry f) { return f.Item + "/" + f.Root + "/" + f.Rel.Replace('\\', '/'); }

        /// <summary>
        /// Tabs and line breaks would split the tab-separated, one-record-per-line manifest, so
        /// they become spaces.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        /// <summary>
        /// One record per line, fields split by tabs, first field the record type; Read dispatches
        /// on that field and ignores types it doesn't know, including the header line.
        /// </summary>
        static string WriteManifest(Snapshot s)
        {
            var sb = new StringBuilder();
            sb.AppendLine("QuareDexRigBackup\t1");
            sb.AppendLine("created\t" + s.Created.ToString("o"));
            sb.AppendLine("note\t" + Clean(s.Note));
            sb.AppendLine("auto\t" + (s.Auto ? "1" : "0"));
            foreach (var kv in s.RootPaths) sb.AppendLine("root\t" + kv.Key + "\t" + kv.Value);
            foreach (var f in s.Files) sb.AppendLine("file\t" + f.Item + "\t" + f.Root + "\t" + f.Rel + "\t" + f.Size + "\t" + f.Hash);
            foreach (var d in s.DeviceLines) sb.AppendLine("di\t" + d);
            return sb.ToString();
        }

        public static Snapshot Read(string zipPath)
        {
            // A failure reading the size leaves Bytes at its default.
            var snap = new Snapshot { ZipPath = zipPath };
            try { snap.Bytes = new FileInfo(zipPath).Length; } catch { }
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var me = zip.GetEntry(Manifest);
                if (me == null) return null;
                using (var r = new StreamReader(me.Open(), Encoding.UTF8))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        var p = line.Split('\t');
                        switch (p[0])
                        {
                            // RoundtripKind keeps the offset and kind written by the "o" format in
                            // WriteManifest.
                            case "created": DateTime dt; if (DateTime.TryParse(p[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out dt)) snap.Created = dt; break;
                            case "note": snap.Note = p.Length > 1 ? p[1] : ""; break;
                            case "auto": snap.Auto = p.Length > 1 && p[1] == "1"; break;
                            case "root": if (p.Length >= 3) snap.RootPaths[p[1]] = p[2]; break;
                            // A size that fails to parse stays 0.
                            case "file": if (p.Length >= 6) { long sz; long.TryParse(p[4], out sz); snap.Files.Add(new FileEntry { Item = p[1], Root = int.Parse(p[2]), Rel = p[3], Size = sz, Hash = p[5] }); } break;
                            // Split also broke the device line at its own tab, so the pieces after
                            // the tag are joined back with tabs.
                            case "di": if (p.Length >= 2) snap.DeviceLines.Add(string.Join("\t", p.Skip(1))); break;
                        }
                    }
                }
            }
            return snap;
        }

        /// <summary>
        /// Removes .part files left by a Create that stopped before it could delete its own.
        /// </summary>
        public static void CleanPartial()
        {
            try { foreach (var f in Directory.GetFiles(SnapFolder, "*.part")) { try { File.Delete(f); } catch { } } } catch { }
        }

        /// <summary>
        /// Unreadable zips and zips without a manifest are left out; the list is newest first by
        /// the manifest's created time, not by file name.
        /// </summary>
        public static List<Snapshot> All()
        {
            var list = new List<Snapshot>();
            if (!Directory.Exists(SnapFolder)) return list;
            foreach (var zip in Directory.GetFiles(SnapFolder, "*.zip"))
                try { var s = Read(zip); if (s != null) list.Add(s); } catch { }
            return list.OrderByDescending(s => s.Created).ToList();
        }

        // Keep the newest `keepAuto` automatic snapshots (at least one); manual ones are never auto-deleted.
        public static int Prune(int keepAuto)
        {
            int n = 0;
            // All is newest first, so Skip keeps the newest automatic snapshots; e.g. keepAuto 3
            // with five deletes the two oldest, and 0 or less still keeps one. Returns how many
            // were actually deleted.
            foreach (var s in All().Where(x => x.Auto).Skip(Math.Max(1, keepAuto)))
                try { File.Delete(s.ZipPath); n++; } catch { }
            return n;
        }

        // Where a given root lands on this machine today: the catalog's current location,
        // or the path recorded in the snapshot when the catalog can't find it.
        public static string TargetRoot(Item item, int idx, Snapshot s)
        {
            // The live catalog path wins over the recorded one, so a game moved to another Steam
            // library restores to its new place.
            if (item != null && idx < item.Roots.Count && item.Roots[idx].Path != "") return item.Roots[idx].Path;
            string p;
            // Falls back to the path recorded under "id|index"; with no match the result is "" and
            // Plan skips those files.
            return s.RootPaths.TryGetValue((item?.Id ?? "") + "|" + idx, out p) ? p : "";
        }

        public class PlanEntry { public FileEntry File; public string Target; public bool Exists; public bool Same; }

        /// <summary>
        /// Builds the preview for one item: each file's target, whether it exists now and whether
        /// its current hash equals the snapshot's; Restore takes this list and writes only entries
        /// not marked Same.
        /// </summary>
        public static List<PlanEntry> Plan(Snapshot s, Item item)
        {
            var list = new List<PlanEntry>();
            foreach (var f in s.Files.Where(x => x.Item == item.Id))
            {
                var root = TargetRoot(item, f.Root, s);
                if (root == "") continue;
                var target = Path.Combine(root, f.Rel);
                // Drops any file whose relative path would resolve outside the root, such as one
                // with ..\ segments.
                if (!IsUnder(root, target)) continue;
                var pe = new PlanEntry { File = f, Target = target, Exists = File.Exists(target) };
                pe.Same = pe.Exists && Catalog.Sha1(target) == f.Hash;
                list.Add(pe);
            }
            return list;
        }

        static bool IsUnder(string root, string target)
        {
            try
            {
                // The added separator keeps C:\Games\X2\a from counting as under the root
                // C:\Games\X.
                var baseDir = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return Path.GetFullPath(target).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Opens the zip once for the whole plan; a failure on one file is added to errors and the
        /// rest continue. Returns how many files were written.
        /// </summary>
        public static int Restore(Snapshot s, Item item, List<PlanEntry> plan, List<string> errors)
        {
            int n = 0;
            using (var zip = ZipFile.OpenRead(s.ZipPath))
                foreach (var pe in plan.Where(p => !p.Same))
                {
                    var entry = zip.GetEntry(EntryName(pe.File));
                    if (entry == null) { errors.Add("missing in backup: " + pe.File.Rel); continue; }
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(pe.Target));
                        // Resets attributes such as read-only so the overwrite in ExtractToFile
                        // isn't refused.
                        if (File.Exists(pe.Target)) File.SetAttributes(pe.Target, FileAttributes.Normal);
                        entry.ExtractToFile(pe.Target, true);
                        n++;
                    }
                    catch (UnauthorizedAccessException) { errors.Add("no permission (run as administrator): " + pe.Target); }
                    catch (Exception ex) { errors.Add(pe.Target + ": " + ex.Message); }
                }
            return n;
        }

        // Summary line for the main list: how today's files compare to the newest snapshot.
        public static string ChangeState(Item item, List<Snapshot> snaps, out bool changed)
        {
            changed = false;
            // snaps must be newest first, as All returns it, so the first snapshot holding this
            // item is its latest backup; snapshots that skipped the item are passed over.
            var snap = snaps.FirstOrDefault(s => s.Files.Any(f => f.Item == item.Id));
            if (snap == null) { changed = true; return "Not backed up yet"; }
            // Hashes every current file, so each call reads all of the item's files from disk.
            var now = Catalog.ListFiles(item, true);
            var then = snap.Files.Where(f => f.Item == item.Id).ToDictionary(f => f.Root + "|" + f.Rel.ToLowerInvariant(), f => f.Hash);
            int diff = 0;
            // Counts files that are new or whose hash differs, matching paths without case.
            foreach (var f in now) { string h; if (!then.TryGetValue(f.Root + "|" + f.Rel.ToLowerInvariant(), out h) || h != f.Hash) diff++; }
            // Adds files in the snapshot that are gone now; e.g. one edited, one added and one
            // deleted file give diff 3.
            diff += then.Count(kv => !now.Any(f => f.Root + "|" + f.Rel.ToLowerInvariant() == kv.Key));
            changed = diff > 0;
            var when = snap.Created.ToString("MMM d, HH:mm");
            // The time shows an abbreviated month, the day and a 24-hour clock.
            return diff == 0 ? "Same as backup from " + when : diff + " file(s) changed since " + when;
        }
    }
}
