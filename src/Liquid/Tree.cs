/*
 * Shows a scrollable, selectable tree of Node controls and lets the user drag nodes between
 * parents. Root nodes live in an observable collection; every change to it re-runs SyncChildren,
 * which lays the roots out on the ElementChildren canvas and wires their events into the tree's
 * own public events. A drag begins on mouse down over a node icon: the node is lifted onto the top
 * canvas, follows the pointer, and on mouse up is hit-tested against the tree and re-parented
 * according to the Drop handler's choice. A self-restarting storyboard acts as a tick source,
 * expanding a hovered collapsed node once the pointer has rested long enough during a drag.
 */
#region

using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

#endregion

namespace Liquid {
    public class Tree : LiquidControl {
        #region Constructors

        /// <summary>
        /// Subscribes to the initial collection so any add or remove re-lays the roots. Replacing
        /// the collection through Nodes moves this subscription to the new one.
        /// </summary>
        public Tree() {
            _root = new ObservableCollection<Node>();
            _root.CollectionChanged += Node_CollectionChanged;

            EnableBaseEvents = true;

            IsTabStop = true;
            Focusable = true;
            TabNavigation = KeyboardNavigationMode.Cycle;
        }

        #endregion

        #region TemplateParts

        internal const string ElementBackgroundName = "ElementBackground";
        internal const string ElementBorderName = "ElementBorder";
        internal const string ElementContainerName = "ElementContainer";
        internal const string ElementChildrenName = "ElementChildren";
        internal const string ElementTimerName = "ElementTimer";

        internal Rectangle ElementBackground { get; set; }
        internal Rectangle ElementBorder { get; set; }
        internal ScrollViewer ElementContainer { get; set; }
        internal Canvas ElementChildren { get; set; }
        internal Storyboard ElementTimer { get; set; }

        #endregion

        #region Methods

        private ObservableCollection<Node> _root;

        /// <summary>
        /// Empties the tree, then raises Populate with the tree itself as sender and an empty ID.
        /// Node-level populate requests arrive through the same event, wired in SyncChildren.
        /// </summary>
        public void BuildRoot() {
            var args = new TreeEventArgs();
            Clear();
            RaisePopulate(this, args);
        }

        /// <summary>
        /// Clearing _root raises CollectionChanged, so SyncChildren runs before ElementChildren is
        /// wiped of all its children, including anything that is not a Node. CalculateSize then
        /// shrinks the canvas to fit no roots.
        /// </summary>
        public void Clear() {
            for (int c = 0; c < _root.Count; c++) {
                _root[c].Nodes.Clear();

                Canvas.Children.Remove(_root[c]);
            }
            _root.Clear();

            if (ElementChildren != null) {
                ElementChildren.Children.Clear();
            }

            CalculateSize();
        }

        public void ExpandAll() {
            foreach (Node node in _root) {
                node.ExpandAll();
            }
        }

        public void CollapseAll() {
            foreach (Node node in _root) {
                node.CollapseAll();
            }
        }

        /// <summary>
        /// Hit-tests only the descendants of parent, not parent itself, so a root node is never
        /// returned through GetChildNodeFromAll. Each child's box is a fixed 200 wide and
        /// NodeHeight tall, at its Left and Top offset by parent's absolute position. For example,
        /// with parent at (5,0), a child at Left 20 and Top 16 covers x 25 to 225 and y 16 to 32
        /// when NodeHeight is 16. A miss recurses into expanded children, and the first hit ends
        /// the search.
        /// </summary>
        private Node GetChildNode(double x, double y, Node parent, Node exclude) {
            // A collapsed parent hides its children, so nothing below it can be hit.
            if (parent == null || !parent.Expanded) {
                return null;
            }
            var childPosition = new Point();
            var parentPosition = GetNodeAbsolutePosition(parent);
            Node node;
            Node targetNode = null;

            foreach (object obj in parent.Canvas.Children) {
                if (obj is Node) {
                    node = (Node) obj;
                    // Skipping exclude stops the dragged node from being found as its own drop
                    // target.
                    if (node != exclude) {
                        childPosition.X = (double) node.GetValue(Canvas.LeftProperty) + parentPosition.X;
                        childPosition.Y = (double) node.GetValue(Canvas.TopProperty) + parentPosition.Y;
                        if (x >= childPosition.X && x <= childPosition.X + 200 && y >= childPosition.Y &&
                            y <= childPosition.Y + _nodeHeight) {
                            targetNode = node;
                        }
                        else if (node.HasChildren && node.Expanded) {
                            targetNode = GetChildNode(x, y, node, exclude);
                        }

                        if (targetNode != null) {
                            break;
                        }
                    }
                }
            }

            return targetNode;
        }

        /// <summary>
        /// Child positions are relative to their parent's canvas, so the absolute position is the
        /// sum of Left and Top up the ParentNode chain. A root with Left 5 and Top 0 holding a
        /// child at (20,16) gives (25,16).
        /// </summary>
        private Point GetNodeAbsolutePosition(Node node) {
            var point = new Point();

            while (node != null) {
                point.X += (double) node.GetValue(Canvas.LeftProperty);
                point.Y += (double) node.GetValue(Canvas.TopProperty);

                node = node.ParentNode;
            }

            return point;
        }

        /// <summary>
        /// Row height used both for the drop hit box and as the starting OverallHeight given to
        /// each root.
        /// </summary>
        private double _nodeHeight = 16;
        /// <summary>
        /// Number of timer ticks without mouse movement after which a hovered collapsed node
        /// expands during a drag.
        /// </summary>
        private int _numberOfTicksToExpandOnHover = 30;

        public double NodeHeight {
            get { return _nodeHeight; }
            set { _nodeHeight = value; }
        }

        public int NumberOfTicksToExpandOnHover {
            get { return _numberOfTicksToExpandOnHover; }
            set { _numberOfTicksToExpandOnHover = value; }
        }

        /// <summary>
        /// Stacks the roots vertically from the first root's current Top, then sizes the canvas so
        /// the scroll viewer can scroll it. The width is the widest root, and the height is the
        /// stacked total plus one. Roots of height 16 and 48 starting at Top 0 land at 0 and 16,
        /// and the canvas becomes 65 tall.
        /// </summary>
        private void CalculateSize() {
            double top = 0;

            if (ElementRoot != null) {
                top = _root.Count > 0 ? (double) _root[0].GetValue(Canvas.TopProperty) : 0;
                for (int c = 0; c < _root.Count; c++) {
                    _root[c].SetValue(Canvas.TopProperty, top);
                    top += (double) _root[c].GetValue(HeightProperty);
                }

                var size = GetRootDimensions();

                ElementChildren.Width = size.X;
                ElementChildren.Height = top + 1;
            }
        }

        /// <summary>
        /// Starts from the node's parent, not the node itself. Each ancestor recalculates in turn
        /// from the nearest upward, so a change deep in the tree reaches the roots before the
        /// tree's own layout runs.
        /// </summary>
        private void CalculateSize(Node node) {
            node = node.ParentNode;
            while (node != null) {
                node.CalculateSize();
                node = node.ParentNode;
            }
            CalculateSize();
        }

        private Point GetRootDimensions() {
            var size = new Point();

            foreach (Node node in _root) {
                if (node.Width > size.X) {
                    size.X = node.Width;
                }
                if (node.Height > size.Y) {
                    size.Y = node.Height;
                }
            }

            return size;
        }

        /// <summary>
        /// Tries each collection member as a parent in order and returns the first descendant hit,
        /// or null if none is hit.
        /// </summary>
        private Node GetChildNodeFromAll(double x, double y, ObservableCollection<Node> nodes, Node exclude) {
            Node node = null;
            foreach (Node rootNode in nodes) {
                node = GetChildNode(x, y, rootNode, exclude);
                if (node != null) {
                    break;
                }
            }
            return node;
        }

        /* Drag and Drop */

        private Node _selected;
        /// <summary>
        /// The node whose icon the pointer is over. Mouse down uses it to decide what to drag.
        /// </summary>
        private Node _mousedOver;
        /// <summary>
        /// The node currently being dragged, or null when no drag is in progress.
        /// </summary>
        private Node _dragging;
        private bool _enableDragAndDrop;
        private bool _enableCheckboxes;
        private int _dragStartIndex;
        private Point _dragStart = new Point();
        private Point _drag = new Point();
        private Point _lastMousePosition = new Point();

        /// <summary>
        /// How a dropped node is placed relative to the target. TreeEventArgs created with an ID
        /// default to AppendAsChild, and a Drop handler may change it.
        /// </summary>
        public enum DropActions {
            AppendAsChild,
            InsertBefore,
            InsertAfter
        } ;

        public bool EnableDragAndDrop {
            get { return _enableDragAndDrop; }
            set { _enableDragAndDrop = value; }
        }

        public bool EnableCheckboxes {
            get { return _enableCheckboxes; }
            set { _enableCheckboxes = value; }
        }

        /// <summary>
        /// Root nodes cannot be dragged, since the move needs a ParentNode to detach from. The Drag
        /// event may cancel. Otherwise the node is dimmed, removed from its parent's canvas and
        /// added to ElementChildren at its absolute position, so it stays where it was while
        /// floating above the tree. Capturing the mouse keeps move and up events arriving when the
        /// pointer passes over other elements.
        /// </summary>
        private void DragNode(Node node, Point position) {
            if (node == null) {
                return;
            }
            var args = new TreeEventArgs(node.ID);
            if (_enableDragAndDrop && node != null && !_root.Contains(node)) {
                args.Source = node;
                RaiseDrag(this, args);
                if (!args.Cancel) {
                    _dragging = node;
                    node.SetOpacity(0.35);
                    var absolutePosition = GetNodeAbsolutePosition(_dragging);
                    _dragStart.X = (double) _dragging.GetValue(Canvas.LeftProperty);
                    _dragStart.Y = (double) _dragging.GetValue(Canvas.TopProperty);
                    _drag = position;
                    _dragStartIndex = _dragging.ParentNode.Nodes.IndexOf(_dragging);
                    _dragging.ParentNode.Canvas.Children.Remove(_dragging);
                    ElementChildren.Children.Add(_dragging);
                    _dragging.SetValue(Canvas.LeftProperty, absolutePosition.X);
                    _dragging.SetValue(Canvas.TopProperty, absolutePosition.Y);
                    CaptureMouse();
                }
            }
        }

        private void DropNode(Node node, Point position) {
            if (node == null) {
                return;
            }
            var args = new TreeEventArgs(node.ID);
            // The pointer arrives relative to the null reference passed to GetPosition.
            // Subtracting the tree's own Canvas offset and adding the scroll offsets turns it into
            // content coordinates, the same ones GetChildNode tests.
            double x = position.X - (double) GetValue(Canvas.LeftProperty);
            double y = position.Y - (double) GetValue(Canvas.TopProperty);
            if (_enableDragAndDrop) {
                var target = GetChildNodeFromAll(x + ElementContainer.HorizontalOffset,
                    y + ElementContainer.VerticalOffset, _root, node);
                node.SetOpacity(1);
                if (target != null && target != node) {
                    args.Source = _dragging;
                    args.Target = target;
                    // Handlers see the dragged node as Source and the hit node as Target, and can
                    // set Cancel or DropAction.
                    RaiseDrop(this, args);
                    if (!args.Cancel) {
                        switch (args.DropAction) {
                            case DropActions.AppendAsChild:
                                // The floating copy must leave the top canvas before the node is
                                // attached to a new parent. CalculateSize runs while the node
                                // still belongs to its old parent, so the old ancestors shrink.
                                ElementChildren.Children.Remove(node);
                                CalculateSize(node);
                                var originalParent = node.ParentNode;
                                originalParent.Nodes.Remove(node);
                                target.Nodes.Add(node);
                                target.UpdateVisuals();
                                // A node appended under a collapsed target is hidden to match its
                                // new siblings.
                                node.Visibility = target.Expanded ? Visibility.Visible : Visibility.Collapsed;
                                if (originalParent != null) {
                                    originalParent.UpdateChildCount();
                                }
                                break;
                            case DropActions.InsertAfter:
                                ElementChildren.Children.Remove(node);
                                node.ParentNode.Nodes.Remove(node);
                                // InsertAfter places the node at the target's index plus one in
                                // the target's parent. Inserting beside a root is not covered,
                                // because GetChildNode never returns a root.
                                int index = target.ParentNode.Nodes.IndexOf(target);
                                target.ParentNode.Nodes.Insert(index + 1, node);
                                node.RecursiveUpdateSize();
                                break;
                            case DropActions.InsertBefore:
                                ElementChildren.Children.Remove(node);
                                node.ParentNode.Nodes.Remove(node);
                                index = target.ParentNode.Nodes.IndexOf(target);
                                target.ParentNode.Nodes.Insert(index, node);
                                node.RecursiveUpdateSize();
                                break;
                            default:
                                CancelDragAndDrop(node);
                                break;
                        }
                        // Runs after the move so the new ancestors and the whole tree grow to fit
                        // the node's new place.
                        CalculateSize(node);
                    }
                    else {
                        CancelDragAndDrop(node);
                    }
                }
                else {
                    CancelDragAndDrop(node);
                }
                // Capture is released after every drop attempt while drag and drop is enabled,
                // whether it succeeded, was cancelled or missed.
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Takes the floating node off the top canvas. SyncChildren on its unchanged parent then
        /// puts it back in its original slot.
        /// </summary>
        private void CancelDragAndDrop(Node node) {
            if (_enableDragAndDrop && node != null) {
                node.SetOpacity(1);
                ElementChildren.Children.Remove(node);
                node.ParentNode.SyncChildren();
            }
        }

        /// <summary>
        /// Moves the floating node by the change since the previous mouse position, not to an
        /// absolute point. A move from (100,50) to (104,47) shifts it by (4,-3).
        /// </summary>
        private void MoveNode(Node node, Point position) {
            if (node != null) {
                double x = position.X;
                double y = position.Y;
                _dragging.AddPosition(x - _drag.X, y - _drag.Y);
                _drag.X = x;
                _drag.Y = y;
            }
        }


        #endregion

        #region SyncChildren

        /// <summary>
        /// Runs on every change to the root collection and after the template loads. Nodes are
        /// removed from ElementChildren from the end backward so removal does not shift the entries
        /// still to be visited. Each root is then reset to no parent, Left 5 and a Top stacked
        /// below the previous root's height.
        /// </summary>
        private void SyncChildren() {
            double pointer = 0;
            if (ElementRoot != null) {
                for (int index = ElementChildren.Children.Count - 1; index >= 0; index--) {
                    if (ElementChildren.Children[index] is Node) {
                        ElementChildren.Children.Remove(ElementChildren.Children[index]);
                    }
                }
                for (int index = 0; index < _root.Count; index++) {
                    _root[index].ParentNode = null;
                    _root[index].OverallHeight = _nodeHeight;
                    _root[index].SetValue(Canvas.LeftProperty, (double) 5);
                    _root[index].SetValue(Canvas.TopProperty, pointer);
                    // Each handler is removed before it is added. Repeated syncs therefore leave
                    // exactly one subscription per event instead of raising the tree's events
                    // several times.
                    _root[index].NodeTextMouseDown -= ChildNode_TextMouseDown;
                    _root[index].NodeTextMouseDown += ChildNode_TextMouseDown;
                    _root[index].NodeIconMouseEnter -= ChildNode_NodeIconMouseEnter;
                    _root[index].NodeIconMouseEnter += ChildNode_NodeIconMouseEnter;
                    _root[index].NodeIconMouseLeave -= ChildNode_NodeIconMouseLeave;
                    _root[index].NodeIconMouseLeave += ChildNode_NodeIconMouseLeave;
                    _root[index].PopulateChildren -= RaisePopulate;
                    _root[index].PopulateChildren += RaisePopulate;
                    _root[index].NodeCreated -= RaiseNodeCreated;
                    _root[index].NodeCreated += RaiseNodeCreated;
                    _root[index].NodeStyleChanged -= RaiseNodeStyleChanged;
                    _root[index].NodeStyleChanged += RaiseNodeStyleChanged;
                    _root[index].NodeCheckChanged -= RaiseNodeCheckChanged;
                    _root[index].NodeCheckChanged += RaiseNodeCheckChanged;
                    _root[index].NodeUpdateBase -= Tree_NodeUpdateBase;
                    _root[index].NodeUpdateBase += Tree_NodeUpdateBase;
                    // The tree-wide checkbox setting is pushed to each root on every sync.
                    // Changing EnableCheckboxes later takes effect only at the next sync.
                    _root[index].EnableCheckbox = _enableCheckboxes;
                    ElementChildren.Children.Add(_root[index]);
                    pointer += _root[index].Height;
                }
            }
        }

        /// <summary>
        /// The setter moves the change subscription to the new collection and re-lays it at once.
        /// The old collection's nodes are removed from the canvas by that sync.
        /// </summary>
        public ObservableCollection<Node> Nodes {
            get { return _root; }
            set {
                _root.CollectionChanged -= Node_CollectionChanged;
                _root = value;
                _root.CollectionChanged += Node_CollectionChanged;
                SyncChildren();
            }
        }

        public Node Selected {
            get { return _selected; }
            set { _selected = value; }
        }

        #endregion

        #region UpdateVisualState

        /// <summary>
        /// The scroll viewer is made two pixels smaller than the control in each direction. A 200
        /// by 100 control gets a 198 by 98 container inside the full-size background and border.
        /// </summary>
        protected override void UpdateVisualState() {
            if (ElementRoot != null) {
                ElementBackground.Width = Width;
                ElementBackground.Height = Height;
                ElementBorder.Width = Width;
                ElementBorder.Height = Height;

                ElementContainer.Width = Width - 2;
                ElementContainer.Height = Height - 2;
            }

            base.UpdateVisualState();
        }

        #endregion

        #region OnApplyTemplate

        /// <summary>
        /// Template parts must be fetched before UpdateVisualState and SyncChildren, which size and
        /// fill them.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            ElementBackground = (Rectangle) GetTemplateChild(ElementBackgroundName);
            ElementBorder = (Rectangle) GetTemplateChild(ElementBorderName);
            ElementContainer = (ScrollViewer) GetTemplateChild(ElementContainerName);
            ElementChildren = (Canvas) GetTemplateChild(ElementChildrenName);
            ElementTimer = (Storyboard) GetTemplateChild(ElementTimerName);

            // Each completed run of the storyboard is one tick. The handler restarts it, so the
            // ticks repeat.
            ElementTimer.Completed += ElementTimer_Completed;

            UpdateVisualState();
            SyncChildren();
        }

        private void Node_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            SyncChildren();
        }

        #endregion

        /* Events */
        #region NodeTextMouseDown

        private void Tree_NodeUpdateBase(object sender, EventArgs e) {
            // Relayout after a node reports a change to the base layout.
            CalculateSize();
        }

        /// <summary>
        /// NodeClick gets the clicked node as Source and the previous selection as Target, and may
        /// cancel. Only a change of selection is applied: the old node is deselected before the new
        /// one is marked.
        /// </summary>
        protected void ChildNode_TextMouseDown(object sender, EventArgs args) {
            var node = (Node) sender;
            var treeArgs = new TreeEventArgs(node.ID);
            treeArgs.Source = node;
            treeArgs.Target = _selected;
            RaiseNodeClick(sender, treeArgs);
            if (!treeArgs.Cancel && _selected != node) {
                if (_selected != null) {
                    _selected.Selected = false;
                }
                _selected = node;
                _selected.Selected = true;
            }
        }

        #endregion

        #region NodeIconMouseEnter/Leave

        protected void ChildNode_NodeIconMouseEnter(object sender, EventArgs args) {
            _mousedOver = (Node) sender;
        }

        protected void ChildNode_NodeIconMouseLeave(object sender, EventArgs args) {
            _mousedOver = null;
        }

        #endregion

        #region Mouse

        /// <summary>
        /// A drag can begin only while the pointer is over a node icon, since _mousedOver is set
        /// only by the icon enter event.
        /// </summary>
        protected override void OnMouseDown(object sender, MouseButtonEventArgs args) {
            DragNode(_mousedOver, args.GetPosition(null));
        }

        /// <summary>
        /// DropNode reads _dragging, so it is cleared only after the drop has been handled.
        /// </summary>
        protected override void OnMouseUp(object sender, MouseButtonEventArgs args) {
            DropNode(_dragging, args.GetPosition(null));
            _dragging = null;
        }

        /// <summary>
        /// Every movement resets the idle tick count, so hover expansion waits for the pointer to
        /// rest.
        /// </summary>
        protected override void OnMouseMove(object sender, MouseEventArgs args) {
            _lastMousePosition.X = args.GetPosition(null).X;
            _lastMousePosition.Y = args.GetPosition(null).Y;
            MoveNode(_dragging, new Point(_lastMousePosition.X, _lastMousePosition.Y));
            _framesSinceLastMouseMove = 0;
        }

        /// <summary>
        /// Leaving the control aborts any drag and returns the node to its original place.
        /// </summary>
        protected override void OnMouseLeave(object sender, MouseEventArgs args) {
            CancelDragAndDrop(_dragging);
            _dragging = null;
            ReleaseMouseCapture();
        }

        #endregion

        /* Timer */

        protected void ElementTimer_Completed(object sender, EventArgs e) {
            // Converts the last pointer position into the tree's own coordinates in the same way
            // DropNode does.
            double x = _lastMousePosition.X - (double) GetValue(Canvas.LeftProperty);
            double y = _lastMousePosition.Y - (double) GetValue(Canvas.TopProperty);

            // The test is equality, not at-least. Expansion therefore fires once per pause, on the
            // tick where the count reaches the threshold, for example the 30th idle tick by
            // default.
            if (_dragging != null && _framesSinceLastMouseMove == _numberOfTicksToExpandOnHover) {
                var node = GetChildNodeFromAll(x + ElementContainer.HorizontalOffset,
                    y + ElementContainer.VerticalOffset, _root, _dragging);
                if (node != null && !node.Expanded) {
                    node.Expand();
                }
            }

            _framesSinceLastMouseMove++;
            ElementTimer.Begin();
            ElementChildren.Height = ElementChildren.Height;
        }

        #region Raisers

        /// <summary>
        /// Ticks since the last mouse move. OnMouseMove resets it to zero and each timer tick adds
        /// one.
        /// </summary>
        private int _framesSinceLastMouseMove;

        /* Tree Events */

        #region RaiseNodeClick

        public event TreeEventHandler NodeClick;

        /// <summary>
        /// Raises NodeClick with the clicked node as sender.
        /// </summary>
        private void RaiseNodeClick(object sender, TreeEventArgs args) {
            if (NodeClick != null) {
                NodeClick(sender, args);
            }
        }

        #endregion

        #region RaisePopulate

        public event TreeEventHandler Populate;

        /// <summary>
        /// Handles both the tree's own request from BuildRoot and each node's PopulateChildren
        /// request, forwarding them unchanged to Populate.
        /// </summary>
        private void RaisePopulate(object sender, TreeEventArgs args) {
            if (Populate != null) {
                Populate(sender, args);
            }
        }

        #endregion

        #region RaiseDrag

        public event TreeEventHandler Drag;

        /// <summary>
        /// A handler may set Cancel on the args to stop the drag before the node is lifted.
        /// </summary>
        private void RaiseDrag(object sender, TreeEventArgs args) {
            if (Drag != null) {
                Drag(sender, args);
            }
        }

        #endregion

        #region RaiseDrop

        public event TreeEventHandler Drop;

        /// <summary>
        /// A handler may set Cancel or change DropAction before DropNode applies the move.
        /// </summary>
        private void RaiseDrop(object sender, TreeEventArgs args) {
            if (Drop != null) {
                Drop(sender, args);
            }
        }

        #endregion

        #region RaiseNodeCreated

        public event TreeEventHandler NodeCreated;

        /// <summary>
        /// Forwards each root's NodeCreated to the tree's NodeCreated event.
        /// </summary>
        private void RaiseNodeCreated(object sender, TreeEventArgs args) {
            if (NodeCreated != null) {
                NodeCreated(sender, args);
            }
        }

        #endregion

        #region RaiseNodeStyleChanged

        public event TreeEventHandler NodeStyleChanged;

        /// <summary>
        /// Forwards each root's NodeStyleChanged to the tree's own event.
        /// </summary>
        private void RaiseNodeStyleChanged(object sender, TreeEventArgs args) {
            if (NodeStyleChanged != null) {
                NodeStyleChanged(sender, args);
            }
        }

        #endregion

        #region RaiseNodeCheckChanged

        public event TreeEventHandler NodeCheckChanged;

        /// <summary>
        /// Forwards each root's NodeCheckChanged to the tree's own event.
        /// </summary>
        private void RaiseNodeCheckChanged(object sender, TreeEventArgs args) {
            if (NodeCheckChanged != null) {
                NodeCheckChanged(sender, args);
            }
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Carries a node ID, the source and target nodes, a cancel flag and a drop action between the
    /// tree and its event handlers. Handlers report back by setting Cancel or DropAction.
    /// </summary>
    public class TreeEventArgs : EventArgs {
        private string _id;
        private Node _source;
        private Node _target;
        private bool _cancel;
        private Tree.DropActions _dropAction;

        /// <summary>
        /// Used by BuildRoot, where there is no node and so an empty ID.
        /// </summary>
        public TreeEventArgs() {
            _id = string.Empty;
        }

        /// <summary>
        /// DropAction starts as AppendAsChild, so a Drop handler that sets nothing appends the node
        /// under the target.
        /// </summary>
        public TreeEventArgs(string id) {
            ID = id;
            _source = null;
            _target = null;
            _dropAction = Tree.DropActions.AppendAsChild;
        }

        public string ID {
            get { return _id; }
            set { _id = value; }
        }

        public Node Source {
            get { return _source; }
            set { _source = value; }
        }

        public Node Target {
            get { return _target; }
            set { _target = value; }
        }

        public bool Cancel {
            get { return _cancel; }
            set { _cancel = value; }
        }

        public Tree.DropActions DropAction {
            get { return _dropAction; }
            set { _dropAction = value; }
        }
    }
}
