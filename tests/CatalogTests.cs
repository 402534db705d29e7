using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace QuareDex.RigBackup.Tests
{
    public class CatalogTests
    {
        public CatalogTests() { Home.Reset(); }

        static string[] Rels(Item item) { return Catalog.ListFiles(item, false).Select(f => f.Rel).OrderBy(r => r).ToArray(); }

        [Fact]
        public void BuildFindsTheProgramsOnThisPcInTheirGroups()
        {
            Home.Write(Path.Combine(Home.Docs, "iRacing", "app.ini"), "a");
            Home.Write(Path.Combine(Home.Docs, ".config", "Elgato", "StreamDeck", "ProfilesV2", "p.json"), "p");
            var items = Catalog.Build();
            Assert.Equal(new[] { "Sims", "Apps" }, items.Select(i => i.Group).Distinct());
            Assert.Equal(new[] { "iracing", "streamdeck" }, items.Where(i => i.Found).Select(i => i.Id));
            Assert.False(items.Single(i => i.Id == "simhubdash").DefaultOn);
            Assert.Equal(new[] { "ProfilesV2/p.json" }, Rels(items.Single(i => i.Id == "streamdeck")));
        }

        [Fact]
        public void ListFilesKeepsTheRootsPatternsAndSkipsJunk()
        {
            var ir = Path.Combine(Home.Docs, "iRacing");
            foreach (var f in new[] { "app.ini", "notes.txt", "other/deep.ini", "setups/car/a.sto", "setups/telemetry/t.ibt",
                                      "setups/x.log", "setups/Replays/r.rpy", "profiles/desktop.ini" })
                Home.Write(Path.Combine(ir, f), f);
            var acc = Path.Combine(Home.Docs, "Assetto Corsa Competizione");
            Home.Write(Path.Combine(acc, "Config", "controls.json"), "{}");
            Home.Write(Path.Combine(acc, "Config", "account.json"), "{}");
            Home.Write(Path.Combine(acc, "Logs", "l.json"), "{}");
            var items = Catalog.Build();
            Assert.Equal(new[] { "app.ini", "setups/car/a.sto" }, Rels(items.Single(i => i.Id == "iracing")));
            Assert.Equal(new[] { "Config/controls.json" }, Rels(items.Single(i => i.Id == "acc")));
        }

        [Fact]
        public void SteamLibrariesComeFromTheRegistryAndLibraryfoldersVdf()
        {
            var main = Path.Combine(Home.Docs, "Steam");
            var second = Path.Combine(Home.Docs, "SteamLibrary");
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", main);
            Home.Write(Path.Combine(main, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n \"1\"\n {\n  \"path\"\t\t\"" + second + "\"\n }\n}\n");
            Home.Write(Path.Combine(main, "steamapps", "common", "rFactor 2", "UserData", "player", "player.json"), "{}");
            Home.Write(Path.Combine(second, "steamapps", "common", "rFactor 2", "UserData", "player", "old.json"), "{}");
            Home.Write(Path.Combine(second, "steamapps", "common", "Le Mans Ultimate", "UserData", "player", "Settings.JSON"), "{}");
            var items = Catalog.Build();
            // The first library to hold a game wins.
            Assert.Equal(new[] { "player/player.json" }, Rels(items.Single(i => i.Id == "rf2")));
            var lmu = items.Single(i => i.Id == "lmu");
            Assert.True(lmu.Found);
            Assert.Equal(new[] { "player/Settings.JSON" }, Rels(lmu));
        }
    }
}
