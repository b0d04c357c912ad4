/*
 * Tests the module's registrations and the view that Program.CreateView builds over sample.xml
 * inside a shown form. Console output is redirected per test, so each line TokenSource writes
 * becomes a request the tests can compare. Input is driven by invoking Control's protected
 * handlers through reflection on the view's inner UltraTree. Parallel runs are disabled because
 * Console.Out and Cursor.Position are process-wide. xUnit makes a fresh instance per test, and
 * Dispose restores the console and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalroVex.Euphyllia.TokenViews.Example;
using Infragistics.Win.UltraWinTree;
using Unity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroVex.Euphyllia.TokenViews.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void Initialize_RegistersTokenView_SoEachResolveGivesANewView()
        {
            var module = new Module<TokenType>();
            module.Initialize();

            // Resolving twice must give two distinct views, so the registration is not a shared
            // instance.
            using (var first = module.Container.Resolve<TokenView>())
            using (var second = module.Container.Resolve<TokenView>())
                Assert.NotSame(first, second);
        }

        [Fact]
        public void NullContainer_IsRefused()
        {
            Assert.Throws<ArgumentNullException>(() => new Module<TokenType>(null));
        }
    }

    /// <summary>
    /// The view as the example host joins it, over the example's sample file, in a shown form.
    /// </summary>
    public class TokenViewTests : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can put the real console back after the redirect.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private readonly Form _form = new Form();
        private TokenSource _source;
        private TokenView _view;

        /// <summary>
        /// From here on, every TokenSource request in the test lands in _output.
        /// </summary>
        public TokenViewTests() => Console.SetOut(_output);

        /// <summary>
        /// Relies on the UltraTree being the view's first child control.
        /// </summary>
        private UltraTree Tree => (UltraTree)_view.Controls[0];

        /// <summary>
        /// Splits the captured log into lines and drops empty ones. For example, "Select 11", a
        /// newline, "Select 11" and a newline give two entries.
        /// </summary>
        private string[] Requests => _output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        public void Dispose()
        {
            Console.SetOut(_console);
            _form.Dispose();
        }

        /// <summary>
        /// Columns are removed from both tables before the view is created, so the view only ever
        /// sees the reduced schema. DoEvents lets the shown form process its pending messages
        /// before the tree is inspected.
        /// </summary>
        private void Show(params string[] removedColumns)
        {
            _source = new TokenSource(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.xml"));
            foreach (var column in removedColumns)
            {
                _source.Tables["Master"].Columns.Remove(column);
                _source.Tables["Detail"].Columns.Remove(column);
            }
            _view = Program.CreateView(_source);
            _form.Controls.Add(_view);
            _form.Show();
            Application.DoEvents();
        }

        /// <summary>
        /// Flattens the tree depth-first, with each parent listed before its children.
        /// </summary>
        private static IEnumerable<TreeNode> All(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(node => new[] { node }.Concat(All(node.Nodes)));

        /// <summary>
        /// Yields null when no node carries the id, as with a hidden row.
        /// </summary>
        private UltraTreeNode Node(long id) =>
            All(Tree.Nodes).Cast<UltraTreeNode>().SingleOrDefault(node => (long)node.Cells["Id"].Value == id);

        /// <summary>
        /// Aims 5 px inside the node's left edge at mid-height. Bounds X=20, Y=40, Height=16 give
        /// (25, 48).
        /// </summary>
        private static Point Text(TreeNode node) => new Point(node.Bounds.X + 5, node.Bounds.Y + node.Bounds.Height / 2);

        /// <summary>
        /// MethodInfo.Invoke dispatches virtually, so the overrides in UltraTree or TokenView run,
        /// not just Control's base code.
        /// </summary>
        private static void Raise(Control control, string method, object e) =>
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new[] { e });

        /// <summary>
        /// A right click at the point: the press, then the window message that opens the tree's menu.
        /// </summary>
        private void RightClick(Point point)
        {
            Raise(Tree, "OnMouseDown", Mouse(MouseButtons.Right, point));
            var screen = Tree.PointToScreen(point);
            // The lParam packs screen Y into the high 16 bits and X into the low ones. A point at
            // (300, 200) gives 200*65536+300 = 13107500.
            Raise(Tree, "WndProc", Message.Create(Tree.Handle, 0x7B /* WM_CONTEXTMENU */, Tree.Handle, (IntPtr)((screen.Y << 16) | screen.X)));
        }

        private static MouseEventArgs Mouse(MouseButtons button, Point point) => new MouseEventArgs(button, 1, point.X, point.Y, 0);

        [Fact]
        public void Tree_ShowsTheRowsWithTheirTextImagesAndVisibility()
        {
            Show();

            Assert.Equal(new[] { "report.txt", "notes.txt" }, Tree.Nodes.Cast<TreeNode>().Select(node => node.Text));
            Assert.All(Tree.Nodes.Cast<TreeNode>(), node => Assert.True(node.IsExpanded));
            // Image indices follow the TokenType order: File 0, Section 1, Paragraph 2.
            Assert.Equal(new[] { 0, 1, 2 }, new[] { 1L, 10L, 11L }.Select(id => Node(id).ImageIndex));
            Assert.Equal("First paragraph", Node(11).Text);
            Assert.Equal(1, Node(10).Level);
            // Row 21 exists and shows as "Draft" once IsVisible is gone, so here its own IsVisible
            // value hides it.
            Assert.Null(Node(21));
            Assert.Equal("Remove File", Tree.ContextMenuStrip.Items[0].Text);
        }

        [Fact]
        public void ColumnSets_ShowOnlyTheDescribedTextAndTheRelations()
        {
            Show();
            var columnSets = new List<UltraTreeColumnSet>();
            Tree.ColumnSetGenerated += (sender, e) => columnSets.Add(e.ColumnSet);
            // Reassigning DataSource regenerates the column sets, so the handler added above sees
            // every one of them.
            Tree.DataSource = _source;

            var master = columnSets.Single(set => set.Key == "Master").Columns;
            Assert.Equal(new[] { "Text", "DetailToMaster" }, master.Where(column => column.Visible).Select(column => column.Key));
            Assert.Equal("Description", master.Single(column => column.Key == "Text").Text);
            Assert.All(columnSets.Single(set => set.Key == "DetailToDetail").Columns, column => Assert.Equal(column.Key, column.MapToColumn));
        }

        [Fact]
        public void Tree_ShowsEveryRow_WhenIsVisibleIsAbsent()
        {
            Show("IsVisible");

            Assert.Equal("Draft", Node(21).Text);
        }

        [Fact]
        public void DoubleClick_SelectsTheNodeUnderTextOrIcon_Only()
        {
            Show();
            var node = Node(11);
            Tree.SelectedNode = node;

            // The node is already selected, which proves selection alone does not trigger Select.
            // A right-button double click or a click on empty space must send nothing.
            Raise(Tree, "OnDoubleClick", Mouse(MouseButtons.Right, Text(node)));
            Raise(Tree, "OnDoubleClick", Mouse(MouseButtons.Left, new Point(Tree.Width - 5, Tree.Height - 5)));
            Assert.Empty(Requests);

            Raise(Tree, "OnDoubleClick", Mouse(MouseButtons.Left, Text(node)));
            // Eight pixels left of the node falls on its icon, which counts like the text.
            Raise(Tree, "OnDoubleClick", Mouse(MouseButtons.Left, new Point(node.Bounds.X - 8, Text(node).Y)));
            // Plain event args carry no point: the pointer's position counts.
            Cursor.Position = Tree.PointToScreen(Text(node));
            Raise(Tree, "OnDoubleClick", EventArgs.Empty);
            Assert.Equal(new[] { "Select 11", "Select 11", "Select 11" }, Requests);
        }

        [Fact]
        public void RemoveItem_RemovesTheRightClickedFile()
        {
            Show();
            // Row 1 is in Master, so RequestContextMenu returns true and the menu opens.
            RightClick(Text(Node(1)));
            Assert.True(Tree.ContextMenuStrip.Visible);
            Tree.ContextMenuStrip.Items[0].PerformClick();

            Assert.Equal(new[] { "RequestContextMenu 1", "RequestRemove 1" }, Requests);
            // Deleting file 1 also cascades to its section 10.
            Assert.Null(Node(1));
            Assert.Null(Node(10));
            Assert.Equal("notes.txt", Tree.Nodes.Cast<TreeNode>().Single().Text);
        }

        [Fact]
        public void ContextMenu_StaysShut_WhenTheSourceRefuses()
        {
            Show();
            // Row 10 is only a Detail row, so the Master lookup fails and the source refuses the
            // menu.
            RightClick(Text(Node(10)));

            Assert.Equal(new[] { "RequestContextMenu 10" }, Requests);
            Assert.False(Tree.ContextMenuStrip.Visible);
        }

        [Fact]
        public void DragEvents_AreForwardedWithTheirType()
        {
            Show();
            var effects = new[] { "OnDragEnter", "OnDragOver", "OnDragDrop" }.Select(method =>
            {
                // TokenSource reads the id back with GetData(typeof(long)), which yields 20.
                var e = new DragEventArgs(new DataObject(20L), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
                Raise(_view, method, e);
                return e.Effect;
            }).ToArray();

            Assert.Equal(new[] { "RequestRaiseEvent DragEnter 20", "RequestRaiseEvent DragOver 20", "RequestRaiseEvent DragDrop 20" }, Requests);
            // TokenSource grants Copy only before the drop, so DragDrop keeps the initial None.
            Assert.Equal(new[] { DragDropEffects.Copy, DragDropEffects.Copy, DragDropEffects.None }, effects);
        }

        [Fact]
        public void ClosingTheWindow_DisposesTheView_AndASecondDisposeIsHarmless()
        {
            Show();

            // Closing the form disposes its child controls, including the view.
            _form.Close();
            Assert.True(_view.IsDisposed);
            _view.Dispose();
        }
    }
}
