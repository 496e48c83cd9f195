/*
 * Tab pages are Panel-based pages kept in a SharpTabControl, with the event argument types and the
 * Visual Studio designer support for that control. Each page knows its owner only through
 * SetOwner; with no owner its Index is -1 and its owner-directed calls do nothing. The owner
 * drives visibility by setting a page's State, and a page shows only while the Active flag is set.
 * At design time, SharpTabControlDesigner adds a single adorner glyph over the tab bar. The
 * glyph's TabBarBehavior turns adorner-window mouse positions into control coordinates and
 * forwards them to the control's Trigger methods, so tabs can be clicked on the design surface.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Design;
using System.ComponentModel; 
using System.ComponentModel.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms.Design.Behavior;

namespace BafflerStandalone3
{
    /// <summary>
    /// Pages are created through the owning control, for example by the designer's Add Tab verb,
    /// not dragged from the toolbox.
    /// </summary>
    [ToolboxItem(false)]
    public class SharpTabPage : Panel
    {
        #region Events
        public event EventHandler TabClosed;
        #endregion

        #region Private Fields
        /// <summary>
        /// Stays null until SetOwner is called, and every owner-dependent member checks for null
        /// first.
        /// </summary>
        private SharpTabControl _owner;
        /// <summary>
        /// Only the State setter should change this, because that setter also keeps Visible in step
        /// with the Active flag.
        /// </summary>
        private SharpTabState _state;
        private Image _image;
        /// <summary>
        /// Starts empty so the initial value matches the DefaultValue of TabText.
        /// </summary>
        private string _tabText = String.Empty;
        private bool _closeable = true;
        #endregion

        #region Constructors
        public SharpTabPage()
        {
            _state = SharpTabState.None;
        }      

        public SharpTabPage(string name)
        {
            _state = SharpTabState.None;
            _tabText = name;
        }        
        #endregion

        #region Public Properties
        /// <summary>
        /// Setting the image repaints the owning control, not the page itself.
        /// </summary>
        [DefaultValue((Image)null)]
        public Image Image
        {
            get { return _image; }
            set
            {
                _image = value;
                InvalidateTabControl();
            }
        }

        [DefaultValue("")]
        public string TabText
        {
            get { return _tabText; }
            set
            {
                _tabText = value;
                InvalidateTabControl();
            }
        }

        /// <summary>
        /// Only Close checks this flag, so Remove still detaches a page that is not closeable.
        /// Changing the flag does not repaint anything.
        /// </summary>
        [DefaultValue(true)]
        public bool Closeable
        {
            get { return _closeable; }
            set { _closeable = value; }
        }

        /// <summary>
        /// Returns the page's position in the owner's TabPages, or -1 when there is no owner.
        /// </summary>
        public int Index
        {
            get
            {
                return _owner == null ? -1 : _owner.TabPages.IndexOf(this);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Detaches the page from its owner's collection without disposing it, so the page can
        /// still be reused.
        /// </summary>
        public void Remove()
        {
            if (_owner != null)
            {
                _owner.TabPages.Remove(this);
            }
        }

        /// <summary>
        /// Selects this page by passing its Index to the owner's SelectedIndex. Without an owner
        /// nothing happens.
        /// </summary>
        public void SelectTabPage()
        {
            if (_owner != null)
            {
                _owner.SelectedIndex = this.Index;
            }
        }

        /// <summary>
        /// A page that is not closeable is left untouched and raises no event.
        /// </summary>
        public void Close()
        {
            if (Closeable)
            {
                // The page is removed from its owner and disposed first, so handlers of TabClosed
                // see a page whose Index is already -1.
                Remove();
                Dispose();
                // The sender handlers receive is the already-disposed page.
                if (TabClosed!=null) TabClosed(this,new EventArgs());
            }
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Only stores the reference; the page is not added to the owner's TabPages here.
        /// </summary>
        internal void SetOwner(SharpTabControl c)
        {
            _owner = c;
        }

        /// <summary>
        /// Visible follows the Active bit alone. For example, Active|Hovered (3 &amp; 1 = 1) shows
        /// the page, while Hovered alone (2 &amp; 1 = 0) hides it.
        /// </summary>
        internal SharpTabState State
        {
            get { return _state; }
            set
            {
                _state = value;
                Visible = (_state & SharpTabState.Active) == SharpTabState.Active;
            }
        }
        #endregion

        #region Private Methods
        private void InvalidateTabControl()
        {
            if (_owner != null)
            {
                _owner.Invalidate();
            }
        }
        #endregion
    }

    /// <summary>
    /// Flags, so that Active and Hovered can be set at the same time.
    /// </summary>
    [Flags]
    public enum SharpTabState
    {
        None = 0,
        Active = 1,
        Hovered = 2
    }

    public enum SharpTabOrientation
    {
        Top,
        Bottom
    }

    public class SharpTabEmptyChangeArgs : EventArgs
    {
        private bool _isEmpty;
        public SharpTabEmptyChangeArgs(bool isEmpty) {
            _isEmpty = isEmpty;
        }

        public bool IsEmpty {
            get { return _isEmpty; }
        }
    }

    public class SharpTabDraggingArgs : EventArgs
    {
        private bool _isDragging;
        private List<SharpTabControl> _tabGroup;
        public SharpTabDraggingArgs(bool isDragging, List<SharpTabControl> tabGroup)
        {
            _isDragging = isDragging;
            _tabGroup = tabGroup;
        }

        public bool IsDragging
        {
            get { return _isDragging; }
        }

        public List<SharpTabControl> TabGroup
        {
            get { return _tabGroup; }
        }
    }

    /// <summary>
    /// Cancelled is the only writable member, so a handler can set it and the raiser can read it
    /// back.
    /// </summary>
    public class SharpTabPageDraggedArgs : EventArgs
    {
        private SharpTabPage _tabPage;
        private bool _cancelled;
        internal SharpTabPageDraggedArgs(SharpTabPage tabPage)
        {
            _tabPage = tabPage;
        }

        internal SharpTabPage TabPage
        {
            get { return _tabPage; }
        }

        internal bool Cancelled
        {
            get { return _cancelled; }
            set { _cancelled = value; }
        }
    }

    public class SharpTabPageMiddleClickArgs : EventArgs
    {
        private SharpTabPage _tabPage;
        internal SharpTabPageMiddleClickArgs(SharpTabPage tabPage)
        {
            _tabPage = tabPage;
        }

        internal SharpTabPage TabPage
        {
            get { return _tabPage; }
        }
    }

    /// <summary>
    /// Handled and CloseOnEmpty are the only members a handler can change. The control, page, form,
    /// location and size are fixed when the object is built.
    /// </summary>
    public class SharpTabFormArgs : EventArgs {
        private SharpTabControl _tabControl;
        private SharpTabPage _tabPage;
        private Form _form;
        private bool _handled;
        private bool _closeOnEmpty;
        private Point _location;
        private Size _size;
        internal SharpTabFormArgs(SharpTabControl tabControl, SharpTabPage tabPage, Form form, Point location, Size size) {
            _tabControl = tabControl;
            _tabPage = tabPage;
            _form = form;
            _location = location;
            _size = size;
        }

        internal SharpTabControl TabControl {
            get { return _tabControl; }
        }

        internal SharpTabPage TabPage {
            get { return _tabPage; }
        }

        internal Form Form {
            get { return _form; }
        }

        internal bool Handled {
            get { return _handled; }
            set { _handled = value; }
        }

        internal bool CloseOnEmpty {
            get { return _closeOnEmpty; }
            set { _closeOnEmpty = value; }
        }

        internal Point Location {
            get { return _location; }
        }
        internal Size Size {
            get { return _size; }
        }
    }  
    
    /// <summary>
    /// Adds the Add Tab and Remove Tab verbs and a tab-bar glyph, so tabs stay clickable inside the
    /// designer.
    /// </summary>
    public sealed class SharpTabControlDesigner : ParentControlDesigner {

        private DesignerVerbCollection _verbs;
        private Adorner _adorner;

        /// <summary>
        /// Accepts only a SharpTabPage that is not already in the control's TabPages, so any other
        /// dropped control cannot be parented. It assumes the designed control is a
        /// SharpTabControl.
        /// </summary>
        public override bool CanParent(Control control)
        {
            SharpTabPage tabPage = control as SharpTabPage;

            SharpTabControl myControl = this.Control as SharpTabControl;
            return (tabPage != null && !myControl.TabPages.Contains(tabPage));
        }

        /// <summary>
        /// The verb collection is built once and cached for later calls.
        /// </summary>
        public override DesignerVerbCollection Verbs
        {
            get
            {
                if (_verbs == null)
                {
                    _verbs = new DesignerVerbCollection();
                    _verbs.Add(new DesignerVerb("Add Tab", new EventHandler(TabAdded)));
                    _verbs.Add(new DesignerVerb("Remove Tab", new EventHandler(TabRemoved)));
                }

                return _verbs;
            }
        }

        /// <summary>
        /// The page is created through the designer host so it is sited and gets a generated name,
        /// which then becomes its TabText. Without a host nothing is added.
        /// </summary>
        private void TabAdded(object sender, EventArgs e)
        {
            SharpTabControl myControl = this.Component as SharpTabControl;
            IDesignerHost host = GetService(typeof(IDesignerHost)) as IDesignerHost;
            if (host != null)
            {
                SharpTabPage tabPage = host.CreateComponent(typeof(SharpTabPage)) as SharpTabPage;
                tabPage.TabText = tabPage.Name;
                myControl.TabPages.Add(tabPage);
            }
        }

        /// <summary>
        /// Removes the currently selected page. It is taken out of the collection and the control
        /// is repainted before the component is destroyed. RaiseComponentChanged then reports the
        /// change to the designer.
        /// </summary>
        private void TabRemoved(object sender, EventArgs e)
        {
            SharpTabControl myControl = this.Component as SharpTabControl;
            if (myControl != null && myControl.TabPages.Count > 0)
            {
                SharpTabPage tabPage = myControl.TabPages[myControl.SelectedIndex];
                IDesignerHost host = GetService(typeof(IDesignerHost)) as IDesignerHost;
                if (host != null)
                {
                    myControl.TabPages.Remove(tabPage);
                    myControl.Invalidate();
                    host.DestroyComponent(tabPage);
                    RaiseComponentChanged(null, null, null);
                }
            }
        }

        /// <summary>
        /// The base call comes first because BehaviorService and Control are used right after it.
        /// One adorner carrying one glyph covers the whole tab bar.
        /// </summary>
        public override void Initialize(IComponent component)
        {
            base.Initialize(component);
            _adorner = new Adorner();
            _adorner.Glyphs.Add(new TabBarGlyph(this, BehaviorService, Control));

            // Add the adorner to the adorners collection
            BehaviorService.Adorners.Add(_adorner);
        }

        /// <summary>
        /// Replaces the current designer selection with the tab control alone, then repaints it.
        /// </summary>
        public void SetAsSelected()
        {
            ISelectionService selectionService = (ISelectionService) GetService(typeof(ISelectionService));
            if (selectionService != null)
            {
                selectionService.GetSelectedComponents();

                selectionService.SetSelectedComponents(new object[] { Component });
                Control.Invalidate();
            }
        }

        /// <summary>
        /// The adorner is removed only when disposing and BehaviorService is still available; the
        /// base designer then releases its own hooks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _adorner != null)
            {
                if (BehaviorService != null)
                {
                    BehaviorService.Adorners.Remove(_adorner);
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// An invisible hit area over the tab strip whose behavior receives the mouse input there.
    /// </summary>
    internal sealed class TabBarGlyph : Glyph
    {
        private SharpTabControl _control;
        private BehaviorService _service;

        public TabBarGlyph(SharpTabControlDesigner designer, BehaviorService behaviorService, Control control)
            : base(new TabBarBehavior((SharpTabControl)control, behaviorService, designer))
        {
            _service = behaviorService;
            _control = (SharpTabControl)control;
        }

        /// <summary>
        /// A strip _tabHeight high along the top or bottom edge, in adorner-window coordinates. For
        /// example, a control at (10,20) sized 300x200 with a height of 24 gives (10,20,300,24) on
        /// top and (10,196,300,24) at the bottom.
        /// </summary>
        public override Rectangle Bounds
        {
            get
            {
                Point start = _service.ControlToAdornerWindow(_control);
                Size size = _control.Size;
                int height = _control._tabHeight;
                Rectangle rectGlyph;

                if (_control.TabOrientation == SharpTabOrientation.Top)
                    rectGlyph = new Rectangle(start.X, start.Y, size.Width, height);
                else
                    rectGlyph = new Rectangle(start.X, start.Y + size.Height - height, size.Width, height);

                return rectGlyph;
            }
        }

        /// <summary>
        /// Returning a cursor claims the point for TabBarBehavior, so clicks on the tab bar go to
        /// the control instead of to the designer's own selection handling. Returning null outside
        /// the strip leaves those points to the designer.
        /// </summary>
        public override Cursor GetHitTest(Point p)
        {
            if (Bounds.Contains(p))
            {
                return Cursors.Default;
            }

            return null;
        }

        /// <summary>
        /// Draws nothing; the glyph only captures mouse input.
        /// </summary>
        public override void Paint(PaintEventArgs pe)
        {
        }
    }

    /// <summary>
    /// Converts adorner-window points into control client coordinates and replays them on the
    /// control through its Trigger methods. Each handler returns true so the designer does not
    /// handle the event as well.
    /// </summary>
    internal sealed class TabBarBehavior : Behavior
    {
        private SharpTabControl _control;
        private BehaviorService _service;
        private SharpTabControlDesigner _designer;

        public TabBarBehavior(SharpTabControl control, BehaviorService service, SharpTabControlDesigner designer)
        {
            _service = service;
            _control = control;
            _designer = designer;
        }

        /// <summary>
        /// The control's origin is subtracted from the adorner point. For example, (50,30) with the
        /// control at (10,20) becomes (40,10). A move counts zero clicks.
        /// </summary>
        public override bool OnMouseMove(Glyph g, MouseButtons button, Point mouseLoc)
        {
            Point conPt = _service.ControlToAdornerWindow(_control);
            mouseLoc.X -= conPt.X;
            mouseLoc.Y -= conPt.Y;
            MouseEventArgs e = new MouseEventArgs(button, 0, mouseLoc.X, mouseLoc.Y, 0);
            _control.TriggerMouseMove(e);
            return true;
        }

        /// <summary>
        /// After the press is forwarded with a click count of one, the tab control becomes the
        /// selected component in the designer.
        /// </summary>
        public override bool OnMouseDown(Glyph g, MouseButtons button, Point mouseLoc)
        {
            Point conPt = _service.ControlToAdornerWindow(_control);
            mouseLoc.X -= conPt.X;
            mouseLoc.Y -= conPt.Y;
            MouseEventArgs e = new MouseEventArgs(button, 1, mouseLoc.X, mouseLoc.Y, 0);
            _control.TriggerMouseDown(e);
            _designer.SetAsSelected();
            return true;
        }
        /// <summary>
        /// Forwarded so the control can clear any hover state it shows.
        /// </summary>
        public override bool OnMouseLeave(Glyph g)
        {
            _control.TriggerMouseLeave(new EventArgs());
            return true;
        }

        public override bool OnMouseUp(Glyph g, MouseButtons button)
        {
            // No position comes with the release, so the cursor's is turned into control
            // coordinates, as move and down pass them.
            Point mouseLoc = _control.PointToClient(Cursor.Position);
            MouseEventArgs e = new MouseEventArgs(button, 1, mouseLoc.X, mouseLoc.Y, 0);
            _control.TriggerMouseUp(e);
            return true;
        }
    }
}
