/*
 * Keeps a screen layout as a tree of proportional cuts in coordinates from 0 to 1. Walk turns the
 * shares into boxes. The boxes drive the zone list, zone names, hit testing and dividers. Zone i
 * always means the i-th leaf in depth-first order, and Boxes and LeafAt both count leaves the same
 * way. Split, Remove and MoveDivider change nodes in place. ToString and Parse move the tree to
 * and from text, and FromVariants rebuilds a tree from a flat list of rectangles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalbeRio
{
    // A screen is a tree of cuts: each node is split into two or more parts,
    // either LEFT/RIGHT or TOP/BOTTOM, and each kid carries its share of the node.
    // A leaf is a zone.

    internal class SplitTree
    {
        /// <summary>
        /// Edited in place. A Divider holds a reference to one of these nodes, so moving it changes
        /// this tree.
        /// </summary>
        public SplitNode Root;
        /// <summary>
        /// Parse, Split and MoveDivider compare against literals just below this value, so a side
        /// computed as 0.04 minus rounding error still passes.
        /// </summary>
        public const double MinZone = 0.04;
        public SplitTree(SplitNode root) { Root = root; }
        public static SplitTree Single() { return new SplitTree(SplitNode.Zone()); }
        public SplitTree Clone() { return new SplitTree(Root.Clone()); }

        // The tree as text: "*" is a zone, "H(...)" / "V(...)" a cut with "share:kid" parts.
        public override string ToString() { var sb = new StringBuilder(); Write(Root, sb); return sb.ToString(); }

        /// <summary>
        /// With six decimals and invariant culture, no decimal comma can clash with the part
        /// separator. For example, a left half next to a right column cut into top and bottom
        /// thirds writes as "H(0.5:*,0.5:V(0.333333:*,0.666667:*))".
        /// </summary>
        private static void Write(SplitNode n, StringBuilder sb)
        {
            if (n.Leaf) { sb.Append('*'); return; }
            sb.Append(n.Stacked ? "V(" : "H(");
            for (int i = 0; i < n.Kids.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(n.Sizes[i].ToString("0.######", CultureInfo.InvariantCulture)).Append(':');
                Write(n.Kids[i], sb);
            }
            sb.Append(')');
        }

        /// <summary>
        /// Returns null for empty input, over-long input, trailing text, a broken structure, or any
        /// zone whose shorter side is below about 0.04. If the text ends in the middle of a node,
        /// indexing past its end throws, and that is caught as null too.
        /// </summary>
        public static SplitTree Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            if (s.Length > 4000) return null;
            try { int i = 0; SplitNode n = Read(s, ref i, 0); if (n == null || i != s.Length || !Valid(n)) return null; var t = new SplitTree(n); return t.Smallest() >= 0.0399 ? t : null; }
            catch { return null; }
        }
        /// <summary>
        /// Recursive descent over "*" or "H(" / "V(" followed by share:kid parts. Nesting deeper
        /// than 24 levels is rejected. Shares are divided by their total, so "H(1:*,3:*)" gives
        /// 0.25 and 0.75.
        /// </summary>
        private static SplitNode Read(string s, ref int p, int depth)
        {
            if (depth > 24) return null;
            if (s[p] == '*') { p++; return SplitNode.Zone(); }
            if ((s[p] != 'H' && s[p] != 'V') || s[p + 1] != '(') return null;
            var n = new SplitNode { Stacked = (s[p] == 'V'), Kids = new List<SplitNode>(), Sizes = new List<double>() };
            p += 2;
            while (true)
            {
                // The share is all the text up to the next colon. !(sz > 0) also rejects NaN.
                int colon = s.IndexOf(':', p); if (colon < 0) return null;
                if (!double.TryParse(s.Substring(p, colon - p), NumberStyles.Float, CultureInfo.InvariantCulture, out double sz) || !(sz > 0) || double.IsInfinity(sz)) return null;
                p = colon + 1;
                var kid = Read(s, ref p, depth + 1); if (kid == null) return null;
                n.Kids.Add(kid); n.Sizes.Add(sz);
                // After a kid, a comma means another part follows. Anything else must be the
                // closing parenthesis.
                if (s[p] != ',') break; p++;
            }
            if (s[p] == ')') p++; else return null;
            // A cut with a single part is rejected, so every node has at least two kids.
            if (n.Kids.Count < 2) return null;
            double tot = n.Sizes.Sum();
            for (int i = 0; i < n.Sizes.Count; i++) n.Sizes[i] /= tot;
            return n;
        }
        private static bool Valid(SplitNode n)
        {
            if (n.Leaf) return true;
            if (n.Kids.Count < 2 || n.Kids.Count != n.Sizes.Count) return false;
            return n.Kids.All(Valid);
        }

        // ------------------------------------------------------------------
        // WALK: what the tree means
        // ------------------------------------------------------------------

        struct Box { public double X, Y, W, H; public Box(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; } }
        /// <summary>
        /// Zone boxes in depth-first leaf order. Position i in this list is zone index i.
        /// </summary>
        private List<Box> Boxes()
        {
            var r = new List<Box>();
            Walk(Root, new Box(0, 0, 1, 1), (n, b) => { if (n.Leaf) r.Add(b); });
            return r;
        }
        /// <summary>
        /// Visits a node before its kids. The last kid always ends at exactly 1.0, so rounding in
        /// the shares leaves no gap. For example, shares 0.3 and 0.7 across a box with X=0.5 and
        /// W=0.5 give kids at X=0.5, W=0.15 and X=0.65, W=0.35. Stacked nodes divide the height
        /// instead.
        /// </summary>
        private static void Walk(SplitNode n, Box b, Action<SplitNode, Box> visit)
        {
            visit(n, b);
            if (n.Leaf) return;
            double acc = 0;
            for (int i = 0; i < n.Kids.Count; i++)
            {
                double from = acc, to = (i == n.Kids.Count - 1) ? 1.0 : acc + n.Sizes[i];
                acc = to;
                Walk(n.Kids[i], n.Stacked
                    ? new Box(b.X, b.Y + from * b.H, b.W, (to - from) * b.H)
                    : new Box(b.X + from * b.W, b.Y, (to - from) * b.W, b.H), visit);
            }
        }

        public int Count { get { int c = 0; Walk(Root, new Box(0, 0, 1, 1), (n, b) => { if (n.Leaf) c++; }); return c; } }

        /// <summary>
        /// Names that repeat get a running number in zone order. For example, four equal columns
        /// become "Left ¼", "Middle ¼ 1", "Middle ¼ 2", "Right ¼".
        /// </summary>
        public List<Variant> Variants()
        {
            var boxes = Boxes();
            var names = boxes.Select(b => ZoneName(b.X, b.Y, b.W, b.H)).ToList();
            foreach (var dup in names.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).ToList())
            {
                int k = 1;
                for (int i = 0; i < names.Count; i++) if (names[i] == dup) names[i] = dup + " " + k++;
            }
            var list = new List<Variant>();
            for (int i = 0; i < boxes.Count; i++)
                list.Add(new Variant(names[i], boxes[i].X, boxes[i].Y, boxes[i].W, boxes[i].H));
            return list;
        }

        // Fraction glyphs: numerator, denominator and the character that shows it.
        static readonly int[][] Fracs = { new[] { 1, 2, '½' }, new[] { 1, 3, '⅓' }, new[] { 2, 3, '⅔' },
            new[] { 1, 4, '¼' }, new[] { 3, 4, '¾' }, new[] { 1, 5, '⅕' }, new[] { 2, 5, '⅖' },
            new[] { 3, 5, '⅗' }, new[] { 4, 5, '⅘' }, new[] { 1, 6, '⅙' }, new[] { 5, 6, '⅚' },
            new[] { 1, 8, '⅛' }, new[] { 3, 8, '⅜' }, new[] { 5, 8, '⅝' }, new[] { 7, 8, '⅞' } };

        // Zone names are a place word + the zone's share of the screen.
        public static string ZoneName(double x, double y, double w, double h)
        {
            // A 0.001 slack at the edges counts a near-edge zone as touching that edge.
            bool full = w >= 0.999, tall = h >= 0.999;
            if (full && tall) return "Whole screen";
            // hz is null for full width, and vt is null for full height. The early return above
            // makes sure at least one of them is set, so Cap always gets a word.
            string hz = full ? null : (x <= 0.001 ? "left" : (x + w >= 0.999 ? "right" : "middle"));
            string vt = tall ? null : (y <= 0.001 ? "Top" : (y + h >= 0.999 ? "Bottom" : "Middle"));
            string name = vt == null ? Cap(hz) : hz == null ? vt
                : (vt == "Middle" && hz == "middle") ? "Center" : vt + " " + hz;
            return name + " " + Share(w * h);
        }

        // Common fractions read as glyphs; anything else as its measured percent ("70%").
        public static string Share(double a)
        {
            // The first fraction within 0.002 is used. Otherwise the share is rounded to whole
            // percent, so 0.7 reads "70%".
            foreach (var f in Fracs)
                if (Math.Abs(a - (double)f[0] / f[1]) < 0.002)
                    return ((char)f[2]).ToString();
            return Math.Round(a * 100).ToString(CultureInfo.InvariantCulture) + "%";
        }
        private static string Cap(string s) { return char.ToUpperInvariant(s[0]) + s.Substring(1); }

        /// <summary>
        /// Returns the first zone in leaf order whose box holds the point. The far edge is
        /// inclusive within 1e-9, so a point at 1.0 still hits the last zone. Points outside every
        /// box give -1.
        /// </summary>
        public int ZoneAt(double px, double py)
        {
            var boxes = Boxes();
            for (int i = 0; i < boxes.Count; i++)
                if (px >= boxes[i].X && px < boxes[i].X + boxes[i].W + 1e-9 && py >= boxes[i].Y && py < boxes[i].Y + boxes[i].H + 1e-9) return i;
            return -1;
        }

        /// <summary>
        /// Recomputes every box. An index out of range throws from the list indexer.
        /// </summary>
        public double[] ZoneBox(int i) { var b = Boxes()[i]; return new[] { b.X, b.Y, b.W, b.H }; }

        // ------------------------------------------------------------------
        // SCALE ANY KIND OF GRID
        // The zones of any grid -> the cut that makes them.
        // ------------------------------------------------------------------

        public static SplitTree FromVariants(List<Variant> zones)
        {
            // An entry with W of 0 stands for the whole screen. Returns null when no tree of
            // straight cuts can make the given zones.
            if (zones.Count == 1) return SplitTree.Single();
            var boxes = zones.Select(v => v.W == 0
                ? new Box(0, 0, 1, 1)                                // the ANCHOR: go full screen
                : new Box(v.X, v.Y, v.W, v.H)).ToList();
            var root = Cut(boxes, new Box(0, 0, 1, 1));
            return root == null ? null : new SplitTree(root);
        }

        // Vertical cuts (columns) first. A cut is real only if no zone
        // straddles it. No cut left -> no tree.
        private static SplitNode Cut(List<Box> boxes, Box within)
        {
            // Tries columns first, then rows. Candidate edges are zone start positions past the
            // container's start, and one survives only if no zone crosses it. For example, a left
            // half, a top-right quarter and a bottom-right quarter give
            // H(0.5:*,0.5:V(0.5:*,0.5:*)).
            if (boxes.Count == 1) return SplitNode.Zone();
            foreach (bool stacked in new[] { false, true })
            {
                Func<Box, double> lo = b => stacked ? b.Y : b.X, hi = b => stacked ? b.Y + b.H : b.X + b.W;
                double start = stacked ? within.Y : within.X, ext = stacked ? within.H : within.W;
                var edges = boxes.Select(lo).Where(c => c > start + 1e-6).Distinct().OrderBy(c => c)
                    .Where(c => !boxes.Any(b => lo(b) < c - 1e-6 && hi(b) > c + 1e-6)).ToList();
                if (edges.Count == 0) continue;
                var cuts = new List<double> { start }; cuts.AddRange(edges); cuts.Add(start + ext);
                var node = new SplitNode { Stacked = stacked, Kids = new List<SplitNode>(), Sizes = new List<double>() };
                for (int j = 0; j + 1 < cuts.Count; j++)
                {
                    double a = cuts[j], b = cuts[j + 1];
                    // A slab with no zone wholly inside it, or one whose zones cannot be cut
                    // further, fails the whole build.
                    var inside = boxes.Where(bx => lo(bx) >= a - 1e-6 && hi(bx) <= b + 1e-6).ToList();
                    var sub = stacked ? new Box(within.X, a, within.W, b - a) : new Box(a, within.Y, b - a, within.H);
                    var kid = inside.Count == 0 ? null : Cut(inside, sub);
                    if (kid == null) return null;
                    // The share is the slab's part of the container, not of the whole screen.
                    node.Kids.Add(kid); node.Sizes.Add((b - a) / ext);
                }
                return node;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // THE KNIFE
        // ------------------------------------------------------------------

        // The leaf that is zone `index`, with its parent and its slot in that parent.
        private SplitNode LeafAt(int index, out SplitNode parent, out int slot)
        {
            // Counts leaves in the same order as Walk, so index matches Boxes. If index is past
            // the last zone, it returns null with parent null and slot -1. For the root leaf,
            // parent is null.
            SplitNode found = null, foundParent = null; int foundSlot = -1, k = 0;
            Action<SplitNode, SplitNode, int> go = null;
            go = (n, p, s) =>
            {
                if (found != null) return;
                if (n.Leaf) { if (k++ == index) { found = n; foundParent = p; foundSlot = s; } return; }
                for (int i = 0; i < n.Kids.Count; i++) go(n.Kids[i], n, i);
            };
            go(Root, null, -1);
            parent = foundParent; slot = foundSlot;
            return found;
        }

        // The knife: cut zone i in two and carve the new piece out of it,
        // at the screen position `at`.
        public bool Split(int index, bool stacked, double at)
        {
            // at is a screen position, and frac is where it falls inside the zone. For example, a
            // zone at X=0.5 with W=0.5 cut at 0.75 gives frac 0.5. Both pieces must be at least
            // about 0.04 along the cut axis, or nothing changes and false is returned.
            var z = ZoneBox(index); double o = stacked ? z[1] : z[0], ext = stacked ? z[3] : z[2];
            double frac = (at - o) / ext;
            if (at - o < 0.039999999 || (o + ext - at) < 0.039999999) return false;
            var leaf = LeafAt(index, out var parent, out int slot);
            // If the parent is already cut the same way, the new zone becomes a sibling that
            // shares the old slot. For example, a slot of 0.5 becomes 0.25 and 0.25. In both
            // branches the new piece becomes zone index+1.
            if (parent != null && parent.Stacked == stacked)
            {
                double was = parent.Sizes[slot];
                parent.Sizes[slot] = was * frac;
                parent.Kids.Insert(slot + 1, SplitNode.Zone());
                parent.Sizes.Insert(slot + 1, was * (1 - frac));
            }
            else
            {
                leaf.Stacked = stacked;                               // was a leaf: become a node
                leaf.Kids = new List<SplitNode> { SplitNode.Zone(), SplitNode.Zone() };
                leaf.Sizes = new List<double> { frac, 1 - frac };
            }
            return true;
        }

        // Removing a zone: its screen goes to a neighbour.
        public bool Remove(int index)
        {
            var leaf = LeafAt(index, out var parent, out int slot);
            if (parent == null) return false;                         // the whole screen is one zone
            // Every node has at least two kids, so slot 1 exists when the removed zone is first.
            // If the neighbour is a subtree, all of it stretches.
            int into = slot > 0 ? slot - 1 : 1;                       // its left neighbour, else right
            parent.Sizes[into] += parent.Sizes[slot];
            parent.Kids.RemoveAt(slot); parent.Sizes.RemoveAt(slot);
            // Collapsing can leave a node cut the same way as its new kids, so the whole tree is
            // flattened afterwards.
            if (parent.Kids.Count == 1) Collapse(parent);
            Flatten(Root);
            return true;
        }

        // A node with one kid left stops being a split: its kid takes its place.
        private static void Collapse(SplitNode n)
        {
            // Changes n in place, so its own parent's reference to it stays valid.
            var only = n.Kids[0];
            n.Stacked = only.Stacked; n.Kids = only.Kids; n.Sizes = only.Sizes;
        }

        // The same layout with no needless cut in it: a parent and a child
        // cut the same way are one cut, and one cut is one divider. Sizes are
        // preserved exactly, so the ratios stay.
        public void Normalize() { Flatten(Root); }
        /// <summary>
        /// Post-order, so deeper same-direction cuts are merged first. For example,
        /// H(0.5:*,0.5:H(0.4:*,0.6:*)) becomes H(0.5:*,0.2:*,0.3:*).
        /// </summary>
        private static void Flatten(SplitNode n)
        {
            if (n.Leaf) return;
            // A child's sizes are local to its slot, so they are scaled by the
            // slot's share when spliced into the parent.
            foreach (var kid in n.Kids) Flatten(kid);
            for (int i = 0; i < n.Kids.Count; i++)
            {
                var kid = n.Kids[i];
                if (kid.Leaf || kid.Stacked != n.Stacked) continue;
                double slot = n.Sizes[i];
                n.Kids.RemoveAt(i); n.Sizes.RemoveAt(i);
                n.Kids.InsertRange(i, kid.Kids);
                n.Sizes.InsertRange(i, kid.Sizes.Select(x => x * slot));
                // Skips the kids just spliced in. They were already flattened above.
                i += kid.Kids.Count - 1;
            }
        }

        public List<Divider> Dividers()
        {
            var list = new List<Divider>();
            Walk(Root, new Box(0, 0, 1, 1), (n, b) =>
            {
                if (n.Leaf) return;
                double acc = 0;
                for (int i = 0; i + 1 < n.Kids.Count; i++)
                {
                    acc += n.Sizes[i];
                    list.Add(n.Stacked
                        ? new Divider { Node = n, I = i, Vertical = false, Pos = b.Y + acc * b.H, From = b.X, To = b.X + b.W }
                        : new Divider { Node = n, I = i, Vertical = true, Pos = b.X + acc * b.W, From = b.Y, To = b.Y + b.H });
                }
            });
            return list;
        }

        // ------------------------------------------------------------------
        // DRAG: move one divider; only the two kids that touch it change
        // ------------------------------------------------------------------

        public void MoveDivider(Divider d, double pos)
        {
            // Only kids i and i+1 change, and their total stays the same. nodeStart is worked back
            // from the divider's current position: Pos = start + (before + old) × len.
            var node = d.Node; int i = d.I;
            double pair = node.Sizes[i] + node.Sizes[i + 1];
            double before = 0; for (int j = 0; j < i; j++) before += node.Sizes[j];
            double old = node.Sizes[i];
            double nodeStart = d.Pos - (before + old) * Extent(d);
            double len = Extent(d);
            Func<double, bool> apply = p =>
            {
                // Turns a screen position into kid i's new share. It fails if a kid would reach
                // zero, or if any zone anywhere, including ones nested inside the two kids, would
                // have a side below about 0.04. On failure the old shares are restored.
                double np = (p - nodeStart) / len - before;
                if (np <= 0 || np >= pair) return false;
                node.Sizes[i] = np; node.Sizes[i + 1] = pair - np;
                if (Smallest() >= 0.039999999) return true;
                node.Sizes[i] = old; node.Sizes[i + 1] = pair - old; return false;
            };
            if (!apply(pos))
            {
                // As far as it goes: the farthest point the zones allow.
                double lo = d.Pos, hi = pos;
                // Thirty halvings between the current position and the target find the farthest
                // position that apply still accepts.
                for (int k = 0; k < 30; k++) { double mid = (lo + hi) / 2; if (apply(mid)) lo = mid; else hi = mid; }
                apply(lo);
            }
            // Only d gets its new Pos. Other Divider objects keep the values they were made with.
            d.Pos = nodeStart + (before + node.Sizes[i]) * len;
        }

        /// <summary>
        /// Width or height of the divider's node box. Returns 1 if that node is not in this tree.
        /// </summary>
        public double Extent(Divider d)
        {
            double e = 1;
            Walk(Root, new Box(0, 0, 1, 1), (n, b) => { if (ReferenceEquals(n, d.Node)) e = d.Vertical ? b.W : b.H; });
            return e;
        }

        /// <summary>
        /// The shorter side of the smallest zone. This is the test used by Parse and MoveDivider.
        /// </summary>
        public double Smallest() { return Boxes().Min(b => Math.Min(b.W, b.H)); }
    }
}
