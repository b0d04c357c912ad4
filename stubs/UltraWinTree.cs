// Stand-in for the commercial tree control suite Infragistics.Win / Infragistics.Win.UltraWinTree,
// which no registry here serves. It is this project's own small tree, built on
// System.Windows.Forms.TreeView, with only the members that TokenView uses: it binds to
// DataSource/DataMember, raises ColumnSetGenerated and InitializeDataNode, follows its list's
// changes and answers hit tests through UIElement.

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Infragistics.Win
{
    public enum DefaultableBoolean
    {
        Default,
        True
    }

    /// <summary>
    /// A part of the tree under the mouse; GetContext gives the node that it belongs to.
    /// </summary>
    public class UIElement
    {
        private readonly object _context;

        public UIElement(UIElement parent, object context)
        {
            Parent = parent;
            _context = context;
        }

        public UIElement Parent { get; }

        public List<UIElement> ChildElements { get; } = new List<UIElement>();

        public object GetContext(Type type) => type.IsInstanceOfType(_context) ? _context : null;

        /// <summary>
        /// The base element returns itself for any point in this stub. In Infragistics,
        /// ElementFromPoint descends to the deepest child element under the point. Here only the
        /// tree's own element overrides it and looks for a node.
        /// </summary>
        public virtual UIElement ElementFromPoint(Point point) => this;
    }

    public class ImageUIElement : UIElement
    {
        public ImageUIElement(UIElement parent, object context) : base(parent, context)
        {
        }
    }

    public class EditorWithTextDisplayTextUIElement : UIElement
    {
        public EditorWithTextDisplayTextUIElement(UIElement parent, object context) : base(parent, context)
        {
        }
    }
}

namespace Infragistics.Win.UltraWinTree
{
    public enum ShowExpansionIndicator { CheckOnExpand }

    public enum NodeDoubleClickAction { ToggleExpansion }

    public enum ViewStyle { OutlookExpress }

    public enum AutoFitColumns { ResizeAllColumns }

    public enum ScrollBounds { ScrollToFill }

    public delegate void InitializeDataNodeEventHandler(object sender, InitializeDataNodeEventArgs e);

    public delegate void ColumnSetGeneratedEventHandler(object sender, ColumnSetGeneratedEventArgs e);

    public class Override
    {
        public ShowExpansionIndicator ShowExpansionIndicator { get; set; }

        public NodeDoubleClickAction NodeDoubleClickAction { get; set; }
    }

    public class ColumnSettings
    {
        public bool AutoGenerateColumnSets { get; set; }

        public AutoFitColumns AutoFitColumns { get; set; }
    }

    public class UltraTreeNodeColumn
    {
        public string Key { get; set; }

        public bool Visible { get; set; } = true;

        public string Text { get; set; }

        public string MapToColumn { get; set; }

        public DefaultableBoolean CanShowExpansionIndicator { get; set; }
    }

    public class UltraTreeColumnSet
    {
        public string Key { get; set; }

        public List<UltraTreeNodeColumn> Columns { get; } = new List<UltraTreeNodeColumn>();
    }

    public class ColumnSetGeneratedEventArgs : EventArgs
    {
        public ColumnSetGeneratedEventArgs(UltraTreeColumnSet columnSet) => ColumnSet = columnSet;

        public UltraTreeColumnSet ColumnSet { get; }
    }

    public class InitializeDataNodeEventArgs : EventArgs
    {
        public InitializeDataNodeEventArgs(UltraTreeNode node) => Node = node;

        public UltraTreeNode Node { get; }
    }

    public class Appearance
    {
        /// <summary>
        /// The index of the cell's image in the tree's ImageList.
        /// </summary>
        public object Image { get; set; }
    }

    public class UltraTreeNodeCell
    {
        public string Key { get; set; }

        public object Value { get; set; }

        public Appearance Appearance { get; } = new Appearance();
    }

    public class UltraTreeNodeCells : List<UltraTreeNodeCell>
    {
        public UltraTreeNodeCell this[string key] => this[IndexOf(key)];

        public int IndexOf(string key) => FindIndex(cell => cell.Key == key);
    }

    public class UltraTreeNode : TreeNode
    {
        public UltraTreeNodeCells Cells { get; } = new UltraTreeNodeCells();

        /// <summary>
        /// Whether the node opens once its child nodes are in the tree.
        /// </summary>
        public bool Expanded { get; set; }

        /// <summary>
        /// A node that is not visible after InitializeDataNode is left out of the tree.
        /// </summary>
        public bool Visible { get; set; } = true;

        public bool Selected
        {
            get => IsSelected;
            set
            {
                // In this stub, setting Selected to false does nothing. In Infragistics it clears
                // the node's selection. Here only true has an effect, by making the node the
                // TreeView's SelectedNode.
                if (value)
                    TreeView.SelectedNode = this;
            }
        }
    }

    public class UltraTree : TreeView, ISupportInitialize
    {
        private readonly Dictionary<string, UltraTreeColumnSet> _columnSets = new Dictionary<string, UltraTreeColumnSet>();
        private object _dataSource;
        private string _dataMember;
        private IBindingList _boundList;
        private bool _initializing;

        public UltraTree() => UIElement = new TreeUIElement(this);

        public event InitializeDataNodeEventHandler InitializeDataNode;

        public event ColumnSetGeneratedEventHandler ColumnSetGenerated;

        public Override Override { get; set; } = new Override();

        public ColumnSettings ColumnSettings { get; } = new ColumnSettings();

        public bool SynchronizeCurrencyManager { get; set; }

        public ViewStyle ViewStyle { get; set; }

        public ScrollBounds ScrollBounds { get; set; }

        public UIElement UIElement { get; }

        public UltraTreeNode ActiveNode
        {
            get => SelectedNode as UltraTreeNode;
            set => SelectedNode = value;
        }

        public object DataSource
        {
            get => _dataSource;
            set
            {
                _dataSource = value;
                Bind();
            }
        }

        public string DataMember
        {
            get => _dataMember;
            set
            {
                _dataMember = value;
                Bind();
            }
        }

        public void BeginInit() => _initializing = true;

        public void EndInit()
        {
            _initializing = false;
            Bind();
        }

        /// <summary>
        /// A press makes the node under it active at once (Mono's TreeView selects it only on
        /// release), so that a drag started from a node carries that node.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (GetNodeAt(e.Location) is UltraTreeNode node)
                ActiveNode = node;
        }

        protected override void Dispose(bool disposing)
        {
            Unbind();
            base.Dispose(disposing);
        }

        private void Unbind()
        {
            if (_boundList != null)
                _boundList.ListChanged -= OnListChanged;
            _boundList = null;
        }

        private void OnListChanged(object sender, ListChangedEventArgs e) => Bind();

        /// <summary>
        /// Builds the nodes anew from the bound list and follows that list's changes.
        /// </summary>
        private void Bind()
        {
            Unbind();
            if (_initializing)
                return;
            BeginUpdate();
            Nodes.Clear();
            _columnSets.Clear();
            if (_dataSource != null)
            {
                var list = (IList)ListBindingHelper.GetList(_dataSource, _dataMember);
                _boundList = list as IBindingList;
                if (_boundList != null)
                    _boundList.ListChanged += OnListChanged;
                AddNodes(Nodes, list, _dataMember);
            }
            EndUpdate();
        }

        /// <summary>
        /// Adds a node for each item of the list; a property whose value is a list gives child nodes.
        /// </summary>
        private void AddNodes(TreeNodeCollection nodes, IList list, string key)
        {
            var properties = ListBindingHelper.GetListItemProperties(list).Cast<PropertyDescriptor>().ToList();
            if (!_columnSets.TryGetValue(key, out var columnSet))
            {
                columnSet = new UltraTreeColumnSet { Key = key };
                columnSet.Columns.AddRange(properties.Select(property => new UltraTreeNodeColumn { Key = property.Name }));
                _columnSets.Add(key, columnSet);
                if (ColumnSettings.AutoGenerateColumnSets)
                    ColumnSetGenerated?.Invoke(this, new ColumnSetGeneratedEventArgs(columnSet));
            }

            foreach (var item in list)
            {
                var node = new UltraTreeNode();
                nodes.Add(node);
                node.Cells.AddRange(properties.Select(property => new UltraTreeNodeCell { Key = property.Name, Value = property.GetValue(item) }));
                InitializeDataNode?.Invoke(this, new InitializeDataNodeEventArgs(node));
                if (!node.Visible)
                {
                    nodes.Remove(node);
                    continue;
                }

                node.Text = string.Join(" ", columnSet.Columns.Where(column => column.Visible)
                    .Select(column => node.Cells[column.Key].Value).Where(value => !(value is IList)));
                // Only an int index in a cell's Appearance.Image is used here, and the first one
                // found wins. Infragistics also accepts an Image object there, which this stub
                // ignores, leaving the node's index at -1.
                node.ImageIndex = node.SelectedImageIndex = node.Cells.Select(cell => cell.Appearance.Image).OfType<int>().DefaultIfEmpty(-1).First();
                foreach (var cell in node.Cells)
                {
                    if (cell.Value is IList children)
                        AddNodes(node.Nodes, children, cell.Key);
                }
                // In this stub, Expanded takes effect only here, while the node is built during
                // binding. In Infragistics, setting Expanded on a node opens or closes it at once.
                if (node.Expanded)
                    node.Expand();
            }
        }

        /// <summary>
        /// Hit-tests the tree: a node's text or image, each the child of one element for the node.
        /// </summary>
        private class TreeUIElement : UIElement
        {
            private readonly UltraTree _tree;

            public TreeUIElement(UltraTree tree) : base(null, tree) => _tree = tree;

            public override UIElement ElementFromPoint(Point point)
            {
                var hit = _tree.HitTest(point);
                if (!(hit.Node is UltraTreeNode node) ||
                    (hit.Location != TreeViewHitTestLocations.Label && hit.Location != TreeViewHitTestLocations.Image))
                    return this;
                var nodeElement = new UIElement(this, node);
                nodeElement.ChildElements.Add(new ImageUIElement(nodeElement, node));
                nodeElement.ChildElements.Add(new EditorWithTextDisplayTextUIElement(nodeElement, node));
                return nodeElement.ChildElements[hit.Location == TreeViewHitTestLocations.Label ? 1 : 0];
            }
        }
    }
}
