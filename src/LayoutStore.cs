/*
 * Remembers the layout for each screen, keyed by device name and resolution, in two files.
 * layouts.txt maps a key to a position in the built-in library. wheel.txt holds, for each key, the
 * current layout id, the ordered picks to cycle and the library position seen at last use.
 * Everything loads lazily under `gate`, and Reload drops it. Layout resolves the current layout,
 * Wheel the cycle list and Step moves through it. Use, SetWheel and Forget write the files and
 * then call Changed. A file that exists but cannot be read is never written over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZalbeRio
{
    internal static class LayoutStore
    {
        private static readonly object gate = new object();
        /// <summary>
        /// Key to the index in ZoneLayouts.For(portrait) of the last built-in layout used. It
        /// becomes an id such as "L2" or "P0".
        /// </summary>
        private static Dictionary<string, int> map;
        private static Dictionary<string, string> current;              // key -> layoutId
        private static Dictionary<string, List<string>> wheels;          // key -> ids
        private static Dictionary<string, int> seen;                     // key -> library position when last used
        private static bool indexKept, wheelKept;                        // there but unreadable: not written over
        /// <summary>
        /// Bumped by Changed, so a reader can compare a saved value to spot any change.
        /// </summary>
        public static int Generation;
        private static string IndexPath { get { return Product.DataFile("layouts.txt"); } }
        private static string WheelPath { get { return Product.DataFile("wheel.txt"); } }

        /// <summary>
        /// A rotated screen swaps width and height, so it gets its own key.
        /// </summary>
        public static string Key(Screen s) { return s.DeviceName + "_" + s.Bounds.Width + "x" + s.Bounds.Height; }

        public static ZoneLayout Layout(Screen s) { return Layout(Key(s), ZoneLayouts.Portrait(s)); }
        public static ZoneLayout Layout(string key, bool portrait)
        {
            string id = null;
            int pos;
            lock (gate)
            {
                Load();
                int n;
                // The index wins when it disagrees with the position recorded at last use, or when
                // no current id is stored. For example, map 2 with seen 0 on a landscape screen
                // gives "L2".
                if ((map.TryGetValue(key, out pos) && seen.TryGetValue(key, out n) && n != pos) || !current.TryGetValue(key, out id))
                {
                    id = map.TryGetValue(key, out pos) ? (portrait ? "P" : "L") + pos : null;
                }
            }
            var found = ZoneLayouts.Find(id);
            // The found layout must match the orientation and be usable. Otherwise the first wheel
            // entry is used, and failing that the first library layout.
            if (found != null && found.Portrait == portrait && ZoneLayouts.Usable(found)) return found;
            var own = Wheel(key, portrait);
            return own.Count > 0 ? own[0] : ZoneLayouts.For(portrait)[0];
        }

        /// <summary>The wheel for this key. A key with no usable picks offers all of the
        /// library it still fits; otherwise it offers only the picks.</summary>
        public static List<ZoneLayout> Wheel(Screen s) { return Wheel(Key(s), ZoneLayouts.Portrait(s)); }
        public static List<ZoneLayout> Wheel(string key, bool portrait)
        {
            var own = Resolve(Stored(key), portrait);
            return own.Count > 0 ? own : ZoneLayouts.Library(portrait).Where(ZoneLayouts.Usable).ToList();
        }

        private static List<string> Stored(string key)
        {
            // Returns a copy so callers never touch the stored list outside the lock.
            lock (gate) { Load(); List<string> ids; return wheels.TryGetValue(key, out ids) ? new List<string>(ids) : new List<string>(); }
        }

        private static List<ZoneLayout> Resolve(List<string> ids, bool portrait)
        {
            var res = new List<ZoneLayout>();
            foreach (var i in ids)
            {
                var l = ZoneLayouts.Find(i);
                // Keeps stored order but drops unknown ids, the wrong orientation, unusable
                // layouts and repeats.
                if (l != null && l.Portrait == portrait && ZoneLayouts.Usable(l) && !res.Contains(l)) res.Add(l);
            }
            return res;
        }

        public static bool OwnWheel(Screen s) { return OwnWheel(Key(s), ZoneLayouts.Portrait(s)); }
        public static bool OwnWheel(string key, bool portrait) { return Resolve(Stored(key), portrait).Count > 0; }

        /// <summary>Sets the order shown and the order cycled, without losing stored picks that are
        /// merely not shown.</summary>
        public static void SetShownWheel(Screen s, List<string> shown) { SetShownWheel(Key(s), ZoneLayouts.Portrait(s), shown); }
        public static void SetShownWheel(string key, bool portrait, List<string> shown)
        {
            // For example, stored [a,b,c] with c unusable shows [a,b]. Shown [b] makes hidden [c],
            // so [b,c] is stored: a was shown and removed, and c is kept.
            var was = new HashSet<string>(Wheel(key, portrait).Select(l => l.Id));
            var hidden = Stored(key).Where(id => !was.Contains(id) && !shown.Contains(id));
            SetWheel(key, shown.Concat(hidden).ToList());
        }

        public static ZoneLayout Step(Screen s, int delta) { return Step(Key(s), ZoneLayouts.Portrait(s), delta); }
        public static ZoneLayout Step(string key, bool portrait, int delta)
        {
            var w = Wheel(key, portrait);
            var cur = Layout(key, portrait);
            int i = w.IndexOf(cur), n = w.Count;
            // If the current layout is not on the wheel, a non-negative delta gives the last entry
            // and a negative one gives the first.
            if (i < 0) return delta >= 0 ? w[n - 1] : w[0];
            // Only the sign of delta counts: positive moves to the previous index, wrapping. With
            // n=3 and i=0, delta 1 gives ((0-1)%3+3)%3 = 2.
            return w[((i + (delta < 0 ? 1 : -1)) % n + n) % n];
        }

        public static event Action LayoutChanged;

        public static void Use(Screen s, ZoneLayout l) { Use(Key(s), l); }
        public static void Use(string key, ZoneLayout l)
        {
            lock (gate)
            {
                Load();
                current[key] = l.Id;
                // Custom layouts leave the index alone, so it still holds the last built-in
                // position.
                if (!l.Custom)
                {
                    map[key] = ZoneLayouts.For(l.Portrait).IndexOf(l);
                    SaveIndex();
                }
                int lib;
                // Recording the index as seen makes the two agree, so the next Layout call trusts
                // `current`.
                if (map.TryGetValue(key, out lib)) seen[key] = lib;
                SaveWheel();
            }
            Changed();
        }

        public static void SetWheel(Screen s, List<string> ids) { SetWheel(Key(s), ids); }
        public static void SetWheel(string key, List<string> ids)
        {
            lock (gate)
            {
                Load();
                // An empty or null list removes the key, so Wheel falls back to the whole usable
                // library.
                if (ids == null || ids.Count == 0) wheels.Remove(key);
                else wheels[key] = new List<string>(ids);
                SaveWheel();
            }
            Changed();
        }

        public static void Forget(string id)
        {
            lock (gate)
            {
                Load();
                // The keys are snapshotted because removing entries while enumerating Keys would
                // throw.
                foreach (var k in wheels.Keys.ToList())
                {
                    wheels[k].Remove(id);
                    if (wheels[k].Count == 0) wheels.Remove(k);
                }
                SaveWheel();
            }
            Changed();
        }

        public static void Changed()
        {
            System.Threading.Interlocked.Increment(ref Generation);
            if (LayoutChanged != null) LayoutChanged();
        }

        public static void Reload()
        {
            lock (gate) { map = null; current = null; wheels = null; seen = null; }
        }

        private static void SaveIndex()
        {
            if (indexKept) return;
            try
            {
                Product.EnsureDataDir();
                var lines = new List<string>();
                foreach (var kv in map) lines.Add(kv.Key + "=" + kv.Value);
                // Written in place, not through TextFile.
                File.WriteAllLines(IndexPath, lines);
            }
            catch { }
        }

        private static void SaveWheel()
        {
            if (wheelKept) return;
            var lines = new List<string>();
            // The union keeps keys that have only a current id or only a wheel. Each line is
            // key|current|comma-separated ids|seen.
            foreach (var k in current.Keys.Union(wheels.Keys))
            {
                string id; current.TryGetValue(k, out id);
                List<string> ids; wheels.TryGetValue(k, out ids);
                int n;
                lines.Add(k + "|" + id + "|" + (ids == null ? "" : string.Join(",", ids))
                    + "|" + (seen.TryGetValue(k, out n) ? n.ToString() : ""));
            }
            TextFile.Write(WheelPath, lines);
        }

        private static void Load()
        {
            if (map != null) return;
            map = new Dictionary<string, int>();
            current = new Dictionary<string, string>();
            wheels = new Dictionary<string, List<string>>();
            seen = new Dictionary<string, int>();
            // A missing file also ends in a catch, but File.Exists is false then, so saving stays
            // allowed.
            indexKept = wheelKept = false;
            try
            {
                foreach (var line in File.ReadAllLines(IndexPath))
                {
                    // LastIndexOf, so a key containing '=' still splits at the value.
                    var i = line.LastIndexOf('=');
                    int v;
                    if (i > 0 && int.TryParse(line.Substring(i + 1), out v)) map[line.Substring(0, i)] = v;
                }
            }
            catch { indexKept = File.Exists(IndexPath); }
            try
            {
                foreach (var line in File.ReadAllLines(WheelPath))
                {
                    var f = line.Split('|');
                    // Needs at least three fields and a key. The fourth field, seen, is optional.
                    if (f.Length < 3 || f[0].Length == 0) continue;
                    if (f[1].Length > 0) current[f[0]] = f[1];
                    var ids = f[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (ids.Count > 0) wheels[f[0]] = ids;
                    int m;
                    if (f.Length > 3 && int.TryParse(f[3], out m)) seen[f[0]] = m;
                }
            }
            catch { wheelKept = File.Exists(WheelPath); }
        }
    }
}
