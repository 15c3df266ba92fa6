/*
 * Runs contract checks on layout trees, built-in layouts, tree edits, zone names, the layout
 * stores and window capture, and records one PASS or FAIL line per check in a shared list with a
 * failure counter. Layouts is the entry point. It resets that shared state, runs the groups in a
 * fixed order, writes every line plus a summary to the given file and returns the failure count,
 * so zero means all passed. The store group points the data directory and first-run stamp at a
 * temporary folder and restores them afterwards. The capture group feeds window rectangles in
 * screen fractions to Capture.Build and checks that the resulting tree tiles the screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalbeRio
{
    /// <summary>
    /// Contract checks for splitting, round trips, built-ins, stores,
    /// names and capture, with no window or keyboard.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Results for the current run; stays null until Layouts sets it, so Check only works
        /// inside a run.
        /// </summary>
        static List<string> lines;
        static int fails;

        /// <summary>
        /// Appends one result line and counts a failure; it never throws or stops the run.
        /// </summary>
        static void Check(string what, bool ok)
        {
            lines.Add((ok ? "PASS " : "FAIL ") + what);
            if (!ok) fails++;
        }

        /// <summary>
        /// Returns the number of failed checks, counting an escaped exception as one.
        /// </summary>
        public static int Layouts(string outFile)
        {
            lines = new List<string>();
            fails = 0;
            // An exception from any group skips the groups after it and is recorded as a single
            // failure carrying its text.
            try
            {
                Trees();
                Builtins();
                Edits();
                Names();
                Stores();
                Captures();
            }
            catch (Exception ex) { Check("no exception (" + ex + ")", false); }
            // The summary line goes last so the file ends with the overall verdict.
            lines.Add(fails == 0 ? "ALL PASS" : fails + " FAILED");
            File.WriteAllLines(outFile, lines);
            return fails;
        }

        /// <summary>
        /// True when the rectangles cover exactly the unit square. Their areas must sum to 1 within
        /// 1e-6, and no pair may overlap by more than 1e-6 in both directions. Halves at X 0 and X
        /// .5, each W .5, give w = min(.5, 1) - max(0, .5) = 0, so shared edges do not count as
        /// overlap.
        /// </summary>
        static bool Tiles(List<Variant> z)
        {
            // A variant with W of 0 counts as area 1, the whole screen.
            if (Math.Abs(z.Sum(v => v.W == 0 ? 1.0 : v.W * v.H) - 1.0) > 1e-6) return false;
            for (var i = 0; i < z.Count; i++)                 // no overlapping areas
                for (var j = i + 1; j < z.Count; j++)
                {
                    var a = z[i]; var b = z[j];
                    double w = Math.Min(a.X + a.W, b.X + b.W) - Math.Max(a.X, b.X);
                    double h = Math.Min(a.Y + a.H, b.Y + b.H) - Math.Max(a.Y, b.Y);
                    if (w > 1e-6 && h > 1e-6) return false;
                }
            return true;
        }

        static void Trees()
        {
            // Each accepted text must parse, reprint stably and tile. The round trip compares the
            // reprint of the reprint with the first reprint, not with the source text.
            foreach (var src in new[] { "*", "H(0.5:*,0.5:*)", "V(0.25:*,0.5:*,0.25:*)",
                                        "H(0.666667:*,0.333333:V(0.5:*,0.5:*))" })
            {
                // The rejection checks below rely on Parse returning null for bad input rather
                // than throwing.
                var t = SplitTree.Parse(src);
                Check("parse " + src, t != null);
                if (t == null) continue;
                Check("round trip " + src, SplitTree.Parse(t.ToString()).ToString() == t.ToString());
                Check("tiles " + src, Tiles(t.Variants()));
            }
            // Each repeat opens a V whose second child is the next level, so this builds a chain
            // 2000 levels deep.
            var deep = string.Concat(Enumerable.Repeat("V(1:*,1:", 2000)) + "*" + new string(')', 2000);
            foreach (var bad in new[] { "", "H(1:*)", "X", "H(0.5:*,0.5:*",
                                        "H(-1:*,2:*)", "H(0.5:*,0.5:Q)", "**",
                                        "H(Infinity:*,1:*)", "H(NaN:*,1:*)",
                                        "H(1:*,0.000001:*)", "H(1:*,1e308:*)" })
                Check("rejects '" + bad + "'", SplitTree.Parse(bad) == null);
            // Parse must refuse deep nesting by returning null rather than recursing until the
            // stack runs out.
            Check("rejects a tree nested 2000 deep", SplitTree.Parse(deep) == null);
            var mid = string.Concat(Enumerable.Repeat("V(1:*,1:", 30)) + "*" + new string(')', 30);
            // The length test shows this text is short (about 270 characters), so the refusal
            // comes from depth rather than size.
            Check("rejects a tree nested 30 deep (short text)", mid.Length < 4000 && SplitTree.Parse(mid) == null);
            // Weights are scaled by their sum, so three weights of 0.333333 each become exactly
            // one third. The third zone then starts at 2/3.
            var thirds = SplitTree.Parse("H(0.333333:*,0.333333:*,0.333333:*)").Variants();
            Check("fractions normalise to exact thirds",
                Math.Abs(thirds[2].X - 2.0 / 3.0) < 1e-9 && Math.Abs(thirds[2].W - 1.0 / 3.0) < 1e-9);
        }

        /// <summary>
        /// Converts every built-in layout of both orientations into a tree and back. The areas must
        /// match within 1e-6 in any order, and a whole-screen zone (W 0) only needs a single
        /// result.
        /// </summary>
        static void Builtins()
        {
            foreach (var portrait in new[] { false, true })
                foreach (var l in ZoneLayouts.For(portrait))
                {
                    // FromVariants may return null, which the next check reports before the loop
                    // moves on.
                    var t = SplitTree.FromVariants(l.Zones);
                    Check("built-in " + l.Id + " has a tree", t != null);
                    if (t == null) continue;
                    var got = t.Variants();
                    // the same areas, not necessarily in the same order
                    bool same = got.Count == l.Zones.Count && l.Zones.All(v =>
                        v.W == 0 ? got.Count == 1 :
                        got.Any(g => Math.Abs(g.X - v.X) < 1e-6 && Math.Abs(g.Y - v.Y) < 1e-6 &&
                                     Math.Abs(g.W - v.W) < 1e-6 && Math.Abs(g.H - v.H) < 1e-6));
                    // The count comparison stops a tree with extra zones from passing just because
                    // it contains all the expected ones.
                    Check("built-in " + l.Id + " zones match", same);
                }
            // the wheel persists these numbers
            Check("ids are stable", ZoneLayouts.For(false)[1].Id == "L1" &&
                                    ZoneLayouts.For(true)[0].Id == "P0" &&
                                    ZoneLayouts.Find("L1") == ZoneLayouts.For(false)[1]);
        }

        /// <summary>
        /// One tree is edited step by step, so each check depends on the state the previous steps
        /// left behind.
        /// </summary>
        static void Edits()
        {
            var t = SplitTree.Single();
            // Splitting zone 0 side by side at .5 gives two zones.
            Check("split side by side", t.Split(0, false, .5) && t.Count == 2 && Tiles(t.Variants()));
            // Splitting in the same direction adds a third child to the root H instead of nesting
            // a new pane.
            Check("split the same way adds a sibling",
                  t.Split(1, false, .75) && t.ToString().StartsWith("H(") && t.Root.Kids.Count == 3);
            Check("three columns, two dividers", t.Dividers().Count == 2);
            // A stacked split of zone 0 nests a pane inside the first column, giving four zones.
            Check("split stacked nests", t.Split(0, true, .5) && t.Count == 4 && Tiles(t.Variants()));
            // The checks expect this split to be refused because one of its pieces would be too
            // small.
            Check("too small refused", !t.Split(3, false, .76));

            // the divider between the first two columns of the root
            var top = t.Dividers().First(x => x.Vertical && x.Node == t.Root && x.I == 0);
            // Element 2 of ZoneBox is compared as zone 0's width, which must equal the new divider
            // position of 1/3.
            t.MoveDivider(top, 1.0 / 3.0);
            Check("divider moves", Math.Abs(t.ZoneBox(0)[2] - 1.0 / 3.0) < 1e-9 && Tiles(t.Variants()));
            // Pushing the divider to .9 must stop early enough that no zone drops below about .04,
            // the same floor Ok uses.
            t.MoveDivider(top, .9);
            Check("divider stops at the minimum", t.Smallest() >= .039999 && Tiles(t.Variants()));

            // Each Remove must return true and keep the remaining zones tiling.
            int n = t.Count;
            Check("remove", t.Remove(1) && t.Count == n - 1 && Tiles(t.Variants()));
            while (t.Count > 1) t.Remove(t.Count - 1);
            // The last zone cannot be removed, and a single remaining zone prints as "*".
            Check("removes down to one zone", t.ToString() == "*" && !t.Remove(0));

            // removing a zone whose siblings are panes merges, and may
            // collapse the pane; the tiling stays
            var m = SplitTree.Parse("H(0.5:*,0.5:V(0.5:*,0.5:H(0.5:*,0.5:*)))");
            // Starting from four zones, one removal must leave three that still tile, even where a
            // pane is left with one child.
            m.Remove(2);
            Check("collapse keeps tiling", Tiles(m.Variants()) && m.Count == 3);
        }

        /// <summary>
        /// Names use Unicode fractions of the whole screen: half of the one-third column is shown
        /// as one sixth.
        /// </summary>
        static void Names()
        {
            // first column two thirds, the stacked column one sixth each
            var names = SplitTree.Parse("H(0.666667:*,0.333333:V(0.5:*,0.5:*))")
                                 .Variants().Select(v => v.Name).ToList();
            Check("names " + string.Join(" / ", names), names[0] == "Left ⅔" &&
                  names[1] == "Top right ⅙" && names[2] == "Bottom right ⅙");
            // Five equal columns would share position words, so the checks expect each name to be
            // made distinct.
            var five = SplitTree.Parse("H(0.2:*,0.2:*,0.2:*,0.2:*,0.2:*)").Variants().Select(v => v.Name).ToList();
            Check("repeated names numbered " + string.Join(" / ", five), five.Distinct().Count() == 5);
            Check("whole screen", SplitTree.Single().Variants()[0].Name == "Whole screen");
        }

        /// <summary>
        /// Exercises the stored layout choice, wheel lists, user layouts and import/export against
        /// files in a private folder.
        /// </summary>
        static void Stores()
        {
            // A GUID in the folder name keeps runs from seeing each other's files.
            var dir = Path.Combine(Path.GetTempPath(), "thumbtile-selftest-" + Guid.NewGuid().ToString("N"));
            // a test must not be a first run and must not touch the real files
            var saveData = Product.DataDir; var saveRun = Settings.FirstRunTicks;
            Product.DataDir = dir; Directory.CreateDirectory(dir);
            Settings.FirstRunTicks = DateTime.UtcNow.Ticks;
            // The finally block restores the real data directory and first-run stamp and reloads
            // both stores even if a check throws. Deleting the temporary folder ignores errors.
            try
            {
                // Reloading after the redirect makes both stores read the empty temporary folder
                // instead of state already in memory.
                LayoutStore.Reload(); CustomLayouts.Reload();
                // the 1.0.x index
                File.WriteAllLines(Path.Combine(dir, "layouts.txt"), new[] { @"\\.\DISPLAY9_2560x1440=2" });
                // An old index line "key=2" maps to the built-in L2.
                Check("1.0.x index still read", LayoutStore.Layout(@"\\.\DISPLAY9_2560x1440", false).Id == "L2");
                // A screen with no wheel list gets every landscape built-in.
                Check("no list = every layout", LayoutStore.Wheel(@"\\.\DISPLAY9_2560x1440", false).Count ==
                      ZoneLayouts.For(false).Count);

                // a user layout
                var mine = CustomLayouts.Add("Code + chat", false, SplitTree.Parse("H(0.666667:*,0.333333:V(0.5:*,0.5:*))"));
                Check("user layout joins the full wheel", LayoutStore.Wheel(@"\\.\DISPLAY9_2560x1440", false).Last() == mine &&
                      ZoneLayouts.Library(false).Count == 22);
                Check("not in the portrait library", ZoneLayouts.Library(true).All(l => l.Id != mine.Id));

                // A user layout cannot be written as a built-in number, so layouts.txt keeps its
                // earlier "=2" while the current id is stored elsewhere.
                LayoutStore.Use(@"\\.\DISPLAY9_2560x1440", mine);
                Check("current by id", LayoutStore.Layout(@"\\.\DISPLAY9_2560x1440", false) == mine);
                // 1.0.x cannot render a tree, so its file keeps a built-in
                Check("layouts.txt keeps the built-in for older versions",
                      File.ReadAllText(Path.Combine(dir, "layouts.txt")).Contains("=2"));
                LayoutStore.Use(@"\\.\DISPLAY9_2560x1440", ZoneLayouts.Find("L3"));
                Check("layouts.txt follows built-ins", File.ReadAllText(Path.Combine(dir, "layouts.txt")).Contains("=3"));

                // the wheel: a subset, unknown ids dropped
                LayoutStore.SetWheel(@"\\.\DISPLAY9_2560x1440", new List<string> { "L0", mine.Id, "nope", "L1" });
                // "nope" is dropped and the other three keep their order, so mine stays second.
                var w = LayoutStore.Wheel(@"\\.\DISPLAY9_2560x1440", false);
                Check("unknown ids skipped", w.Count == 3 && w[1] == mine);
                // The current layout is L3, which is not in the list, so stepping starts from the
                // first entry.
                Check("outside the list, down goes to the first",
                      LayoutStore.Step(@"\\.\DISPLAY9_2560x1440", false, -120).Id == "L0");
                LayoutStore.Use(@"\\.\DISPLAY9_2560x1440", mine);
                // With mine current in L0, mine, L1, a step of -120 gives L1, the entry after it.
                Check("wheel steps down and wraps up",
                      LayoutStore.Step(@"\\.\DISPLAY9_2560x1440", false, -120).Id == "L1" &&
                      LayoutStore.Step(@"\\.\DISPLAY9_2560x1440", false,  120).Id == "L0");

                // round trip through the files
                LayoutStore.Reload(); CustomLayouts.Reload();
                // Reloading from disk must bring back both the user layout as current and the
                // three-entry wheel.
                Check("survives a restart", LayoutStore.Layout(@"\\.\DISPLAY9_2560x1440", false).Id == mine.Id &&
                      LayoutStore.Wheel(@"\\.\DISPLAY9_2560x1440", false).Count == 3);

                // export, delete (falls back to the wheel's first), import
                var file = Path.Combine(dir, "x.thumbtile-layouts");
                // The export file is written before the delete so the import below has something
                // to bring back.
                CustomLayouts.Export(file);
                CustomLayouts.Delete(mine.Id);
                // Deleting the current user layout also removes it from the wheel, leaving two
                // entries, and falls back to L0.
                Check("deleted: falls back to the wheel's first",
                      LayoutStore.Layout(@"\\.\DISPLAY9_2560x1440", false).Id == "L0" &&
                      LayoutStore.Wheel(@"\\.\DISPLAY9_2560x1440", false).Count == 2);
                // Import returns how many layouts it added, 0 when all are already present, and -1
                // for a file that is not a layout file.
                Check("import adds", CustomLayouts.Import(file) == 1 && CustomLayouts.All.Count == 1);
                Check("import again skips", CustomLayouts.Import(file) == 0);
                File.WriteAllText(Path.Combine(dir, "junk.txt"), "hello\n");
                Check("import of a non-layout file says so", CustomLayouts.Import(Path.Combine(dir, "junk.txt")) == -1);

                // the wheel missing everything shows the whole library
                LayoutStore.SetWheel(@"\\.\DISPLAY9_2560x1440", new List<string> { "gone" });
                // A list in which nothing resolves behaves like no list, and OwnWheel reports
                // that.
                Check("a list of only unknown ids = every layout",
                      LayoutStore.Wheel(@"\\.\DISPLAY9_2560x1440", false).Count == ZoneLayouts.Library(false).Count &&
                      !LayoutStore.OwnWheel(@"\\.\DISPLAY9_2560x1440", false));

                // editing a page must not drop ids this build cannot show
                LayoutStore.SetWheel(@"\\.\DISPLAY9_2560x1440", new List<string> { "L0", "P2", "L1" });
                // The wheel holds the portrait id P2. Setting the landscape page replaces only the
                // ids that page shows and appends P2, giving L1,L5,P2 on disk.
                LayoutStore.SetShownWheel(@"\\.\DISPLAY9_2560x1440", false, new List<string> { "L1", "L5" });
                Check("page edits keep ids it cannot show",
                      string.Join(",", LayoutStore.Wheel(@"\\.\DISPLAY9_2560x1440", false).Select(l => l.Id)) == "L1,L5" &&
                      File.ReadAllText(Product.DataFile("wheel.txt")).Contains("L1,L5,P2"));

                // an older version's change is newer than the index,
                // so reading the index back must not throw it out
                LayoutStore.Use(@"\\.\DISPLAY9_2560x1440", ZoneLayouts.Find("L3"));
                // Overwrites the index the way an older version would after L3 was chosen.
                File.WriteAllLines(Path.Combine(dir, "layouts.txt"), new[] { @"\\.\DISPLAY9_2560x1440=2" });
                LayoutStore.Reload();
                Check("a change made by an older version wins", LayoutStore.Layout(@"\\.\DISPLAY9_2560x1440", false).Id == "L2");
                LayoutStore.Use(@"\\.\DISPLAY9_2560x1440", ZoneLayouts.Find("L4"));
                LayoutStore.Reload();
                // After the older change has been taken, a later Use must still win on reload.
                Check("and this version's own choice holds after", LayoutStore.Layout(@"\\.\DISPLAY9_2560x1440", false).Id == "L4");

                // a line kind this build does not know about survives what it does
                var custom = Path.Combine(dir, "custom-layouts.txt");
                // Appends a line whose tree text has an unknown letter. Reload and the rewrite
                // done by Add must both keep it unchanged.
                File.AppendAllText(custom, "u9999abcd|L|From the future|Z(1:*)\r\n");
                CustomLayouts.Reload();
                CustomLayouts.Add("Another", true, SplitTree.Parse("V(0.5:*,0.5:*)"));
                Check("lines it cannot read are kept", File.ReadAllText(custom).Contains("u9999abcd|L|From the future|Z(1:*)"));

                // a stored current id that no longer exists falls back
                Check("bad current id falls back", Fallback(@"\\.\DISPLAY9_2560x1440"));
            }
            finally { Product.DataDir = saveData; Settings.FirstRunTicks = saveRun; LayoutStore.Reload(); CustomLayouts.Reload(); try { Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>
        /// Builds WinBox items named w0, w1 and so on from x, y, width, height arrays and discards
        /// the leftover list. Judging by the checks, the first box is treated as frontmost.
        /// </summary>
        static SplitTree Cap(params double[][] ws)
        {
            List<WinBox> unused;
            return Capture.Build(ws.Select((w, i) => new WinBox("w" + i, w[0], w[1], w[2], w[3])).ToList(), out unused);
        }

        /// <summary>
        /// Tolerance .001 allows for snapped fractions such as 1/3 against literals.
        /// </summary>
        static bool Has(SplitTree t, double x, double y, double w, double h)
        {
            return t.Variants().Any(v =>
                Math.Abs(v.X - x) < .001 && Math.Abs(v.Y - y) < .001 &&
                Math.Abs(v.W - w) < .001 && Math.Abs(v.H - h) < .001);
        }

        /// <summary>
        /// A usable capture is non-null, tiles the screen and has no zone under about .04.
        /// </summary>
        static bool Ok(SplitTree t) { return t != null && Tiles(t.Variants()) && t.Smallest() >= .039999999; }

        static void Captures()
        {
            // Exact thirds, so Has can compare against values that Snap produces.
            double T = 1.0 / 3.0;

            // a thirds desk reads back exactly
            var a = Cap(new[] { 0, 0, 2 * T, 1.0 }, new[] { 2 * T, 0, T, .5 }, new[] { 2 * T, .5, T, .5 });
            Check("capture: clean tiling " + a, Ok(a) && a.Count == 3 &&
                  Has(a, 0, 0, 2 * T, 1) && Has(a, 2 * T, .5, T, .5));

            // sloppy positions and sizes land on the fractions users aim at
            var b = Cap(new[] { .004, .003, .337, .99 }, new[] { .345, 0, .65, .49 }, new[] { .346, .505, .652, .49 });
            // .337 and .345 snap to 1/3, and .49 and .505 snap to the half.
            Check("capture: sloppy edges snap to 1/3 and 1/2 " + b, Ok(b) && b.Count == 3 &&
                  Has(b, 0, 0, T, 1) && Has(b, T, 0, 2 * T, .5));

            // an edge near no common fraction keeps its own width
            var c = Cap(new[] { 0, 0, .456, 1.0 }, new[] { .456, 0, .544, 1.0 });
            // .456 is near no common fraction and snaps to .455, as the Snap check at the end
            // shows.
            Check("capture: odd width kept (45.5%) " + c, Ok(c) && c.Count == 2 &&
                  Has(c, 0, 0, .455, 1));

            // an overlapping mess follows what is in front
            var d = Cap(new[] { .45, 0, .55, 1 }, new[] { 0, 0, .55, 1 });
            // The front window keeps .45 to 1 and the one behind is cut back to 0 to .45.
            Check("capture: overlap follows the front window " + d, Ok(d) && d.Count == 2 && Has(d, 0, 0, .45, 1));

            // a window entirely behind another is not a zone
            var e = Cap(new[] { 0, 0, .5, 1 }, new[] { .5, 0, .5, 1 }, new[] { .05, .1, .4, .8 });
            Check("capture: a window hidden behind another is ignored", Ok(e) && e.Count == 2);

            // a maximized window in front hides everything behind it
            var g = Cap(new[] { 0, 0, 1.0, 1.0 }, new[] { 0, 0, .5, 1 }, new[] { .5, 0, .5, 1 });
            Check("capture: a maximized window in front = one zone", Ok(g) && g.Count == 1);

            // a lone window leaves the desktop free: two zones, not one
            var h = Cap(new[] { 0, 0, .5, 1 });
            // The empty right half becomes a zone of its own.
            Check("capture: one window + empty desktop = two zones " + h, Ok(h) && h.Count == 2 && Has(h, 0, 0, .5, 1));

            // a seam a little off is still one seam
            var i = Cap(new[] { 0, 0, .47, 1 }, new[] { .53, 0, .47, 1 });
            Check("capture: a small gap goes to a neighbour " + i, Ok(i) && i.Count == 2);

            // small margins around the windows are not zones
            var k = Cap(new[] { .05, .05, .42, .9 }, new[] { .53, .05, .42, .9 });
            Check("capture: margins under 8% are absorbed " + k, Ok(k) && k.Count == 2);
            // An empty list and a single window only .03 wide both give null, not a one-zone tree.
            Check("capture: nothing to capture = null",
                  Cap(Array.Empty<double[]>()) == null && Cap(new[] { new[] { .1, .1, .03, .5 } }) == null);

            // four quarters
            var l = Cap(new[] { 0, 0, .5, .5 }, new[] { .5, 0, .5, .5 }, new[] { 0, .5, .5, .5 }, new[] { .5, .5, .5, .5 });
            Check("capture: quarters " + l, Ok(l) && l.Count == 4);

            // overlaps everywhere: something coherent with few zones
            var m = Cap(new[] { .1, .2, .5, .5 }, new[] { .3, .1, .6, .7 }, new[] { 0, .6, .4, .4 }, new[] { .7, .75, .3, .25 });
            Check("capture: overlapping mess still tiles, few zones " + m, Ok(m) && m.Count <= 7);

            // a hand-arranged desk reads as 7/12 and 5/12
            var n = Cap(new[] { .012, .01, .58, .975 }, new[] { .598, .01, .39, .47 }, new[] { .598, .488, .39, .5 });
            // The first window ends near .592, which snaps to 7/12 (about .583), and the stacked
            // column takes the remaining 5/12.
            Check("capture: a hand-arranged desk (59.5% snaps to 7/12) " + n, Ok(n) && n.Count == 3 &&
                  Has(n, 0, 0, 7 / 12.0, 1) && Has(n, 7 / 12.0, .5, 5 / 12.0, .5));

            // the shadow margin is kept, not split into zones
            Check("capture: margins of 10% are absorbed", Cap(new[] { .1, .1, .8, .8 }).Count == 1);

            // a window over a maximized one makes no window-less slivers
            var so = Cap(new[] { .3, .3, .4, .4 }, new[] { 0, 0, 1.0, 1 });
            Check("capture: a small window over a maximized one makes no desktop slivers " + so, Ok(so) && so.Count <= 2);

            // staircase windows give few zones
            var sc = Cap(new[] { .3, .2, .6, .75 }, new[] { .05, .05, .6, .8 });
            Check("capture: two cascaded windows " + sc, Ok(sc) && sc.Count <= 3);

            // Exact equality is required. 0.341 goes to 1/3, 0.628 to 5/8 (.625), .99 to 1, and
            // values already on a fraction stay unchanged.
            Check("capture: snap", Capture.Snap(0.341) == T && Capture.Snap(0.456) == .455 &&
                  Capture.Snap(0.628) == 5.0 / 8.0 && Capture.Snap(0.99) == 1 &&
                  Capture.Snap(2.0 / 3.0) == 2.0 / 3.0 && Capture.Snap(0.5) == 0.5);
        }

        /// <summary>
        /// Overwrites wheel.txt in the temporary folder with a line pairing the key with an id no
        /// layout has. After reload the current layout must fall back to L0.
        /// </summary>
        static bool Fallback(string k)
        {
            File.WriteAllLines(Product.DataFile("wheel.txt"), new[] { k + "|u00000bad|" });
            LayoutStore.Reload();
            return LayoutStore.Layout(k, false).Id == "L0";
        }
    }
}
