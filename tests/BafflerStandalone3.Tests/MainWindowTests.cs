/*
 * Opens the real main window and checks its control tree. It then presses the menu tab to open the
 * shared right-click menu and clicks New Tab. Each form is disposed at the end of its test.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Windows Forms wants one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BafflerStandalone3.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void Start_OpensTheMainWindowWithATabControlFillingItAndOnePage()
        {
            using (frmMain form = new frmMain())
            {
                form.Show();

                SharpTabControl tabs = Assert.IsType<SharpTabControl>(Assert.Single(form.Controls.Cast<Control>()));
                Assert.Equal(DockStyle.Fill, tabs.Dock);
                // An equal size shows the Fill dock took effect once Show laid the form out.
                Assert.Equal(form.ClientSize, tabs.Size);
                SharpTabPage page = Assert.Single(tabs.TabPages);
                Assert.True(page.Visible);
                CustomPanel panel = Assert.IsType<CustomPanel>(Assert.Single(page.Controls.Cast<Control>()));
                Assert.IsType<TransparentPanel>(Assert.Single(panel.Controls.Cast<Control>()));
            }
        }

        [Fact]
        public void MenuTab_OpensTheRightClickMenu_WhoseNewTabAddsAndSelectsAPage()
        {
            using (frmMain form = new frmMain())
            {
                form.Show();
                SharpTabControl tabs = (SharpTabControl)form.Controls[0];

                // x 20 lies left of the first tab, which begins at x 46, where the menu tab is
                // drawn.
                tabs.TriggerMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 20, 10, 0));
                Assert.True(frmMain.RightClickMenu.Visible);

                frmMain.RightClickMenu.Items[0].PerformClick();
                // The menu is static, so closing it here keeps it from being visible when another
                // test starts.
                frmMain.RightClickMenu.Close();

                // New Tab appends the page at index 1 and selects it, so only that page is
                // visible.
                Assert.Equal(2, tabs.TabPages.Count);
                Assert.Equal(1, tabs.SelectedIndex);
                Assert.True(tabs.TabPages[1].Visible);
                Assert.False(tabs.TabPages[0].Visible);
            }
        }
    }
}
