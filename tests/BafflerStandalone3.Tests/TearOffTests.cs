/*
 * Drives tab tear-off and dragging between windows with real pointer input on an X display. The
 * pointer is moved through XTest and the button pressed through user32's mouse_event, and the
 * message loop is pumped until the control has handled each step. Each test hosts a
 * SharpTabControl in a shown 400 by 200 form and drags a header. It then checks the preview
 * window, the window raised through NewTabFormCreated and the TabDraggingChanged sequence. Dispose
 * lets go of any held button and disposes every open form, so the next test starts with no windows
 * open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static BafflerStandalone3.Tests.SharpTabControlTests;

namespace BafflerStandalone3.Tests
{
    public class TearOffTests : IDisposable
    {
        // Real input on the test's X display, through the same user32 entry point the control uses.
        [DllImport("user32.dll")]
        private static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);

        /// <summary>
        /// The form is placed at screen x 0 and the given top so screen positions are known. Ten
        /// pumped rounds let it show and lay out before any input arrives.
        /// </summary>
        private static SharpTabControl Host(int pages, int top)
        {
            Form form = new Form();
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(0, top);
            form.ClientSize = new Size(400, 200);
            SharpTabControl control = NewControl(pages);
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            Pump(10);
            return control;
        }

        // Handles the X events queued so far, or waits up to two seconds for a condition.
        private static void Pump(int rounds, Func<bool> until = null)
        {
            // The condition is checked before every round, so one that already holds pumps
            // nothing.
            for (int i = 0; i < rounds && (until == null || !until()); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // The pointer moves through XTest as a user's would: Cursor.Position, set in this process,
        // makes Mono queue a motion event of its own that real input does not make.
        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);

        private static void MoveTo(Control control, int x, int y)
        {
            // A zero name opens the default display, screen -1 means the current screen, and a
            // zero delay sends the motion at once.
            Point screen = control.PointToScreen(new Point(x, y));
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XTestFakeMotionEvent(display, -1, screen.X, screen.Y, UIntPtr.Zero);
            XCloseDisplay(display);
            // Pumping afterwards lets the control handle the resulting motion before the caller
            // asserts.
            Pump(10);
        }

        private static void Press(Control control, int x, int y)
        {
            MoveTo(control, x, y);
            // 0x02 presses the left button at the pointer's position; the first pump waits until
            // Windows Forms reports it held, and the second lets MouseDown be handled.
            mouse_event(0x02, 0, 0, 0, 0);
            Pump(100, () => Control.MouseButtons == MouseButtons.Left);
            Pump(10);
        }

        private static void Release()
        {
            // 0x04 releases the left button.
            mouse_event(0x04, 0, 0, 0, 0);
            Pump(100, () => Control.MouseButtons == MouseButtons.None);
            Pump(10);
        }

        private static Form Preview(SharpTabPage page)
        {
            // The drag preview is found as the open form whose Tag is the dragged page.
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Tag == page);
        }

        public void Dispose()
        {
            // A test that fails mid-drag leaves the button held; releasing it here keeps the next
            // test's first move from acting as a drag.
            if (Control.MouseButtons != MouseButtons.None)
                Release();
            // ToArray takes a copy first, because disposing a form removes it from OpenForms.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                form.Dispose();
        }

        [Fact]
        public void TearOff_AHeaderDraggedAwayFollowsAsAPreviewAndOpensInANewWindow()
        {
            SharpTabControl control = Host(3, 0);
            SharpTabPage page = control.TabPages[1];
            List<bool> blinking = new List<bool>();
            control.TabDraggingChanged += (s, e) => blinking.Add(e.IsDragging);
            SharpTabFormArgs created = null;
            control.NewTabFormCreated += (s, e) => created = e;

            // A press on tab 1 and then a move straight down to y 120, well below the bar, start
            // the tear-off.
            Press(control, TabX(1), 10);
            MoveTo(control, TabX(1), 120);
            // The preview is half the page's size and sits 10 pixels up and left of the pointer:
            // pointer at (250, 150), preview at (240, 140).
            MoveTo(control, 250, 150);

            Form preview = Preview(page);
            Assert.Equal(new Size(page.Width / 2, page.Height / 2), preview.Size);
            Assert.Equal(control.PointToScreen(new Point(240, 140)), preview.Location);
            // TabDraggingChanged has fired once, with true, when the tear-off began.
            Assert.Equal(new[] { true }, blinking);

            // A release away from any bar removes the page from this control and opens it alone in
            // a visible new window. The preview then closes, and dragging ends with false.
            Release();

            Assert.Equal(new[] { "Tab 0", "Tab 2" }, control.TabPages.Select(p => p.TabText));
            Assert.True(created.Form.Visible);
            Assert.Same(created.Form, created.TabControl.Parent);
            Assert.Same(page, Assert.Single(created.TabControl.TabPages));
            Assert.True(page.Visible);
            Assert.Null(Preview(page));
            Assert.Equal(new[] { true, false }, blinking);
        }

        // Drags tab i of the control away and releases it, so that it opens in a new window.
        private static SharpTabFormArgs TearOff(SharpTabControl control, int i)
        {
            SharpTabFormArgs created = null;
            EventHandler<SharpTabFormArgs> handler = (s, e) => created = e;
            control.NewTabFormCreated += handler;
            Press(control, TabX(i), 10);
            MoveTo(control, TabX(i), 120);
            // The release point (100, 260) lies below the host form's 200-pixel client area.
            MoveTo(control, 100, 260);
            Release();
            control.NewTabFormCreated -= handler;
            return created;
        }

        [Fact]
        public void GroupDrag_ATabDraggedOntoATornOffWindowsBarMovesThereAndTheDragGoesOn()
        {
            SharpTabControl main = Host(3, 0);
            // Tab 2 becomes the only page of a second window, torn.
            SharpTabControl torn = TearOff(main, 2).TabControl;
            SharpTabPage page = main.TabPages[0];
            List<bool> sessions = new List<bool>();
            torn.TabDraggingChanged += (s, e) => sessions.Add(e.IsDragging);

            Press(main, TabX(0), 10);
            MoveTo(main, TabX(0), 120);
            // Reaching torn's bar with the button still held moves the page into torn, where it is
            // selected at index 0.
            MoveTo(torn, TabX(0), 10);
            Pump(100, () => Control.MouseButtons == MouseButtons.Left);

            Assert.False(main.TabPages.Contains(page));
            Assert.Same(page, torn.SelectedTab);
            Assert.Equal(0, page.Index);

            // The drag carries on inside torn: moving over tab 1's header reorders the page to
            // index 1, and torn reports a single dragging start for the whole session.
            MoveTo(torn, TabX(1), 10);
            Assert.Equal(1, page.Index);
            Assert.Single(main.TabPages);
            Assert.Equal(new[] { true }, sessions);

            Release();
            Assert.Equal(new[] { true, false }, sessions);
        }

        [Fact]
        public void GroupDrag_WithNarrowTabsTheTabDraggedInStaysGrabbed()
        {
            SharpTabControl main = Host(3, 0);
            SharpTabControl torn = TearOff(main, 2).TabControl;
            // With width 80, x 86 is the middle of tab 0 in main.
            main.TabWidth = torn.TabWidth = 80;
            SharpTabPage page = main.TabPages[0];

            // A tab 80 wide spans x 46 + 64 * i to 126 + 64 * i; the page lands after torn's tab.
            Press(main, 86, 10);
            MoveTo(main, 86, 120);
            // x 180 lies beyond torn's only tab, which ends at 126.
            MoveTo(torn, 180, 10);
            Pump(100, () => Control.MouseButtons == MouseButtons.Left);

            Assert.Same(page, torn.SelectedTab);
            Assert.Equal(1, page.Index);
        }

        [Fact]
        public void ATornOffWindowsOnlyTabDraggedIntoTheMainBarLandsThereAndTheWindowCloses()
        {
            SharpTabControl main = Host(2, 0);
            SharpTabPage page = main.TabPages[1];
            SharpTabFormArgs created = TearOff(main, 1);
            List<bool> sessions = new List<bool>();
            main.TabDraggingChanged += (s, e) => sessions.Add(e.IsDragging);

            // Dragging the torn window's only tab up to y -80, above its bar, starts a tear-off
            // from that window.
            Press(created.TabControl, TabX(0), 10);
            MoveTo(created.TabControl, TabX(0), -80);
            MoveTo(main, 250, 150);
            Assert.Equal(main.PointToScreen(new Point(240, 140)), Preview(page).Location);
            // While its only tab is being dragged, the torn window is placed entirely off the
            // primary screen.
            Assert.False(Screen.PrimaryScreen.Bounds.IntersectsWith(created.Form.Bounds));

            // Entering main's bar at x 300 drops the page into main and disposes the emptied
            // window; main's session starts once and ends on release.
            MoveTo(main, 300, 10);
            Pump(100, () => Control.MouseButtons == MouseButtons.Left);

            Assert.True(created.Form.IsDisposed);
            Assert.Same(page, main.SelectedTab);
            MoveTo(main, TabX(0), 10);
            Assert.Equal(0, page.Index);
            Assert.Equal(new[] { true }, sessions);

            Release();
            Assert.Equal(new[] { true, false }, sessions);
        }

        [Fact]
        public void ATabBroughtBackWithinReachOfItsBarSnapsBack()
        {
            SharpTabControl control = Host(3, 0);
            SharpTabPage page = control.TabPages[0];

            Press(control, TabX(0), 10);
            MoveTo(control, TabX(0), 120);
            // Once dragged below the bar the page is out of the control, so its Index is -1.
            Assert.Equal(-1, page.Index);

            // y 40 is below the 26-pixel bar but close enough for the page to snap back. It lands
            // at the tab under the pointer, index 2, and no preview remains.
            MoveTo(control, TabX(2), 40);
            Assert.Equal(2, page.Index);
            Assert.Same(page, control.SelectedTab);
            Assert.Null(Preview(page));

            Release();
            // Only the host form remains, so no new window was made.
            Assert.Equal(1, Application.OpenForms.Count);
        }

        [Fact]
        public void ADragWhoseReleaseNeverArrivedEndsAtTheNextMove()
        {
            SharpTabControl control = Host(2, 0);
            SharpTabPage page = control.TabPages[1];
            SharpTabFormArgs created = null;
            control.NewTabFormCreated += (s, e) => created = e;

            // These calls bypass real input, so the control sees the press and a dragging move
            // while Windows Forms reports no held button.
            control.TriggerMouseDown(Mouse(MouseButtons.Left, TabX(1)));
            control.TriggerMouseMove(Mouse(MouseButtons.Left, TabX(1), 150));
            // The button is up, but the control saw no release: the next move has no button.
            control.TriggerMouseMove(Mouse(MouseButtons.None, TabX(1), 160));

            // A move with no button ends the drag as a release would: the preview is gone and the
            // page sits alone in a new window.
            Assert.Null(Preview(page));
            Assert.Same(page, Assert.Single(created.TabControl.TabPages));
        }

        [Fact]
        public void ACancelledPreTabPageDraggedKeepsTheTab()
        {
            SharpTabControl control = NewControl(2);
            // Cancelling PreTabPageDragged stops the tear-off before any preview or window exists;
            // the control is never shown, so no form is open at all.
            control.PreTabPageDragged += (s, e) => e.Cancelled = true;

            control.TriggerMouseDown(Mouse(MouseButtons.Left, TabX(1)));
            control.TriggerMouseMove(Mouse(MouseButtons.Left, TabX(1), 150));
            control.TriggerMouseUp(Mouse(MouseButtons.Left, TabX(1), 150));

            Assert.Equal(2, control.TabPages.Count);
            Assert.Null(Preview(control.TabPages[1]));
            Assert.Empty(Application.OpenForms.Cast<Form>());
        }

        [Fact]
        public void ANewTabFormCreatedHandlerThatSetsHandledGetsNoNewWindow()
        {
            SharpTabControl control = Host(2, 0);
            SharpTabPage page = control.TabPages[1];
            Form own = new Form();
            SharpTabFormArgs created = null;
            control.NewTabFormCreated += (s, e) =>
            {
                created = e;
                // Handled tells the control not to show its own window. The handler moves the new
                // tab control into own, and the unused created form ends up disposed.
                e.Handled = true;
                own.Controls.Add(e.TabControl);
            };

            control.TriggerMouseDown(Mouse(MouseButtons.Left, TabX(1)));
            control.TriggerMouseMove(Mouse(MouseButtons.Left, TabX(1), 150));
            control.TriggerMouseUp(Mouse(MouseButtons.Left, TabX(1), 150));

            Assert.True(created.Form.IsDisposed);
            Assert.Same(own, created.TabControl.Parent);
            Assert.Same(page, Assert.Single(created.TabControl.TabPages));
            // Only the host form is open, because own was never shown.
            Assert.Equal(new[] { control.FindForm() }, Application.OpenForms.Cast<Form>());
            own.Dispose();
        }
    }
}
