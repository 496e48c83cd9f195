/*
 * Exercises SharpTabControl without showing it. Static helpers build a 400 by 300 control with
 * numbered pages and make synthetic mouse events. Each test feeds events through the Trigger
 * methods, then checks selection, page visibility and bounds, raised events and rendered pixels.
 * The helpers are internal so TearOffTests can reuse them. Geometry assumes the default sizes:
 * tabs are 100 wide, overlap by 16 and start at x 46, and pages begin at y 26.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BafflerStandalone3.Tests
{
    public class SharpTabControlTests
    {
        // With the default sizes tab i spans x 46 + 84 * i to 146 + 84 * i, and its close box is
        // the square x 123 + 84 * i to 133 + 84 * i, y 7 to 17.
        internal static int TabX(int i) { return 96 + 84 * i; }
        /// <summary>
        /// Tab i's close-box centre lies 5 past the box's left edge, so CloseBoxX(0) is 123 + 5 =
        /// 128.
        /// </summary>
        internal static int CloseBoxX(int i) { return 128 + 84 * i; }

        /// <summary>
        /// Pages are named Tab 0, Tab 1 and so on in insertion order, and the first one added
        /// becomes the selection.
        /// </summary>
        internal static SharpTabControl NewControl(int pages)
        {
            SharpTabControl control = new SharpTabControl();
            control.Size = new Size(400, 300);
            for (int i = 0; i < pages; i++)
                control.TabPages.Add(new SharpTabPage("Tab " + i));
            return control;
        }

        /// <summary>
        /// Uses a click count of one and no wheel delta; y defaults to 10, which lies inside the
        /// bar.
        /// </summary>
        internal static MouseEventArgs Mouse(MouseButtons button, int x, int y = 10)
        {
            return new MouseEventArgs(button, 1, x, y, 0);
        }

        /// <summary>
        /// Paints through DrawToBitmap so the control's own drawing can be checked without a
        /// window; the caller disposes the bitmap.
        /// </summary>
        private static Bitmap Render(Control control)
        {
            Bitmap bitmap = new Bitmap(control.Width, control.Height);
            control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
            return bitmap;
        }

        /// <summary>
        /// Selection hides every page but the selected one, so this array is expected to hold one
        /// entry.
        /// </summary>
        private static SharpTabPage[] Visible(SharpTabControl control)
        {
            return control.TabPages.Where(p => p.Visible).ToArray();
        }

        [Fact]
        public void Pages_FirstAddedIsSelectedAndFillsTheAreaBelowTheBar()
        {
            SharpTabControl control = NewControl(0);
            SharpTabPage first = new SharpTabPage("first");
            control.TabPages.Add(first);
            // An insert ahead of the selection does not change which page is selected.
            control.TabPages.Insert(0, new SharpTabPage("inserted"));

            Assert.Same(first, control.SelectedTab);
            Assert.Equal(new[] { first }, Visible(control));
            // Below the 26-pixel bar the page takes the rest of the control: 300 - 26 = 274 high
            // and the full 400 wide.
            Assert.Equal(new Rectangle(0, 26, 400, 274), first.Bounds);
            Assert.Same(control, first.Parent);
        }

        [Fact]
        public void Select_ClickingAHeaderShowsOnlyThatPageAndRaisesSelectedIndexChanged()
        {
            SharpTabControl control = NewControl(3);
            int changes = 0;
            control.SelectedIndexChanged += (s, e) => changes++;

            // A press and release on tab 2's header select it, and the change count shows exactly
            // one SelectedIndexChanged.
            control.TriggerMouseDown(Mouse(MouseButtons.Left, TabX(2)));
            control.TriggerMouseUp(Mouse(MouseButtons.Left, TabX(2)));

            Assert.Equal(2, control.SelectedIndex);
            Assert.Equal(new[] { control.TabPages[2] }, Visible(control));
            Assert.Equal(1, changes);

            // Selecting from the page itself raises the event too.
            control.TabPages[1].SelectTabPage();
            Assert.Same(control.TabPages[1], control.SelectedTab);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void Close_TheCloseBoxRemovesThePageRaisesTabClosedAndMovesTheSelection()
        {
            SharpTabControl control = NewControl(3);
            control.SelectedIndex = 1;
            SharpTabPage closed = control.TabPages[1];
            SharpTabPage next = control.TabPages[2];
            bool tabClosed = false;
            closed.TabClosed += (s, e) => tabClosed = true;

            // x 212, y 12 lies inside tab 1's close box (x 207 to 217, y 7 to 17), so the press
            // closes the page instead of selecting it.
            control.TriggerMouseDown(Mouse(MouseButtons.Left, CloseBoxX(1), 12));

            Assert.True(tabClosed);
            Assert.False(control.TabPages.Contains(closed));
            Assert.True(closed.IsDisposed);
            // The page that followed the closed one slides into index 1 and becomes the selection.
            Assert.Same(next, control.SelectedTab);
            Assert.Equal(new[] { next }, Visible(control));
        }

        [Fact]
        public void Hover_TheHoveredTabAndTheMenuTabTakeTheHoverColour()
        {
            SharpTabControl control = NewControl(2);
            Color hover = control.TabHoveredColor;

            // At x 180 only tab 1 is hovered. Pixel (150, 20) lies past tab 0's right edge at 146,
            // so it shows tab 1's colour.
            control.TriggerMouseMove(new MouseEventArgs(MouseButtons.None, 0, TabX(1), 10, 0));
            Assert.Equal(SharpTabState.Hovered, control.TabPages[1].State);
            using (Bitmap bitmap = Render(control))
            {
                Assert.Equal(hover.ToArgb(), bitmap.GetPixel(150, 20).ToArgb());
                // (23, 12) is on the menu tab, which is not hovered yet.
                Assert.NotEqual(hover.ToArgb(), bitmap.GetPixel(23, 12).ToArgb());
            }

            // Moving to x 23 leaves tab 1 and hovers the menu tab, which then draws in the hover
            // colour.
            control.TriggerMouseMove(new MouseEventArgs(MouseButtons.None, 0, 23, 10, 0));
            Assert.Equal(SharpTabState.None, control.TabPages[1].State);
            using (Bitmap bitmap = Render(control))
                Assert.Equal(hover.ToArgb(), bitmap.GetPixel(23, 12).ToArgb());
        }

        [Fact]
        public void Reorder_DraggingAHeaderAlongTheBarSwapsTabsAndKeepsItSelected()
        {
            SharpTabControl control = NewControl(3);
            SharpTabPage dragged = control.TabPages[0];

            // Moves with the button held stay at y 10 on the bar, so they reorder instead of
            // tearing off; after passing tab 1 and then tab 2 the dragged page sits at index 2.
            control.TriggerMouseDown(Mouse(MouseButtons.Left, TabX(0)));
            control.TriggerMouseMove(Mouse(MouseButtons.Left, TabX(1)));
            control.TriggerMouseMove(Mouse(MouseButtons.Left, TabX(2)));
            control.TriggerMouseUp(Mouse(MouseButtons.Left, TabX(2)));

            Assert.Equal(2, dragged.Index);
            Assert.Same(dragged, control.SelectedTab);
            // The tabs the dragged one passed each shift left by one.
            Assert.Equal(new[] { "Tab 1", "Tab 2", "Tab 0" }, control.TabPages.Select(p => p.TabText));
        }

        [Fact]
        public void BarEvents_PressAndDoubleClickOnTheEmptyBarAndAMiddleReleaseOnATab()
        {
            SharpTabControl control = NewControl(1);
            control.TabPages[0].Closeable = false;
            List<string> seen = new List<string>();
            control.BackgroundBarMouseDown += (s, e) => seen.Add("down " + e.X);
            control.BackgroundBarMouseDoubleClick += (s, e) => seen.Add("double " + e.X);
            control.TabMiddleClick += (s, e) => seen.Add("middle " + e.TabPage.TabText);

            // A left-button move over empty bar at x 300 raises BackgroundBarMouseDown, since the
            // only tab ends at 146. The move down to y 100, below the bar, raises nothing more.
            control.TriggerMouseMove(Mouse(MouseButtons.Left, 300));
            control.TriggerMouseMove(Mouse(MouseButtons.Left, 300, 100));
            // OnMouseDoubleClick is protected, so it is invoked by reflection.
            typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { Mouse(MouseButtons.Left, 310) });
            control.TriggerMouseUp(Mouse(MouseButtons.Middle, TabX(0)));
            // The middle release at x 320 is on empty bar and raises no TabMiddleClick.
            control.TriggerMouseUp(Mouse(MouseButtons.Middle, 320));

            Assert.Equal(new[] { "down 300", "double 310", "middle Tab 0" }, seen);
        }

        [Fact]
        public void Appearance_PagesAndTheBarFollowOrientationAndBarVisibility()
        {
            SharpTabControl control = NewControl(1);
            SharpTabPage page = control.TabPages[0];
            control.TabActiveColor = Color.Red;

            // With the bar at the bottom the page moves to y 0 and keeps its height of 274.
            control.TabOrientation = SharpTabOrientation.Bottom;
            Assert.Equal(new Rectangle(0, 0, 400, 274), page.Bounds);
            // y 290 falls in the bottom bar (274 to 300), so x 23 hovers the menu tab.
            control.TriggerMouseMove(new MouseEventArgs(MouseButtons.None, 0, 23, 290, 0));
            using (Bitmap bitmap = Render(control))
            {
                // The active tab and the menu tab are drawn in the bar at the bottom.
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(TabX(0) - 40, 292).ToArgb());
                // x 23, y 287 lies on the menu tab in the bottom bar; the red pixel above it, at x
                // 56, is inside the active tab.
                Assert.Equal(control.TabHoveredColor.ToArgb(), bitmap.GetPixel(23, 287).ToArgb());
            }

            // With the bar hidden, the page takes the whole control.
            control.TabBarShown = false;
            Assert.Equal(new Rectangle(0, 0, 400, 300), page.Bounds);
            control.TabBarShown = true;
            control.TabOrientation = SharpTabOrientation.Top;
            // The page starts one pixel below the 30-pixel bar: y 31, height 300 - 31 = 269.
            control.TabHeight = 30;
            Assert.Equal(new Rectangle(0, 31, 400, 269), page.Bounds);
        }

        [Fact]
        public void Selection_ShiftsWhenAPageIsInsertedOrRemovedBeforeItAndIsClampedWhenTheLastGoes()
        {
            SharpTabControl control = NewControl(3);
            control.SelectedIndex = 1;
            SharpTabPage selected = control.SelectedTab;

            // An insert ahead of the selection raises its index by one so the same page stays
            // selected, and removing that insert lowers it again.
            control.TabPages.Insert(0, new SharpTabPage("before"));
            Assert.Equal(2, control.SelectedIndex);
            Assert.Same(selected, control.SelectedTab);

            control.TabPages.RemoveAt(0);
            Assert.Equal(1, control.SelectedIndex);
            Assert.Same(selected, control.SelectedTab);

            // Removing the selected last page clamps the selection to the new last index, 1, and
            // that page becomes the only visible one.
            control.SelectedIndex = 2;
            control.TabPages.RemoveAt(2);
            Assert.Equal(1, control.SelectedIndex);
            Assert.Equal(new[] { control.TabPages[1] }, Visible(control));

            // With no pages the index becomes -1 and SelectedTab is null.
            control.TabPages.Clear();
            Assert.Equal(-1, control.SelectedIndex);
            Assert.Null(control.SelectedTab);
        }

        /// <summary>
        /// Neighbouring tabs overlap by 16 and the overlap is split between them. Tab 0 (46 to 146)
        /// and tab 1 (130 to 230) overlap at 130 to 146: x 138 still belongs to tab 0 and 139 to
        /// tab 1. A tab counts from one past its left edge up to its right edge, so x 46 and x 315
        /// hit none.
        /// </summary>
        [Theory]
        [InlineData(-1, -1)]
        [InlineData(46, -1)]
        [InlineData(47, 0)]
        [InlineData(138, 0)]
        [InlineData(139, 1)]
        [InlineData(222, 1)]
        [InlineData(223, 2)]
        [InlineData(314, 2)]
        [InlineData(315, -1)]
        public void GetTabAtPoint_SplitsEachOverlapBetweenNeighbours(int x, int expected)
        {
            SharpTabPage tab = NewControl(3).GetTabAtPoint(x, 10);
            Assert.Equal(expected, tab == null ? -1 : tab.Index);
        }

        [Fact]
        public void LeftClickOutsideTheCloseBoxSelects_MiddleClickAnywhereCloses()
        {
            SharpTabControl control = NewControl(3);

            // x 180, y 12 is on tab 1 but outside its close box (207 to 217), so the left press
            // only selects.
            control.TriggerMouseDown(Mouse(MouseButtons.Left, TabX(1), 12));
            Assert.Equal(3, control.TabPages.Count);
            Assert.Equal(1, control.SelectedIndex);

            // A middle press on tab 2 closes it even away from the close box.
            control.TriggerMouseDown(Mouse(MouseButtons.Middle, TabX(2)));
            Assert.Equal(new[] { "Tab 0", "Tab 1" }, control.TabPages.Select(p => p.TabText));
        }

        [Fact]
        public void APageThatIsNotCloseableStays()
        {
            SharpTabControl control = NewControl(2);
            SharpTabPage page = control.TabPages[1];
            page.Closeable = false;
            bool tabClosed = false;
            page.TabClosed += (s, e) => tabClosed = true;

            // Neither a close-box press, a middle press, nor Close removes a page whose Closeable
            // is false.
            control.TriggerMouseDown(Mouse(MouseButtons.Left, CloseBoxX(1), 12));
            control.TriggerMouseDown(Mouse(MouseButtons.Middle, TabX(1)));
            page.Close();

            Assert.Equal(1, page.Index);
            Assert.False(tabClosed);
            Assert.False(page.IsDisposed);
        }

        [Fact]
        public void TabEmptyChanged_FiresOnlyWhenTheCountMovesBetweenZeroAndOne()
        {
            SharpTabControl control = NewControl(0);
            List<bool> seen = new List<bool>();
            control.TabEmptyChanged += (s, e) => seen.Add(e.IsEmpty);

            // Going from zero to one page raises IsEmpty false; the second add and the first close
            // keep the count above zero and raise nothing.
            control.TabPages.Add(new SharpTabPage("a"));
            control.TabPages.Add(new SharpTabPage("b"));
            control.TabPages[0].Close();
            Assert.Equal(new[] { false }, seen);

            // Closing the last page takes the count to zero and raises IsEmpty true.
            control.TabPages[0].Close();
            Assert.Equal(new[] { false, true }, seen);
        }

        [Fact]
        public void Swap_ExchangesTheTwoPagesPositions()
        {
            SharpTabControl control = NewControl(3);
            SharpTabPage first = control.TabPages[0];
            SharpTabPage last = control.TabPages[2];

            // Swap exchanges only the two positions, so the middle page keeps index 1.
            control.TabPages.Swap(first, last);

            Assert.Equal(new[] { "Tab 2", "Tab 1", "Tab 0" }, control.TabPages.Select(p => p.TabText));
            Assert.Equal(2, first.Index);
            Assert.Equal(0, last.Index);
        }
    }
}
