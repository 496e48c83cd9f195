/*
 * Builds the main window: a tab control fills the client area, one page is added at start, and a
 * shared context menu's New Tab item appends a page and selects it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BafflerStandalone3
{
    public class frmMain : Form
    {
        // Shown by SharpTabControl when its menu tab is clicked.
        public static ContextMenuStrip RightClickMenu;

        private SharpTabControl _tabControl;

        public frmMain()
        {
            Text = "BafflerStandalone3";
            ClientSize = new Size(800, 600);

            // Each new frmMain assigns a fresh menu to this static field, overwriting the one
            // before.
            RightClickMenu = new ContextMenuStrip();
            RightClickMenu.Items.Add("New Tab", null, NewTab_Click);

            _tabControl = new SharpTabControl();
            _tabControl.Dock = DockStyle.Fill;
            Controls.Add(_tabControl);

            AddTabPage();
        }

        private void NewTab_Click(object sender, EventArgs e)
        {
            AddTabPage().SelectTabPage();
        }

        private SharpTabPage AddTabPage()
        {
            // Numbering uses the current page count, so with two pages open the new page is named
            // Tab 3.
            SharpTabPage page = new SharpTabPage("Tab " + (_tabControl.TabPages.Count + 1));

            CustomPanel panel = new CustomPanel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = Color.DimGray;
            panel.Controls.Add(new TransparentPanel());
            page.Controls.Add(panel);

            _tabControl.TabPages.Add(page);
            return page;
        }
    }
}
