/*
 * Keeps user-drawn layouts in a text file in the data folder, one "id|L or P|name|tree" line each,
 * and caches them in memory behind a lock. Each change loads on demand, builds a new list to
 * replace `all` instead of editing it, saves, and then notifies LayoutStore outside the lock. A
 * list already returned by All is therefore not changed by later edits. Lines that cannot be
 * parsed, or that repeat an id, are written back after the good ones. If the file exists but could
 * not be read, saving is skipped. Export and Import use the same line format under a header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalbeRio
{
    /// <summary>Layouts you drew, kept next to the built-in library.</summary>
    internal static class CustomLayouts
    {
        /// <summary>
        /// Guards `all` and `unread`. For, Find and Export hold it only while All loads.
        /// </summary>
        private static readonly object gate = new object();
        private static readonly Random rng = new Random();
        /// <summary>
        /// Null means not loaded yet. Load fills it and Reload clears it.
        /// </summary>
        private static List<ZoneLayout> all;
        /// <summary>
        /// Lines Load rejected or whose id was already taken. Null means the file exists but could
        /// not be read, which turns Save into a no-op.
        /// </summary>
        private static List<string> unread;

        private static string FilePath { get { return Product.DataFile("custom-layouts.txt"); } }

        public static List<ZoneLayout> All { get { lock (gate) { Load(); return all; } } }

        public static List<ZoneLayout> For(bool portrait) { return All.Where(l => l.Portrait == portrait).ToList(); }

        public static ZoneLayout Find(string id) { return All.FirstOrDefault(l => l.Id == id); }

        public static ZoneLayout Add(string name, bool portrait, SplitTree tree)
        {
            ZoneLayout l;
            lock (gate)
            {
                Load();
                l = ZoneLayout.FromTree(NewId(), Clean(name), portrait, tree.Clone());
                all = new List<ZoneLayout>(all) { l };
                Save();
            }
            // Raised after the lock is released, so handlers that call back in here do not run
            // under the gate.
            LayoutStore.Changed();
            return l;
        }

        public static ZoneLayout Update(string id, string name, bool portrait, SplitTree tree)
        {
            ZoneLayout l;
            lock (gate)
            {
                Load();
                l = ZoneLayout.FromTree(id, Clean(name), portrait, tree.Clone());
                // An id that is not present matches nothing, so the list stays the same, but it is
                // still saved and Changed is still raised.
                all = all.Select(x => x.Id == id ? l : x).ToList();
                Save();
            }
            LayoutStore.Changed();
            return l;
        }

        public static void Delete(string id)
        {
            lock (gate) { Load(); all = all.Where(x => x.Id != id).ToList(); Save(); }
            // Forget drops the id from every stored wheel and raises the change itself.
            LayoutStore.Forget(id);
        }

        public const string ExportHeader = "# Thumbtile layouts v1";

        public static void Export(string path)
        {
            var lines = new List<string> { ExportHeader };
            lines.AddRange(All.Select(Line));
            File.WriteAllLines(path, lines);
        }

        /// <summary>-1 if the file holds nothing we recognise; otherwise how many were new.
        /// A different layout arriving under an id you already have gets an id of its own,
        /// because the id is what remembers a chosen position.</summary>
        public static int Import(string path)
        {
            var incoming = new List<ZoneLayout>();
            foreach (var line in File.ReadAllLines(path))
            {
                var l = Parse(line);
                if (l != null) incoming.Add(l);
            }
            // The header and blank lines have no '|' fields, so Parse returns null for them; a
            // file of only those gives -1.
            if (incoming.Count == 0) return -1;
            int added = 0;
            lock (gate)
            {
                Load();
                var next = new List<ZoneLayout>(all);
                foreach (var l in incoming)
                {
                    var same = next.FirstOrDefault(x => x.Id == l.Id);
                    // Only the tree text and the orientation are compared, so a layout that
                    // differs only in name is skipped and not counted.
                    if (same != null && same.Tree.ToString() == l.Tree.ToString() && same.Portrait == l.Portrait) continue;
                    // Same id with a different tree or orientation: it is kept under a fresh id,
                    // so both layouts survive.
                    next.Add(same == null ? l : ZoneLayout.FromTree(NewId(), l.Name, l.Portrait, l.Tree));
                    added++;
                }
                all = next;
                Save();
            }
            LayoutStore.Changed();
            return added;
        }

        public static string Clean(string name)
        {
            // '|' is the field separator and CR/LF end a record, so none may stay in a name. For
            // example, " Top|Bottom\n" becomes "Top/Bottom".
            name = (name ?? "").Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Longer names are cut to 40 characters. A blank name becomes "My layout".
            return name.Length > 0 ? (name.Length > 40 ? name.Substring(0, 40) : name) : "My layout";
        }

        private static string NewId()
        {
            string id;
            // Random.Next is never negative, so "x8" gives exactly eight hex digits, and the
            // leading 'u' is what Parse demands. The loop retries on a clash with a loaded id.
            do { id = "u" + rng.Next().ToString("x8"); }
            while (all != null && all.Any(x => x.Id == id));
            return id;
        }

        private static string Line(ZoneLayout l)
        {
            return l.Id + "|" + (l.Portrait ? "P" : "L") + "|" + l.Name + "|" + (l.Tree == null ? "" : l.Tree.ToString());
        }

        /// <summary>Returns null for a line it cannot make out.</summary>
        private static ZoneLayout Parse(string line)
        {
            var f = line.Split('|');
            // Requires exactly four fields, an id of at least two characters starting with 'u',
            // and L or P.
            if (f.Length != 4 || f[0].Length < 2 || f[0][0] != 'u' || (f[1] != "L" && f[1] != "P")) return null;
            var tree = SplitTree.Parse(f[3]);
            return tree == null ? null : ZoneLayout.FromTree(f[0], Clean(f[2]), f[1] == "P", tree);
        }

        public static void Reload() { lock (gate) { all = null; unread = null; } }

        private static void Load()
        {
            if (all != null) return;
            all = new List<ZoneLayout>();
            unread = new List<string>();
            // A missing file also lands in the catch. Then `unread` stays an empty list, so the
            // first Save creates the file.
            try
            {
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    // Skipped lines are not kept, so the '#' header Save writes is regenerated
                    // instead of piling up.
                    if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                    var l = Parse(line);
                    // The first line with a given id wins; later duplicates go to `unread`.
                    if (l != null && !all.Any(x => x.Id == l.Id)) all.Add(l);
                    else unread.Add(line);
                }
            }
            catch { if (File.Exists(FilePath)) unread = null; }   // there but unreadable (locked, say)
        }

        private static void Save()
        {
            if (unread == null) return;                            // a file that could not be read is not written over
            var lines = new List<string> { "# " + Product.Name + " layouts: id|L or P|name|zones. Safe to edit while the app is closed." };
            lines.AddRange(all.Select(Line));
            // Unparsed lines go after the parsed ones, so hand edits that cannot be read are not
            // lost.
            lines.AddRange(unread);                                // lines that could not be read are kept
            TextFile.Write(FilePath, lines);
        }
    }

    /// <summary>Writes a settings file through a temporary copy, so it is never left half written.</summary>
    internal static class TextFile
    {
        /// <summary>
        /// Writes to path+".tmp", then swaps it in with File.Replace, or with File.Move when there
        /// is no target yet. Any failure is logged, not thrown, so callers carry on with their
        /// in-memory state.
        /// </summary>
        public static void Write(string path, List<string> lines)
        {
            try
            {
                Product.EnsureDataDir();
                var tmp = path + ".tmp";
                File.WriteAllLines(tmp, lines);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex) { Log.Write("save " + Path.GetFileName(path) + " failed (" + ex.Message + ")"); }
        }
    }
}
