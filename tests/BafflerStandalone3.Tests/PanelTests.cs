/*
 * Renders the two panel types outside a window and checks their pixels and hit testing. The
 * protected members OnPaint, OnPrint and WndProc are reached through reflection. This lets each
 * test hand in its own paint arguments or message and inspect the result directly.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BafflerStandalone3.Tests
{
    public class PanelTests
    {
        [Fact]
        public void CustomPanel_DrawsItsBorderInBorderColorAtItsEdgeOnAPartialRepaint()
        {
            using (CustomPanel panel = new CustomPanel())
            using (Bitmap bitmap = new Bitmap(50, 40))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                panel.Size = bitmap.Size;
                panel.BorderColor = Color.Red;
                // The clip rectangle covers only x 10 to 29, y 10 to 19, yet the asserts want the
                // border at the panel's outer edges and no red inside.
                object[] args = { new PaintEventArgs(g, new Rectangle(10, 10, 20, 10)) };
                typeof(CustomPanel).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(panel, args);

                // (0, 20) is on the left edge and (25, 39) on the bottom edge of the 50 by 40
                // panel; (10, 15) and (25, 20) lie inside it.
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(0, 20).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(25, 39).ToArgb());
                Assert.NotEqual(Color.Red.ToArgb(), bitmap.GetPixel(10, 15).ToArgb());
                Assert.NotEqual(Color.Red.ToArgb(), bitmap.GetPixel(25, 20).ToArgb());
            }
        }

        /// <summary>
        /// Reports whether any pixel in x 5 to 79, y 5 to 19 is pure white, the area where the
        /// caption is expected.
        /// </summary>
        private static bool HasWhite(Bitmap bitmap)
        {
            bool white = false;
            for (int x = 5; x < 80; x++)
                for (int y = 5; y < 20; y++)
                    white |= bitmap.GetPixel(x, y).ToArgb() == Color.White.ToArgb();
            return white;
        }

        [Fact]
        public void TransparentPanel_DrawsItsCaptionOnScreenAndWhenPrinted()
        {
            using (TransparentPanel panel = new TransparentPanel())
            using (Bitmap bitmap = new Bitmap(100, 30))
            using (Bitmap printed = new Bitmap(100, 30))
            using (Graphics g = Graphics.FromImage(printed))
            {
                panel.Size = bitmap.Size;
                // DrawToBitmap covers the on-screen paint path, while calling Control.OnPrint
                // directly covers printing; both must leave white caption pixels.
                panel.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                object[] args = { new PaintEventArgs(g, new Rectangle(Point.Empty, printed.Size)) };
                typeof(Control).GetMethod("OnPrint", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(panel, args);

                Assert.True(HasWhite(bitmap));
                Assert.True(HasWhite(printed));
            }
        }

        [Fact]
        public void TransparentPanel_AnswersHitTestsWithHtTransparent()
        {
            using (TransparentPanel panel = new TransparentPanel())
            {
                // 0x84 is WM_NCHITTEST, and the expected result -1 is HTTRANSPARENT, which lets
                // the click pass to whatever lies beneath the panel.
                object[] args = { Message.Create(panel.Handle, 0x84, IntPtr.Zero, IntPtr.Zero) };
                typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(panel, args);

                Assert.Equal(new IntPtr(-1), ((Message)args[0]).Result);
            }
        }
    }
}
