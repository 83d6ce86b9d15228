using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Welvitor.Controls
{
	/// <summary>
	/// TreeControl multi-purpose tree view utility
	/// </summary>
    /// <remarks>
    /// This control can be used for a variety of purposes.  As an isolated tree view,
    /// it can handle nodes which represent any kind of data.  With modification to
    /// some of its operational members, it can be made to fit a specific implementation.
    /// Originally, it was intended to be used as a file/directory tree, but, with changes,
    /// it can also be used as the basis of the navigation tree in an application.
    /// <para>
    /// The control itself is fairly simple.  It allows node insertion, node appending,
    /// node removal, and node rearrangement using drag and drop and copy and paste functionality.
    /// It handles clipboard type commands via context menu which diplays only
    /// options which will work for the specific node.  All actions have implemented undo capabilitity.
    /// Single level specifics, like adding a directory or cutting a control are handled at head level
    /// node type and selection classes.
    /// </para>
    /// <para>
    /// As an alternative, the control will support many clipboard actions via
    /// keyboard handling.
    /// </para>
    /// <para>
    /// Selected nodes get their property action called if they have implemented the property
    /// interface.  That occurs on double-click or from the context menu.
    /// </para>
    /// <para>
    /// Editing (editable nodes only) works by single clicking on an already selected node.  The
    /// standard, for a variety of reasons, does not include allowing double clicks as a way to
    /// label edit a nodes text.
    /// </para>
    /// <para>
    /// Keyboard and context (right-click) menu handling works with this protocol:
    ///  - Keyboard approach:
    ///       Cut         ctrl+x
    ///       Copy        ctrl+c
    ///       Paste       ctrl+v
    ///       Undo        ctrl+z
    ///       Delete      delete
    /// <para></para>
    ///  - Context menu approach:
    ///       The only way to approach context menus is selecting a node by clicking on it
    ///       or otherwise selecting it.
    /// </para>
    /// </remarks>
    /// <example>
    /// Here is a basic implementation showing how to create an instance of the tree control
    /// using the designer:
    /// 
    /// <code>
    /// Inherits Welvitor.Controls.TreeControl
    /// 
    /// private void WireupTree()
    /// {
    ///     TreeNode root = new TreeControlNode("Example1");
    ///     root.Nodes.Add(new TreeControlNode("Child1"));
    ///     root.Nodes.Add(new TreeControlNode("Child2"));
    ///     AttachTree(root, null);
    /// }
    /// </code>
    /// </example>
    public class TreeControl : System.Windows.Forms.UserControl
    {

        #region Subclass Selection Info

        /// <summary>
        /// Handler for property panel creation
        /// </summary>
        public delegate void PropertyPanelHandler(object sender, PropertyPanelEventArgs e);
        /// <summary>
        /// Event handler for selecting a tree node
        /// </summary>
        public delegate void NodeSelectedHandler(object sender, TreeViewEventArgs e);

        /// <summary>
        /// Event arguments for the property screen open event
        /// </summary>
        public class SelectedEventArgs : System.EventArgs
        {
            private TreeControlNode m_node;
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="node"></param>
            public SelectedEventArgs(TreeControlNode node)
            {
                m_node = node;
            }

            /// <summary>
            /// Node serving as the selected node in the current
            /// operation
            /// </summary>
            public TreeControlNode Node
            {
                get { return m_node; }
            }
        }

        /// <summary>
        /// Event arguments for the property screen open event
        /// </summary>
        public class PropertyPanelEventArgs : System.EventArgs
        {
            private TreeControlNode m_node;
            private bool m_bAlreadyOpen = false;
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="node"></param>
            public PropertyPanelEventArgs(TreeControlNode node)
            {
                m_node = node;
            }

            /// <summary>
            /// Node serving as the recipient of the open event
            /// </summary>
            public TreeControlNode Node
            {
                get { return m_node; }
            }

            /// <summary>
            /// Property flag to show state of handler
            /// </summary>
            public bool AlreadyOpen
            {
                get { return m_bAlreadyOpen; }
                set { m_bAlreadyOpen = value; }
            }
        }

        #endregion

        #region Member Functions

        /// <summary>
        /// Event fired when the node data gets updated (control marked dirty)
        /// </summary>
        public event System.EventHandler OnDirty;

        /// <summary>
        /// Node selected
        /// </summary>
        public event NodeSelectedHandler NodeSelected;

        /// <summary>
        /// Event fired when the property screen needs to open
        /// </summary>
        public event PropertyPanelHandler PropertyOpen;

		/// <summary>
		/// Standard constructor
		/// </summary>
		public TreeControl()
		{
            InitializeComponent();

            //  Method at setting up the drop menu info
            m_dragInfo.bAllowDrag = false;
            m_dragInfo.bRightMouseButton = false;
            m_dragInfo.dragBox = Rectangle.Empty;
            m_dragInfo.dragSource = null;
            m_dragInfo.dragToNode = null;

            EventHandler handler = new EventHandler(HandleDropMenu);

            //  Drag drop menu (hardwired)

            m_dragInfo.dropMenu = new ContextMenu();

            m_dragInfo.dropMenu.MenuItems.Add("Copy Here", handler);
            m_dragInfo.dropMenu.MenuItems.Add("Move Here", handler);
            m_dragInfo.dropMenu.MenuItems.Add("-");
            m_dragInfo.dropMenu.MenuItems.Add("Cancel", handler);

            //  Prepare the rollback slot

            m_deletedNode.index = -1;
            m_deletedNode.node = null;
            m_deletedNode.parent = null;

            m_addedNode.index = -1;
            m_addedNode.node = null;
            m_addedNode.parent = null;

            //  Events
            treeView.GotFocus += new EventHandler(TreeViewGotFocus);
         }
    
        /// <summary>
		/// Clean up any resources being used
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
				if ( components != null )
					components.Dispose();
			base.Dispose( disposing );
		}

        #region Component Designer generated code

        /// <summary>
        /// Required method for designer support
        /// </summary>
        private void InitializeComponent()
        {
            this.treeView = new System.Windows.Forms.TreeView();
            this.SuspendLayout();
            // 
            // treeView
            // 
            this.treeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.treeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView.ImageIndex = -1;
            this.treeView.Location = new System.Drawing.Point(0, 0);
            this.treeView.Name = "treeView";
            this.treeView.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
                new System.Windows.Forms.TreeNode("Root", new System.Windows.Forms.TreeNode[] {
                    new System.Windows.Forms.TreeNode("Child")})});
            this.treeView.SelectedImageIndex = -1;
            this.treeView.Size = new System.Drawing.Size(160, 160);
            this.treeView.TabIndex = 0;
            this.treeView.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeView_MouseDown);
            this.treeView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterCheck);
            this.treeView.MouseUp += new System.Windows.Forms.MouseEventHandler(this.treeView_MouseUp);
            this.treeView.DragOver += new System.Windows.Forms.DragEventHandler(this.treeView_DragOver);
            this.treeView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.treeView_KeyUp);
            this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
            this.treeView.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.treeView_AfterLabelEdit);
            this.treeView.BeforeCollapse += new System.Windows.Forms.TreeViewCancelEventHandler(this.ValidateExpand);
            this.treeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.ValidateExpand);
            this.treeView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.treeView_ItemDrag);
            this.treeView.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeView_DragDrop);
            // 
            // TreeControl
            // 
            this.Controls.Add(this.treeView);
            this.Name = "TreeControl";
            this.Size = new System.Drawing.Size(160, 160);
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Attach a tree and paint it
        /// </summary>
        /// <param name="root"></param>
        /// <param name="images"></param>
        /// <remarks>
        /// This is an alternative to the Nodes collection, letting a tree be disconnected
        /// (set to null) or just attached.  Tree will paint and expand nodes.
        /// </remarks>
        public void AttachTree(TreeControlNode root, ImageList images)
        {
            treeView.BeginUpdate();
            treeView.Nodes.Clear();
            
            treeView.ImageIndex = -1;
            treeView.SelectedImageIndex = -1;
            treeView.ImageList = null;
            m_imageList = null;
            m_bShowImages = false;
            
            if (root == null)
            {
                treeView.EndUpdate();
                treeView.Enabled = false;
                return;
            }

            if (images != null)
            {
                treeView.ImageList = images;
                m_imageList = images;
                m_bShowImages = true;
            }

            treeView.Nodes.Add(root);

            if (treeView.ImageList != null)
            {
                treeView.ImageIndex = 0;
                treeView.SelectedImageIndex = 0;
            }
            
            treeView.ExpandAll();
            treeView.Enabled = true;
            treeView.EndUpdate();
        }

        #endregion

        #region Local (Behavior Specific) Stuff

        //  ========================================================================
        //  Private utilities used to actually perform the actions
        //  ========================================================================

        /// <summary>
        /// Delete a line in the node tree
        /// </summary>
        /// <param name="node">Delete target</param>
        private void DeleteNode(TreeControlNode node)
        {
            if (node == null || node.Parent == null || ! node.CanDelete)
                return;

            //  The parent has to tell us something (we pick it up from the node)

            m_deletedNode.parent = node.Parent as TreeControlNode;
            m_deletedNode.index = node.Index;
            m_deletedNode.node = node;
            // pos is the parent's last index before removal, so pos == 0 means the node was its
            // parent's only child and the parent becomes empty.
            int pos = m_deletedNode.parent.Nodes.Count-1;

            treeView.BeginUpdate();
            node.Remove();

            // Selection after a delete: an emptied parent passes selection to the parent's next
            // sibling (or its last sibling, or the parent itself at the root); otherwise the next
            // node shifts into the freed index, and a removed last child selects the new last
            // child.
            if (pos == 0)
            {
                if (m_deletedNode.parent.Parent == null)
                     SelectedNode = m_deletedNode.parent;
                else
                {
                    int idx = m_deletedNode.parent.Index;
                    int max = m_deletedNode.parent.Parent.Nodes.Count;
                    // Prefer the sibling after the emptied parent; if the parent was last among
                    // its siblings, step back so idx stays inside 0..max-1. With three siblings
                    // and the parent at index 2, idx becomes 3, equals max, and drops back to 2.
                    if (++idx == max)
                        idx--;
                    SelectedNode = m_deletedNode.parent.Parent.Nodes[idx] as TreeControlNode;
                }
            }
            else if (m_deletedNode.index == 0)
                SelectedNode = m_deletedNode.parent.Nodes[0] as TreeControlNode;
            else if (m_deletedNode.index == pos)
                SelectedNode = m_deletedNode.parent.Nodes[pos-1] as TreeControlNode;
            else
                SelectedNode = m_deletedNode.parent.Nodes[m_deletedNode.index] as TreeControlNode;

            treeView.EndUpdate();
            // A delete drops any recorded add, so a later undo only reinserts this node and does
            // not also remove an earlier move or copy result.
            Dirty(true, true, false);
        }    

        /// <summary>
        /// Undo the last action performed
        /// </summary>
        private void Undo()
        {
            // The undo slots hold at most one add and one delete; with both empty there is nothing
            // to roll back.
            if (m_deletedNode.node == null && m_addedNode.node == null)
                return;

            //  Keep track of the node we're going to be moving (and moved)


            TreeControlNode restored = null;

            treeView.BeginUpdate();

            // The add is removed before the delete is reinserted, so a move goes back out of its
            // new spot before returning to its stored parent and index. Removing first keeps that
            // index from being shifted by the moved node when it shared the same parent.
            if (m_addedNode.node != null)
                m_addedNode.node.Remove();

            if (m_deletedNode.node != null)
            {
                m_deletedNode.parent.Nodes.Insert
                    (m_deletedNode.index, m_deletedNode.node);

                //  Expand the restored node
                
                m_deletedNode.node.Expand();
                restored = m_deletedNode.node;
            }

            treeView.EndUpdate();
            SelectedNode = restored;
            // Both slots are cleared after the rollback, so undo works only once per action; a
            // second undo does nothing.
            Dirty(true, true, true);
        }

        /// <summary>
        /// Move the node around within the tree
        /// </summary>
        /// <param name="dest">Destination node</param>
        /// <param name="src">Source node</param>
        private void MoveNode(TreeControlNode dest, TreeControlNode src)
        {
            //  Preconditions
            if (dest == null || src == null ||
                      dest.Parent == null || dest == src)
                return;
            // Nor can a node move into its own branch, where it would become its own ancestor.
            for (TreeNode up = dest.Parent; up != null; up = up.Parent)
                if (up == src)
                    return;

            //  Determine how we're moving the dude around

            MoveNodeBits op = dest.CanMoveNode(src);

            // A target that allows neither insertion as a sibling nor addition as a child leaves
            // the tree untouched and the undo slots unchanged.
            if ((op & (MoveNodeBits.Insert | MoveNodeBits.AddChild)) == 0)
                return;

            //  Operate

            treeView.BeginUpdate();

            //  Record this move in the undo stack
            
            m_deletedNode.node = src;
            m_deletedNode.parent = src.Parent as TreeControlNode;
            m_deletedNode.index = src.Index;

            // The source is detached before reinserting; a node that still belongs to one
            // collection cannot be added to another.
            src.Remove();
            
            // Insert puts the node just ahead of dest among dest's siblings; otherwise it becomes
            // dest's last child. Insert wins when both bits are set.
            if ((op & MoveNodeBits.Insert) != 0)
                dest.Parent.Nodes.Insert(dest.Index, src);
            else
                dest.Nodes.Add(src);

            //  Record this add in undo stack

            m_addedNode.node = src;
            m_addedNode.parent = src.Parent as TreeControlNode;
            m_addedNode.index = src.Index;

            src.Expand();
            SelectedNode = src;

            treeView.EndUpdate();
            // Both undo slots stay filled, so undo removes the node from its new place and
            // restores it to the recorded old parent and index.
            Dirty(true, false, false);
        }

        /// <summary>
        /// Copy a node within the tree
        /// </summary>
        /// <remarks>
        /// This operation destroys the undo stack.
        /// </remarks>
        /// <param name="dest">Destination</param>
        /// <param name="src">Source</param>
        private void CopyNode(TreeControlNode dest, TreeControlNode src)
        {
            //  Preconditions
            if (dest == null || src == null)
                return;
            // dest must have a parent because an Insert places the copy among dest's siblings; the
            // root cannot take a sibling.
            if (dest.Parent == null)
                return;

            //  Determine bit action (for the assignment operation)

            MoveNodeBits op = dest.CanMoveNode(src);

            if ((op & (MoveNodeBits.Insert | MoveNodeBits.AddChild)) == 0)
                return;

            //  Perform the clone operation
            treeView.BeginUpdate();

            // A clone is inserted so the source keeps its place; only the clone is recorded as
            // added.
            TreeControlNode dupe = src.Clone()
                as TreeControlNode;

            if ((op & MoveNodeBits.Insert) != 0)
                dest.Parent.Nodes.Insert(dest.Index, dupe);
            else
                dest.Nodes.Add(dupe);

            //  Record this add in undo stack

            m_addedNode.node = dupe;
            m_addedNode.parent = dupe.Parent as TreeControlNode;
            m_addedNode.index = dupe.Index;
            
            dupe.Expand();
            SelectedNode = dupe;

            treeView.EndUpdate();
            // The delete slot is cleared, so undo after a copy only removes the copy and cannot
            // also restore an earlier delete.
            Dirty(true, false, true);
        }

        //  ========================================================================
        //  Radio-button utility
        //  ========================================================================

        /// <summary>
        /// Make a parent node operate like a set of radio buttons
        /// </summary>
        /// <remarks> 
        /// Only nodes with the property flag exhibit this behavior.
        /// If you write an implementation which brings back
        /// more than one node selected, this method forces the
        /// node to be unchecked.  This operation does not
        /// handle events for clicks, etc.       
        /// </remarks>
        /// <param name="activeNode"></param>
        internal void RadioSelectNode(TreeNode activeNode)
        {
            //  Preconditions
            
            if (activeNode.Parent == null)
                return;
            // Only children of a node with RadioNode set act as a group; the parent is assumed to
            // be a TreeControlNode.
            if (! (activeNode.Parent as TreeControlNode).RadioNode)
                return;

            //  Operations

            if (! activeNode.Checked)
                return;

            // Unchecking a sibling raises AfterCheck for it, which calls back here; since that
            // sibling is now unchecked the nested call returns at once.
            foreach (TreeNode node in activeNode.Parent.Nodes)
            {
                if (node == activeNode)
                    continue;
                if (! node.Checked)
                    continue;

                //  Clear it, test again (Microsoft)
                node.Checked = false;
            }
        }

        /// <summary>
        /// Keyboard control going away, have to allow as deselect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewGotFocus(object sender, EventArgs e)
        {
            //  Look for change
            if (treeView.SelectedNode != m_selectedNode)
                SelectedNode = null;
        }

        #endregion

        #region Drag and Drop Handling

        //  ========================================================================
        //  Drag and drop support
        //  ========================================================================

        //  Drag definition

        /// <summary>
        /// Drag data
        /// </summary>
        /// <remarks>
        /// Used in drag and drop operations to keep track of the entire event chain
        /// </remarks>
        struct DragInfo
        {
            internal bool bAllowDrag;
            internal TreeControlNode dragSource;
            internal TreeControlNode dragToNode;

            internal Rectangle dragBox;
            internal ContextMenu dropMenu;
            internal bool bRightMouseButton;

            internal MoveNodeBits moveBits;
            internal DragDropEffects effects;
        }

        /// <summary>
        /// Drag event start
        /// </summary>
        /// <remarks>
        /// This event only responds to the mouse, not the keyboard
        /// </remarks>
        /// <param name="sender">Sender of message (treeview control instance)</param>
        /// <param name="e">ItemDrag event</param>
        private void treeView_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
        {
            // While frozen or when dragging is turned off, no drag starts and the drag slots keep
            // their previous values.
            if (m_bFrozen)
                return;
            if (! m_dragInfo.bAllowDrag)
                return;

            bool left  = (e.Button & MouseButtons.Left) == MouseButtons.Left;
            bool right = (e.Button & MouseButtons.Right) == MouseButtons.Right;

            //  Filter out other buttons besides left or right
            if (! (left || right))
                return;

            // Recording the right button makes the drop show the Copy/Move/Cancel menu instead of
            // acting at once.
            m_dragInfo.bRightMouseButton = right;
            m_dragInfo.dragSource = e.Item as TreeControlNode;
            m_dragInfo.dragToNode = null;

            //  Actually do the drag operation we're interested in (we know both pointers at this time)

            treeView.DoDragDrop(m_dragInfo.dragSource, DragDropEffects.Scroll | DragDropEffects.Move | DragDropEffects.Copy);
            // The drop menu may still be open when DoDragDrop returns; its handler then sees a
            // null source, and MoveNode or CopyNode returns without acting.
            m_dragInfo.dragSource = null;           // Reset the drag source at operation completion
            m_dragInfo.dragToNode = null;           // Also, the destination
        }

        /// <summary>
        /// Handle object query for drag operations
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private TreeControlNode GetDragSource(IDataObject data)
        {
            // Only drags started by this control are accepted; outside data, or a drag already
            // ended, gives null.
            if (m_dragInfo.dragSource == null)
                return null;
            
            Type sourceType = m_dragInfo.dragSource.GetType();

            // The data object only proves that a node of the same type is carried; the stored
            // source reference is what is returned.
            if (data.GetDataPresent(sourceType))
            {
                return m_dragInfo.dragSource;
            }

            return null;
        }

        /// <summary>
        /// Handle drag version of selected nodes
        /// </summary>
        /// <remarks>
        /// This event fires on the mouse only.  It does not indicate when/how
        /// a drop actually occurred.  This version handles queries on the
        /// cursor for what happens when an operation gets done.
        /// </remarks>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void treeView_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
        {
            // Effect starts at None so each early return rejects the drop at this point.
            e.Effect = DragDropEffects.None;

            //  Query
            Point pt = treeView.PointToClient(new Point(e.X, e.Y));
            TreeControlNode node = treeView.GetNodeAt(pt) as TreeControlNode;

            //  Check node
            HighlightNode(node);

            if (node == null)
                return;

            // Hovering over a collapsed node with children expands it so deeper targets can be
            // reached during the drag.
            if (node.Nodes.Count > 0 && ! node.IsExpanded)
                node.Expand();

            //  Quick check to see if drop is available
            TreeControlNode dragSource = GetDragSource(e.Data);

            if (dragSource == null)
                return;

            //  More in-depth query
            MoveNodeBits result = node.CanMoveNode(dragSource);
            
            if (result == MoveNodeBits.None)
                return;

            //  Action is ok - right button lets the user choose, ctrl means copy
            if ((e.KeyState & 2) != 0)
            {
                e.Effect = DragDropEffects.Move;
                m_dragInfo.bRightMouseButton = true;
            }
            else
            {
                // Bit 8 of KeyState is the Ctrl key: Ctrl gives Copy, otherwise Move.
                e.Effect = ((e.KeyState & 8) == 0) ?
                    DragDropEffects.Move : DragDropEffects.Copy;
                m_dragInfo.bRightMouseButton = false;
            }
        }

        /// <summary>
        /// Handle drag and drop action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void treeView_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            //  Get data and remove highlight box
            UnhighlightNode();

            //  Was drag source valid?
            TreeControlNode dragSource = GetDragSource(e.Data);

            if (dragSource == null)
                return;

            //  Estimate where target node lives
            Point pt = treeView.PointToClient(new Point(e.X, e.Y));
            TreeControlNode target = treeView.GetNodeAt(pt) as TreeControlNode;

            //  Copy data to overwrite drag and drop storage
            if (m_dragInfo.dragSource == target)
                e.Effect = DragDropEffects.None;
            else
            {
                //  Tests for validity of the node we're trying to do assignment to
                m_dragInfo.moveBits = target.CanMoveNode(dragSource);

                // A target that refuses both insertion and child addition ends the drop with the
                // drag slots still set; ItemDrag clears them after DoDragDrop returns.
                if ((m_dragInfo.moveBits & (MoveNodeBits.Insert | MoveNodeBits.AddChild)) == 0)
                    return;

                m_dragInfo.dragToNode = target;
                m_dragInfo.effects = e.Effect;

                //  If counted a right mouse button, we have a copy action pending so
                //  we need to handle that after making the user choose what to do
                
                if (m_dragInfo.bRightMouseButton)
                    m_dragInfo.dropMenu.Show(this, target.Bounds.Location);
                else
                    ExecMove();
            }
        }

        /// <summary>
        /// Execute move based on selected bits
        /// </summary>
        private void ExecMove()
        {
            //  Move case is easy
            if (m_dragInfo.effects == DragDropEffects.Move)
                MoveNode(m_dragInfo.dragToNode, m_dragInfo.dragSource);
            else
                CopyNode(m_dragInfo.dragToNode, m_dragInfo.dragSource);

            m_dragInfo.dragSource = null;           // Reset the drag source at operation completion
            m_dragInfo.dragToNode = null;           // Also, the destination
        }

        /// <summary>
        /// Handle the action of the menu processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleDropMenu(object sender, System.EventArgs e)
        {
            MenuItem item = sender as MenuItem;

            // The choice comes from the item's position in the drop menu built in the constructor:
            // 0 is Copy Here, 1 is Move Here; the separator and Cancel fall to the default branch,
            // which only clears the drag slots.
            switch (item.Index)
            {
                case 0:
                    m_dragInfo.effects = DragDropEffects.Copy;
                    break;
                case 1:
                    m_dragInfo.effects = DragDropEffects.Move;
                    break;
                default:
                    m_dragInfo.dragSource = null;    //  Reset it
                    m_dragInfo.dragToNode = null;    //  Reset it
                    return;
            }

            ExecMove();
        }

        /// <summary>
        /// Highlight the drag-to node
        /// </summary>
        /// <param name="node"></param>
        private void HighlightNode(TreeControlNode node)
        {
            //  Always unhightlight first

            UnhighlightNode();

            if (node == null)
                return;

            //  Don't highlight the source node - probably not the best way to handle
            //  it, but it was a PITA adding the lost highlight overhead
            if (node == treeView.SelectedNode)
                return;

            //  The set busy management stuff to intercept it after use
            m_dragInfo.dragBox = RectangleToScreen(node.Bounds);

            //  Highlight the node with an outline to indicate the drop destination
            ControlPaint.DrawReversibleFrame(m_dragInfo.dragBox, treeView.BackColor,
                FrameStyle.Dashed);
        }

        /// <summary>
        /// Fullout unhighlight with amnesia about the earlier highlight
        /// </summary>
        private void UnhighlightNode()
        {
            // An empty box means no frame is showing; drawing again would paint a new frame
            // instead of erasing one.
            if (m_dragInfo.dragBox.IsEmpty)
                return;

            // A reversible frame is removed by drawing it a second time at the same spot.
            ControlPaint.DrawReversibleFrame(m_dragInfo.dragBox, treeView.BackColor,
                FrameStyle.Dashed);
            m_dragInfo.dragBox = Rectangle.Empty;
        }

        #endregion

        #region Editing and Context Menu Handling

        //  ========================================================================
        //  Handle command processing
        //  ========================================================================

        /// <summary>
        /// Command is class specific which comes from the context menus and very limited keyboard support
        /// </summary>
        /// <param name="cmd"></param>
        private void HandleCommand(string cmd)
        {
            TreeControlNode active = treeView.SelectedNode as TreeControlNode;

            switch (cmd)
            {
                case "Cut":
                    if (active != null && active.CanDelete)
                    {
                        // The clone is taken before the delete so the clipboard keeps a detached
                        // copy, and the delete can still be undone.
                        m_nodeOnClipboard = active.Clone() as TreeControlNode;
                        DeleteNode(active);
                    }
                    break;
                case "Copy":
                    if (active != null)
                    {
                        m_nodeOnClipboard = active.Clone() as TreeControlNode;
                    }
                    break;
                case "Paste":
                    // Paste inserts a fresh clone of the clipboard node, so one cut or copy can be
                    // pasted more than once. A null selection or empty clipboard does nothing.
                    CopyNode(active, m_nodeOnClipboard);
                    break;
                case "Undo":
                    Undo();
                    break;
                case "Delete":
                    DeleteNode(active);
                    break;
                case "Rename":
                    // Choosing Rename is an edit request of its own, whichever click opened the menu.
                    m_selectCount = 2;
                    BeginLabelEdit(treeView.SelectedNode as TreeControlNode);
                    break;
                case "Properties":
                    OpenProperties();
                    break;
            }
        }

        //  Handle Context Menu

        /// <summary>
        /// Handle the action of the menu processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleContextMenu(object sender, System.EventArgs e)
        {
            MenuItem item = sender as MenuItem;
            // The menu item's text is the command name, so items must use the exact strings that
            // HandleCommand checks.
            HandleCommand(item.Text);
        }

        /// <summary>
        /// Determines whether it's valid to have clipboard contents paste into the
        /// current spot selected within the tree.
        /// </summary>
        /// <remarks>
        /// This method will be affected if a tree item provides an overload of the
        /// validate move.
        /// </remarks>
        private bool ValidClipboardContents
        {
            get
            {
                if (m_nodeOnClipboard == null)
                    return false;

                TreeControlNode active = treeView.SelectedNode as TreeControlNode;

                if (active == null)
                    return false;

                MoveNodeBits op = active.CanMoveNode(m_nodeOnClipboard);

                // Paste is offered when the selection accepts the node as a sibling or as a child,
                // as CopyNode allows.
                return ! ((op & (MoveNodeBits.Insert | MoveNodeBits.AddChild)) == 0);
            }
        }

        /// <summary>
        /// Open properties in session
        /// </summary>
        private void OpenProperties()
        {
            if (PropertyOpen != null)
                PropertyOpen(this, new PropertyPanelEventArgs(treeView.SelectedNode as TreeControlNode));
        }

        /// <summary>
        /// Rename a node within the tree
        /// </summary>
        /// <param name="node">Node to be renamed</param>
        private void BeginLabelEdit(TreeControlNode node)
        {
            //  Operate on a select node only, this also acts as cancel request
            CancelLabelEdit();

            //  Rule out things we can't edit
            if (! m_bEditable || ! node.Editable)
                return;

            //  Comply with standard:
            //
            //  Require at least two consecutive clicks with mouse pointer on selected
            //  node for edit request.
            if (m_selectCount < 2)
                return;

            //  We have a target node with an edit request
            m_labelEditNode = node;
            // LabelEdit is turned on only for this request and turned off again afterwards, so the
            // view never starts edits by itself.
            treeView.LabelEdit = true;
            node.BeginEdit();
        }

        /// <summary>
        /// Cleanup from label editing
        /// </summary>
        private void CancelLabelEdit()
        {
            if (m_labelEditNode != null)
            {
                m_labelEditNode.EndEdit(true);
                m_labelEditNode = null;
            }
            treeView.LabelEdit = false;
        }

        /// <summary>
        /// Cleanup after a rename operation has completed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void treeView_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // A null label means the edit was cancelled or left unchanged; nothing is committed.
            if (e.Label == null)                    // User change 0
                return;

            // With UniqueLabel set, a label that a sibling already has is refused like a blank one.
            bool taken = false;
            if (m_bUniqueLabel && e.Node.Parent != null)
                foreach (TreeNode sibling in e.Node.Parent.Nodes)
                    taken |= sibling != e.Node && sibling.Text == e.Label;

            //  Guard opertaion
            if (e.Label.Length == 0 || taken)
            {
                // A blank or taken label is rejected and the edit reopened on the same node so the
                // user can enter a new name.
                e.CancelEdit = true;

                MessageBox.Show(taken ? "Label must be unique within branch" : "Label can not be blank",
                    "Tree Node Edit", MessageBoxButtons.OK, MessageBoxIcon.Error);

                m_labelEditNode.BeginEdit();
                treeView.LabelEdit = false;
                return;
            }

            // The change is measured before EndEdit, while Text still holds the old label.
            bool altered = m_labelEditNode.Text != e.Label;

            m_labelEditNode.EndEdit(false);
            treeView.LabelEdit = false;
            m_labelEditNode = null;

            // OnLabelChanged runs only when the text really changed.
            if (altered)
                (e.Node as TreeControlNode).OnLabelChanged(e.Label);
        }

        #endregion

        #region Event Handling

        //  ========================================================================
        //  Root level event handlers for the tree control
        //  ========================================================================

        private void treeView_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // While a tree state is being restored, programmatic check changes must not trigger
            // radio grouping or OnChecked; a placeholder node has neither.
            if (m_bRestoreState || ! (e.Node is TreeControlNode))
                return;
            CancelLabelEdit();
            RadioSelectNode(e.Node);
            (e.Node as TreeControlNode).OnChecked();
        }

        private void ValidateExpand(object sender, TreeViewCancelEventArgs e)
        {
            //  Two checkpoints.  First, selection is being done with
            //  the mouse pointer and a double click operation included
            //  an expand/collapse.  Second, expand operation will cause
            //  collapse and expand to fire as the property screen gets
            //  opened (due to weird way microsoft treeview responsds)
            e.Cancel = m_bOpeningProperties;
            m_bOpeningProperties = false;
        }

        /// <summary>
        /// Walks every node below parent depth-first and either stores (bKeep) or restores each
        /// one's state; parent's own state is handled by the caller. Each child is assumed to be a
        /// TreeControlNode.
        /// </summary>
        private void TreeState(TreeNode parent, bool bKeep)
        {
            if (parent.Nodes.Count > 0)
            {
                TreeControlNode node;

                foreach (TreeNode kid in parent.Nodes)
                {
                    node = kid as TreeControlNode;

                    if (bKeep)
                        node.KeepState();
                    else
                        node.RestoreState();

                    if (node.Nodes.Count > 0)
                        TreeState(node, bKeep);
                }
            }
        }

        private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            //  This step cancels the label edit process
            CancelLabelEdit();

            //  Clean call, operate this way
            m_selectedNode = e.Node as TreeControlNode;

            //  Preconditions (a designer placeholder, shown until a tree is attached, is a plain TreeNode)
            if (m_selectedNode == null)
                return;

            //  Under keyboard control, there are problems if no node selected, as
            //  only default context menu functionality is available to repair the
            //  situation
            m_selectedNode.OnSelected();

            if (this.NodeSelected != null)
                NodeSelected(this, new TreeViewEventArgs(e.Node));
        }

        private void treeView_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (m_bFrozen)
                return;

            // Each mouse-down rebuilds the context menu from the node under the pointer, so the
            // right-click menu always fits the node clicked.
            TreeControlNode node = treeView.GetNodeAt(e.X, e.Y) as TreeControlNode;

            //  Event handling lamba
            EventHandler handler = new EventHandler(HandleContextMenu);

            //  Pre-canned stuff
            MenuItem itemDelete = new MenuItem("Delete", handler);
            MenuItem itemUndo = new MenuItem("Undo", handler);

            // Clicking empty space clears the selection and leaves a menu offering only Undo.
            if (node == null)                   // Nothing under cursor
            {
                CancelLabelEdit();      //  Not sure if this is best sometimes
                           
                //  User out-of-band click
                SelectedNode = null;

                m_selectCount = 0;

                if (treeView.ContextMenu == null)
                    treeView.ContextMenu = new ContextMenu();
                else
                    treeView.ContextMenu.MenuItems.Clear();
                
                // Undo is enabled when either undo slot holds a node, as Undo() acts on either.
                itemUndo.Enabled = m_deletedNode.node != null || m_addedNode.node != null;
                treeView.ContextMenu.MenuItems.Add(itemUndo);

                return;
            }

            //  Lock down the current selection
            if (node != treeView.SelectedNode)
            {
                // The first click on a node selects it (count 1); a later click on the same node
                // sets count 2, which allows a rename.
                SelectedNode = node;
                m_selectCount = 1;
            }
            else
                m_selectCount = 2;

            //  Process async handler commands (good for items that are cheap to configure)

            switch (e.Button)
            {
                case MouseButtons.Left:

                    if (e.Clicks == 1)
                        BeginLabelEdit(node);

                    if (e.Clicks > 1 && node.HasProperties && PropertyOpen != null)
                    {
                        var args = new PropertyPanelEventArgs(node);
                        PropertyOpen(this, args);

                        //  Decode the response
                        m_bOpeningProperties = ! args.AlreadyOpen;
                    }
                    break;

                case MouseButtons.Right:
                    break;
            }
            
            //  Grab a context menu from the implementor
            treeView.ContextMenu = node.ActiveContextMenu();

            // A node that returns no menu gets no context menu at all, not even the built-in
            // Delete and Undo items.
            if (treeView.ContextMenu == null)
                return;

            //  Append final stuff onto the end of the menu
            //  (done this way since there could be nothing in the returned menu)
            
            ClipboardBits clips = node.ClipboardActions();

            if (clips != ClipboardBits.None)
            {
                treeView.ContextMenu.MenuItems.Add("-");

                if ((clips & ClipboardBits.Cut) != 0)
                    treeView.ContextMenu.MenuItems.Add("Cut", handler);

                if ((clips & ClipboardBits.Copy) != 0)
                    treeView.ContextMenu.MenuItems.Add("Copy", handler);

                // Paste shows only if the node allows it and the clipboard node could be inserted
                // here.
                if ((clips & ClipboardBits.Paste) != 0 && ValidClipboardContents)
                    treeView.ContextMenu.MenuItems.Add("Paste", handler);
            }

            treeView.ContextMenu.MenuItems.Add("-");

            itemDelete.Enabled = node.CanDelete;
            treeView.ContextMenu.MenuItems.Add(itemDelete);

            itemUndo.Enabled = m_deletedNode.node != null || m_addedNode.node != null;
            treeView.ContextMenu.MenuItems.Add(itemUndo);

            treeView.ContextMenu.MenuItems.Add("-");

            if (m_bEditable && node.Editable)
                treeView.ContextMenu.MenuItems.Add("Rename", handler);

            if (node.HasProperties && PropertyOpen != null)
            {
                treeView.ContextMenu.MenuItems.Add("-");
                treeView.ContextMenu.MenuItems.Add("Properties", handler);
            }
        }

        private void treeView_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            //  Have to clear in case it was set and user changes mind without moving the mouse
            m_dragInfo.dragSource = null;
            m_dragInfo.dragToNode = null;
        }

        private void treeView_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            //  Guard the operation
            if (m_bFrozen)
                return;

            switch (e.KeyCode)
            {
                case Keys.Escape:
                    //  Have to clear in case it was set and user changes mind with keyboard
                    m_dragInfo.dragSource = null;
                    m_dragInfo.dragToNode = null;
                    break;
                case Keys.Back:
                    // Alt+Backspace is another Undo key, next to Ctrl+Z.
                    if (e.Modifiers == Keys.Alt)
                        Undo();
                    break;
                case Keys.Delete:
                    //  Surely not the best way to do this
                    if (e.Modifiers == Keys.Shift)
                        HandleCommand("Cut");
                    else
                        DeleteNode(treeView.SelectedNode as TreeControlNode);
                    break;
                case Keys.X:
                    if (e.Modifiers == Keys.Control)
                        HandleCommand("Cut");
                    break;
                case Keys.C:
                    if (e.Modifiers == Keys.Control)
                        HandleCommand("Copy");
                    break;
                case Keys.V:
                    if (e.Modifiers == Keys.Control)
                        HandleCommand("Paste");
                    break;
                case Keys.Z:
                    if (e.Modifiers == Keys.Control)
                        Undo();
                    break;
                case Keys.Insert:
                    // Shift+Insert pastes and Ctrl+Insert copies, the older Windows clipboard
                    // keys.
                    if (e.Modifiers == Keys.Shift)
                        HandleCommand("Paste");
                    else if (e.Modifiers == Keys.Control)
                        HandleCommand("Copy");
                    break;
            }
        }

        //  Local flags and variables

        bool m_bDirty = false;
        bool m_bRestoreState = false;

        //  State variables to show the event level status

        int m_selectCount = 0;
        bool m_bFrozen = false;
        bool m_bOpeningProperties = false;

        /// <summary>
        /// Central control for operation dirty flag
        /// </summary>
        /// <param name="state">State of the tree</param>
        private void Dirty(bool state, bool cleanAdd, bool cleanDelete)
        {
            // cleanAdd and cleanDelete choose which undo slot is cleared, so each action keeps
            // only the rollback data that belongs to it.
            if (cleanAdd)
            {
                m_addedNode.node = null;
                m_addedNode.parent = null;
            }

            if (cleanDelete)
            {
                m_deletedNode.node = null;
                m_deletedNode.parent = null;
            }

            //  Standard reset to invalidate operation
            m_labelEditNode = null;

            //  Don't go kicking off event if not necessary
            bool old = m_bDirty;    //  Save previous

            m_bDirty = state;

            // OnDirty fires only when the state goes from clean to dirty, not on every change
            // while already dirty.
            if (m_bDirty && !old)
                if (OnDirty != null)
                    OnDirty(this, System.EventArgs.Empty);
        }

        #endregion

        #region Attribute Interface Management

        /// <summary>
        /// Editable flag (default false)
        /// </summary>
        [Browsable(true),
         Description("Tree editable attribute"),
         Category("Welvitor"),
         DefaultValue(false)]
        public bool Editable
        {
            get { return m_bEditable; }
            set { m_bEditable = value; }
        }

        /// <summary>
        /// Add checkboxes to the tree view nodes
        /// </summary>
        [Browsable(true),
         Description("Tree with checkboxes"),
         Category("Welvitor")]
        public bool CheckBoxes
        {
            get { return treeView.CheckBoxes; }
            set
            {
                //  CheckBoxes setting forces restoration of treeview
                //  Have to do it with a state test to make it repaint
                //  Guarding against the case attach has never been active (empty view still has default node)
                if (treeView.Nodes.Count == 0 || ! (treeView.Nodes[0] is TreeControlNode))
                {
                    treeView.CheckBoxes = value;
                    return;
                }

                TreeControlNode root = treeView.Nodes[0] as TreeControlNode;

                // Changing CheckBoxes rebuilds the native view, which loses per-node state; every
                // node's state is saved first and restored afterwards.
                root.KeepState();
                TreeState(root, true);

                // The rebuild and restoring check states raise AfterCheck; the flag, held across
                // both, stops those events from running radio logic or node callbacks.
                m_bRestoreState = true;
                treeView.CheckBoxes = value;
                root.RestoreState();
                TreeState(root, false);
                m_bRestoreState = false;
            }
        }

        /// <summary>
        /// Labels must be unique in tree
        /// </summary>
        [Browsable(true),
         DefaultValue(true),
         Category("Welvitor"),
         Description("Labels must be unique within branch")]
        public bool UniqueLabel
        {
            get { return m_bUniqueLabel; }
            set { m_bUniqueLabel = value; }
        }

        /// <summary>
        /// Allow items to be dropped onto this tree-a-roo
        /// </summary>
        /// <remarks>
        /// Very basic drop and drag of tree nodes only.
        /// </remarks>
        [Browsable(true),
         Description("Allow items to be dropped"),
         Category("Welvitor")]
        public override bool AllowDrop
        {
            get { return treeView.AllowDrop; }
            set { treeView.AllowDrop = value; }
        }

        /// <summary>
        /// Allow items to be drag target
        /// </summary>
        /// <remarks>
        /// Very basic drop and drag of tree nodes only.
        /// </remarks>
        [Browsable(true),
         Description("Tree can be a drag source"),
         Category("Welvitor")]
        public bool AllowDrag
        {
            get { return m_dragInfo.bAllowDrag; }
            set { m_dragInfo.bAllowDrag = value; }
        }

        /// <summary>
        /// Access to selected node within the tree
        /// </summary>
        [Category("Welvitor"),
         Description("Change the selected node")]
        public TreeControlNode SelectedNode
        {
            get { return treeView.SelectedNode as TreeControlNode; }
            set
            {
                //  Operate if there is a change
                if (treeView.SelectedNode == value)
                    return;

                treeView.SelectedNode = value;
                m_selectedNode = value;

                //  Special test for null selected node
                if (NodeSelected != null && m_selectedNode == null)
                    NodeSelected(this, new TreeViewEventArgs(null));
            }
        }

        /// <summary>
        /// Allow changing the show icons property
        /// </summary>
        [Browsable(true),
         Category("Welvitor"),
         Description("Show or hide the icons"),
         DefaultValue(false)]
        public bool ShowIcons
        {
            get { return m_bShowImages; }
            set
            {
                m_bShowImages = value;

                //  Overriding icons off/on is only useful if icon set is attached first
                if (m_imageList == null)
                    return;

                //  Also, if there is no tree attached, doesn't make any sense
                if (treeView.Nodes.Count == 0 || !(treeView.Nodes[0] is TreeControlNode))
                    return;

                TreeControlNode root = treeView.Nodes[0] as TreeControlNode;

                // Swapping the ImageList rebuilds the displayed items, so node state is saved
                // before the swap and restored after it.
                root.KeepState();
                TreeState(root, true);

                if (value)
                {
                    if (m_imageList == null)
                        return;

                    treeView.ImageList = m_imageList;
                }
                else
                    treeView.ImageList = null;

                // Restoring can raise AfterCheck, so the restore flag is set across it for the
                // same reason as in CheckBoxes.
                m_bRestoreState = true;
                root.RestoreState();
                TreeState(root, false);
                m_bRestoreState = false;
            }
        }

        /// <summary>
        /// Make tree event-unresponsive
        /// </summary>
        [Browsable(true),
         Category("Welvitor"),
         Description("Show or hide the icons"),
         DefaultValue(false)]
        public bool Freeze
        {
            get { return m_bFrozen; }
            set
            {
                m_bFrozen = value;

                //  Special rule for drag source
                if (m_bFrozen)
                {
                    m_dragInfo.dragSource = null;   //  Don't allow operation to continue
                    m_deletedNode.node = null;      //  Don't allow undo
                    m_addedNode.node = null;        //  Of either half of a move
                }
            }
        }

        /// <summary>
        /// Query if tree has undergone an operation since last save
        /// </summary>
        public bool IsDirty
        {
            get { return m_bDirty; }
        }

        #endregion

        #region Misc Maintenance Operations

        /// <summary>
        /// The hosted tree view
        /// </summary>
        private System.Windows.Forms.TreeView treeView;

        /// <summary>
        /// Standard designer support
        /// </summary>
        private System.ComponentModel.Container components = null;

        //  Used in detecting editing requests to compensate for
        //  spotty event handling in the underlying windows version.
        //  Microsoft treeview doesn't always display label correctly
        //  in terms of edit time and it can be buggy if labels are short
        //  because it changes the labels as the edit control fluxes.

        private bool m_bEditable = false;
        private bool m_bUniqueLabel = true;

        /// <summary>
        /// Private storage for retrieving/setting the selected node
        /// </summary>
        private TreeControlNode m_selectedNode = null;

        /// <summary>
        /// Hold a node ref so we can commit or cancel an edit later
        /// </summary>
        private TreeControlNode m_labelEditNode = null;

        /// <summary>
        /// Hold onto a node on the third clipboard (cut/copy/paste means undo is last win)
        /// </summary>
        /// <remarks>
        /// This has to use clone or a deep copy operation that does a cast operation
        /// </remarks>
        private TreeControlNode m_nodeOnClipboard = null;

        /// <summary>
        /// Drag state and variables
        /// </summary>
        DragInfo m_dragInfo;

        /// <summary>
        /// Storage for saving information about recently deleted or added action
        /// </summary>
        struct RollbackNode
        {
            internal TreeControlNode node;
            internal TreeControlNode parent;
            internal int index;
        }

        /// <summary>
        /// Rollback recently deleted node (undo buffer for cut action)
        /// </summary>
        RollbackNode m_deletedNode;

        /// <summary>
        /// History tracking for the location of added nodes
        /// </summary>
        RollbackNode m_addedNode;

        /// <summary>
        /// List of images managed with images
        /// </summary>
        ImageList m_imageList = null;

        /// <summary>
        /// Show (or not) the images (toggle control for the tree)
        /// </summary>
        private bool m_bShowImages = false;

        #endregion
    }
}
