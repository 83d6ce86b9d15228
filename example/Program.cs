/*
 * Builds a small tree of ExampleNode objects, hosts it in a TreeControl that fills a form, and
 * runs that form as the main window. Each ExampleNode built with a label can be deleted, renamed
 * and have properties. It accepts moves as an insert or as a child, offers all clipboard actions
 * and supplies an empty menu of its own. Main then turns off deletion for the root and wires the
 * control's two events.
 */
using System;
using System.Windows.Forms;
using Welvitor.Controls;

namespace Welvitor.Controls.Example
{
    /// <summary>
    /// A caller's node: takes moves and the clipboard, with a context menu of its own.
    /// </summary>
    class ExampleNode : TreeControlNode
    {
        public ExampleNode() { }

        public ExampleNode(string text, params ExampleNode[] kids) : base(text)
        {
            // Chained assignment sets all three flags true; the parameterless constructor does not
            // set them.
            CanDelete = Editable = HasProperties = true;
            Nodes.AddRange(kids);
        }

        public override MoveNodeBits CanMoveNode(TreeControlNode source)
        {
            return MoveNodeBits.Insert | MoveNodeBits.AddChild;
        }

        public override ClipboardBits ClipboardActions() { return ClipboardBits.All; }

        public override ContextMenu ActiveContextMenu() { return new ContextMenu(); }
    }

    /// <summary>
    /// One window holding a TreeControl, doing the caller's part as the control's remarks show.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var colours = new ExampleNode("Colour",
                new ExampleNode("Red"), new ExampleNode("Green"), new ExampleNode("Blue"));
            colours.RadioNode = true;
            var root = new ExampleNode("Example1", new ExampleNode("Child1"), new ExampleNode("Child2"), colours);
            // Set after construction, since the constructor has just made every node deletable.
            root.CanDelete = false;

            var form = new Form { Text = "TreeControl example" };
            var tree = new TreeControl { Dock = DockStyle.Fill, AllowDrag = true, AllowDrop = true, Editable = true };
            tree.PropertyOpen += (s, e) => MessageBox.Show(e.Node.Text, "Properties");
            tree.OnDirty += (s, e) => form.Text += " (changed)";
            tree.AttachTree(root, null);
            tree.CheckBoxes = true;
            form.Controls.Add(tree);
            Application.Run(form);
        }
    }
}
