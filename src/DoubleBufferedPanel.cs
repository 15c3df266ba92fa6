/*
 * Panel that paints through an off-screen buffer to reduce flicker.
 */
using System.Windows.Forms;

namespace ZalbeRio {
    class DoubleBufferedPanel : Panel {
        public DoubleBufferedPanel() {
            // Skipping the separate background erase keeps each redraw in one buffered pass.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }
    }
}
