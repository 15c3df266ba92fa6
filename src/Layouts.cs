using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ZalbeRio
{
    /// <summary>One zone: a place on the monitor as fractions of its work area.
    /// A zone without width is the anchor: the whole screen, maximized.</summary>
    internal class Variant
    {
        public readonly string Name;
        public readonly double X, Y, W, H;
        public Variant(string name, double x, double y, double w, double h) { Name = name; X = x; Y = y; W = w; H = h; }
    }

    /// <summary>The zones of one monitor. A built-in carries its zones only;
    /// a layout you drew also carries the tree it was drawn as.</summary>
    internal class ZoneLayout
    {
        public string Id;
        public readonly string Name;
        public readonly List<Variant> Zones;
        public bool Portrait;
        public SplitTree Tree;
        public bool Custom { get { return Tree != null; } }

        public ZoneLayout(string name, Variant[] zones) { Name = name; Zones = new List<Variant>(zones); }

        public static ZoneLayout FromTree(string id, string name, bool portrait, SplitTree tree)
        {
            return new ZoneLayout(name, tree.Variants().ToArray()) { Id = id, Portrait = portrait, Tree = tree };
        }
    }

    /// <summary>The built-in library. A layout's place in its list is its id ("L3", "P1"),
    /// and the files keep those ids, so a new one only ever goes at the end.</summary>
    internal static class ZoneLayouts
    {
        // name, cut ("" is the anchor: one zone, the whole screen maximized)
        static readonly string[][] Wide =
        {
            new[] { "Halves", "H(1:*,1:*)" },                 // where a new monitor starts
            new[] { "Thirds", "H(1:*,1:*,1:*)" },
            new[] { "⅔ + ⅓", "H(2:*,1:*)" },
            new[] { "⅓ + ⅔", "H(1:*,2:*)" },
            new[] { "Quarters", "H(1:V(1:*,1:*),1:V(1:*,1:*))" },
            new[] { "Maximize", "" },
            new[] { "Wide middle", "H(1:*,2:*,1:*)" },
            new[] { "Half + 2", "H(1:*,1:V(1:*,1:*))" },
            new[] { "2 + half", "H(1:V(1:*,1:*),1:*)" },
            new[] { "⅔ + 2", "H(2:*,1:V(1:*,1:*))" },
            new[] { "2 + ⅔", "H(1:V(1:*,1:*),2:*)" },
            new[] { "¾ + ¼", "H(3:*,1:*)" },
            new[] { "¼ + ¾", "H(1:*,3:*)" },
            new[] { "Rows", "V(1:*,1:*)" },
            new[] { "Six", "H(1:V(1:*,1:*),1:V(1:*,1:*),1:V(1:*,1:*))" },
            new[] { "Four columns", "H(1:*,1:*,1:*,1:*)" },
            new[] { "Middle + 4", "H(1:V(1:*,1:*),2:*,1:V(1:*,1:*))" },
            new[] { "Focus", "H(1:*,3:*,1:*)" },
            new[] { "Split middle", "H(1:*,1:V(1:*,1:*),1:*)" },
            new[] { "Top + 2", "V(1:*,1:H(1:*,1:*))" },
            new[] { "Thirds + 2", "H(1:*,1:*,1:V(1:*,1:*))" },
        };

        static readonly string[][] Tall =
        {
            new[] { "Halves", "V(1:*,1:*)" },                 // where a new monitor starts
            new[] { "Three rows", "V(1:*,1:*,1:*)" },
            new[] { "⅔ + ⅓", "V(2:*,1:*)" },
            new[] { "⅓ + ⅔", "V(1:*,2:*)" },
            new[] { "Quarters", "V(1:H(1:*,1:*),1:H(1:*,1:*))" },
            new[] { "Maximize", "" },
            new[] { "Half + 2", "V(1:*,1:H(1:*,1:*))" },
            new[] { "Tall middle", "V(1:*,2:*,1:*)" },
        };

        static readonly List<ZoneLayout> wide = Build(Wide, false), tall = Build(Tall, true);

        static List<ZoneLayout> Build(string[][] specs, bool portrait)
        {
            var list = new List<ZoneLayout>();
            for (int i = 0; i < specs.Length; i++)
            {
                var zones = specs[i][1].Length == 0
                    ? new[] { new Variant("Whole screen", 0, 0, 0, 0) }
                    : SplitTree.Parse(specs[i][1]).Variants().ToArray();
                list.Add(new ZoneLayout(specs[i][0], zones) { Id = (portrait ? "P" : "L") + i, Portrait = portrait });
            }
            return list;
        }

        /// <summary>The built-ins, the same objects every time.</summary>
        public static List<ZoneLayout> For(bool portrait) { return new List<ZoneLayout>(portrait ? tall : wide); }

        /// <summary>The built-ins, then your own.</summary>
        public static List<ZoneLayout> Library(bool portrait) { return For(portrait).Concat(CustomLayouts.For(portrait)).ToList(); }

        public static ZoneLayout Find(string id)
        {
            if (id == null) return null;
            return wide.Concat(tall).FirstOrDefault(l => l.Id == id) ?? CustomLayouts.Find(id);
        }

        public static bool Portrait(Screen s) { return s.Bounds.Height > s.Bounds.Width; }

        // a trial or Pro copy may use every layout; an expired one none
        public static bool Usable(ZoneLayout l) { return Entitlement.IsPro; }
    }
}
