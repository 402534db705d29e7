using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;
using Xunit;

// The tests share one home folder and Mono's registry under it, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuareDex.RigBackup.Tests
{
    /// <summary>
    /// The test home that test.runsettings gives the test host: Documents is the home itself,
    /// %appdata% its .config folder.
    /// </summary>
    static class Home
    {
        public static readonly string Docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        const string DirectInput = @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\DirectInput";

        /// <summary>
        /// Empties the test home and its registry keys; refuses to run on any other home.
        /// </summary>
        public static void Reset()
        {
            Assert.Equal("/tmp/rigbackup-test-home", Docs);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve", false);
            Registry.CurrentUser.DeleteSubKeyTree(DirectInput, false);
            foreach (var d in Directory.GetDirectories(Docs)) if (Path.GetFileName(d) != ".mono") Directory.Delete(d, true);
        }

        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Connects a controller to this PC as DirectInput lists it: one calibration key a device.
        /// </summary>
        public static void Device(string vidPid, params Guid[] guids)
        {
            for (int i = 0; i < guids.Length; i++)
                using (var k = Registry.CurrentUser.CreateSubKey(DirectInput + "\\" + vidPid + "\\Calibration\\" + i))
                    k.SetValue("GUID", guids[i].ToByteArray(), RegistryValueKind.Binary);
        }

        /// <summary>
        /// Writes a snapshot zip by hand in the store's folder: a manifest, then entries named as
        /// Store names them.
        /// </summary>
        public static string Zip(string name, string manifest, params string[] entries)
        {
            Directory.CreateDirectory(Store.SnapFolder);
            var path = Path.Combine(Store.SnapFolder, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                if (manifest != null)
                    using (var w = new StreamWriter(zip.CreateEntry("manifest.txt").Open(), new UTF8Encoding(false))) w.Write(manifest);
                foreach (var e in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write("from backup");
            }
            return path;
        }
    }
}
