using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Welvitor.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welvitor.Controls.Tests
{
    /// <summary>
    /// A caller's node: accepts moves, offers the clipboard and a menu of its own, counts its callbacks.
    /// </summary>
    public class Node : TreeControlNode
    {
        public MoveNodeBits Moves = MoveNodeBits.Insert | MoveNodeBits.AddChild;
        public int Checks, Selects;
        public string Changed;

        public Node() { }

        public Node(string text, params Node[] kids) : base(text)
        {
            CanDelete = Editable = HasProperties = true;
            Nodes.AddRange(kids);
        }

        public override MoveNodeBits CanMoveNode(TreeControlNode source) { return Moves; }
        public override ClipboardBits ClipboardActions() { return ClipboardBits.All; }
        public override ContextMenu ActiveContextMenu() { return new ContextMenu(new[] { new MenuItem("Own") }); }
        public override void OnChecked() { Checks++; }
        public override void OnSelected() { Selects++; }
        public override void OnLabelChanged(string label) { Changed = label; }
    }

    /// <summary>
    /// A shown form holding a TreeControl with Root { A { A1, A2 }, B, C } attached; events are raised on
    /// the hosted TreeView so that the control's own handlers run.
    /// </summary>
    public class Harness : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly TreeControl Tree = new TreeControl();
        public readonly TreeView View;
        public readonly Node Root, A, A1, A2, B, C;
        public int Dirty;

        public Harness(ImageList images = null)
        {
            A1 = new Node("A1");
            A2 = new Node("A2");
            A = new Node("A", A1, A2);
            B = new Node("B");
            C = new Node("C");
            Root = new Node("Root", A, B, C) { CanDelete = false };
            Tree.Dock = DockStyle.Fill;
            Tree.AllowDrop = Tree.AllowDrag = Tree.Editable = true;
            Tree.OnDirty += (s, e) => Dirty++;
            Tree.AttachTree(Root, images);
            Form.Controls.Add(Tree);
            Form.Show();
            View = (TreeView)Tree.Controls[0];
        }

        public void Dispose() { Form.Dispose(); }

        public void Raise(string method, EventArgs e)
        {
            MethodInfo m = typeof(TreeView).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { e.GetType() }, null);
            m.Invoke(View, new object[] { e });
        }

        public void Key(Keys keys) { Raise("OnKeyUp", new KeyEventArgs(keys)); }

        public void Click(TreeNode node, MouseButtons button = MouseButtons.Left, int clicks = 1)
        {
            int x = node == null ? 150 : node.Bounds.X + 2, y = node == null ? 150 : node.Bounds.Y + 2;
            Raise("OnMouseDown", new MouseEventArgs(button, clicks, x, y, 0));
        }

        /// <summary>Right-clicks the node and returns the item of its menu with the text, or null.</summary>
        public MenuItem Item(TreeNode node, string text)
        {
            Click(node, MouseButtons.Right);
            return View.ContextMenu.MenuItems.Cast<MenuItem>().FirstOrDefault(i => i.Text == text);
        }

        /// <summary>Clicks a node twice, as a user does to rename it, and reports whether its editor opened.</summary>
        public bool StartRename(TreeNode node)
        {
            Click(node);
            Click(node);
            return node.IsEditing;
        }

        /// <summary>Ends a label edit with the label and returns the caption of the message box it showed.</summary>
        public string EndRename(TreeNode node, string label)
        {
            return CloseMessageBox(() => Raise("OnAfterLabelEdit", new NodeLabelEditEventArgs(node, label)));
        }

        /// <summary>Runs act and closes any form that it opens from another thread; returns that form's caption.</summary>
        public string CloseMessageBox(Action act)
        {
            string seen = null;
            bool done = false;
            var closer = new Thread(() =>
            {
                while (!done && seen == null)
                {
                    Thread.Sleep(50);
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        if (f != Form)
                        {
                            seen = f.Text;
                            f.BeginInvoke(new Action(f.Close));
                        }
                }
            });
            closer.IsBackground = true;
            closer.Start();
            try
            {
                act();
            }
            finally
            {
                done = true;
                closer.Join();
            }
            return seen;
        }

        /// <summary>Sets a field of the control's private drag state, as a drag started by ItemDrag would.</summary>
        public object DragState(string field, object value = null)
        {
            FieldInfo info = typeof(TreeControl).GetField("m_dragInfo", BindingFlags.NonPublic | BindingFlags.Instance);
            object drag = info.GetValue(Tree);
            FieldInfo f = drag.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            if (value != null)
            {
                f.SetValue(drag, value);
                info.SetValue(Tree, drag);
            }
            return f.GetValue(drag);
        }

        /// <summary>
        /// Drags source over target with the key state and drops it, starting the drag unless start is
        /// false; returns the effect DragOver chose.
        /// </summary>
        public DragDropEffects Drop(Node source, TreeNode target, int keyState = 0, bool start = true)
        {
            if (start)
                DragState("dragSource", source);
            var p = View.PointToScreen(new System.Drawing.Point(target.Bounds.X + 2, target.Bounds.Y + 2));
            var e = new DragEventArgs(new DataObject(source), keyState, p.X, p.Y, DragDropEffects.All, DragDropEffects.None);
            Raise("OnDragOver", e);
            DragDropEffects effect = e.Effect;
            if (keyState != 2)
                Raise("OnDragDrop", e);
            return effect;
        }
    }
}
