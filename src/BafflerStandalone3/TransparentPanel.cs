/*
 * Makes a Panel that lets what lies beneath show through and passes mouse hits to it, while
 * drawing a fixed white caption at its top-left corner. Painting, resizing, region changes,
 * invalidation and printing all redraw the caption through the shared DrawCaption helper so it
 * stays visible.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace BafflerStandalone3
{
    public class TransparentPanel : Panel
    {
        private int WM_NCHITTEST = 0x84;
        private int HTTRANSPARENT = -1;

        public TransparentPanel()
        {
            SetStyle(ControlStyles.ContainerControl, false);
            SetStyle(ControlStyles.ResizeRedraw, false);
            // Opaque stops WinForms from filling the background, so whatever lies under the panel
            // is not covered.
            SetStyle(ControlStyles.Opaque, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_TRANSPARENT makes Windows paint sibling windows beneath this one first, so
                // they show through.
                cp.ExStyle |= 0x20;    // WS_EX_TRANSPARENT
                return cp;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (Graphics g = this.CreateGraphics())
                DrawCaption(g);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawCaption(e.Graphics);
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            using (Graphics g = this.CreateGraphics())
                DrawCaption(g);
        }

        protected override void OnRegionChanged(EventArgs e)
        {
            base.OnRegionChanged(e);
            using (Graphics g = this.CreateGraphics())
                DrawCaption(g);
        }

        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
            // The caption is drawn at once with a new Graphics, before the queued paint message
            // arrives.
            using (Graphics g = this.CreateGraphics())
                DrawCaption(g);
        }

        protected override void OnPrint(PaintEventArgs e)
        {
            base.OnPrint(e);
            DrawCaption(e.Graphics);
        }

        private static void DrawCaption(Graphics g)
        {
            using (Font font = new Font("Verdana", 8.25f))
                g.DrawString("Hello world", font, Brushes.White, 5.0f, 5.0f);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                // Answering HTTRANSPARENT sends the hit test to the window underneath, so clicks
                // pass through the panel.
                m.Result = (IntPtr)HTTRANSPARENT;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
