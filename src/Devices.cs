/*
 * Reads this PC's controller GUIDs from the DirectInput registry branch, grouped by VID/PID, then
 * rewrites a restored settings file so its foreign controller GUIDs become local ones. FixFile
 * picks a parser by file name. The binary and text paths each collect pairs of instance GUID and
 * VID/PID, pass them through the shared Resolve, and replace every occurrence of each resolved
 * GUID. Devices that cannot be mapped are explained in the caller's notes list, and the return
 * value counts replaced occurrences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace QuareDex.RigBackup {
  // Racing sims store each controller's registry identity (a 16-byte GUID)
  // inside their per-profile controls/preset files, and look controllers up
  // by it.  Copying another PC's profile carries THEIR controllers' GUIDs,
  // which match nothing here — so every device reports "not plugged in" even
  // though it works.  Windows keeps THIS PC's GUIDs in
  // HKCU\System\CurrentControlSet\Control\MediaProperties\PrivateProperties
  // \DirectInput\<VID_xxxx&PID_xxxx>\Calibration\<n>\GUID, which we read, so
  // a backup can be made to fit the machine it's restored on.
  // Product GUID layout: bytes 0–3 = VID in the low 16 bits then PID;
  // bytes 10–15 "PIDVID".
  public static class Devices {
    /// <summary>
    /// One planned replacement: bytes equal to Old become New.
    /// </summary>
    public class Fix {
      public Guid   Old;
      public Guid   New;
      public string VidPid;
    }

    // Our controllers: VID_xxxx&PID_xxxx → this PC's registry GUIDs for them.
    public static Dictionary<string, List<Guid>> Current() {
      var d = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
      try {
        using (RegistryKey root = Registry.CurrentUser.OpenSubKey(
          @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\DirectInput")) {
          // A missing branch yields an empty map, which FixFile reports as unreadable.
          if (root == null) return d;
          foreach (string v in root.GetSubKeyNames()) {
            if (!v.StartsWith("VID_", StringComparison.OrdinalIgnoreCase)) continue;
            using (var cal = root.OpenSubKey(v + "\\Calibration")) {
              if (cal == null) continue;
              foreach (string n in cal.GetSubKeyNames())
                using (var k = cal.OpenSubKey(n)) {
                  // Values that are not 16-byte binary are skipped.
                  var g = k == null ? null : k.GetValue("GUID") as byte[];
                  if (g == null || g.Length != 16) continue;
                  // Uppercased so that it equals the string built by VidPidOfProduct or
                  // VidPidOfData1; a file's device only matches a subkey whose whole name has
                  // exactly that form.
                  string key = v.ToUpperInvariant();
                  if (!d.ContainsKey(key)) d[key] = new List<Guid>();
                  d[key].Add(new Guid(g));
                }
            }
          }
        }
      } catch { /* unreadable → no fixes */ }
      return d;
    }

    /// <summary>
    /// Returns null unless bytes 10–15 spell PIDVID. Example: if Data1 is 0x12340ABC, the
    /// little-endian bytes read back to that value and give "VID_0ABC&amp;PID_1234".
    /// </summary>
    public static string VidPidOfProduct(Guid g) {
      byte[] b = g.ToByteArray();
      if (b[10] != 'P' || b[11] != 'I' || b[12] != 'D' ||
          b[13] != 'V' || b[14] != 'I' || b[15] != 'D') return null;
      uint d1 = BitConverter.ToUInt32(b, 0);
      return "VID_" + (d1 & 0xFFFFu).ToString("X4") + "&PID_" + (d1 >> 16).ToString("X4");
    }
    /// <summary>
    /// Same format from a bare Data1; the decimal productId 305400508 (0x12340ABC) gives
    /// "VID_0ABC&amp;PID_1234".
    /// </summary>
    static string VidPidOfData1(uint d1) {
      return "VID_" + (d1 & 0xFFFFu).ToString("X4") + "&PID_" + (d1 >> 16).ToString("X4");
    }

    // Core: foreign GUID → this PC's GUID for the same VID/PID.  Ambiguous
    // (identical devices) and absent cases are reported, not guessed.
    static List<Fix> Resolve(IEnumerable<KeyValuePair<Guid, string>> pairs,
                             Dictionary<string, List<Guid>> now, List<string> notes) {
      var fixes = new List<Fix>();
      // Pairs may repeat one foreign GUID — fix it once.
      foreach (var p in pairs.GroupBy(x => x.Key).Select(g => g.First())) {
        if (p.Value == null) continue;           // not a controller GUID
        List<Guid> mine;
        if (!now.TryGetValue(p.Value, out mine) || mine.Count == 0) {
          notes.Add(p.Value + ": not connected on this PC – left as is");
        } else if (!mine.Contains(p.Key)) {
          if (mine.Count > 1)
            notes.Add(p.Value + ": " + mine.Count +
                      " identical devices – can't tell which is which, left as is");
          else fixes.Add(new Fix { Old = p.Key, New = mine[0], VidPid = p.Value });
        }
      }
      return fixes;
    }

    /// <summary>
    /// Returns 0 for a missing file, an unrecognised name, nothing to change, or a caught error.
    /// The name comparison ignores case.
    /// </summary>
    public static int FixFile(string path, List<string> notes) {
      if (!File.Exists(path)) return 0;
      string name = Path.GetFileName(path).ToLowerInvariant();
      // The registry is read again on every call.
      var now = Current();
      if (now.Count == 0) {
        notes.Add("Couldn't read this PC's game controller IDs – device IDs left as is");
        return 0;
      }
      try {
        if (name == "controls.cfg") return FixBinary(path, now, notes);
        if (name == "joycalib.yaml") return FixText(path, now, notes, YamlPairs);
        if (name == "controls.json") return FixText(path, now, notes, AccPairs);
      } catch (Exception ex) { notes.Add(Path.GetFileName(path) + ": " + ex.Message); }
      return 0;
    }

    // ---- controls.cfg (binary) -----------------------------------------
    // A controller's instance GUID ends in 'DEST' + NUL NUL; the 16 bytes
    // after it are its product GUID ('PIDVID').  Replace every run of a
    // foreign instance GUID with this PC's.
    static int FixBinary(string path, Dictionary<string, List<Guid>> now, List<string> notes) {
      byte[] d = File.ReadAllBytes(path);
      var pairs = new List<KeyValuePair<Guid, string>>();
      // i is a candidate product-GUID offset; starting at 16 leaves room for the instance GUID
      // just before it.
      for (int i = 16; i + 16 <= d.Length; i++) {
        if (d[i + 10] != 'P' || d[i + 11] != 'I' || d[i + 12] != 'D' ||
            d[i + 13] != 'V' || d[i + 14] != 'I' || d[i + 15] != 'D') continue;
        int dest = i - 16;
        if (d[dest + 10] != 'D' || d[dest + 11] != 'E' || d[dest + 12] != 'S' ||
            d[dest + 13] != 'T' || d[dest + 14] != 0   || d[dest + 15] != 0)   continue;
        // Never null here, since the PIDVID bytes were checked above.
        string vidpid = VidPidOfProduct(new Guid(Slice(d, i)));
        if (vidpid != null) pairs.Add(new KeyValuePair<Guid, string>(new Guid(Slice(d, i - 16)), vidpid));
      }
      var fixes = Resolve(pairs, now, notes);
      int n = 0;
      foreach (var f in fixes) {
        byte[] o = f.Old.ToByteArray();
        byte[] ne = f.New.ToByteArray();
        // Every run of the foreign GUID anywhere in the file is replaced, not only the paired one.
        // i += 15 plus the loop's i++ jumps past the 16 bytes just written.
        for (int i = 0; i + 16 <= d.Length; i++) {
          if (!Same(d, i, o)) continue;
          Array.Copy(ne, 0, d, i, 16);
          n++; i += 15;
        }
      }
      // The file is left untouched when nothing matched.
      if (n > 0) File.WriteAllBytes(path, d);
      return n;
    }
    static byte[] Slice(byte[] d, int i) {
      var b = new byte[16]; Array.Copy(d, i, b, 0, 16); return b;
    }
    static bool Same(byte[] d, int i, byte[] g) {
      for (int k = 0; k < 16; k++) if (d[i + k] != g[k]) return false;
      return true;
    }

    // ---- text files (yaml / json) --------------------------------------
    // Pair each instance GUID with its sibling product GUID / productId so
    // its VID/PID is known; then replace every '{bracketed GUID}' that is a
    // foreign one.
    static readonly Regex GuidRx = new Regex(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}");

    /// <summary>
    /// An InstanceGUID line must be followed directly by its ProductGUID line. A product GUID
    /// without PIDVID gives a null VID/PID, which Resolve skips.
    /// </summary>
    static IEnumerable<KeyValuePair<Guid, string>> YamlPairs(string text) {
      // joycalib: InstanceGUID: '{...}'  /  ProductGUID: '{...}'
      foreach (Match m in Regex.Matches(text,
          @"InstanceGUID:\s*'(\{[^}]+\})'\s*\r?\n\s*ProductGUID:\s*'(\{[^}]+\})'")) {
        Guid ig, pg;
        if (Guid.TryParse(m.Groups[1].Value, out ig) &&
            Guid.TryParse(m.Groups[2].Value, out pg))
          yield return new KeyValuePair<Guid, string>(ig, VidPidOfProduct(pg));
      }
    }
    /// <summary>
    /// Only the decimal digits before the first dash are used, as Data1. productId must come before
    /// instanceGuid, with only a comma between them.
    /// </summary>
    static IEnumerable<KeyValuePair<Guid, string>> AccPairs(string text) {
      // controls.json: "productId": "<data1>-...", "instanceGuid": "{...}" —
      // pair the productId number with its sibling instanceGuid.
      foreach (Match m in Regex.Matches(text,
          "\"productId\"\\s*:\\s*\"(\\d+)-[^\"]*\"\\s*,\\s*" +
          "\"instanceGuid\"\\s*:\\s*\"(\\{[^}]+\\})\"")) {
        uint d1;
        Guid ig;
        if (uint.TryParse(m.Groups[1].Value, out d1) &&
            Guid.TryParse(m.Groups[2].Value, out ig))
          yield return new KeyValuePair<Guid, string>(ig, VidPidOfData1(d1));
      }
    }

    static int FixText(string path, Dictionary<string, List<Guid>> now, List<string> notes,
        Func<string, IEnumerable<KeyValuePair<Guid, string>>> pairsOf) {
      byte[] raw = File.ReadAllBytes(path);
      // The UTF-8 BOM is detected so that it can be written back the same way.
      var utf8 = new UTF8Encoding(raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF);
      string text = utf8.GetString(raw);
      // GetString keeps a leading BOM as U+FEFF, so it is removed here before matching.
      if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
      // ToList runs the lazy pair iterator before the text is rewritten.
      var fixes = Resolve(pairsOf(text).ToList(), now, notes);
      int n = 0;
      foreach (var f in fixes) {
        // Each fix rescans the whole text. n counts replacements across all fixes.
        text = GuidRx.Replace(text, m => {
          Guid g;
          if (Guid.TryParse(m.Value, out g) && g == f.Old) { n++; return Format(f.New, m.Value); }
          return m.Value;
        });
      }
      if (n > 0) {
        // GetPreamble is empty when the original had no BOM, so the file keeps its original form.
        File.WriteAllBytes(path, utf8.GetPreamble().Concat(new UTF8Encoding(false).GetBytes(text)).ToArray());
      }
      return n;
    }
    // Match the file's own case.
    static string Format(Guid g, string like) {
      // "B" gives a lowercase braced GUID. It is uppercased when the replaced match had any
      // capital letter, so "{0ABC…}" stays uppercase.
      string s = g.ToString("B");
      return like.Any(char.IsUpper) ? s.ToUpperInvariant() : s;
    }
  }
}
