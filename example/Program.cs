/*
 * Builds a demo window of sample controls (a label, a text box, a disabled button, a list box and
 * an expanded tree view) for the hooks in spike to act on. It then adds one toggle button per hook
 * and runs the message loop on the STA thread. Each toggle keeps its own undo delegate, so the
 * hooks can be switched on and off independently of each other.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using HackButtons;

namespace Example
{
    // One window with a few sample controls and a toggle button for each hack. The first press
    // calls that hack's Load with the button itself, the second invokes the delegate it returned.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form { Text = "HackButtons example", Size = new Size(640, 420) };
            form.Controls.Add(new Label { Text = "Hello label", Location = new Point(20, 20) });
            form.Controls.Add(new TextBox { Text = "Some text", Location = new Point(20, 50) });
            form.Controls.Add(new Button { Text = "Disabled", Enabled = false, Location = new Point(20, 80) });
            ListBox listBox = new ListBox { Location = new Point(20, 110), Size = new Size(120, 50) };
            listBox.Items.AddRange(new object[] { "First item", "Second item" });
            form.Controls.Add(listBox);
            TreeView treeView = new TreeView { Location = new Point(20, 170), Size = new Size(160, 80) };
            treeView.Nodes.Add("Parent node").Nodes.Add("Child node");
            treeView.ExpandAll();
            form.Controls.Add(treeView);

            AddHack(form, 0, "Code behind", spike.CodeBehindControl.Load);
            AddHack(form, 1, "Dodge", spike.DodgeControl.Load);
            AddHack(form, 2, "Push/Pop", spike.PushPopControl.Load);
            AddHack(form, 3, "Edit", spike.EditControl.Load);
            AddHack(form, 4, "Leet", spike.LeetConvert.Load);
            AddHack(form, 5, "Drag", spike.DragControl.Load);
            AddHack(form, 6, "Enable", spike.CodeEnable.Load);
            Application.Run(form);
        }

        static void AddHack(Form form, int row, string name, Func<Control, MulticastDelegate> load)
        {
            // Toggles sit in a column at x 480, spaced 40 pixels apart, so row 3 lands at y 20 + 3
            // * 40 = 140.
            CheckBox toggle = new CheckBox { Text = name, Appearance = Appearance.Button, Location = new Point(480, 20 + row * 40), Size = new Size(120, 30) };
            MulticastDelegate undo = null;
            toggle.Click += (sender, e) =>
            {
                // A CheckBox flips Checked before raising Click, so here Checked is already the
                // new state. A later re-check calls Load again and replaces undo, and if Load
                // returned null, unchecking does nothing.
                if (toggle.Checked)
                    undo = load(toggle);
                else if (undo != null)
                    undo.DynamicInvoke();
            };
            form.Controls.Add(toggle);
        }
    }
}
