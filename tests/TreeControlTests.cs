/*
 * Xunit facts that drive a TreeControl only through user-level input. Each builds a Harness
 * holding Root { A { A1, A2 }, B, C }, sends keys, clicks, right-click menu items and drags to the
 * hosted TreeView, then reads node order, selection, flags and menu contents back. A right-click
 * through Harness.Item also makes the clicked node the target of later keys, as the paste tests
 * show. Drag key states use the Windows bits 8 for Ctrl and 2 for the right button.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Welvitor.Controls.Tests
{
    public class TreeControlTests
    {
        [Fact]
        public void AttachTreeShowsTheRootExpandedWithIconsAndNullEmptiesTheView()
        {
            var images = new ImageList();
            images.Images.Add(new Bitmap(16, 16));
            using (var h = new Harness(images))
            {
                // With an image list passed in, attaching shows Root as the view's one top node,
                // with Root and A expanded and the view enabled.
                Assert.Same(h.Root, h.View.Nodes[0]);
                Assert.True(h.Root.IsExpanded && h.A.IsExpanded);
                Assert.Same(images, h.View.ImageList);
                Assert.True(h.View.Enabled);

                // Attaching null clears the nodes, drops the image list even though one is passed
                // again, and disables the view.
                h.Tree.AttachTree(null, images);
                Assert.Empty(h.View.Nodes);
                Assert.Null(h.View.ImageList);
                Assert.False(h.View.Enabled);
            }
        }

        [Fact]
        public void DeleteRemovesADeletableNodeMarksTheTreeDirtyOnceAndNeverTakesTheRoot()
        {
            using (var h = new Harness())
            {
                // Root holds A, B, C; deleting B leaves A, C and moves the selection to C, the
                // node that followed it.
                h.Tree.SelectedNode = h.B;
                h.Key(Keys.Delete);
                Assert.Equal(new[] { "A", "C" }, h.Root.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Same(h.C, h.Tree.SelectedNode);
                Assert.True(h.Tree.IsDirty);

                // A second delete, from the menu, leaves only A, yet OnDirty has fired just once
                // over both changes.
                h.Item(h.C, "Delete").PerformClick();
                Assert.Single(h.Root.Nodes);
                Assert.Equal(1, h.Dirty);

                // Root was built with CanDelete false, so Delete leaves it in place.
                h.Tree.SelectedNode = h.Root;
                h.Key(Keys.Delete);
                Assert.Same(h.Root, h.View.Nodes[0]);
            }
        }

        [Fact]
        public void DeleteMovesTheSelectionToTheNextNodeTheNewLastChildOrThePlaceOfAnEmptiedParent()
        {
            using (var h = new Harness())
            {
                // Deleting A1 selects A2, its next sibling.
                h.Tree.SelectedNode = h.A1;
                h.Key(Keys.Delete);
                Assert.Same(h.A2, h.Tree.SelectedNode);

                // C is Root's last child, so with no next node the selection goes to B, the new
                // last child.
                h.Tree.SelectedNode = h.C;
                h.Key(Keys.Delete);
                Assert.Same(h.B, h.Tree.SelectedNode);

                // A2 is now A's only child; deleting it empties A, and the selection lands on B,
                // not on A.
                h.Tree.SelectedNode = h.A2;
                h.Key(Keys.Delete);
                Assert.Same(h.B, h.Tree.SelectedNode);
            }
        }

        [Fact]
        public void UndoTakesBackTheLastDeleteMoveOrCopyOnce()
        {
            using (var h = new Harness())
            {
                h.Tree.SelectedNode = h.B;
                // Undo puts B back at its old index 1; a second Ctrl+Z finds nothing left to take
                // back and the count stays 3.
                h.Key(Keys.Delete);
                h.Key(Keys.Control | Keys.Z);
                Assert.Same(h.B, h.Root.Nodes[1]);
                h.Key(Keys.Control | Keys.Z);
                Assert.Equal(3, h.Root.Nodes.Count);

                // A plain drop inserts C before A; Alt+Backspace is a second undo key and sends C
                // back to index 2.
                h.Drop(h.C, h.A);
                Assert.Same(h.C, h.Root.Nodes[0]);
                h.Key(Keys.Alt | Keys.Back);
                Assert.Same(h.C, h.Root.Nodes[2]);

                // KeyState 8 makes the drop a copy, giving four children; the menu's Undo takes
                // the added node away, leaving A, B, C.
                h.Drop(h.C, h.A, 8);
                Assert.Equal(4, h.Root.Nodes.Count);
                h.Item(h.B, "Undo").PerformClick();
                Assert.Equal(new[] { "A", "B", "C" }, h.Root.Nodes.Cast<TreeNode>().Select(n => n.Text));
            }
        }

        [Fact]
        public void CutCopyAndPasteWorkFromTheKeysAndTheMenu()
        {
            using (var h = new Harness())
            {
                h.Tree.SelectedNode = h.B;
                // Ctrl+X takes B out of the tree at once. Pasting with A selected inserts B before
                // A, and Shift+Insert pastes again, so the clipboard survives a paste and a second
                // B lands at index 1.
                h.Key(Keys.Control | Keys.X);
                Assert.Null(h.B.TreeView);
                h.Tree.SelectedNode = h.A;
                h.Key(Keys.Control | Keys.V);
                Assert.Equal("B", h.Root.Nodes[0].Text);
                h.Key(Keys.Shift | Keys.Insert);
                Assert.Equal("B", h.Root.Nodes[1].Text);

                h.Tree.SelectedNode = h.C;
                // Shift+Delete is a cut key.
                h.Key(Keys.Shift | Keys.Delete);
                Assert.Null(h.C.TreeView);

                h.Tree.SelectedNode = h.A1;
                // Ctrl+Insert copies A1, and the menu's Paste on A2 inserts the copy before A2.
                h.Key(Keys.Control | Keys.Insert);
                h.Item(h.A2, "Paste").PerformClick();
                Assert.Equal(new[] { "A1", "A1", "A2" }, h.A.Nodes.Cast<TreeNode>().Select(n => n.Text));

                // Copy then Cut from the menu: the cut removes one A1 (3 to 2), and the next paste
                // adds one back.
                h.Item(h.A1, "Copy").PerformClick();
                h.Item(h.A1, "Cut").PerformClick();
                Assert.Equal(2, h.A.Nodes.Count);
                h.Item(h.A2, "Paste").PerformClick();
                Assert.Equal(3, h.A.Nodes.Count);
            }
        }

        [Fact]
        public void PasteFollowsTheTargetsCanMoveNode()
        {
            using (var h = new Harness())
            {
                h.Tree.SelectedNode = h.C;
                h.Key(Keys.Control | Keys.C);

                // With only AddChild allowed, the pasted C becomes B's child, not B's sibling; the
                // right-click in Item left B as the paste target.
                h.B.Moves = MoveNodeBits.AddChild;
                Assert.NotNull(h.Item(h.B, "Paste"));
                h.Key(Keys.Control | Keys.V);
                Assert.Equal("C", h.B.Nodes[0].Text);

                // With nothing allowed the menu drops Paste and Ctrl+V adds nothing: Root still
                // has A, B, C and B one child, so 3 + 1 = 4.
                h.A.Moves = MoveNodeBits.None;
                Assert.Null(h.Item(h.A, "Paste"));
                h.Key(Keys.Control | Keys.V);
                Assert.Equal(4, h.Root.Nodes.Count + h.B.Nodes.Count);
            }
        }

        [Fact]
        public void APastedNodeIsAFullCopyOfTheOriginal()
        {
            using (var h = new Harness())
            {
                h.Tree.PropertyOpen += (s, e) => { };
                h.Tree.SelectedNode = h.A;
                // Copying A and pasting at B puts the copy at index 1, before B.
                h.Key(Keys.Control | Keys.C);
                h.Tree.SelectedNode = h.B;
                h.Key(Keys.Control | Keys.V);

                var copy = (Node)h.Root.Nodes[1];
                var kid = (Node)copy.Nodes[0];
                // The pasted node is a new object whose flags, and its child's, match the
                // originals, and its menu offers Rename, Properties and an enabled Delete.
                Assert.NotSame(h.A, copy);
                Assert.True(copy.CanDelete && copy.Editable && copy.HasProperties);
                Assert.True(kid.CanDelete && kid.Editable && kid.HasProperties);
                Assert.NotNull(h.Item(copy, "Rename"));
                Assert.NotNull(h.Item(copy, "Properties"));
                Assert.True(h.Item(copy, "Delete").Enabled);
            }
        }

        [Fact]
        public void ADragMovesCtrlCopiesAndTheRightButtonAsksWithTheDropMenu()
        {
            using (var h = new Harness())
            {
                // Drop returns the effect DragOver chose; a plain drag moves C before A.
                Assert.Equal(DragDropEffects.Move, h.Drop(h.C, h.A));
                Assert.Same(h.C, h.Root.Nodes[0]);

                // Ctrl copies C before B, so Root reads C, A, C, B, with h.C still first.
                Assert.Equal(DragDropEffects.Copy, h.Drop(h.C, h.B, 8));
                Assert.Equal(new[] { "C", "A", "C", "B" }, h.Root.Nodes.Cast<TreeNode>().Select(n => n.Text));

                // With the right button the Harness raises no DragDrop; the control only records
                // the button. Setting dragToNode by hand and clicking Move Here performs the drop
                // menu's choice, moving B before A: C, B, A, C.
                Assert.Equal(DragDropEffects.Move, h.Drop(h.B, h.A, 2));
                Assert.True((bool)h.DragState("bRightMouseButton"));
                h.DragState("dragToNode", h.A);
                var menu = (ContextMenu)h.DragState("dropMenu");
                Assert.Equal(new[] { "Copy Here", "Move Here", "-", "Cancel" }, menu.MenuItems.Cast<MenuItem>().Select(i => i.Text));
                menu.MenuItems[1].PerformClick();
                Assert.Same(h.B, h.Root.Nodes[1]);

                // Cancel on a right-drag of A over h.C leaves A at index 2 and clears the drag
                // source.
                h.Drop(h.A, h.C, 2);
                h.DragState("dragToNode", h.C);
                menu.MenuItems[3].PerformClick();
                Assert.Same(h.A, h.Root.Nodes[2]);
                Assert.Null(h.DragState("dragSource"));
            }
        }

        [Fact]
        public void ARefusingTargetTheDraggedNodeItselfOrItsOwnBranchTakesNothing()
        {
            using (var h = new Harness())
            {
                // A refusing target gives the effect None. Dropping C on itself, as a move or a
                // copy, and dropping A onto its own child A1 all change nothing, so the order
                // stays A, B, C and IsDirty stays false.
                h.A.Moves = MoveNodeBits.None;
                Assert.Equal(DragDropEffects.None, h.Drop(h.C, h.A));
                h.Drop(h.C, h.C);
                h.Drop(h.C, h.C, 8);
                h.Drop(h.A, h.A1);
                Assert.Same(h.A, h.A1.Parent);
                Assert.Equal(new[] { "A", "B", "C" }, h.Root.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.False(h.Tree.IsDirty);
            }
        }

        [Fact]
        public void ASecondClickRenamesAndOnlyARealChangeCallsOnLabelChanged()
        {
            using (var h = new Harness())
            {
                // The first click only selects B; a second click on the selected node opens its
                // editor.
                h.Click(h.B);
                Assert.False(h.B.IsEditing);
                Assert.True(h.StartRename(h.B));
                // Ending with the unchanged label shows no message box and makes no OnLabelChanged
                // call.
                Assert.Null(h.EndRename(h.B, "B"));
                Assert.Null(h.B.Changed);

                Assert.True(h.StartRename(h.B));
                Assert.Null(h.EndRename(h.B, "Bee"));
                Assert.Equal("Bee", h.B.Changed);

                // The menu's Rename opens the editor without the two clicks.
                h.Item(h.C, "Rename").PerformClick();
                Assert.True(h.C.IsEditing, "menu");
            }
        }

        [Fact]
        public void ABlankLabelIsRefusedWithAMessage()
        {
            using (var h = new Harness())
            {
                h.StartRename(h.B);
                // An empty label brings up a message box captioned Tree Node Edit, which the
                // Harness closes; the label stays B and OnLabelChanged is not called.
                Assert.Equal("Tree Node Edit", h.EndRename(h.B, ""));
                Assert.Null(h.B.Changed);
                Assert.Equal("B", h.B.Text);
            }
        }

        [Fact]
        public void ANodeOrTreeThatIsNotEditableIsNotRenamed()
        {
            using (var h = new Harness())
            {
                // If either the node's or the control's Editable is false, both the second-click
                // editor and the Rename item are withheld.
                h.B.Editable = false;
                Assert.False(h.StartRename(h.B));
                Assert.Null(h.Item(h.B, "Rename"));

                h.Tree.Editable = false;
                Assert.False(h.StartRename(h.C));
                Assert.Null(h.Item(h.C, "Rename"));
            }
        }

        [Fact]
        public void UniqueLabelRefusesALabelThatASiblingHas()
        {
            using (var h = new Harness())
            {
                // UniqueLabel is on without being set: renaming B to its sibling's label C is
                // refused with the same message. Turning it off lets the duplicate through.
                h.StartRename(h.B);
                Assert.Equal("Tree Node Edit", h.EndRename(h.B, "C"));
                Assert.Null(h.B.Changed);

                h.Tree.UniqueLabel = false;
                h.StartRename(h.B);
                Assert.Null(h.EndRename(h.B, "C"));
                Assert.Equal("C", h.B.Changed);
            }
        }

        [Fact]
        public void PropertiesOpenOnADoubleClickOrTheMenuAndAlreadyOpenLetsTheToggleThrough()
        {
            using (var h = new Harness())
            {
                var opened = new System.Collections.Generic.List<TreeControlNode>();
                bool alreadyOpen = false;
                // The handler records each node and reports AlreadyOpen back to the control.
                h.Tree.PropertyOpen += (s, e) => { opened.Add(e.Node); e.AlreadyOpen = alreadyOpen; };

                // Calling Collapse right after the double-click checks whether the control lets
                // the expand state change. While the handler says the properties were not already
                // open, A stays expanded; once it says they were, the collapse goes through.
                h.Click(h.A, MouseButtons.Left, 2);
                h.A.Collapse();
                Assert.True(h.A.IsExpanded);

                alreadyOpen = true;
                h.Click(h.A, MouseButtons.Left, 2);
                h.A.Collapse();
                Assert.False(h.A.IsExpanded);

                // The menu's Properties raises the same event, so the list reads A, A, B.
                h.Item(h.B, "Properties").PerformClick();
                Assert.Equal(new TreeControlNode[] { h.A, h.A, h.B }, opened);
            }
        }

        [Fact]
        public void ADoubleClickOnANodeWithoutPropertiesOpensNothingAndToggles()
        {
            using (var h = new Harness())
            {
                int opened = 0;
                h.Tree.PropertyOpen += (s, e) => opened++;
                // Without properties the double-click raises no event, the collapse goes through
                // and the menu has no Properties item.
                h.A.HasProperties = false;
                h.Click(h.A, MouseButtons.Left, 2);
                h.A.Collapse();
                Assert.Equal(0, opened);
                Assert.False(h.A.IsExpanded);
                Assert.Null(h.Item(h.A, "Properties"));
            }
        }

        [Fact]
        public void TheNodeMenuOffersItsOwnItemsThenWhatCanAct()
        {
            using (var h = new Harness())
            {
                h.Tree.PropertyOpen += (s, e) => { };
                h.B.CanDelete = false;
                // No Paste appears while nothing has been copied. The node's own items come first,
                // then groups split by separators; Delete and Undo are listed but disabled, since
                // B cannot be deleted and nothing has changed yet.
                h.Click(h.B, MouseButtons.Right);
                Assert.Equal(new[] { "Own", "-", "Cut", "Copy", "-", "Delete", "Undo", "-", "Rename", "-", "Properties" },
                    h.View.ContextMenu.MenuItems.Cast<MenuItem>().Select(i => i.Text));
                Assert.False(h.Item(h.B, "Delete").Enabled);
                Assert.False(h.Item(h.B, "Undo").Enabled);

                // Ctrl+C copies B, the node the right-click selected; Paste then appears on C, and
                // after Ctrl+V the menu's Undo is enabled.
                h.Key(Keys.Control | Keys.C);
                Assert.NotNull(h.Item(h.C, "Paste"));
                h.Key(Keys.Control | Keys.V);
                Assert.True(h.Item(h.C, "Undo").Enabled);
            }
        }

        [Fact]
        public void RightClickingEmptySpaceClearsTheSelectionAndOffersUndo()
        {
            using (var h = new Harness())
            {
                TreeControlNode selected = h.B;
                h.Tree.NodeSelected += (s, e) => selected = e.Node as TreeControlNode;
                h.Tree.SelectedNode = h.B;
                // A null node makes the Harness click at (150, 150). That clears the selection,
                // raises NodeSelected with null, and leaves a menu holding only a disabled Undo.
                h.Click(null, MouseButtons.Right);
                Assert.Null(selected);
                Assert.Null(h.Tree.SelectedNode);
                Assert.Equal("Undo", h.View.ContextMenu.MenuItems.Cast<MenuItem>().Single().Text);
                Assert.False(h.View.ContextMenu.MenuItems[0].Enabled);

                // After a copy drop the same Undo is enabled and removes the copy.
                h.Drop(h.C, h.A, 8);
                h.Click(null, MouseButtons.Right);
                Assert.True(h.View.ContextMenu.MenuItems[0].Enabled);
                h.View.ContextMenu.MenuItems[0].PerformClick();
                Assert.Equal(3, h.Root.Nodes.Count);
            }
        }

        [Fact]
        public void CheckingARadioChildUnchecksItsSiblingsAndCallsOnChecked()
        {
            using (var h = new Harness())
            {
                h.Tree.CheckBoxes = true;
                // Making A a radio node checks its first child A1. Checking A2 unchecks A1 and
                // calls A2's OnChecked once.
                h.A.RadioNode = true;
                Assert.True(h.A1.Checked);
                h.A2.Checked = true;
                Assert.False(h.A1.Checked);
                Assert.Equal(1, h.A2.Checks);

                // B and C are not under a radio node, so both stay checked.
                h.B.Checked = true;
                h.C.Checked = true;
                Assert.True(h.B.Checked);
            }
        }

        [Fact]
        public void CheckBoxesOnOrOffKeepsEveryNodesStateWithoutCallbacks()
        {
            using (var h = new Harness())
            {
                h.Tree.CheckBoxes = true;
                h.Root.Checked = h.A2.Checked = true;
                h.A.Collapse();
                var all = new[] { h.Root, h.A, h.A1, h.A2, h.B, h.C };
                // Sums the OnChecked calls so far, so the toggle below can be shown to add none.
                int before = all.Sum(n => n.Checks);

                // Turning check boxes off and on keeps each node's check, Root's expansion and A's
                // collapse.
                h.Tree.CheckBoxes = false;
                h.Tree.CheckBoxes = true;
                Assert.Equal(new[] { true, false, false, true, false, false }, all.Select(n => n.Checked));
                Assert.True(h.Root.IsExpanded);
                Assert.False(h.A.IsExpanded);
                Assert.Equal(before, all.Sum(n => n.Checks));
            }
        }

        [Fact]
        public void ShowIconsHidesAndShowsTheImagesAndKeepsEachNodesState()
        {
            var images = new ImageList();
            using (var h = new Harness(images))
            {
                h.Tree.CheckBoxes = true;
                h.B.Checked = true;
                // Hiding icons clears the view's image list, and showing them restores the same
                // list. B's check and A's expansion survive both, and OnChecked has run only for
                // the check set above.
                h.Tree.ShowIcons = false;
                Assert.Null(h.View.ImageList);
                Assert.True(h.B.Checked && h.A.IsExpanded);
                h.Tree.ShowIcons = true;
                Assert.Same(images, h.View.ImageList);
                Assert.True(h.B.Checked && h.A.IsExpanded);
                Assert.Equal(1, h.B.Checks);
            }
        }

        [Fact]
        public void FreezeIgnoresMouseKeysAndDragsAndDropsThePendingUndo()
        {
            using (var h = new Harness())
            {
                // Deleting B leaves A, C with C selected and an undo pending; the drag source is
                // then set as if a drag of A had started.
                h.Tree.SelectedNode = h.B;
                h.Key(Keys.Delete);
                h.DragState("dragSource", h.A);
                // While frozen, the click, Delete, ItemDrag and drop of A on C all change nothing.
                h.Tree.Freeze = true;
                h.Click(h.A);
                h.Key(Keys.Delete);
                h.Raise("OnItemDrag", new ItemDragEventArgs(MouseButtons.Left, h.A));
                h.Drop(h.A, h.C, 0, false);
                Assert.Same(h.C, h.Tree.SelectedNode);
                Assert.Equal(new[] { "A", "C" }, h.Root.Nodes.Cast<TreeNode>().Select(n => n.Text));

                // Unfreezing does not bring back the delete's undo: Ctrl+Z leaves two nodes.
                h.Tree.Freeze = false;
                h.Key(Keys.Control | Keys.Z);
                Assert.Equal(2, h.Root.Nodes.Count);

                // Freezing drops a pending undo even when nothing happens while frozen, so the
                // move of C before A stays.
                h.Drop(h.C, h.A);
                h.Tree.Freeze = true;
                h.Tree.Freeze = false;
                h.Key(Keys.Control | Keys.Z);
                Assert.Equal(new[] { "C", "A" }, h.Root.Nodes.Cast<TreeNode>().Select(n => n.Text));
            }
        }

        [Fact]
        public void SelectingANodeCallsOnSelectedAndRaisesNodeSelected()
        {
            using (var h = new Harness())
            {
                var seen = new System.Collections.Generic.List<TreeNode>();
                h.Tree.NodeSelected += (s, e) => seen.Add(e.Node);
                // Setting SelectedNode calls B's OnSelected once, and clearing it raises
                // NodeSelected with null.
                h.Tree.SelectedNode = h.B;
                Assert.Same(h.B, h.Tree.SelectedNode);
                Assert.Equal(1, h.B.Selects);
                h.Tree.SelectedNode = null;
                Assert.Equal(new TreeNode[] { h.B, null }, seen);

                // A control with no tree attached still shows a node in its view; selecting and
                // checking it must not throw, which is all this part checks.
                var bare = new TreeControl { CheckBoxes = true };
                h.Form.Controls.Add(bare);
                var placeholder = ((TreeView)bare.Controls[0]).Nodes[0];
                placeholder.TreeView.SelectedNode = placeholder;
                placeholder.Checked = true;
            }
        }
    }
}
