using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalbeRio {
    // A context menu that won't take the world's colours.
    internal class DarkMenuRenderer : ToolStripProfessionalRenderer {
        public DarkMenuRenderer() : base(new DarkColors()) { RoundedEdges = true; }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) { e.ArrowColor = e.Item.Enabled ? Ui.Dim : Ui.Faint; base.OnRenderArrow(e); }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = e.Item.Enabled ? Ui.Text : Ui.Dim; base.OnRenderItemText(e); }
        class DarkColors : ProfessionalColorTable {
            public override Color ToolStripDropDownBackground { get { return Ui.Card; } }
            public override Color MenuBorder { get { return Ui.CardEdge; } }
            public override Color MenuItemBorder { get { return Ui.Hover; } }
            public override Color MenuItemSelected { get { return Ui.Hover; } }
            public override Color MenuItemSelectedGradientBegin { get { return Ui.Hover; } }
            public override Color MenuItemSelectedGradientEnd { get { return Ui.Hover; } }
            public override Color SeparatorDark { get { return Ui.CardEdge; } }
            public override Color SeparatorLight { get { return Ui.CardEdge; } }
            public override Color ImageMarginGradientBegin { get { return Ui.Card; } }
            public override Color ImageMarginGradientMiddle { get { return Ui.Card; } }
            public override Color ImageMarginGradientEnd { get { return Ui.Card; } }
        }
    }
}
