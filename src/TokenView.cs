/*
 * A tree control that shows data from a bound list source as an outline tree and passes the user's
 * actions back to that source. The constructor builds the controls, sets localized text and
 * configures the tree to bind the "Master" member and generate its column sets automatically. As
 * the tree builds each node, the node gets an image chosen from EnumType and may be hidden. When
 * columns are generated, all but the description and relationship columns are hidden.
 * Double-click, drag start, context menu and Remove are each turned into a call on Source, cast to
 * a request interface. MouseDown stores a point that both MouseMove (drag threshold) and the
 * context menu's Opening handler (hit-test) read, so it must run before them.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Infragistics.Win.UltraWinTree;
using CalroVex.Euphyllia.TokenViews.Properties;
using CalroVex.PublicInterfaces.Core.Interfaces;
using CalroVex.PublicInterfaces.Reports.Model.Enums;
using CalroVex.PublicInterfaces.Tokens.Interfaces;
using CalroVex.PublicInterfaces.Utils.Interfaces;

namespace CalroVex.Euphyllia.TokenViews
{
    public class TokenView : UserControl
    {
        /// <summary>
        /// Set at the end of Dispose so that later calls return at once.
        /// </summary>
        private bool _isDisposed;
        private IContainer components;
        protected ContextMenuStrip contextMenuStrip1;
        protected ToolStripMenuItem RemoveResultsFileItem;
        private UltraTree ultraTree1;

        /// <summary>
        /// The drag start point.
        /// </summary>
        private Point _lastMouseDownPoint = Point.Empty;

        public TokenView()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the designer's "Remove File" text is replaced by
            // the resource string.
            Globalize();

            ultraTree1.Override.ShowExpansionIndicator = ShowExpansionIndicator.CheckOnExpand;
            ultraTree1.ColumnSettings.AutoGenerateColumnSets = true;
            ultraTree1.SynchronizeCurrencyManager = false;
            ultraTree1.ViewStyle = ViewStyle.OutlookExpress;
            ultraTree1.ColumnSettings.AutoFitColumns = AutoFitColumns.ResizeAllColumns;
            // Binding uses the data source's member named "Master"; the column set keys
            // DetailToMaster and DetailToDetail are handled in ultraTree1_ColumnSetGenerated.
            ultraTree1.DataMember = "Master";
        }

        private void Globalize()
        {
            this.RemoveResultsFileItem.Text = Resources.RemoveFile;
        }

        /// <summary>
        /// The node images set by ultraTree1_InitializeDataNode are indexes into this list.
        /// </summary>
        public ImageList Images
        {
            protected get => ultraTree1.ImageList;
            set => ultraTree1.ImageList = value;
        }

        /// <summary>
        /// The getter returns null if the tree's data source is not an IListSource; handlers cast
        /// this value to ISelectable, IRequestContext or IRequestRaiseEvent.
        /// </summary>
        public IListSource Source
        {
            protected get => ultraTree1.DataSource as IListSource;
            set => ultraTree1.DataSource = value;
        }

        /// <summary>
        /// Must be set before nodes are built, because GetImageIndex parses each node's element
        /// type against it.
        /// </summary>
        public Type EnumType { get; set; }

        protected virtual void HandleDoubleClick(UltraTreeNode node)
        {
            // The unbox needs the Id cell to hold a boxed long exactly; an int value would throw
            // InvalidCastException.
            var id = (long)node.Cells["Id"].Value;
            (Source as ISelectable<long>).Select(id);
        }

        /// <summary>
        /// Returns the declaration position of the enum member whose value matches elementType, or
        /// -1 if none matches. The counter also counts the instance field value__, and the result
        /// subtracts one for it. Example with value__ listed first: for enum { A = 5, B = 9 } and
        /// element "B", itemIndex is 9, value__ is i=0, A is i=1, B matches at i=2 and 1 is
        /// returned. Enum.Parse throws on an unknown name, and the (int) cast needs an int
        /// underlying type.
        /// </summary>
        protected virtual int GetImageIndex(object elementType)
        {
            int i = 0;
            int itemIndex = Convert.ToInt32(Enum.Parse(EnumType, elementType.ToString()));
            foreach (FieldInfo fi in EnumType.GetFields())
            {
                if (fi.Name != "value__" && (int)fi.GetRawConstantValue() == itemIndex)
                {
                    return i - 1;
                }
                ++i;
            }
            return -1;
        }
        /// <summary>
        /// Initialize data node used for filtering the tree.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args.</param>
        private void ultraTree1_InitializeDataNode(object sender, InitializeDataNodeEventArgs e)
        {
            // Root nodes are always expanded, while deeper nodes keep their current state.
            e.Node.Expanded = e.Node.Level == 0 ||
                              e.Node.Expanded;
            try
            {
                e.Node.Cells["Text"].Appearance.Image = GetImageIndex(e.Node.Cells["ElementType"].Value);
                // The IsVisible column is optional; when it is missing, the node stays visible.
                int index = e.Node.Cells.IndexOf("IsVisible");
                e.Node.Visible = index < 0 || (bool)e.Node.Cells["IsVisible"].Value;
            }
            catch (Exception ex)
            {
                throw new NotImplementedException(ex.Message, ex);
            }
        }

        /// <summary>
        /// After column sets generated hide all the columns and setup visible ones.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args.</param>
        private void ultraTree1_ColumnSetGenerated(object sender, ColumnSetGeneratedEventArgs e)
        {
            // By default hide all columns except specific ones
            // otherwise Descendants columns will be visible
            foreach (UltraTreeNodeColumn col in e.ColumnSet.Columns)
            {                
                // Every column starts hidden; only Text and the two relationship columns are shown
                // again below.
                col.Visible = false;
                // For ColumnSets that represent relationship levels, map the column set
                // to the column that has the same key (cluster) in the master view
                if (e.ColumnSet.Key == "DetailToMaster" || e.ColumnSet.Key == "DetailToDetail")
                    col.MapToColumn = col.Key;

                if (col.Key == "Text")
                {
                    // Text is the only column that gets the localized header and the expansion
                    // indicator.
                    col.Text = Resources.Description;
                    col.CanShowExpansionIndicator = Infragistics.Win.DefaultableBoolean.True;
                    col.Visible = true;
                }
                else if (col.Key == "DetailToMaster" || col.Key == "DetailToDetail")
                {
                    col.Visible = true;
                }
            }
        }

        /// <summary>
        /// Forwards the double click request to selection processing.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args.</param>
        protected virtual void ultraTree1_DoubleClick(object sender, EventArgs e)
        {
            // Right-button double-clicks are ignored.
            var args = e as MouseEventArgs;
            if (args != null && args.Button == MouseButtons.Right)
                return;

            // Plain event args carry no point, so the pointer's position is hit-tested instead.
            var element = ultraTree1.UIElement.ElementFromPoint(args != null ? new Point(args.X, args.Y) : ultraTree1.PointToClient(MousePosition));
            // Only hits on a node's text or image count; the expansion indicator or empty space
            // return early.
            if (!(element is Infragistics.Win.EditorWithTextDisplayTextUIElement) &&
                !(element is Infragistics.Win.ImageUIElement))
            {
                return; // Not a node
            }
            // Acts on the active node rather than the element that was hit.
            if (sender is UltraTree tree &&
                tree.ActiveNode != null)
                HandleDoubleClick(tree.ActiveNode);
        }

        /// <summary>
        /// Remembers the mouse down so we can detect entry to drag operation.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args.</param>
        private void ultraTree1_MouseDown(object sender, MouseEventArgs e)
        {
            // (-1,-1) marks "no drag pending". Resetting first means a press off a node cancels
            // any earlier drag or menu target.
            _lastMouseDownPoint = new Point(-1, -1);
            if (e.Button == MouseButtons.Left)
            {
                var element = ultraTree1.UIElement.ElementFromPoint(new Point(e.X, e.Y));
                // A left press starts a drag only from the node's text, not from its image.
                if (!(element is Infragistics.Win.EditorWithTextDisplayTextUIElement))
                {
                    return; // Not a node
                }
                _lastMouseDownPoint = new Point(e.X, e.Y);
            }
            if (e.Button == MouseButtons.Right)
            {
                var element = ultraTree1.UIElement.ElementFromPoint(new Point(e.X, e.Y));
                // A right click on the image is sent to the parent's second child element, which
                // the next check requires to be the text element.
                if (element is Infragistics.Win.ImageUIElement)
                    element = element.Parent.ChildElements[1];

                if (!(element is Infragistics.Win.EditorWithTextDisplayTextUIElement))
                    return; // Not a node
                var node = element.GetContext(typeof(UltraTreeNode)) as UltraTreeNode;
                // Selecting and activating the node makes the context menu and
                // RemoveResultsFileItem_Click act on it.
                node.Selected = true;
                ultraTree1.ActiveNode = node;
                _lastMouseDownPoint = new Point(e.X, e.Y);
            }
        }

        /// <summary>
        /// Begins drag operation when mouse down and move conditions happens.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args.</param>
        private void ultraTree1_MouseMove(object sender, MouseEventArgs e)
        {
            // Set to the sentinel by MouseDown unless the press was on node text.
            if (_lastMouseDownPoint.X < 0 || _lastMouseDownPoint.Y < 0)
                return; // Not dragging node

            var id = FindId(sender);
            if (!id.HasValue)
                return;

            if (e.Button == MouseButtons.Left)
            {
                var mouseMovePoint = new Point(e.X, e.Y);
                // The drag box is DragSize centered on the press point. With DragSize 4x4 and a
                // press at (100,50), the box is (98,48,4,4). Contains accepts x 98 to 101, so a
                // move to (102,50) starts the drag.
                var dragRect = new Rectangle(_lastMouseDownPoint, SystemInformation.DragSize);
                dragRect.X -= SystemInformation.DragSize.Width / 2;
                dragRect.Y -= SystemInformation.DragSize.Height / 2;
                if (!dragRect.Contains(mouseMovePoint))
                {
                    // The dragged data is the active node's Id as a boxed long.
                    ultraTree1.DoDragDrop(id, DragDropEffects.Copy);
                }
            }
        }

        private long? FindId(object sender)
        {
            // Null when the event did not come from an UltraTree or no node is active.
            if (!(sender is UltraTree tree) || tree.ActiveNode == null)
                return null;
            return FindId(tree.ActiveNode);
        }

        private long? FindId(UltraTreeNode node)
        {
            if (node == null)
                return null;
            return (long)node.Cells["Id"].Value;
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // Cancelled by default, so every early return leaves the menu closed; it opens only if
            // the source agrees.
            e.Cancel = true;

            if (!(sender is ContextMenuStrip menu))
                return;

            if (!(menu.SourceControl is UltraTree))
                return;

            // Hit-tests the point stored by the right-click MouseDown. The sentinel (-1,-1) from a
            // press off a node fails the element check.
            var element = ultraTree1.UIElement.ElementFromPoint(_lastMouseDownPoint);
            if (!(element is Infragistics.Win.EditorWithTextDisplayTextUIElement))
                return; // Not a node

            if (!(element.GetContext(typeof(UltraTreeNode)) is UltraTreeNode node))
                return;

            var id = FindId(node);
            if (!id.HasValue)
                return;

            // The source decides from the node's Id whether the menu may open.
            e.Cancel = !(Source as IRequestContext<long>).RequestContextMenu(id.Value);
        }

        private void RemoveResultsFileItem_Click(object sender, System.EventArgs e)
        {
            // Uses the active node, which a right-click MouseDown makes the node under the menu.
            if (ultraTree1.ActiveNode == null)
                return;
            var id = FindId(ultraTree1.ActiveNode);
            if (!id.HasValue)
                return;
            (Source as IRequestContext<long>).RequestRemove(id.Value);
        }

        /// <summary>
        /// Forwards drag enter to processing.
        /// </summary>
        /// <param name="drgevent">Event args.</param>
        protected override void OnDragEnter(DragEventArgs drgevent)
        {
           (Source as IRequestRaiseEvent<DragEventTypes, object>).RequestRaiseEvent(DragEventTypes.DragEnter, drgevent);
            // The source sees the args before the base call raises the control's own DragEnter
            // event.
            base.OnDragEnter(drgevent);
        }

        /// <summary>
        /// Forwards drag over event to processing.
        /// </summary>
        /// <param name="drgevent">Event args.</param>
        protected override void OnDragOver(DragEventArgs drgevent)
        {
            (Source as IRequestRaiseEvent<DragEventTypes, object>).RequestRaiseEvent(DragEventTypes.DragOver, drgevent);
            base.OnDragOver(drgevent);
        }

        /// <summary>
        /// Forwards drag drop event to processing.
        /// </summary>
        /// <param name="drgevent">Event args.</param>
        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            (Source as IRequestRaiseEvent<DragEventTypes, object>).RequestRaiseEvent(DragEventTypes.DragDrop, drgevent);
            base.OnDragDrop(drgevent);
        }

        /// <summary>
        /// Adds dispose logic to detached the processing objects.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first one completes.
            if(_isDisposed)
                return;

            if (disposing)
            {
                this.components?.Dispose();
            }

            base.Dispose(disposing);

            // Handlers are detached after base disposal, so the tree and menu keep no delegates
            // that reference this control.
            this.ultraTree1.InitializeDataNode -= this.ultraTree1_InitializeDataNode;
            this.ultraTree1.ColumnSetGenerated -= this.ultraTree1_ColumnSetGenerated;
            this.ultraTree1.DoubleClick -= this.ultraTree1_DoubleClick;
            this.ultraTree1.MouseDown -= this.ultraTree1_MouseDown;
            this.ultraTree1.MouseMove -= this.ultraTree1_MouseMove;
            this.contextMenuStrip1.Opening -= this.contextMenuStrip1_Opening;
            this.RemoveResultsFileItem.Click -= this.RemoveResultsFileItem_Click;
            this.ultraTree1.Dispose();
            this.ultraTree1 = null;
            _isDisposed = true;
        }

        /// <summary>
        /// Builds the tree and the one-item context menu, and wires every handler that Dispose
        /// detaches.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            Infragistics.Win.UltraWinTree.Override treeOverride1 = new Infragistics.Win.UltraWinTree.Override();
            this.ultraTree1 = new Infragistics.Win.UltraWinTree.UltraTree();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.RemoveResultsFileItem = new System.Windows.Forms.ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.ultraTree1)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // ultraTree1
            // 
            this.ultraTree1.ContextMenuStrip = this.contextMenuStrip1;
            this.ultraTree1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ultraTree1.Location = new System.Drawing.Point(0, 0);
            this.ultraTree1.Name = "ultraTree1";
            treeOverride1.NodeDoubleClickAction = Infragistics.Win.UltraWinTree.NodeDoubleClickAction.ToggleExpansion;
            this.ultraTree1.Override = treeOverride1;
            this.ultraTree1.ScrollBounds = Infragistics.Win.UltraWinTree.ScrollBounds.ScrollToFill;
            this.ultraTree1.Size = new System.Drawing.Size(50, 100);
            this.ultraTree1.TabIndex = 0;
            this.ultraTree1.InitializeDataNode += new Infragistics.Win.UltraWinTree.InitializeDataNodeEventHandler(this.ultraTree1_InitializeDataNode);
            this.ultraTree1.ColumnSetGenerated += new Infragistics.Win.UltraWinTree.ColumnSetGeneratedEventHandler(this.ultraTree1_ColumnSetGenerated);
            this.ultraTree1.DoubleClick += new System.EventHandler(this.ultraTree1_DoubleClick);
            this.ultraTree1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ultraTree1_MouseDown);
            this.ultraTree1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ultraTree1_MouseMove);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.RemoveResultsFileItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(139, 26);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // RemoveResultsFileItem
            // 
            this.RemoveResultsFileItem.Name = "RemoveResultsFileItem";
            this.RemoveResultsFileItem.Size = new System.Drawing.Size(138, 22);
            this.RemoveResultsFileItem.Text = "Remove File";
            this.RemoveResultsFileItem.Click += new System.EventHandler(this.RemoveResultsFileItem_Click);
            // 
            // TokenView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ultraTree1);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "TokenView";
            this.Size = new System.Drawing.Size(50, 100);
            ((System.ComponentModel.ISupportInitialize)(this.ultraTree1)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
