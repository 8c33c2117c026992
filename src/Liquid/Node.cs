/*
 * Draws one tree row (expander, optional checkbox, icon, title) and places its child nodes under
 * it on the ElementRoot panel, one indent to the right. A change to Nodes runs SyncChildren, which
 * aligns the children with this node and the panel, then CalculateSize; a size change makes the
 * parent recalculate, so sizes settle from the changed node up to the root. Expanding a node
 * flagged as having children but holding none raises PopulateChildren to load them, and the node's
 * other events are passed up the parent chain. Until the template is applied, UpdateVisuals and
 * the panel sync do nothing.
 */
#region

using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

#endregion

namespace Liquid {
    public class Node : LiquidControl {
        #region Constructors

        /// <summary>
        /// Before the template is applied ElementText is null, so CalculateSize sets the width to
        /// just the columns and padding, 16 + 16 + 2 = 34, and the height to one row of 16.
        /// </summary>
        public Node(string id, string title, bool hasChildren) {
            _id = id;
            _title = title;
            _hasChildren = hasChildren;
            _nodes = new ObservableCollection<Node>();
            _nodes.CollectionChanged += Nodes_CollectionChanged;

            IsTabStop = false;
            CalculateSize();
        }

        #endregion

        #region TemplateParts

        /// <summary>
        /// OnApplyTemplate looks these names up and casts each part, so the template must provide
        /// every one with the matching type.
        /// </summary>
        internal const string ElementExpanderName = "ElementExpander";
        internal const string ElementExpanderPlusName = "ElementExpanderPlus";
        internal const string ElementCheckboxName = "ElementCheckbox";
        internal const string ElementIconName = "ElementIcon";
        internal const string ElementSelectionName = "ElementSelection";
        internal const string ElementTextName = "ElementText";

        internal Canvas ElementExpander { get; set; }
        internal Rectangle ElementExpanderPlus { get; set; }
        internal System.Windows.Controls.CheckBox ElementCheckbox { get; set; }
        internal Rectangle ElementIcon { get; set; }
        internal Rectangle ElementSelection { get; set; }
        internal TextBlock ElementText { get; set; }

        #endregion

        #region Properties

        private ObservableCollection<Node> _nodes;
        private Node _parentNode;
        private string _id;
        private string _title;
        private bool _hasChildren;
        private bool _expanded;
        private bool _selected;
        private bool _isChecked;
        private bool _enableCheckbox;
        /// <summary>
        /// Row height; the setter and SyncChildren push it down to every descendant.
        /// </summary>
        private double _overallHeight = 16;
        /// <summary>
        /// Width of each row column (expander, checkbox, icon) and the offset of children from this
        /// node's left edge.
        /// </summary>
        private double _indent = 16;

        public ObservableCollection<Node> Nodes {
            get { return _nodes; }
        }

        public Node ParentNode {
            get { return _parentNode; }
            set { _parentNode = value; }
        }

        public string ID {
            get { return _id; }
        }

        /// <summary>
        /// UpdateVisuals runs first because it re-measures the text whose desired width
        /// CalculateSize then reads.
        /// </summary>
        public string Title {
            get { return _title; }
            set {
                _title = value;
                UpdateVisuals();
                CalculateSize();
            }
        }

        public bool HasChildren {
            get { return _hasChildren; }
        }

        /// <summary>
        /// Changed only through Expand and Collapse, which also set the children's visibility.
        /// </summary>
        public bool Expanded {
            get { return _expanded; }
        }

        public bool Selected {
            get { return _selected; }
            set {
                _selected = value;
                UpdateVisuals();
            }
        }

        public bool IsChecked {
            get { return _isChecked; }
            set {
                _isChecked = value;
                UpdateVisuals();
            }
        }

        public bool EnableCheckbox {
            get { return _enableCheckbox; }
            set {
                // The equality check skips unchanged values; a change goes through the whole
                // subtree, and the width changes because the checkbox column shifts the icon and
                // text by one indent.
                if (_enableCheckbox != value) {
                    _enableCheckbox = value;
                    foreach (var node in _nodes) {
                        node.EnableCheckbox = value;
                    }
                    UpdateVisuals();
                    CalculateSize();
                }
            }
        }

        public double OverallHeight {
            get { return _overallHeight; }
            set {
                if (_overallHeight != value) {
                    _overallHeight = value;
                    foreach (var node in _nodes) {
                        node.OverallHeight = value;
                    }
                    UpdateVisuals();
                    CalculateSize();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Children added by a PopulateChildren handler each run SyncChildren while _expanded is
        /// still false, so they start collapsed; the loop below then shows them. If no handler adds
        /// any, the node is still marked expanded and shows no children.
        /// </summary>
        public void Expand() {
            if (_hasChildren && _nodes.Count == 0) {
                RaisePopulateChildren(this, new TreeEventArgs(_id));
            }
            _expanded = true;
            foreach (var node in _nodes) {
                node.Visibility = Visibility.Visible;
            }
            UpdateVisuals();
            CalculateSize();
        }

        /// <summary>
        /// Within this class only the expander click and CollapseAll call this.
        /// </summary>
        private void Collapse() {
            _expanded = false;
            foreach (var node in _nodes) {
                node.Visibility = Visibility.Collapsed;
            }
            UpdateVisuals();
            CalculateSize();
        }

        /// <summary>
        /// Expand runs first so lazily loaded children exist before the recursion, which may
        /// therefore raise PopulateChildren at every level of the subtree.
        /// </summary>
        public void ExpandAll() {
            Expand();
            foreach (var node in _nodes) {
                node.ExpandAll();
            }
        }

        /// <summary>
        /// Collapses bottom-up: descendants first, then this node.
        /// </summary>
        public void CollapseAll() {
            foreach (var node in _nodes) {
                node.CollapseAll();
            }
            Collapse();
        }

        // Its own row plus, when expanded, its children one under the other; a child the tree is dragging stays where it is.
        public void CalculateSize() {
            // Children stack from just below this node's row. Example with row 16: a collapsed
            // child of height 16 and an expanded child of height 64 get tops 16 and 32, and the
            // pointer ends at 96, the expanded height; collapsed, the height is 16. The text adds
            // 4 to the width, matching the selection rectangle.
            var pointer = _overallHeight;
            var width = GetTextLeft() + (ElementText != null ? ElementText.DesiredSize.Width + 4 : 0);

            foreach (var node in _nodes) {
                if (VisualTreeHelper.GetParent(node) == ElementRoot) {
                    node.SetValue(Canvas.LeftProperty, _indent);
                    node.SetValue(Canvas.TopProperty, pointer);
                }
                pointer += node.Height;
                // Width grows to the right edge of the widest child, but only while expanded, when
                // the children are visible.
                if (_expanded && _indent + node.Width > width) {
                    width = _indent + node.Width;
                }
            }

            var height = _expanded ? pointer : _overallHeight;
            // Nothing is raised when the size is unchanged, which stops the upward chain of
            // recalculations.
            if (width != Width || height != Height) {
                Width = width;
                Height = height;
                RaiseNodeUpdateBase(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Post-order, so each node sums children whose sizes are already current.
        /// </summary>
        public void RecursiveUpdateSize() {
            foreach (var node in _nodes) {
                node.RecursiveUpdateSize();
            }
            CalculateSize();
        }

        // Moves only the child nodes that are not yet in their place, so that filling Nodes one by one stays cheap.
        public void SyncChildren() {
            // Setting ParentNode here is what links a child into this node's event chain and size
            // updates.
            foreach (var node in _nodes) {
                node.ParentNode = this;
                node.OverallHeight = _overallHeight;
                node.EnableCheckbox = _enableCheckbox;
                node.Visibility = _expanded ? Visibility.Visible : Visibility.Collapsed;
            }

            // Walks Nodes alongside the panel's node children, starting after the leading non-node
            // elements. Example: panel [parts, A, B] and Nodes [A, C, B]: A matches, C has no
            // parent and is inserted before B, then B matches. A node on the panel but out of
            // order is removed and reinserted; a node whose parent is another element is left
            // alone.
            if (ElementRoot != null) {
                var children = ElementRoot.Children;
                var index = 0;
                while (index < children.Count && !(children[index] is Node)) {
                    index++;
                }
                foreach (var node in _nodes) {
                    if (index < children.Count && children[index] == node) {
                        index++;
                        continue;
                    }
                    if (VisualTreeHelper.GetParent(node) == ElementRoot) {
                        children.Remove(node);
                    }
                    if (VisualTreeHelper.GetParent(node) == null) {
                        children.Insert(index, node);
                        index++;
                    }
                }
                // Node children past the matched ones, such as nodes removed from Nodes, are taken
                // off the panel; other elements there are kept.
                for (var c = children.Count - 1; c >= index; c--) {
                    if (children[c] is Node) {
                        children.RemoveAt(c);
                    }
                }
            }

            CalculateSize();
        }

        public void UpdateVisuals() {
            if (ElementRoot != null) {
                // Columns for an indent of 16 with checkboxes: expander 0 to 16, checkbox at 16,
                // icon 32 to 48, text at 50; without checkboxes the icon moves to 16 to 32 and the
                // text to 34.
                var iconLeft = _indent + (_enableCheckbox ? _indent : 0);
                var textLeft = GetTextLeft();

                ElementExpander.Visibility = _hasChildren ? Visibility.Visible : Visibility.Collapsed;
                ElementExpander.SetValue(Canvas.LeftProperty, (_indent - ElementExpander.Width) * 0.5);
                ElementExpander.SetValue(Canvas.TopProperty, (_overallHeight - ElementExpander.Height) * 0.5);
                // The ElementExpanderPlus part shows only while the node is collapsed.
                ElementExpanderPlus.Visibility = _expanded ? Visibility.Collapsed : Visibility.Visible;

                ElementCheckbox.Visibility = _enableCheckbox ? Visibility.Visible : Visibility.Collapsed;
                ElementCheckbox.IsChecked = _isChecked;
                ElementCheckbox.SetValue(Canvas.LeftProperty, _indent);
                ElementCheckbox.SetValue(Canvas.TopProperty, (_overallHeight - ElementCheckbox.Height) * 0.5);

                ElementIcon.SetValue(Canvas.LeftProperty, iconLeft + (_indent - ElementIcon.Width) * 0.5);
                ElementIcon.SetValue(Canvas.TopProperty, (_overallHeight - ElementIcon.Height) * 0.5);

                ElementText.Text = _title;
                // Measuring with unbounded space gives the text's natural size, which the
                // centring, the selection width and CalculateSize use.
                ElementText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                ElementText.SetValue(Canvas.LeftProperty, textLeft);
                ElementText.SetValue(Canvas.TopProperty, (_overallHeight - ElementText.DesiredSize.Height) * 0.5);

                ElementSelection.Visibility = _selected ? Visibility.Visible : Visibility.Collapsed;
                ElementSelection.SetValue(Canvas.LeftProperty, textLeft - 2);
                ElementSelection.Width = ElementText.DesiredSize.Width + 4;
                ElementSelection.Height = _overallHeight;

                // Raised on every call once the template exists, so setting Selected, IsChecked or
                // Title also raises NodeStyleChanged up the chain.
                RaiseNodeStyleChanged(this, new TreeEventArgs(_id));
            }
        }

        /// <summary>
        /// Unlike Nodes_CollectionChanged, this can also clear HasChildren when Nodes is empty,
        /// which hides the expander.
        /// </summary>
        public void UpdateChildCount() {
            _hasChildren = _nodes.Count > 0;
            UpdateVisuals();
            CalculateSize();
        }

        public void SetOpacity(double opacity) {
            Opacity = opacity;
        }

        /// <summary>
        /// Reads the attached Left and Top back and offsets them, so they must have been set, as
        /// CalculateSize does for children on the panel.
        /// </summary>
        public void AddPosition(double dx, double dy) {
            SetValue(Canvas.LeftProperty, (double) GetValue(Canvas.LeftProperty) + dx);
            SetValue(Canvas.TopProperty, (double) GetValue(Canvas.TopProperty) + dy);
        }

        private double GetTextLeft() {
            // Matches UpdateVisuals: expander column, the checkbox column when enabled, the icon
            // column, then 2 of padding.
            return _indent + (_enableCheckbox ? _indent : 0) + _indent + 2;
        }

        #endregion

        #region OnApplyTemplate

        /// <summary>
        /// Resolves the parts and hooks their input, then runs UpdateVisuals and SyncChildren; the
        /// sync is what inserts onto the panel any children added before the template existed.
        /// NodeCreated is raised last, with the node fully set up.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            ElementExpander = (Canvas) GetTemplateChild(ElementExpanderName);
            ElementExpanderPlus = (Rectangle) GetTemplateChild(ElementExpanderPlusName);
            ElementCheckbox = (System.Windows.Controls.CheckBox) GetTemplateChild(ElementCheckboxName);
            ElementIcon = (Rectangle) GetTemplateChild(ElementIconName);
            ElementSelection = (Rectangle) GetTemplateChild(ElementSelectionName);
            ElementText = (TextBlock) GetTemplateChild(ElementTextName);

            ElementExpander.MouseLeftButtonDown += ElementExpander_MouseLeftButtonDown;
            ElementCheckbox.Click += ElementCheckbox_Click;
            ElementIcon.MouseEnter += ElementIcon_MouseEnter;
            ElementIcon.MouseLeave += ElementIcon_MouseLeave;
            ElementText.MouseLeftButtonDown += ElementText_MouseLeftButtonDown;

            UpdateVisuals();
            SyncChildren();
            RaiseNodeCreated(this, new TreeEventArgs(_id));
        }

        private void Nodes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Sets HasChildren on the first added child so the expander shows; it never clears it,
            // and SyncChildren runs for every kind of change, removals included.
            if (_nodes.Count > 0 && !_hasChildren) {
                _hasChildren = true;
                UpdateVisuals();
            }
            SyncChildren();
        }

        #endregion

        #region Parts

        private void ElementExpander_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (_expanded) {
                Collapse();
            }
            else {
                Expand();
            }
        }

        // A WPF CheckBox raises Click after it has toggled, and only when the user toggles it.
        private void ElementCheckbox_Click(object sender, RoutedEventArgs e) {
            // IsChecked is a nullable bool; comparing with true maps an indeterminate state to
            // false. Setting the node's IsChecked property only updates the box in UpdateVisuals
            // and raises no NodeCheckChanged, and no check is passed to children.
            _isChecked = ElementCheckbox.IsChecked == true;
            RaiseNodeCheckChanged(this, new TreeEventArgs(_id));
        }

        private void ElementIcon_MouseEnter(object sender, MouseEventArgs e) {
            RaiseNodeIconMouseEnter(this, e);
        }

        private void ElementIcon_MouseLeave(object sender, MouseEventArgs e) {
            RaiseNodeIconMouseLeave(this, e);
        }

        private void ElementText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            RaiseNodeTextMouseDown(this, e);
        }

        #endregion

        /* Events: each is raised to the node's own handlers and then handed up to its parent, the sender unchanged,
           so that the tree, which listens to its root nodes only, hears every node. */

        #region Raisers

        public event EventHandler NodeTextMouseDown;

        private void RaiseNodeTextMouseDown(object sender, EventArgs args) {
            if (NodeTextMouseDown != null) {
                NodeTextMouseDown(sender, args);
            }
            if (_parentNode != null) {
                _parentNode.RaiseNodeTextMouseDown(sender, args);
            }
        }

        public event EventHandler NodeIconMouseEnter;

        private void RaiseNodeIconMouseEnter(object sender, EventArgs args) {
            if (NodeIconMouseEnter != null) {
                NodeIconMouseEnter(sender, args);
            }
            if (_parentNode != null) {
                _parentNode.RaiseNodeIconMouseEnter(sender, args);
            }
        }

        public event EventHandler NodeIconMouseLeave;

        private void RaiseNodeIconMouseLeave(object sender, EventArgs args) {
            if (NodeIconMouseLeave != null) {
                NodeIconMouseLeave(sender, args);
            }
            if (_parentNode != null) {
                _parentNode.RaiseNodeIconMouseLeave(sender, args);
            }
        }

        // A change of a child's size is handed up as its parent's own recalculation, which raises it again when the parent's size changes.
        public event EventHandler NodeUpdateBase;

        private void RaiseNodeUpdateBase(object sender, EventArgs args) {
            if (NodeUpdateBase != null) {
                NodeUpdateBase(sender, args);
            }
            if (_parentNode != null) {
                _parentNode.CalculateSize();
            }
        }

        public event TreeEventHandler PopulateChildren;

        /// <summary>
        /// The request reaches handlers on this node and on every ancestor, each with the expanding
        /// node as sender, so any of them may add children.
        /// </summary>
        private void RaisePopulateChildren(object sender, TreeEventArgs args) {
            if (PopulateChildren != null) {
                PopulateChildren(sender, args);
            }
            if (_parentNode != null) {
                _parentNode.RaisePopulateChildren(sender, args);
            }
        }

        public event TreeEventHandler NodeCreated;

        /// <summary>
        /// Raised from OnApplyTemplate, so once for each time the template is applied.
        /// </summary>
        private void RaiseNodeCreated(object sender, TreeEventArgs args) {
            if (NodeCreated != null) {
                NodeCreated(sender, args);
            }
            if (_parentNode != null) {
                _parentNode.RaiseNodeCreated(sender, args);
            }
        }

        public event TreeEventHandler NodeStyleChanged;

        private void RaiseNodeStyleChanged(object sender, TreeEventArgs args) {
            if (NodeStyleChanged != null) {
                NodeStyleChanged(sender, args);
            }
            if (_parentNode != null) {
                _parentNode.RaiseNodeStyleChanged(sender, args);
            }
        }

        public event TreeEventHandler NodeCheckChanged;

        private void RaiseNodeCheckChanged(object sender, TreeEventArgs args) {
            if (NodeCheckChanged != null) {
                NodeCheckChanged(sender, args);
            }
            if (_parentNode != null) {
                _parentNode.RaiseNodeCheckChanged(sender, args);
            }
        }

        #endregion
    }
}
