using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace QuareDex.RigBackup.Tests
{
    public class DevicesTests
    {
        public DevicesTests() { Home.Reset(); }

        // A wheel with VID 0ABC and PID 1234: Data1 holds the VID low and the PID high, then PIDVID.
        static readonly Guid Product = new Guid(0x12340ABC, 0, 0, 0, 0, (byte)'P', (byte)'I', (byte)'D', (byte)'V', (byte)'I', (byte)'D');
        const string Wheel = "VID_0ABC&PID_1234";

        /// <summary>
        /// An instance GUID as DirectInput makes them, ending in DEST and two NULs.
        /// </summary>
        public static Guid Instance(int n) { return new Guid(n, 7, 7, 1, 2, (byte)'D', (byte)'E', (byte)'S', (byte)'T', 0, 0); }

        public static byte[] Cfg(Guid instance)
        {
            return Encoding.ASCII.GetBytes("CFG1").Concat(instance.ToByteArray()).Concat(Product.ToByteArray()).Concat(instance.ToByteArray()).ToArray();
        }

        static string Yaml(Guid instance) { return "Devices:\n  - InstanceGUID: '" + instance.ToString("B").ToUpperInvariant() + "'\n    ProductGUID: '" + Product.ToString("B") + "'\n"; }
        static string Json(Guid instance) { return "{\"productId\": \"305400508-0000-0000-0000-504944564944\", \"instanceGuid\": \"" + instance.ToString("B") + "\"}"; }

        string Dir { get { return Path.Combine(Home.Docs, "restored"); } }

        [Fact]
        public void FixFileFitsEachKnownFileKindToThisPc()
        {
            Guid theirs = Instance(1), mine = Instance(2);
            Home.Device(Wheel, mine);
            Directory.CreateDirectory(Dir);
            var cfg = Path.Combine(Dir, "controls.cfg");
            File.WriteAllBytes(cfg, Cfg(theirs));
            var yaml = Home.Write(Path.Combine(Dir, "joyCalib.yaml"), Yaml(theirs));
            var json = Path.Combine(Dir, "controls.json");
            File.WriteAllBytes(json, new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(Json(theirs))).ToArray());
            var other = Home.Write(Path.Combine(Dir, "other.json"), Json(theirs));
            var notes = new List<string>();

            Assert.Equal(2, Devices.FixFile(cfg, notes));
            Assert.Equal(Cfg(mine), File.ReadAllBytes(cfg));
            Assert.Equal(1, Devices.FixFile(yaml, notes));
            Assert.Equal(Yaml(mine), File.ReadAllText(yaml));
            Assert.Equal(1, Devices.FixFile(json, notes));
            Assert.Equal(new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(Json(mine))), File.ReadAllBytes(json));
            Assert.Equal(0, Devices.FixFile(other, notes));
            Assert.Empty(notes);
        }

        [Fact]
        public void FixFileLeavesWhatItCannotMapAndSaysWhy()
        {
            var yaml = Home.Write(Path.Combine(Dir, "joyCalib.yaml"), Yaml(Instance(1)));
            var notes = new List<string>();
            Assert.Equal(0, Devices.FixFile(yaml, notes));
            Assert.Equal(new[] { "Couldn't read this PC's game controller IDs – device IDs left as is" }, notes);

            notes.Clear();
            Home.Device("VID_1111&PID_2222", Instance(3));
            Assert.Equal(0, Devices.FixFile(yaml, notes));
            Home.Device(Wheel, Instance(4), Instance(5));
            Assert.Equal(0, Devices.FixFile(yaml, notes));
            Assert.Equal(new[] { Wheel + ": not connected on this PC – left as is",
                                 Wheel + ": 2 identical devices – can't tell which is which, left as is" }, notes);
            Assert.Equal(Yaml(Instance(1)), File.ReadAllText(yaml));
        }
    }
}
