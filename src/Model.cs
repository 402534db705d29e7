/* Model.cs – the data the catalog, the store and the windows pass around: catalog items and
   their roots, the files listed under them, and snapshots read from or written to a zip. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuareDex.RigBackup
{
    /// <summary>
    /// One thing that can be backed up, built by Catalog.Build; Found is true when one of its
    /// roots is a folder on this PC.
    /// </summary>
    public class Item
    {
        public string Id, Name, Group;
        public bool CanFixDevices;
        public bool DefaultOn = true;
        public string[] Processes = new string[0];
        public readonly List<Root> Roots = new List<Root>();
        public bool Found { get { return Roots.Any(r => r.Path != "" && Directory.Exists(r.Path)); } }
    }

    /// <summary>
    /// A folder and what ListFiles takes from it; a list an entry leaves unset is empty.
    /// </summary>
    public class Root
    {
        public string Path = "";
        public string[] Files = new string[0], Dirs = new string[0], SkipDirs = new string[0], SkipFiles = new string[0];
    }

    /// <summary>
    /// A file of an item: Root is the index of its root in Item.Roots, Rel its path below it.
    /// </summary>
    public class FileEntry
    {
        public string Item, Rel, Hash;
        public int Root;
        public long Size;
    }

    /// <summary>
    /// A backup zip and its manifest; RootPaths maps "id|index" to the folder the root had.
    /// </summary>
    public class Snapshot
    {
        public string ZipPath, Note = "";
        public DateTime Created;
        public bool Auto;
        public long Bytes;
        public readonly Dictionary<string, string> RootPaths = new Dictionary<string, string>();
        public readonly List<FileEntry> Files = new List<FileEntry>();
        public readonly List<string> DeviceLines = new List<string>();
        // The ids of the items whose files it holds, once each, in the order they were backed up.
        public IEnumerable<string> ItemIds { get { return Files.Select(f => f.Item).Distinct(); } }
    }
}
