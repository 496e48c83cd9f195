using System.Windows.Forms;
using System.Drawing;

namespace BafflerStandalone3
{
    class CustomPanel:Panel
    {
        private Color colorBorder = Color.White;
        public CustomPanel():base()
        {
            // UserPaint makes the control paint itself, so OnPaint is called and the border is
            // drawn.
            SetStyle(ControlStyles.UserPaint, true);
        }
        /// <summary>
        /// The border follows the panel's edge, so a partial repaint redraws only the part of it
        /// that lies in the invalidated area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen p = new Pen(colorBorder, 2f))
                e.Graphics.DrawRectangle(p, ClientRectangle);
        }
        public Color BorderColor
        {
            get
            {
                return colorBorder;
            }
            set
            {
                colorBorder = value;
            }
        }
    }
}
