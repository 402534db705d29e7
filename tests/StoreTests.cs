using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace QuareDex.RigBackup.Tests
{
    public class StoreTests
    {
        readonly string ir = Path.Combine(Home.Docs, "iRacing");
        public StoreTests() { Home.Reset(); }

        Item IRacing() { return Catalog.Build().Single(i => i.Id == "iracing"); }

        static string Manifest(string created, bool auto, params string[] lines)
        {
            return "QuareDexRigBackup\t1\ncreated\t" + created + "\nnote\tn\nauto\t" + (auto ? "1" : "0") + "\n" + string.Join("\n", lines) + "\n";
        }

        [Fact]
        public void BackUpNowWritesOneZipWithItsManifestAndControllers()
        {
            Home.Write(Path.Combine(ir, "app.ini"), "a");
            Home.Write(Path.Combine(ir, "setups", "car", "a.sto"), "setup");
            var wheel = Guid.NewGuid();
            Home.Device("VID_0EB7&PID_0001", wheel);
            var said = new List<string>();
            var made = Store.Create(new List<Item> { IRacing() }, "before\tupdate", false, said.Add);
            Assert.Equal(new[] { "Backing up iRacing…" }, said);
            Assert.Equal(new[] { made.ZipPath }, Directory.GetFiles(Store.SnapFolder));

            var s = Store.All().Single();
            Assert.Equal("before update", s.Note);
            Assert.False(s.Auto);
            Assert.Equal(new FileInfo(made.ZipPath).Length, s.Bytes);
            Assert.Equal(new[] { "iracing" }, s.ItemIds);
            Assert.Equal(ir, s.RootPaths["iracing|0"]);
            Assert.Equal(new[] { "VID_0EB7&PID_0001\t" + wheel.ToString("B").ToUpperInvariant() }, s.DeviceLines);
            var sto = s.Files.Single(f => f.Rel == "setups/car/a.sto");
            Assert.Equal(5, sto.Size);
            Assert.Equal(Catalog.Sha1(Path.Combine(ir, "setups", "car", "a.sto")), sto.Hash);
            using (var zip = ZipFile.OpenRead(s.ZipPath))
                Assert.Equal("setup", new StreamReader(zip.GetEntry("iracing/0/setups/car/a.sto").Open()).ReadToEnd());
        }

        [Fact]
        public void ChangeStateCountsEditedAddedAndDeletedFiles()
        {
            Home.Write(Path.Combine(ir, "app.ini"), "a");
            Home.Write(Path.Combine(ir, "b.ini"), "b");
            bool changed;
            Assert.Equal("Not backed up yet", Store.ChangeState(IRacing(), Store.All(), out changed));
            Assert.True(changed);

            var s = Store.Create(new List<Item> { IRacing() }, "", false, null);
            var when = s.Created.ToString("MMM d, HH:mm");
            Assert.Equal("Same as backup from " + when, Store.ChangeState(IRacing(), Store.All(), out changed));
            Assert.False(changed);

            Home.Write(Path.Combine(ir, "app.ini"), "edited");
            Home.Write(Path.Combine(ir, "profiles", "new.ini"), "new");
            File.Delete(Path.Combine(ir, "b.ini"));
            Assert.Equal("3 file(s) changed since " + when, Store.ChangeState(IRacing(), Store.All(), out changed));
            Assert.True(changed);
        }

        [Fact]
        public void YourBackupsListsNewestFirstAndLeavesOutZipsWithoutManifest()
        {
            Home.Zip("b.zip", Manifest("2026-01-01T10:00:00", false, "file\tacc\t0\tConfig/x.json\t1\tH", "file\tiracing\t0\tapp.ini\t1\tH", "file\tacc\t0\ty.json\t1\tH"));
            Home.Zip("a.zip", Manifest("2026-03-01T10:00:00", true));
            Home.Zip("c.zip", null, "iracing/0/app.ini");
            var all = Store.All();
            Assert.Equal(new[] { "a.zip", "b.zip" }, all.Select(s => Path.GetFileName(s.ZipPath)));
            Assert.True(all[0].Auto);
            Assert.Equal(new[] { "acc", "iracing" }, all[1].ItemIds);
        }

        [Fact]
        public void DeletedBackupLeavesTheList()
        {
            Home.Write(Path.Combine(ir, "app.ini"), "a");
            var s = Store.Create(new List<Item> { IRacing() }, "", false, null);
            File.Delete(s.ZipPath);
            Assert.Empty(Store.All());
        }

        [Fact]
        public void AutomaticBackupIsPrunedToTheNewestAndManualOnesStay()
        {
            for (int d = 1; d <= 4; d++) Home.Zip("auto" + d + ".zip", Manifest("2026-01-0" + d + "T10:00:00", true));
            Home.Zip("manual.zip", Manifest("2025-01-01T10:00:00", false));
            Home.Write(Path.Combine(ir, "app.ini"), "a");
            var made = Store.Create(new List<Item> { IRacing() }, "Auto", true, null);
            Assert.EndsWith("_auto.zip", made.ZipPath);

            Assert.Equal(3, Store.Prune(2));
            Assert.Equal(new[] { made.ZipPath, Path.Combine(Store.SnapFolder, "auto4.zip"), Path.Combine(Store.SnapFolder, "manual.zip") },
                Store.All().Select(s => s.ZipPath));
            // Keeping none still keeps one.
            Assert.Equal(1, Store.Prune(0));
            Assert.Equal(new[] { made.ZipPath, Path.Combine(Store.SnapFolder, "manual.zip") }, Store.All().Select(s => s.ZipPath));
        }

        [Fact]
        public void RestoreWritesBackWhatChangedAndFitsTheControllerIds()
        {
            // A controls.cfg made on another PC: its wheel's instance GUID, then the product GUID.
            var theirs = DevicesTests.Instance(1);
            var mine = DevicesTests.Instance(2);
            Home.Device("VID_0ABC&PID_1234", mine);
            var cfg = Path.Combine(ir, "profiles", "controls.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllBytes(cfg, DevicesTests.Cfg(theirs));
            Home.Write(Path.Combine(ir, "app.ini"), "a");
            Home.Write(Path.Combine(ir, "core.ini"), "c");
            var s = Store.Create(new List<Item> { IRacing() }, "", false, null);

            File.Delete(cfg);
            Home.Write(Path.Combine(ir, "app.ini"), "changed");
            var item = IRacing();
            var plan = Store.Plan(s, item);
            Assert.Equal(new[] { "app.ini exists", "core.ini same", "profiles/controls.cfg new" },
                plan.Select(p => p.File.Rel + (p.Same ? " same" : p.Exists ? " exists" : " new")).OrderBy(x => x));

            var errors = new List<string>();
            Assert.Equal(2, Store.Restore(s, item, plan, errors));
            Assert.Empty(errors);
            Assert.Equal("a", File.ReadAllText(Path.Combine(ir, "app.ini")));
            var notes = new List<string>();
            Assert.True(item.CanFixDevices);
            Assert.Equal(2, Devices.FixFile(cfg, notes));
            Assert.Empty(notes);
            Assert.Equal(DevicesTests.Cfg(mine), File.ReadAllBytes(cfg));
        }

        [Fact]
        public void PlanDropsPathsLeavingTheRootAndRestoreReportsMissingEntries()
        {
            // LMU is not on this PC, so its files go to the folder the snapshot recorded.
            var recorded = Path.Combine(Home.Docs, "old", "UserData");
            var zip = Home.Zip("s.zip", Manifest("2026-01-01T10:00:00", false, "root\tlmu|0\t" + recorded,
                "file\tlmu\t0\tplayer/a.json\t1\tH", "file\tlmu\t0\t../../escape.json\t1\tH", "file\tlmu\t0\tgone.json\t1\tH"),
                "lmu/0/player/a.json", "lmu/0/../../escape.json");
            var s = Store.Read(zip);
            var lmu = Catalog.Build().Single(i => i.Id == "lmu");
            var plan = Store.Plan(s, lmu);
            Assert.Equal(new[] { Path.Combine(recorded, "player/a.json"), Path.Combine(recorded, "gone.json") }, plan.Select(p => p.Target));

            var errors = new List<string>();
            Assert.Equal(1, Store.Restore(s, lmu, plan, errors));
            Assert.Equal(new[] { "missing in backup: gone.json" }, errors);
            Assert.Equal("from backup", File.ReadAllText(Path.Combine(recorded, "player", "a.json")));
            Assert.False(File.Exists(Path.Combine(Home.Docs, "escape.json")));
        }
    }
}
