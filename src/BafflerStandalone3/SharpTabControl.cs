/*
 * Draws a custom tab strip with a menu tab at its left edge, and lets the user select, reorder,
 * close and tear off tab pages by mouse. Pages live in the nested collection, which reports every
 * insert and removal to the control so that the selection index, the page's state flags and the
 * child controls stay in step. Several controls can share one group list. A drag that starts in
 * one control can move into any other control in the group, or end in a newly created window.
 * During a drag, flags that are shared across the group decide which control owns the gesture and
 * when the bars blink. The tear-off runs in this order: mouse down grabs a tab, movement out of
 * the bar starts the drag, and the release either finishes it or ends the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BafflerStandalone3
{
    [Designer(typeof(SharpTabControlDesigner))]
    [DefaultEvent("SelectedIndexChanged")]
    public class SharpTabControl : Control
    {
        /// <summary>
        /// Flag values for the user32 mouse_event call. Only LEFTUP and LEFTDOWN are used, to hand
        /// a held left button over to another control during a drag.
        /// </summary>
        [Flags()]
        private enum MouseEventFlags
        {
            LEFTDOWN = 0x00000002,
            LEFTUP = 0x00000004,
            MIDDLEDOWN = 0x00000020,
            MIDDLEUP = 0x00000040,
            MOVE = 0x00000001,
            ABSOLUTE = 0x00008000,
            RIGHTDOWN = 0x00000008,
            RIGHTUP = 0x00000010
        }

        /// <summary>
        /// List of pages. Add, Insert, Clear and Remove call back into the owning control so that
        /// it can adjust the selection, add or remove the child control, and repaint. Swap is the
        /// only change that skips the owner, so its caller must fix the selection itself.
        /// </summary>
        public class SharpTabPageCollection : ICollection, IEnumerable<SharpTabPage>
        {
            /// <summary>
            /// The control that receives the OnInsert and OnRemove callbacks. It is set once, and
            /// Invalidate checks it for null before use.
            /// </summary>
            private SharpTabControl _owner;
            private List<SharpTabPage> _items = new List<SharpTabPage>();

            public SharpTabPageCollection(SharpTabControl owner)
            {
                _owner = owner;
            }

            #region IEnumerable<SharpTabPage> Members

            public IEnumerator<SharpTabPage> GetEnumerator()
            {
                return _items.GetEnumerator();
            }

            #endregion

            #region IEnumerable Members

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion

            public void CopyTo(Array array, int index)
            {
                int j = 0;

                for (int i = index; i < _items.Count; i++)
                    array.SetValue(_items[i], j++);
            }

            public int Count
            {
                get { return _items.Count; }
            }

            public bool IsSynchronized
            {
                get { return false; }
            }

            public object SyncRoot
            {
                get { return _items; }
            }

            /// <summary>
            /// The owner is set on the page before OnInsert runs, and OnInsert then adds the page
            /// as a child. The returned position is the index the page now has, for example 2 when
            /// two pages were already present.
            /// </summary>
            public int Add(SharpTabPage item)
            {
                item.SetOwner(_owner);
                _items.Add(item);
                _owner.OnInsert(_items.Count - 1, item);
                return _items.Count - 1;
            }

            /// <summary>
            /// Removes from the front one at a time so each OnRemove sees index 0 and adjusts the
            /// selection. The pages are not disposed.
            /// </summary>
            public void Clear()
            {
                while (_items.Count > 0)
                {
                    SharpTabPage page = _items[0];
                    page.SetOwner(null);
                    _items.Remove(page);
                    _owner.OnRemove(0, page);
                }
                Invalidate();
            }

            /// <summary>
            /// Unlike Add, this can place the page before the current selection. In that case
            /// OnInsert moves _selectedIndex up by one so the same page stays selected.
            /// </summary>
            public void Insert(int index, SharpTabPage item)
            {
                item.SetOwner(_owner);
                _items.Insert(index, item);
                _owner.OnInsert(index, item);
            }

            /// <summary>
            /// Index is read before the page leaves the list, because OnRemove needs its old
            /// position. The page is not disposed, so a dragged page can be inserted elsewhere;
            /// SharpTabPage.Close disposes it.
            /// </summary>
            public void Remove(SharpTabPage item)
            {
                int index = item.Index;
                _items.Remove(item);
                item.SetOwner(null);
                _owner.OnRemove(index, item);
                Invalidate();
            }

            public void RemoveAt(int index)
            {
                Remove(_items[index]);
            }

            public SharpTabPage this[int index]
            {
                get { return _items[index]; }
            }

            public bool Contains(SharpTabPage item)
            {
                return _items.Contains(item);
            }

            public int IndexOf(SharpTabPage item)
            {
                return _items.IndexOf(item);
            }


            /// <summary>
            /// Exchanges two list slots without telling the owner. OnMouseMove uses it for live
            /// reordering and updates _selectedIndex afterwards.
            /// </summary>
            public void Swap(SharpTabPage tab1, SharpTabPage tab2)
            {
                // tab1's position is saved before the list changes, so the second assignment still
                // targets its old slot.
                int tab1Index = tab1.Index;
                _items[tab2.Index] = tab1;
                _items[tab1Index] = tab2;
            }

            private void Invalidate()
            {
                if (_owner != null)
                    _owner.Invalidate();
            }
        }

        /// <summary>
        /// Alpha of the top edge of the shine gradient. The bottom edge uses a third of it, so 100
        /// fades to 33.
        /// </summary>
        private const int ShineAlpha = 100;
        
        private static readonly Color ShineColor = Color.Silver;

        /// <summary>
        /// TabEmptyChanged fires when the count goes from 0 to 1 or from 1 to 0. The two events
        /// after it are raised for every member of the group during a drag.
        /// </summary>
        public event EventHandler<SharpTabEmptyChangeArgs> TabEmptyChanged;
        public event EventHandler<SharpTabDraggingArgs> TabDraggingChanged;
        public event EventHandler SelectedIndexChanged;
        public event EventHandler<SharpTabPageDraggedArgs> PreTabPageDragged;
        public event EventHandler<SharpTabFormArgs> NewTabFormCreated;
        public event EventHandler<MouseEventArgs> BackgroundBarMouseDown;
        public event EventHandler<MouseEventArgs> BackgroundBarMouseDoubleClick;
        public event EventHandler<SharpTabPageMiddleClickArgs> TabMiddleClick;


        /// <summary>
        /// Group of controls that can exchange dragged tabs. It starts with only this control, and
        /// AddToTabControlGroup makes several controls share one list instance.
        /// </summary>
        private List<SharpTabControl> _tabControls;

        private SharpTabPageCollection _tabs;

        /// <summary>
        /// Index of the selected page, or -1 when nothing is selected. The Active flag in the page
        /// state mirrors it, and OnInsert and OnRemove keep the two in step.
        /// </summary>
        private int _selectedIndex = -1;

        /// <summary>
        /// Toggles _blinkState every 500 ms while a drag session is on, so the bar switches between
        /// its colour and LightSteelBlue.
        /// </summary>
        private Timer _tmrTabBarBlink = new Timer();
        private bool _blinkState = true;

        // Used to hold the tab that the user has clicked on
        // when starting a drag.
        private int _grabIndex = -1;

        /// <summary>
        /// _draggingNow is true while the floating screenshot form exists. _dragGrpControl marks
        /// the single control in the group that processes the drag. _draggingSession keeps the bars
        /// blinking until the mouse is released. _draggedForm carries the dragged page in its Tag.
        /// _tempForm means the parent window was created by a tear-off and closes once it has no
        /// pages left.
        /// </summary>
        private bool _draggingNow = false;
        private bool _dragGrpControl = false;
        private bool _draggingSession = false;
        private Form _draggedForm = null;
        private bool _tempForm = false;

        // Various colors and whatnot.
        internal int _tabHeight = 25;
        private int _tabWidth = 100;
        private int _tabOverlap = 16;
        private bool _tabsSwitchable = true;
        private bool _showTabBar = true;
        private bool _useShine = true;
        private Color _tabBackground = Color.DarkGray;
        private Color _tabActivated = Control.DefaultBackColor;
        private Color _tabDeactivated = Color.LightGray;
        private Color _tabHovered = Color.LightSalmon;
        private SharpTabOrientation _orientation = SharpTabOrientation.Top;

        // Menu button
        private bool _menuTabEnabled = true;
        /// <summary>
        /// The menu tab fills x from 0 to this width. Every tab's x position is shifted right by
        /// this amount, in both drawing and hit testing.
        /// </summary>
        private int _menuTabWidth = 46;
        private Color _menuTabColor = Color.FromArgb(90, 100, 127);
        private Image _menuImage = Properties.Resources.menu;


        /// <summary>
        /// Sets up custom double-buffered painting that repaints on resize. The group list starts
        /// out holding only this control.
        /// </summary>
        public SharpTabControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            _tabs = new SharpTabPageCollection(this);
            _tabControls = new List<SharpTabControl>();
            _tabControls.Add(this);

            _tmrTabBarBlink.Interval = 500;
            _tmrTabBarBlink.Tick += new EventHandler(TabBarBlink_Tick);
        }

        /// <summary>
        /// Should the tabs be drawn at the top of at the bottom?
        /// </summary>
        [DefaultValue(SharpTabOrientation.Top)]
        [Category("Tab Properties")]
        public SharpTabOrientation TabOrientation
        {
            get
            {
                return _orientation;
            }
            set
            {
                if (_orientation != value)
                {
                    _orientation = value;
                    // Pages sit below the bar for Top and above it for Bottom, so all of them are
                    // laid out again through OnSizeChanged.
                    OnSizeChanged(new EventArgs());
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the width of the tab header
        /// </summary>
        [Category("Tab Properties")]
        [DefaultValue(100)]
        public int TabWidth
        {
            get { return _tabWidth; }
            set
            {
                _tabWidth = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Gets or sets the height of the tab bar.
        /// </summary>
        [DefaultValue(25)]
        [Category("Tab Properties")]
        public int TabHeight
        {
            get { return _tabHeight; }
            set 
            {
                _tabHeight = value;
                // Only the page layout is redone here. The bar itself is repainted by whatever
                // invalidation follows.
                OnSizeChanged(new EventArgs());
            }
        }

        // Gets or sets the distance of overlap between the tab headers.
        [DefaultValue(16)]
        [Category("Tab Properties")]
        public int TabOverlap
        {
            get { return _tabOverlap; }
            set { _tabOverlap = value; Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the color used for the active tab header.
        /// </summary>
        [Category("Tab Properties")]
        [DefaultValue(typeof(Color), "Control.DefaultBackColor")]
        public Color TabActiveColor
        {
            get { return _tabActivated; }
            set { _tabActivated = value; Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the color of the area behind the tab headers.
        /// </summary>
        [Category("Tab Properties")]
        [DefaultValue(typeof(Color), "Color.DarkGray")]
        public Color TabBackgroundColor
        {
            get { return _tabBackground; }
            set { _tabBackground = value; Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the color of the non-focused tab headers = inactive = not opened/clicked.
        /// </summary>
        [DefaultValue(typeof(Color), "Color.LightGray")]
        [Category("Tab Properties")]
        public Color TabDeactivatedColor
        {
            get { return _tabDeactivated; }
            set
            {
                _tabDeactivated = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Gets or sets the color of the tab headers while mouse is hovering them.
        /// </summary>
        [Category("Tab Properties")]
        [DefaultValue(typeof(Color), "Color.LightSalmon")]
        public Color TabHoveredColor
        {
            get { return _tabHovered; }
            set { _tabHovered = value; Invalidate(); }
        }

        /// <summary>
        /// Gets or sets a value determining if the tab headers are switchable.
        /// </summary>
        [Category("Tab Properties")]
        [DefaultValue(true)]
        public bool RearrangeableTabs
        {
            get { return _tabsSwitchable; }
            set { _tabsSwitchable = value; }
        }

        /// <summary>
        /// Gets or sets a value determining if a shiny effect should be drawn over the tab headers.
        /// </summary>
        [DefaultValue(true)]
        public bool UseShine
        {
            get { return _useShine; }
            set { _useShine = value; Invalidate(); }
        }

        /// <summary>
        /// Gets or sets a value determining if the Tab Bar should be drawn.
        /// </summary>
        [DefaultValue(true)]
        public bool TabBarShown
        {
            get { return _showTabBar; }
            set 
            { 
                _showTabBar = value;
                OnSizeChanged(new EventArgs());
                Invalidate();
            }
        }

        // Collection of tab pages that are in use.
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public SharpTabPageCollection TabPages
        {
            get { return _tabs; }
        }

        /// <summary>
        /// Gets or sets the currently selected tab page.
        /// </summary>
        public SharpTabPage SelectedTab
        {
            get
            {
                // With no selection this returns null instead of indexing the collection with -1.
                if (_selectedIndex < 0)
                    return null;

                return _tabs[_selectedIndex];
            }
            set
            {
                // A page that belongs to another control, or to none, is ignored.
                if (_tabs.Contains(value))
                    SelectedIndex = value.Index;
            }
        }

        /// <summary>
        /// Gets or sets the index to the currently selected tab page.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                // Out-of-range values and the current index are ignored, so setting the same index
                // again raises no event. Setting -1 can never clear the selection this way.
                if (_selectedIndex != value && value >= 0 && value < _tabs.Count)
                {
                    // The Active flag is moved from the old page to the new one, because
                    // GetTabColor and the paint order depend on it.
                    if (_selectedIndex != -1)
                        TabPages[_selectedIndex].State &= ~(SharpTabState.Active);

                    TabPages[value].State |= SharpTabState.Active;
                    _selectedIndex = value;
                    Invalidate();

                    // Trigger the event.
                    if (SelectedIndexChanged != null)
                        SelectedIndexChanged(this, new EventArgs());
                }
            }
        }

        // Adds a tabControl to the group of controls that may accept a drag.
        public void AddToTabControlGroup(SharpTabControl tabControl)
        {
            // The other control then shares this list instance, and whatever group it had before
            // is dropped. For example, if A's list is {A} and B's list is {B},
            // A.AddToTabControlGroup(B) leaves both A and B pointing at {A, B}.
            if (!_tabControls.Contains(tabControl))
                _tabControls.Add(tabControl);

            tabControl._tabControls = _tabControls;
        }

        /// <summary>
        /// Called after the page is already in the list. It adds the page as a child, clears its
        /// state and fits it below or above the bar. When there was no selection, the new page
        /// becomes selected through the setter, which raises SelectedIndexChanged.
        /// </summary>
        private void OnInsert(int index, SharpTabPage page)
        {
            if (!Controls.Contains(page))
                Controls.Add(page);

            page.State = SharpTabState.None;
            ResizeTabPage(page);

            // Keeps the same page selected when an insert lands at or before it. For example, with
            // index 2 selected, inserting at 1 makes the selection 3. A selection of -1 is not
            // shifted.
            if (_selectedIndex >= index)
                _selectedIndex++;

            if (_selectedIndex == -1)
                SelectedIndex = index;
            else
                Invalidate();

            // A count of 1 after an insert means the control was empty just before.
            if (_tabs.Count == 1)
                OnEmptyChanged();
        }

        /// <summary>
        /// Called after the page has left the list, with its old index. The selection is corrected
        /// here by setting the field directly, so SelectedIndexChanged is not raised by a removal.
        /// </summary>
        private void OnRemove(int index, SharpTabPage page)
        {
            // The index is fixed before the page is hidden, because hiding it can paint the
            // control at once.
            if (index < _selectedIndex)
                _selectedIndex--;
            // Removing the selected last page clamps the selection back to the new last page. For
            // example, with 3 pages and index 2 selected, removing index 2 makes the selection 1.
            // Emptying the list gives -1.
            if (_selectedIndex >= _tabs.Count)
                _selectedIndex = _tabs.Count - 1;

            // The removed page loses Active and Hovered, so it starts clean wherever it is
            // inserted next.
            page.State = SharpTabState.None;

            // A grab on the removed slot is dropped so that mouse moves stop treating it as held.
            if (index == _grabIndex)
                _grabIndex = -1;

            Controls.Remove(page);

            // Whichever page now holds the selected index is marked Active, because it may be a
            // different page than before.
            if (_selectedIndex != -1)
                _tabs[_selectedIndex].State |= SharpTabState.Active;

            // A count of 0 after a removal means the last page just went.
            if (_tabs.Count == 0)
                OnEmptyChanged();

            Invalidate();
        }

        /// <summary>
        /// With the bar hidden, nothing is drawn by the control itself, because the pages cover its
        /// whole area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (!_showTabBar)
                return;

            // Draw the background.
            using (SolidBrush b = new SolidBrush(_draggingNow && _blinkState ?
                Color.LightSteelBlue : _tabBackground))
            {
                // The bar is the top _tabHeight rows, or the bottom _tabHeight rows when the
                // orientation is Bottom.
                int top = _orientation == SharpTabOrientation.Top ? 0 : Height - _tabHeight;
                Rectangle barBounds = new Rectangle(0, top, Width, _tabHeight);
                e.Graphics.FillRectangle(b, barBounds);

                if (UseShine)
                    AddShine(e.Graphics, barBounds, ShineColor, ShineAlpha);
            }

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;

            // Draw the inactive tabs first, so that the active tab will appear above the other tabs.
            // The tabs are draw from right to left because of the way they are overlapping each other.
            for (int i = TabPages.Count - 1; i >= 0; i--)
            {
                // Tabs are drawn from right to left, so each tab's left slant covers the right
                // slant of its left neighbour.
                if (i != _selectedIndex)
                    DrawTab(e.Graphics, TabPages[i]);
            }

            // Draw a bar under the tabs.
            using (Pen p = new Pen(Color.FromArgb(50, 50, 50), 1.0f))
            {
                // Dark separator along the inner edge of the bar. Inactive tabs sit behind it, and
                // the active tab drawn next covers it.
                e.Graphics.DrawLine(p,
                    0, _orientation == SharpTabOrientation.Top ? _tabHeight - 1 : Height - _tabHeight - 1,
                    Width, _orientation == SharpTabOrientation.Top ? _tabHeight - 1 : Height - _tabHeight - 1);
            }

            // Draw the current active tab.
            if (_selectedIndex != -1)
                DrawTab(e.Graphics, _tabs[_selectedIndex]);

            // A line in the page background colour is drawn across the row where the bar meets the
            // page, over the active tab's outline.
            using (Pen p = new Pen(BackColor))
            {
                if (_orientation == SharpTabOrientation.Top)
                    e.Graphics.DrawLine(p, 0, _tabHeight, Width, _tabHeight);
                else
                    e.Graphics.DrawLine(p, 0, Height - _tabHeight - 2, Width, Height - _tabHeight - 2);
            }

            // Draw menu tab
          DrawMenuTab(e.Graphics);
        }

        /// <summary>
        /// The menu tab is drawn last so it stays on top. It is 2 pixels shorter than the bar and
        /// uses _menuTabColor, which UpdateMenuHovering switches between the hover and bar colours.
        /// </summary>
        private void DrawMenuTab(Graphics g)
        {
            GraphicsPath path = new GraphicsPath();
            Rectangle bounds = new Rectangle(0,
                _orientation == SharpTabOrientation.Top ? 0 : Height - _tabHeight + 1,
                _menuTabWidth, _tabHeight - 2);
            AddTabPath(path, bounds);
            using (SolidBrush b = new SolidBrush(_menuTabColor))
            {
              g.FillPath(b, path);
            }
            using (Pen p = new Pen(Color.FromArgb(30, 30, 30), 1.0f))
                g.DrawPath(p, path);

            // The image is centred in the menu tab and moved 2 pixels down.
            g.DrawImage(_menuImage,
              bounds.X + bounds.Width / 2 - _menuImage.Width / 2,
              bounds.Y + bounds.Height / 2 - _menuImage.Height / 2 + 2);
            path.Dispose();
        }

        /// <summary>
        /// The clip keeps the gradient inside the bar. It is reset afterwards so later drawing is
        /// not clipped.
        /// </summary>
        private void AddShine(Graphics g, Rectangle bounds, Color shineColor, int shineAlpha)
        {
            g.SetClip(bounds);

            Color left = Color.FromArgb(shineAlpha, shineColor);
            // The gradient runs over the full bar height, but only the top half is filled. It
            // therefore stops partway, not at its faint end.
            Color right = Color.FromArgb(shineAlpha / 3, shineColor);

            using (Brush b = new LinearGradientBrush(bounds, left, right, LinearGradientMode.Vertical))
            {
                // Only the upper half gets the shine.
                bounds.Height /= 2;
                g.FillRectangle(b, bounds);
            }
            g.ResetClip();
        }

        /// <summary>
        /// The tab's left edge is (_tabWidth - _tabOverlap) * Index + _menuTabWidth. With the
        /// defaults (100, 16, 46), tab 0 covers x from 46 to 146 and tab 1 covers 130 to 230, so
        /// neighbours share 16 pixels.
        /// </summary>
        private void DrawTab(Graphics g, SharpTabPage tab)
        {
            GraphicsPath path = new GraphicsPath();
            // For Bottom, the tab starts one pixel higher than the bar, at Height - _tabHeight -
            // 1.
            Rectangle bounds = new Rectangle((_tabWidth - _tabOverlap) * tab.Index + _menuTabWidth,
                _orientation == SharpTabOrientation.Top ? 0 : Height - _tabHeight - 1,
                _tabWidth, _tabHeight);

            AddTabPath(path, bounds);

            using (SolidBrush b = new SolidBrush(GetTabColor(tab)))
                g.FillPath(b, path);

            using (Pen p = new Pen(Color.FromArgb(30, 30, 30), 1.0f))
                g.DrawPath(p, path);
            path.Dispose();

          // The icon sits _tabHeight / 1.8 pixels in from the left, which is 13 for a 25-pixel
          // bar, and 7 pixels above the vertical centre.
          if (tab.Image != null)
      g.DrawImage(tab.Image,
          bounds.X + (int)(_tabHeight / 1.8),
          bounds.Y + _tabHeight / 2 - 7);

            // The text is centred in the whole tab, not in the space left by the icon and the
            // close box, and is moved 2 pixels down like the menu image.
            SizeF textSize = g.MeasureString(tab.TabText, Font);
            PointF loc = new PointF(bounds.X + bounds.Width / 2 - textSize.Width / 2,
                                        bounds.Y + bounds.Height / 2 - textSize.Height / 2 + 2);
            g.DrawString(tab.TabText, Font, Brushes.White, loc);

            // Draw the close box.
            if (tab.Closeable)
            DrawCloseBox(g, bounds, tab);
        }

        /// <summary>
        /// c is 13 pixels in from the right edge of a 25-pixel bar, at the vertical middle. The
        /// 10x10 circle spans c.X-10 to c.X, and the cross is centred at c.X-5. IsInCloseBox tests
        /// the same rectangle, so the two must be changed together.
        /// </summary>
        private void DrawCloseBox(Graphics g, Rectangle bounds, SharpTabPage tab)
        {
            // Indent the close box a bit from the tab corner.
            Point c = new Point(bounds.X + bounds.Width - (int)(_tabHeight / 1.8), bounds.Y + bounds.Height / 2);

            // A hovered tab gets a filled red circle with a white cross. Other tabs get only a
            // black cross.
            if ((tab.State & SharpTabState.Hovered) != 0)
            {
                // State == hover.
                using (SolidBrush b = new SolidBrush(Color.FromArgb(190, 0, 0)))
                    g.FillEllipse(b, c.X - 10, c.Y - 5, 10, 10);
                g.DrawEllipse(Pens.DarkRed, c.X - 10, c.Y - 5, 10, 10);
                g.DrawLine(Pens.White, c.X - 2 - 5, c.Y - 2, c.X + 2 - 5, c.Y + 2);
                g.DrawLine(Pens.White, c.X - 5 + 2, c.Y - 2, c.X - 2 - 5, c.Y + 2);
            }
            else
            {
                // State == non hover.
                g.DrawLine(Pens.Black, c.X - 2 - 5, c.Y - 2, c.X + 2 - 5, c.Y + 2);
                g.DrawLine(Pens.Black, c.X - 5 + 2, c.Y - 2, c.X - 2 - 5, c.Y + 2);
            }
        }

        /// <summary>
        /// Builds the outline: a curve up the left slant, a straight edge, and a curve down the
        /// right slant. For Bottom, the path is mirrored vertically. For a height of 25, slantWidth
        /// is 16 and the inner curve points are offset by 4, 3 and 6 pixels, the floors of 25/6,
        /// 25/8 and 25/4.
        /// </summary>
        private void AddTabPath(GraphicsPath path, Rectangle tabBounds)
        {
            // The width of a slanted side of the tab.
            int slantWidth = (int)Math.Floor(tabBounds.Height * (2.0m / 3));

            // For Top, the path starts at the bottom-left corner so the open side of the shape
            // faces the pages.
            if (_orientation == SharpTabOrientation.Top)
            {
                // Create the path for the outline of the tab.
                path.AddCurve(new Point[] { 
                    new Point(tabBounds.X, tabBounds.Bottom), 
                    new Point(tabBounds.X + (int)Math.Floor(tabBounds.Height * (1.0m / 6)), tabBounds.Bottom - (int)Math.Floor(tabBounds.Height * (1.0m / 8))), 
                    new Point(tabBounds.X + slantWidth - (int)Math.Floor(tabBounds.Height * (1.0m / 4)), tabBounds.Y + (int)Math.Floor(tabBounds.Height * (1.0m / 8))), 
                    new Point(tabBounds.X + slantWidth, tabBounds.Y) });

                // Straight top edge between the two slants, from X+16 to Right-16 for a 25-pixel
                // bar.
                path.AddLine(tabBounds.X + slantWidth, tabBounds.Y, tabBounds.Right - slantWidth, tabBounds.Y);

                path.AddCurve(new Point[] { 
                    new Point(tabBounds.Right - slantWidth, tabBounds.Y),
                    new Point(tabBounds.Right - slantWidth + (int)Math.Floor(tabBounds.Height * (1.0m / 4)), tabBounds.Y + (int)Math.Floor(tabBounds.Height * (1.0m / 8))),
                    new Point(tabBounds.Right - (int)Math.Floor(tabBounds.Height * (1.0m / 6)), tabBounds.Bottom - (int)Math.Floor(tabBounds.Height * (1.0m / 8))), 
                    new Point(tabBounds.Right, tabBounds.Bottom) });
            }
            else if (_orientation == SharpTabOrientation.Bottom)
            {
                // Create the path for the outline of the tab.
                path.AddCurve(new Point[] { 
                    new Point(tabBounds.Right, tabBounds.Y), 
                    new Point(tabBounds.Right - (int)Math.Floor(tabBounds.Height * (1.0m / 6)), tabBounds.Y + (int)Math.Floor(tabBounds.Height * (1.0m / 8))), 
                    new Point(tabBounds.Right - slantWidth + (int)Math.Floor(tabBounds.Height * (1.0m / 4)), tabBounds.Bottom - (int)Math.Floor(tabBounds.Height * (1.0m / 8))), 
                    new Point(tabBounds.Right - slantWidth, tabBounds.Bottom) });

                // For Bottom, the straight edge runs along the bottom of the bounds, right to
                // left, continuing the path from the right slant.
                path.AddLine(tabBounds.Right - slantWidth, tabBounds.Bottom, tabBounds.X + slantWidth, tabBounds.Bottom);

                path.AddCurve(new Point[] { 
                    new Point(tabBounds.X + slantWidth, tabBounds.Bottom),
                    new Point(tabBounds.X + slantWidth - (int)Math.Floor(tabBounds.Height * (1.0m / 4)), tabBounds.Bottom - (int)Math.Floor(tabBounds.Height * (1.0m / 8))),
                    new Point(tabBounds.X + (int)Math.Floor(tabBounds.Height * (1.0m / 6)), tabBounds.Y + (int)Math.Floor(tabBounds.Height * (1.0m / 8))), 
                    new Point(tabBounds.X, tabBounds.Y) });
            }
        }

        /// <summary>
        /// Rebuilds the tab rectangle with the same formula as DrawTab and the circle with the same
        /// offsets as DrawCloseBox. The hit area is therefore exactly the drawn 10x10 square around
        /// the close circle.
        /// </summary>
        private bool IsInCloseBox(int tabIndex, int x, int y)
        {
            // Locate the tab.
            Rectangle tabBounds = new Rectangle((_tabWidth - _tabOverlap) * tabIndex + _menuTabWidth,
                _orientation == SharpTabOrientation.Top ? 0 : Height - _tabHeight - 1, 
                _tabWidth, _tabHeight);

            // Locate the close box.
            Rectangle circle = new Rectangle(tabBounds.X + tabBounds.Width - (int)(_tabHeight / 1.8) - 10,
                tabBounds.Y + tabBounds.Height / 2 - 5, 10, 10);

            // Test the mouse coords.
            return circle.Contains(new Point(x, y));
        }

        /// <summary>
        /// Active wins over Hovered, so the selected tab keeps its colour under the pointer.
        /// </summary>
        private Color GetTabColor(SharpTabPage tab)
        {
            if ((tab.State & SharpTabState.Active) != 0)
                return _tabActivated;
            if ((tab.State & SharpTabState.Hovered) != 0)
                return _tabHovered;
            return _tabDeactivated;
        }

        /// <summary>
        /// Runs in three stages. While a floating drag is in progress it defers to DragTab. A
        /// grabbed tab that leaves the bar is torn off. Otherwise the move updates hovering,
        /// reorders a held tab, and can raise BackgroundBarMouseDown.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The tear-off test starts a drag at 1 pixel outside the sides or 30 pixels past the
            // bar. DragTab snaps back under exactly the opposite condition, so the two never
            // disagree.
            if (_draggingNow)
                DragTab(e);
            else if (_grabIndex != -1 && (GetDistanceFromBar(e.X, e.Y).Width >= 1 || GetDistanceFromBar(e.X, e.Y).Height >= 30))
            {
                // The grabbed tab has left the zone in which DragTab would snap it back: tear it off.
                if (OnPreTabPageDragged(_tabs[_grabIndex]))
                    BeginDragging(e);
            }
            else
            {
                // The tab under the pointer, or null over the menu tab, over empty bar space or
                // outside the bar area.
                SharpTabPage currentHover = GetTabAtPoint(e.X, e.Y);

                // Reordering needs a held tab, which only exists when RearrangeableTabs was true
                // on mouse down.
                if (_grabIndex != -1 && RearrangeableTabs && currentHover != null)
                {
                    // Swap the current tabs around.  Record this by updating what is
                    // held in grabIndex, so that dragging isn't a part of this method.
                    int i = currentHover.Index;

                    if (i != _grabIndex)
                    {
                        _tabs.Swap(currentHover, _tabs[_grabIndex]);
                        _grabIndex = i;

                        // The grabbed tab was selected on mouse down and carries the Active flag
                        // with it. Pointing _selectedIndex at its new slot keeps the index and the
                        // flag in agreement.
                        _selectedIndex = i;

                        Invalidate();
                    }
                }

                // Over empty space, hovering is cleared. A move with a button held raises
                // BackgroundBarMouseDown, but only inside the bar and only when no tab is held.
                if (currentHover == null)
                {
                    UpdateHovering(-1);
                    // BackgroundBarMouseDown is raised from mouse moves with a button down, not
                    // from OnMouseDown, so it can fire repeatedly during one press.
                    if (BackgroundBarMouseDown != null && e.Button != MouseButtons.None && 
                        _grabIndex == -1 /* avoid situations where a tab moves underneath the cursor */)
                    {
                        Size distance = GetDistanceFromBar(e.X, e.Y);
                        if (distance.Height <= 0 && distance.Width <= 0)
                            BackgroundBarMouseDown(this, e);
                    }
                }
                else
                {
                    UpdateHovering(currentHover.Index);
                }
                // The menu hover is updated on every move that is not part of a drag, including
                // moves over tabs.
                UpdateMenuHovering(e.X, e.Y);
            }

            base.OnMouseMove(e);
        }

        /// <summary>
        /// Leaving the control clears both the tab hover and the menu hover. Passing -1 for x puts
        /// the menu tab back in the bar colour.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            UpdateHovering(-1);
            UpdateMenuHovering(-1, -1);
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// A left press inside the close circle, or any middle press, closes a closeable tab. Any
        /// other left press selects the tab and, when reordering is allowed, records it as grabbed.
        /// A press with no tab under it but within the menu width shows the shared right-click
        /// menu.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            SharpTabPage tab = GetTabAtPoint(e.X, e.Y);

            if (tab != null)
            {
                int i = tab.Index;

                // Determine if the close box wants some attention.
                if (tab.Closeable &&
                    ((e.Button == MouseButtons.Left && IsInCloseBox(i, e.X, e.Y)) 
                    || e.Button == MouseButtons.Middle))
                {
                    // If this closed the last page of a window created by a tear-off,
                    // CleanupParentForm then closes that window.
                    _tabs[i].Close();
                    CleanupParentForm();
                }
                else
                {
                    // Set selected index and grab index.
                    if (e.Button == MouseButtons.Left)
                    {
                        // The tab is selected before it is grabbed, because the swap logic in
                        // OnMouseMove assumes the held tab is the selected one.
                        if (_selectedIndex != i)
                            SelectedIndex = i;

                        // _grabIndex is what later makes OnMouseMove reorder or tear off the tab.
                        if (RearrangeableTabs)
                            _grabIndex = i;
                    }
                }
            }
            // Display Menu
            else if (e.X >= 0 && e.X <= _menuTabWidth && frmMain.RightClickMenu != null)
            {
              // The menu opens at the press position in this control's coordinates, on any mouse
              // button, whenever frmMain.RightClickMenu is set.
              frmMain.RightClickMenu.Show(this, e.X, e.Y);
            }

            base.OnMouseDown(e);
        }

        /// <summary>
        /// Only the control that owns the drag in the group finishes it. Every left release clears
        /// the grab, whether or not a drag happened.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Check if we have a tab to drag!
                if (_draggingNow && _dragGrpControl)
                {
                    // The floating form is still up, so the tab was released away from every bar
                    // and goes into a new window.
                    FinishDragging(e);
                }
                else if (_draggingSession && _dragGrpControl)
                {
                    // The tab was already dropped into a bar during the drag. Only the blinking
                    // session of the group remains to be ended.
                    EndDraggingSession();
                }

                _grabIndex = -1;
            }
            else if (e.Button == MouseButtons.Middle && TabMiddleClick != null)
            {
                SharpTabPage tab = GetTabAtPoint(e.X, e.Y);
                if (tab != null)
                    TabMiddleClick(this, new SharpTabPageMiddleClickArgs(tab));
            }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// BackgroundBarMouseDoubleClick is raised only when the double click lands inside the bar,
        /// with no tab under it.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            SharpTabPage tab = GetTabAtPoint(e.X, e.Y);
            if (tab == null && BackgroundBarMouseDoubleClick != null)
            {
                // If we're not double clicking a tab, raise this event so that the user
                // may catch it (such as a playlist tab-control double clicking the bar to create a new
                // tab page).

                Size distance = GetDistanceFromBar(e.X, e.Y);
                if (distance.Height <= 0 && distance.Width <= 0)
                    BackgroundBarMouseDoubleClick(this, e);
            }
            base.OnMouseDoubleClick(e);
        }

        /// <summary>
        /// Each tab's hit range ends halfway through its overlap with the next tab, and the menu
        /// area never hits. With the defaults, tab 0 is hit for x from 47 to 138. A middle tab i is
        /// hit from 84*i+55 to 84*i+138. The last tab extends to its full right edge, for example
        /// 230 for i = 1. The y value is not checked.
        /// </summary>
        public SharpTabPage GetTabAtPoint(int x, int y)
        {
            // Do some math to figure out where we are.
            if (x >= 0)
            {
                for (int i = 0; i < _tabs.Count; i++)
                {
                    if (i == 0)
                    {
                      // Tab 0 starts right after the menu tab and ends in the middle of its
                      // overlap with tab 1, at 100 - 8 + 46 = 138 with the defaults.
                      if (x > _menuTabWidth && x <= _tabWidth - _tabOverlap / 2 + _menuTabWidth)
                            return _tabs[i];
                    }
                    else if (i == _tabs.Count - 1)
                    {
                      // The last tab starts halfway through its left overlap and ends at its real
                      // right edge, because no tab lies beyond it.
                      if (x > (_tabWidth - _tabOverlap) * i + _tabOverlap / 2 + _menuTabWidth && x <= _tabWidth * (i + 1) - _tabOverlap * i + _menuTabWidth)
                            return _tabs[i];
                    }
                    else
                    {
                      // A middle tab's range runs from the midpoint of its left overlap to the
                      // midpoint of its right overlap, so each x belongs to one tab.
                      if (x > _tabOverlap / 2 + (_tabWidth - _tabOverlap) * i + _menuTabWidth && x <= _tabOverlap / 2 + (_tabWidth - _tabOverlap) * (i + 1) + _menuTabWidth)
                            return _tabs[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the distance of the mouse from the tab bar.
        /// </summary>
        private Size GetDistanceFromBar(int x, int y)
        {
            // Returns how far the point lies outside the bar. A height of zero or less means
            // inside vertically, and a width of 0 means inside horizontally.
            int height = 0;

            switch (_orientation)
            {
                case SharpTabOrientation.Top:
                    // For Top with a 25-pixel bar: y = 10 gives max(-15, -10) = -10, which is
                    // inside. y = 40 gives 15 below the bar, and y = -5 gives 5 above it.
                    height = Math.Max(y - _tabHeight, -y);
                    break;
                case SharpTabOrientation.Bottom:
                    // For Bottom with Height 300 and a 25-pixel bar, the bar spans 275 to 300. y =
                    // 290 gives max(-15, -10) = -10, which is inside, and y = 250 gives 25 above
                    // it.
                    height = Math.Max(this.Height - _tabHeight - y, y - Height);
                    break;
            }

            int width = 0;
            // Horizontal overshoot past either side. For a control 500 wide, x = 510 gives 10 and
            // x = -3 gives 3.
            if (x < 0 || x > this.Width)
                width = Math.Max(-x, x - this.Width);

            return new Size(width, height);
        }

        /// <summary>
        /// Returns the centre in client coordinates, after the menu tab.
        /// </summary>
        private Point GetTabCenter(SharpTabPage tab)
        {
            int i = tab.Index;
            // With the defaults, tab 0 gives 8 + 0 + 50 + 46 = 104 and each later tab adds 84.
            // This lands inside the tab's GetTabAtPoint range, so a synthesized press here hits
            // that tab.
            int x = _tabOverlap / 2 + (_tabWidth - _tabOverlap) * i + _tabWidth / 2 + _menuTabWidth;

            int y = 0;

            if (_orientation == SharpTabOrientation.Top)
                y = _tabHeight / 2;
            else
                y = this.Height - _tabHeight / 2;

            return new Point(x, y);
        }

        /// <summary>
        /// Chooses the insert position for a dropped tab. It is 0 at or left of the control's edge,
        /// the index of the tab under the point, or the end of the list when no tab is hit, which
        /// includes the menu area and empty bar space.
        /// </summary>
        private int GetDragTabIndex(int x, int y)
        {
            // Special cases (negatives are irrelevant due to the distance calc. 
            if (x <= 0)
                return 0;

            SharpTabPage tab = GetTabAtPoint(x, y);
            if (tab == null)
                return _tabs.Count;
            else
                return tab.Index;
        }

        /// <summary>
        /// Sets Hovered on the tab at hoverIndex and clears it everywhere else, repainting only if
        /// some flag changed. Passing -1 clears all of them.
        /// </summary>
        private void UpdateHovering(int hoverIndex)
        {
            bool invalidate = false;
            for (int i = 0; i < TabPages.Count; i++)
            {
                if (hoverIndex == i)
                {
                    if ((TabPages[i].State & SharpTabState.Hovered) != SharpTabState.Hovered)
                    {
                        TabPages[i].State |= SharpTabState.Hovered;
                        invalidate = true;
                    }
                }
                else if ((TabPages[i].State & SharpTabState.Hovered) == SharpTabState.Hovered)
                {
                    TabPages[i].State &= ~(SharpTabState.Hovered);
                    invalidate = true;
                }
            }
            if (invalidate)
                Invalidate();
        }

        /// <summary>
        /// The menu tab colour switches between the hover colour and the bar colour. Changing it
        /// only on a real change avoids repainting on every mouse move.
        /// </summary>
        private void UpdateMenuHovering(int x, int y)
        {
            bool invalidate = false;
            // This tests only x, so the menu also shows as hovered when the pointer is below the
            // bar at the same x.
            if (x >= 0 && x <= _menuTabWidth)
            {
                if (_menuTabColor != _tabHovered)
                {
                    _menuTabColor = _tabHovered;
                    invalidate = true;
                }
            }
            else if (_menuTabColor != _tabBackground)
            {
                _menuTabColor = _tabBackground;
                invalidate = true;
            }
            if (invalidate)
                Invalidate();
        }

        /// <summary>
        /// These forwarders let other code in the assembly send mouse events through the same
        /// handlers as the control's own input.
        /// </summary>
        internal void TriggerMouseMove(MouseEventArgs e)
        {
            OnMouseMove(e);
        }

        internal void TriggerMouseLeave(EventArgs e)
        {
            OnMouseLeave(e);
        }

        internal void TriggerMouseDown(MouseEventArgs e)
        {
            OnMouseDown(e);
        }

        internal void TriggerMouseUp(MouseEventArgs e)
        {
            OnMouseUp(e);
        }

        /// <summary>
        /// Starts a tear-off: marks every control in the group as dragging, makes this control the
        /// drag owner, captures the page image, removes the page and opens a borderless,
        /// semi-transparent form showing the image at the pointer.
        /// </summary>
        private void BeginDragging(MouseEventArgs e)
        {
            // Get this group started.
            SetDraggingFlag(true);
            // The owner flag goes to this control before anything else, because DragTab ignores
            // moves on every control that does not hold it.
            TakeGroupDragControl();

            // Backup the tab.
            SharpTabPage tab = _tabs[_grabIndex];
            // Hovered is cleared so the page carries no stale hover state into its next control.
            tab.State &= ~(SharpTabState.Hovered);

            // Take a screenshot of the selected tab.
            Image screenShot = CreateScreenshot();

            // Remove this tab.
            tab.Remove();

            // Move the parent window out of sight if it was temporarily
            // created when a drag began. It stays shown: a hidden window loses the pointer grab,
            // and with it the moves and the release that drive this drag.
            if (_tempForm && TabPages.Count == 0)
                (Parent as Form).Location = new Point(-32000, -32000);

            // Create the dragged form
            _draggedForm = new Form();
            // The floating form is half the page size, about 10 pixels up and left of the pointer,
            // and its Tag is the only reference to the page while it belongs to no control.
            _draggedForm.FormBorderStyle = FormBorderStyle.None;
            _draggedForm.Opacity = 0.9;
            _draggedForm.Size = new Size(screenShot.Width / 2, screenShot.Height / 2);
            _draggedForm.Tag = tab;
            _draggedForm.StartPosition = FormStartPosition.Manual;
            _draggedForm.Location = new Point(Cursor.Position.X - 10, Cursor.Position.Y - 10);

            // Create the dragged picture
            PictureBox draggedPicture = new PictureBox();
            draggedPicture.SizeMode = PictureBoxSizeMode.StretchImage;
            draggedPicture.BorderStyle = BorderStyle.FixedSingle;
            draggedPicture.Dock = DockStyle.Fill;
            draggedPicture.Image = screenShot;

            // Add and show the form.
            _draggedForm.Controls.Add(draggedPicture);
            // Show keeps the floating form non-modal, so mouse moves keep reaching this control
            // and driving DragTab.
            _draggedForm.Show();
        }

        /// <summary>
        /// Called on release while the floating form is still up. It builds a new control that
        /// copies this one's look, sizes a new window so the page keeps its size below the bar, and
        /// moves the page into it. It then closes the drag and adds the new control to the group.
        /// </summary>
        private void FinishDragging(MouseEventArgs e)
        {
            // The page comes from the floating form's Tag, because BeginDragging already took it
            // out of every collection.
            SharpTabPage tab = (SharpTabPage)_draggedForm.Tag;

            // CreateTabControl lets subclasses supply their own type, and Clone copies the look
            // and the NewTabFormCreated handlers onto it.
            SharpTabControl tabControl = CreateTabControl();
            Clone(tabControl);

            // Create a new form now.
            Form dragForm = new Form();
            dragForm.StartPosition = FormStartPosition.Manual;
            // The new window opens with its top-left corner at the release point, in screen
            // coordinates.
            dragForm.Location = this.PointToScreen(e.Location);


            // Frame size plus the bar, one separator row and the page. For a 300-pixel page and a
            // 25-pixel bar the client height is 326, and ResizeTabPage then gives the page 326 -
            // 25 - 1 = 300 again.
            int height = dragForm.Height - dragForm.ClientSize.Height + 1 +
                tab.Height + tabControl.TabHeight;

            int width = dragForm.Width - dragForm.ClientSize.Width + tab.Width;

            dragForm.Size = new Size(width, height);

            // Add the tab to the new tab control
            // so that it fits nicely onto the new form. 
            tabControl.TabPages.Add(tab);

            SharpTabFormArgs args = new SharpTabFormArgs(tabControl, tab,
                dragForm, dragForm.Location, dragForm.Size);


            // If no handler marks the event handled, the control fills the new window, which is
            // shown and marked temporary so it closes once empty.
            if (OnNewTabFormCreated(args) == false)
            {
                // Finish creating the tab.
                tabControl.Dock = DockStyle.Fill;
                dragForm.Controls.Add(tabControl);

                dragForm.Show();

                tabControl._tempForm = true;
            }
            else
            {
                // A handler that takes over places the control itself, so the unused window is
                // disposed and the handler decides through CloseOnEmpty whether the control's form
                // closes once empty.
                tabControl._tempForm = args.CloseOnEmpty;
                dragForm.Dispose();
            }

            // Destroy the previously create drag form.
            DestroyDraggedForm();

            // Turn off tab dragging.
            SetDraggingFlag(false);

            // End invalidation
            EndDraggingSession();

            // Add this tab control to the group.
            AddToTabControlGroup(tabControl);

            // This closes the source window if the tear-off left it empty and it was itself
            // created by an earlier tear-off.
            CleanupParentForm();
        }

        /// <summary>
        /// Runs on every move while dragging, but only on the control that owns the drag. It drops
        /// the page back into this bar, hands it to another group member whose bar is under the
        /// pointer, or moves the floating form along.
        /// </summary>
        private void DragTab(MouseEventArgs e)
        {
            // You can't drag what you don't have silly! :)
            if (!_dragGrpControl)
                return;

            // The button may have been released outside any control that receives the mouse up.
            // Polling the live button state here ends the drag on the next move instead of leaving
            // it stuck; the move carries no button, so it is passed on as a left release.
            if ((Control.MouseButtons & MouseButtons.Left) != MouseButtons.Left)
            {
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, e.Clicks, e.X, e.Y, e.Delta));
                return;
            }

            // Used to determine if a containing form has a tab or not.
            bool currentControlHasTabs = (_tabs.Count > 0 || !_tempForm);

            // The snap-back zone is the same zone that OnMouseMove uses for tearing off: less than
            // 1 pixel outside the sides and less than 30 pixels past the bar.
            Size distance = GetDistanceFromBar(e.X, e.Y);

            // An empty temporary window is not a target for its own page. The page moves on to
            // another control or a new window, and the empty window then closes.
            if (currentControlHasTabs && distance.Width < 1 && distance.Height < 30)
            {
                // After a snap-back the drag is over, but the session keeps blinking until the
                // release reaches OnMouseUp and calls EndDraggingSession.
                DragInsert(GetDragTabIndex(e.X, e.Y), (SharpTabPage)_draggedForm.Tag);

                // Destroy and remove
                DestroyDraggedForm();

                // Can no longer do dragging stuff.
                SetDraggingFlag(false);

                return;
            }

            // Each other member tests the screen point against its own bar, using a wider 10-pixel
            // sideways margin.
            for (int i = 0; i < _tabControls.Count; i++)
            {
                if (_tabControls[i] != this)
                {
                    // The point is converted to screen coordinates here, because each control's
                    // GetOverlappingDragTabIndex works in its own client space.
                    int possibleDrag = _tabControls[i].GetOverlappingDragTabIndex(PointToScreen(e.Location));
                    if (possibleDrag != -1)
                    {
                        // The page goes into the target with its grab index set, so when the
                        // target gets the synthesized press it keeps reordering the same page.
                        _tabControls[i].DragInsert(possibleDrag, (SharpTabPage)_draggedForm.Tag);

                        // Can no longer do dragging stuff.
                        SetDraggingFlag(false);

                        // Since this is the case, we have to set controler access to the new controller.
                        _tabControls[i].TakeGroupDragControl();

                        // Wipe out the drag form
                        DestroyDraggedForm();

                        // Focus the new tabControl to allow us delete it by pressing the middle button
                        // Eg. The user is dragging a tab into a control and then wants to remove it right afterwards.
                        _tabControls[i].Focus();

                        // Fix for mouse cursor repositioning after swapping controls
                        Point p = PointToScreen(e.Location);
                        // The held left button is released here and pressed again at the centre of
                        // the inserted tab, after the cursor has moved there. The new press lands
                        // in the target control, which takes the mouse and carries the drag on.
                        mouse_event((int)MouseEventFlags.LEFTUP, p.X, p.Y, 0, 0);
                        // GetTabCenter is in client coordinates of the target control.
                        Point c = _tabControls[i].PointToScreen(_tabControls[i].GetTabCenter(_tabControls[i]._tabs[possibleDrag]));
                        // GetTabCenter is in the target's client coordinates, so it is converted
                        // to screen coordinates through the target before the cursor is moved.
                        Cursor.Position = c;
                        mouse_event((int)MouseEventFlags.LEFTDOWN, c.X, c.Y, 0, 0);

                        // If handing off the page emptied a temporary source window, that window
                        // closes here.
                        CleanupParentForm();
                        return;
                    }
                }
            }

            // The floating form follows the pointer with the same 10-pixel offset used when it was
            // opened.
            Point screen = PointToScreen(e.Location);
            _draggedForm.Location = new Point(screen.X - 10, screen.Y - 10);
        }

        /// <summary>
        /// Inserts a dropped page and makes it both selected and grabbed. Insert runs OnInsert
        /// first, which clears the page state and may shift the selection. Active is then moved by
        /// hand, and SelectedIndexChanged is not raised.
        /// </summary>
        private void DragInsert(int index, SharpTabPage page)
        {
            _tabs.Insert(index, page);

            // Deactivate current tab
            if (_selectedIndex != -1)
                _tabs[_selectedIndex].State &= ~(SharpTabState.Active);

            // OnInsert cleared the page state, so Active is set again after the insert.
            _tabs[index].State |= SharpTabState.Active;
            _selectedIndex = index;
            // Setting the grab lets later moves reorder the page, or tear it off again, without a
            // new mouse down.
            _grabIndex = index;
        }

        /// <summary>
        /// Takes the screenshot from the form's only child, the picture box, before disposing the
        /// form, then frees the image after the form is gone.
        /// </summary>
        private void DestroyDraggedForm()
        {
            // The screenshot is let go once the picture box that shows it is gone with the form.
            Image screenShot = ((PictureBox)_draggedForm.Controls[0]).Image;
            _draggedForm.Hide();
            _draggedForm.Dispose();
            _draggedForm = null;
            screenShot.Dispose();
        }

        /// <summary>
        /// Returns -1 when the point is not near this control's bar. For example, 12 pixels off the
        /// side fails the 10-pixel margin.
        /// </summary>
        private int GetOverlappingDragTabIndex(Point screen)
        {
            Point p = PointToClient(screen);
            Size distance = GetDistanceFromBar(p.X, p.Y);
            if (distance.Width < 10 && distance.Height < 30)
            {
                return GetDragTabIndex(p.X, p.Y);
            }
            return -1;
        }

        /// <summary>
        /// Copies the selected page's on-screen pixels with a GDI BitBlt into a bitmap of the same
        /// size. A page with no area gets a blank 50x50 bitmap instead, which makes the floating
        /// form 25x25.
        /// </summary>
        private Image CreateScreenshot()
        {
            // BeginDragging calls this before removing the page, while the grabbed page is still
            // selected, so _selectedIndex points at it.
            SharpTabPage currentTabPage = _tabs[_selectedIndex];
            if (currentTabPage.ClientRectangle.Width > 0 && currentTabPage.ClientRectangle.Height > 0)
            {
                using (Graphics g = currentTabPage.CreateGraphics())
                {
                    Image screenShot = new Bitmap(currentTabPage.ClientRectangle.Width,
                        currentTabPage.ClientRectangle.Height, g);
                    using (Graphics g2 = Graphics.FromImage(screenShot))
                    {
                        IntPtr dc1 = g.GetHdc();
                        IntPtr dc2 = g2.GetHdc();
                        // Both device contexts are released after the copy. The page Graphics
                        // handle stays open until the using block ends.
                        BitBlt(dc2, 0, 0, currentTabPage.ClientRectangle.Width,
                            currentTabPage.ClientRectangle.Height, dc1, 0, 0, (int)CopyPixelOperation.SourceCopy);
                        g.ReleaseHdc(dc1);
                        g2.ReleaseHdc(dc2);
                    }
                    return screenShot;
                }
            }
            // Returned when the page's client area has zero width or height.
            return new Bitmap(50, 50);
        }

        /// <summary>
        /// Only temporary windows are closed, and only once they have no pages left. The control
        /// also leaves the group list, so later drags skip it.
        /// </summary>
        private void CleanupParentForm()
        {
            if (TabPages.Count == 0 && _tempForm)
            {
                // This assumes the control sits directly on its form, as FinishDragging places it.
                Form parent = Parent as Form;
                parent.Close();
                parent.Dispose();

                _tabControls.Remove(this);
            }
        }

        /// <summary>
        /// Only one control in the group may hold drag ownership. It is cleared on all members
        /// before being set here.
        /// </summary>
        private void TakeGroupDragControl()
        {
            foreach (SharpTabControl control in _tabControls)
                control._dragGrpControl = false;

            _dragGrpControl = true;
        }


        /// <summary>
        /// Sets _draggingNow on every member. Turning it on also starts the blinking session on
        /// members not yet in one. Turning it off leaves sessions running until EndDraggingSession.
        /// </summary>
        private void SetDraggingFlag(bool dragging)
        {
            foreach (SharpTabControl control in _tabControls)
            {
                control._draggingNow = dragging;

                if (!control._draggingSession)
                    if (dragging)
                        control.SetDraggingSession(true);
            }
        }

        /// <summary>
        /// Ends the session on every member, but only when this control is in one.
        /// SetDraggingSession(false) also clears each member's ownership flag.
        /// </summary>
        private void EndDraggingSession()
        {
            if (_draggingSession)
            {
                Console.WriteLine(_tabControls.Count);
                foreach (SharpTabControl control in _tabControls)
                {
                    control.SetDraggingSession(false);
                }
            }
        }

        /// <summary>
        /// Raises TabDraggingChanged, starts or stops the blink timer and repaints, so the bar
        /// colour follows the session.
        /// </summary>
        private void SetDraggingSession(bool on)
        {
            _draggingSession = on;
            OnTabDraggingChanged(on);
            _tmrTabBarBlink.Enabled = on;
            Invalidate();

            // When the session ends, no control in the group should react to later moves as the
            // drag owner.
            if (on == false)
            {
                _dragGrpControl = false;
            }
        }

        /// <summary>
        /// The args carry true when the control has just become empty and false when it has just
        /// received its first page.
        /// </summary>
        protected virtual void OnEmptyChanged()
        {
            if (TabEmptyChanged != null)
                TabEmptyChanged(this, new SharpTabEmptyChangeArgs(_tabs.Count == 0));
        }

        /// <summary>
        /// The tear-off goes ahead unless a handler sets Cancelled. With no handler attached, it
        /// always goes ahead.
        /// </summary>
        protected virtual bool OnPreTabPageDragged(SharpTabPage tab)
        {
            if (PreTabPageDragged != null)
            {
                SharpTabPageDraggedArgs e = new SharpTabPageDraggedArgs(tab);
                PreTabPageDragged(this, e);
                return !e.Cancelled;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when a handler sets Handled. FinishDragging then leaves placing the
        /// new control to that handler.
        /// </summary>
        protected virtual bool OnNewTabFormCreated(SharpTabFormArgs e)
        {
            if (NewTabFormCreated != null)
            {
                NewTabFormCreated(this, e);
                return e.Handled;
            }
            return false;
        }

        /// <summary>
        /// Handlers also receive the group list, so they can tell which controls are taking part in
        /// the drag.
        /// </summary>
        protected virtual void OnTabDraggingChanged(bool dragging)
        {
            if (TabDraggingChanged != null)
                TabDraggingChanged(this, new SharpTabDraggingArgs(dragging, _tabControls));
        }

        /// <summary>
        /// Property setters call this directly to lay out all pages again when the bar height,
        /// position or visibility changes.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            foreach (SharpTabPage tab in TabPages)
                ResizeTabPage(tab);

            base.OnSizeChanged(e);
        }

        /// <summary>
        /// A hidden bar gives the page the whole control. Otherwise the page fills the control
        /// minus the bar and one separator row. For Height 300 and a 25-pixel bar the page is 274
        /// high, at y = 26 for Top and y = 0 for Bottom.
        /// </summary>
        private void ResizeTabPage(SharpTabPage tab)
        {
            if (_showTabBar == false)
            {
                tab.Location = new Point(0, 0);
                tab.Size = new Size(Width, Height);
                return;
            }

            if (_orientation == SharpTabOrientation.Top)
            {
                tab.Location = new Point(0, TabHeight + 1);
                tab.Size = new Size(this.Width, this.Height - TabHeight - 1);
            }
            else if (_orientation == SharpTabOrientation.Bottom)
            {
                tab.Location = new Point(0, 0);
                tab.Size = new Size(this.Width, this.Height - TabHeight - 1);
            }
        }

        /// <summary>
        /// Torn-off tabs get a control of this type. An override can return a subclass so new
        /// windows keep custom behaviour.
        /// </summary>
        protected virtual SharpTabControl CreateTabControl()
        {
            return new SharpTabControl();
        }

        /// <summary>
        /// Each tick flips the bar between its own colour and the drag colour used in OnPaint.
        /// </summary>
        private void TabBarBlink_Tick(object sender, EventArgs e)
        {
            _blinkState = !_blinkState;
            Invalidate();
        }

        /// <summary>
        /// Copies the tab geometry, colours, orientation, the rearrange setting and the
        /// NewTabFormCreated handlers. The shine and bar visibility settings, the menu settings and
        /// the other events are not copied.
        /// </summary>
        private void Clone(SharpTabControl control)
        {
            control._tabOverlap = _tabOverlap;
            control._tabWidth = _tabWidth;
            control._tabHeight = _tabHeight;
            control._tabBackground = _tabBackground;
            control._tabDeactivated = _tabDeactivated;
            control._tabsSwitchable = _tabsSwitchable;
            control._orientation = _orientation;
            control._tabHovered = _tabHovered;
            control._tabActivated = _tabActivated;
            control.NewTabFormCreated = NewTabFormCreated;
        }

      /// <summary>
      /// GDI block copy that CreateScreenshot uses to copy page pixels between device contexts.
      /// </summary>
      [DllImport("gdi32.dll")]
      private static extern int BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
                        IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

      /// <summary>
      /// user32 call that DragTab uses to send the synthesized left-button release and press.
      /// </summary>
      [DllImport("user32.dll")]
      private static extern void mouse_event(int dwFlags, int dx, int dy,
                        int dwData, int dwExtraInfo);
    }
}
