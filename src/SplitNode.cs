using System.Collections.Generic;
using System.Linq;

namespace ZalbeRio
{
    #region Split tree

    // A tiling layout as a tree: branches that split a width side by side, and
    // branches that stack a height top and bottom.
    internal class SplitNode
    {
        public bool Stacked;              // a horizontal divide: one column over another
        public List<SplitNode> Kids;      // null -> this is a zone, and carries no children
        public List<double> Sizes;        // relative weight of each child along the split

        public bool Leaf { get { return Kids == null; } }

        public static SplitNode Zone() { return new SplitNode(); }

        public SplitNode Clone()
        {
            var n = new SplitNode { Stacked = Stacked };
            if (!Leaf)
            {
                n.Kids = Kids.Select(k => k.Clone()).ToList();
                n.Sizes = new List<double>(Sizes);
            }
            return n;
        }
    }

    // One draggable seam in the rendered tree. Vertical means a vertical line, i.e. a
    // boundary between side-by-side cells.
    internal class Divider
    {
        public SplitNode Node;    // the split it belongs to
        public int I;             // which gap within it
        public bool Vertical;     // the line's orientation
        public double Pos;        // where it sits
        public double From, To;   // the span it runs along
    }

    #endregion
}
