/*
 * Tests each hook in spike on controls of a shown form: the test checks the effect, then invokes
 * the returned delegate to confirm the effect stops or is reversed. Expected positions are worked
 * out from where the cursor really is, read back through PointToClient, rather than from fixed
 * numbers. Windows that a hook opens, whether inside a modal loop on this thread or on a worker
 * thread, are found in Application.OpenForms by polling, then recorded and closed so the test can
 * go on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HackButtons;
using Xunit;

// Each test shows a real Form under Xvfb and drives the hooks through the protected mouse
// handlers, after moving the real cursor where a hook reads it. The tests share one class, so
// they run one at a time, as PushPopControl's static stack needs.
public class SpikeTests
{
    static Form Show(params Control[] controls)
    {
        // Manual placement puts the form at a known spot on screen, so cursor positions set
        // through PointToScreen land where the test means. DoEvents lets the shown form handle its
        // first messages before a hook is loaded.
        Form form = new Form { Text = "Title", StartPosition = FormStartPosition.Manual, Location = new Point(40, 40), Size = new Size(500, 400) };
        form.Controls.AddRange(controls);
        form.Show();
        Application.DoEvents();
        return form;
    }

    static void Raise(Control control, string handler, MouseButtons button)
    {
        // Finds the protected handler by name on Control and invokes it directly. The args carry
        // the button, one click and zero coordinates, so any position a hook uses comes from the
        // cursor the test moved.
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(control, new object[] { new MouseEventArgs(button, 1, 0, 0, 0) });
    }

    // Pumps the test thread's messages until the condition holds or ten seconds pass.
    static void WaitFor(Func<bool> condition)
    {
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!condition() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    // A timer that ticks inside any modal loop on this thread, and hands each other top-level
    // form that it finds to seen before closing it.
    static System.Windows.Forms.Timer CloseOthers(Form form, Action<Form> seen)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            // ToArray snapshots the forms first because closing one removes it from OpenForms.
            // TopLevel leaves out forms hosted as child controls, such as the inner form in the
            // PushPop test.
            foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != form && f.TopLevel).ToArray())
            {
                seen(other);
                other.Close();
            }
        };
        timer.Start();
        return timer;
    }

    // Moves the cursor to a point of the form, then raises a mouse move on each target.
    static void MoveOver(Form form, Point point, params Control[] targets)
    {
        Cursor.Position = form.PointToScreen(point);
        // Passing the form raises the move on the form itself; adding the moved control as well
        // checks that neither handler moves it once stopped.
        foreach (Control target in targets)
            Raise(target, "OnMouseMove", MouseButtons.None);
    }

    static Point Centre(Control control)
    {
        // Centre in parent coordinates, using integer halves: an 80x20 label at (100,100) gives
        // (140,110).
        return new Point(control.Left + control.Width / 2, control.Top + control.Height / 2);
    }

    // The code boxes run on a worker thread, each holding it until the box closes. This closes
    // every box once its title is read, until none has come for a second (the first may take up
    // to firstSeconds), and returns the titles.
    static List<string> CloseBoxes(Form form, double firstSeconds)
    {
        List<string> titles = new List<string>();
        DateTime quiet = DateTime.Now.AddSeconds(firstSeconds);
        while (DateTime.Now < quiet)
        {
            Application.DoEvents();
            Form box = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f != form);
            if (box != null)
            {
                titles.Add(box.Text);
                // Invoke runs Close on the thread that owns the box, which frees the worker thread
                // for the next box.
                box.Invoke(new MethodInvoker(box.Close));
                // Each box found restarts a one-second quiet window, so boxes shown one after
                // another are all collected.
                quiet = DateTime.Now.AddSeconds(1);
            }
            Thread.Sleep(20);
        }
        return titles;
    }

    static void LabelClicked(object sender, EventArgs e)
    {
    }

    [Fact]
    public void CodeBehindShowsAMessageBoxForEachHandlerOfTheRightClickedControl()
    {
        Label label = new Label { Text = "Hello" };
        label.Click += LabelClicked;
        // An event whose handlers were all removed leaves an empty entry, which the walk passes.
        label.MouseEnter += LabelClicked;
        label.MouseEnter -= LabelClicked;
        using (Form form = Show(label))
        {
            MulticastDelegate undo = spike.CodeBehindControl.Load(label);
            // A right mouse down on the hooked label brings up the boxes; among their titles, one
            // must name the Click handler and one must mention MouseEventArgs.
            Raise(label, "OnMouseDown", MouseButtons.Right);
            List<string> titles = CloseBoxes(form, 5);
            Assert.Contains(titles, t => t.Contains("LabelClicked"));
            Assert.Contains(titles, t => t.Contains("MouseEventArgs"));

            // After undo, the same right click must show no box within the one-second wait.
            undo.DynamicInvoke();
            Raise(label, "OnMouseDown", MouseButtons.Right);
            Assert.Empty(CloseBoxes(form, 1));
        }
    }

    [Fact]
    public void DodgeStepsTwoPixelsAwayFromTheCursorUntilStopped()
    {
        Button toggle = new Button { Location = new Point(300, 10) };
        Label label = new Label { Location = new Point(100, 100), Size = new Size(100, 40) };
        using (Show(toggle, label))
        {
            MulticastDelegate stop = spike.DodgeControl.Load(toggle);
            // The cursor at (20,12) in a 100x40 label is left of the centre x 50 and above the
            // centre y 20, so the step is +2 on each axis, to (102,102). The assert uses the
            // cursor as read back, in case it landed elsewhere.
            Cursor.Position = label.PointToScreen(new Point(20, 12));
            Point cursor = label.PointToClient(Control.MousePosition);
            Raise(label, "OnMouseMove", MouseButtons.None);
            Assert.Equal(new Point(100 + (cursor.X < 50 ? 2 : -2), 100 + (cursor.Y < 20 ? 2 : -2)), label.Location);

            // The control passed to Load is left out, and a stopped control stays put.
            Raise(toggle, "OnMouseMove", MouseButtons.None);
            Assert.Equal(new Point(300, 10), toggle.Location);
            Point moved = label.Location;
            stop.DynamicInvoke();
            Raise(label, "OnMouseMove", MouseButtons.None);
            Assert.Equal(moved, label.Location);
        }
    }

    [Fact]
    public void FollowCentresTheControlOnTheCursorUntilStopped()
    {
        Label label = new Label { Location = new Point(100, 100), Size = new Size(80, 20) };
        using (Form form = Show(label))
        {
            // Calls the follow routine directly. A move over the form, not over the label, must
            // bring the label's centre onto the cursor; for example, form point (300,200) gives
            // Location (260,190) for an 80x20 label.
            Delegate stop = spike.DodgeControl.DragControl(label);
            MoveOver(form, new Point(300, 200), form);
            Assert.Equal(form.PointToClient(Control.MousePosition), Centre(label));

            stop.DynamicInvoke();
            Point stopped = label.Location;
            MoveOver(form, new Point(200, 250), form, label);
            Assert.Equal(stopped, label.Location);
        }
    }

    [Fact]
    public void PushPopRemovesOnLeftClickAndPutsBackOnRightClick()
    {
        Button toggle = new Button { Location = new Point(300, 10) };
        Label label = new Label { Location = new Point(10, 10) };
        Panel panel = new Panel { Location = new Point(100, 100), Size = new Size(200, 150) };
        using (Form form = Show(toggle, label, panel))
        {
            MulticastDelegate undo = spike.PushPopControl.Load(toggle);
            // A left mouse down on the label takes it off the form, leaving Parent null.
            Raise(label, "OnMouseDown", MouseButtons.Left);
            Assert.Null(label.Parent);

            Cursor.Position = panel.PointToScreen(new Point(100, 75));
            // A right mouse down on the panel puts the label inside the panel, centred on the
            // cursor set at panel point (100,75).
            Raise(panel, "OnMouseDown", MouseButtons.Right);
            Assert.Same(panel, label.Parent);
            Assert.Equal(panel.PointToClient(Control.MousePosition), Centre(label));

            undo.DynamicInvoke();
            Raise(panel, "OnMouseDown", MouseButtons.Left);
            Assert.Same(form, panel.Parent);
        }
    }

    [Fact]
    public void PushPopLeavesFormsAndAnEmptyStackAlone()
    {
        Form inner = new Form { TopLevel = false, Visible = true };
        Panel panel = new Panel { Location = new Point(200, 0) };
        using (Form form = Show(inner, panel))
        {
            string box = null;
            using (CloseOthers(form, f => box = f.Text))
            {
                // Pop on a Form must leave it in place, and Push with nothing stacked must add
                // nothing and open no window; CloseOthers records any window either call shows.
                spike.PushPopControl.GUIControlPop(inner);
                spike.PushPopControl.GUIControlPush(panel);
            }
            Assert.Same(form, inner.Parent);
            Assert.Empty(panel.Controls);
            Assert.Null(box);
        }
    }

    // A panel whose Add throws for one given control, as a parent does that refuses it.
    class RefusingPanel : Panel
    {
        public Control Refused;

        protected override ControlCollection CreateControlsInstance()
        {
            // Panel builds its Controls from this, so every Add to the panel goes through the
            // override below.
            return new RefusingCollection(this);
        }

        class RefusingCollection : ControlCollection
        {
            public RefusingCollection(Control owner) : base(owner)
            {
            }

            public override void Add(Control value)
            {
                // Matches by reference against Refused, which the test sets before each push;
                // other controls are added normally.
                if (value == ((RefusingPanel)Owner).Refused)
                    throw new ArgumentException("Refused");
                base.Add(value);
            }
        }
    }

    [Fact]
    public void PushAddsACopyWithItemsNodesAndEventsWhenAddFails()
    {
        int clicks = 0;
        ListBox list = new ListBox { Name = "List" };
        list.Items.AddRange(new object[] { "First", "Second" });
        list.Click += (sender, e) => clicks++;
        TreeView tree = new TreeView { Location = new Point(150, 0) };
        tree.Nodes.Add("Parent").Nodes.Add("Child");
        RefusingPanel panel = new RefusingPanel { Location = new Point(0, 150), Size = new Size(300, 200) };
        using (Show(list, tree, panel))
        {
            // Refusing the original makes Push add a copy instead. The copy is a single new
            // ListBox with the same Name and Items, and raising Click on it runs the handler wired
            // to the original.
            panel.Refused = list;
            spike.PushPopControl.GUIControlPop(list);
            spike.PushPopControl.GUIControlPush(panel);
            ListBox listCopy = Assert.IsType<ListBox>(Assert.Single(panel.Controls.Cast<Control>()));
            Assert.NotSame(list, listCopy);
            Assert.Equal("List", listCopy.Name);
            Assert.Equal(new[] { "First", "Second" }, listCopy.Items.Cast<string>());
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(listCopy, new object[] { EventArgs.Empty });
            Assert.Equal(1, clicks);

            // Second round, with the tree: its copy is the panel's second child, after the list
            // copy, and carries the Parent and Child nodes.
            panel.Refused = tree;
            spike.PushPopControl.GUIControlPop(tree);
            spike.PushPopControl.GUIControlPush(panel);
            TreeView treeCopy = Assert.IsType<TreeView>(panel.Controls[1]);
            Assert.NotSame(tree, treeCopy);
            Assert.Equal("Parent", treeCopy.Nodes[0].Text);
            Assert.Equal("Child", treeCopy.Nodes[0].Nodes[0].Text);
        }
    }

    [Fact]
    public void EditOpensAPropertyGridOnTheRightClickedControl()
    {
        Button toggle = new Button { Location = new Point(300, 10) };
        Label label = new Label { Text = "Hello" };
        using (Form form = Show(toggle, label))
        {
            MulticastDelegate undo = spike.EditControl.Load(toggle);
            string title = null;
            Size size = Size.Empty;
            object edited = null;
            // The grid window may run a modal loop, so the timer reads its title, size and the
            // grid's SelectedObject from inside that loop and closes it. Meanwhile WaitFor keeps
            // pumping until the grid has been seen.
            using (CloseOthers(form, f => { title = f.Text; size = f.Size; edited = ((PropertyGrid)f.Controls[0]).SelectedObject; }))
            {
                Raise(label, "OnMouseDown", MouseButtons.Right);
                WaitFor(() => edited != null);
            }

            Assert.Same(label, edited);
            // The title is the control's Text, then " : ", then its full type name; the window is
            // 400 by 800.
            Assert.Equal("Hello : System.Windows.Forms.Label", title);
            Assert.Equal(new Size(400, 800), size);
            undo.DynamicInvoke();
        }
    }

    [Fact]
    public void LeetConvertsTheWindowsControlsAndPutsThemBack()
    {
        Button toggle = new Button { Text = "Leet" };
        Label label = new Label { Text = "Hello", Location = new Point(0, 50) };
        using (Form form = Show(toggle, label))
        {
            MulticastDelegate undo = spike.LeetConvert.Load(toggle);
            // By the table in the letters test, H becomes ]-[, e becomes 3, each l becomes 1 and o
            // becomes 0.
            Assert.Equal("]-[3110", label.Text);
            Assert.Equal("Leet", toggle.Text);
            Assert.Equal("Title", form.Text);

            undo.DynamicInvoke();
            Assert.Equal("Hello", label.Text);
        }
    }

    [Fact]
    public void LeetAllFormsConvertsEveryFormAndItsTitle()
    {
        Label label = new Label { Text = "Hello" };
        using (Form first = Show(label))
        using (Form second = Show())
        {
            second.Text = "Hi";
            // Load with no control covers every open form and its title: Title becomes 7!713 and
            // Hi becomes ]-[!, and undo restores each text.
            MulticastDelegate undo = spike.LeetConvert.Load();
            Assert.Equal("]-[3110", label.Text);
            Assert.Equal("7!713", first.Text);
            Assert.Equal("]-[!", second.Text);

            undo.DynamicInvoke();
            Assert.Equal("Hello", label.Text);
            Assert.Equal("Title", first.Text);
            Assert.Equal("Hi", second.Text);
        }
    }

    [Fact]
    public void LeetTableMapsLettersOfEitherCaseAndLeavesTheRest()
    {
        string upper = spike.LeetConvert.ConvertToLeet("ABCDEFGHIJKLMNOPQRSTUVWXYZ");
        Assert.Equal("4/3([)3|=9]-[!J|<1|v|/\\/0|>()_/2$7|_|\\/\\/\\/><`/7_", upper);
        // Lower case gives the upper-case output except for J, which keeps its case: J stays J and
        // j stays j.
        Assert.Equal(upper.Replace('J', 'j'), spike.LeetConvert.ConvertToLeet("abcdefghijklmnopqrstuvwxyz"));
        // Characters outside A to Z pass through, except the full stop, which becomes a comma.
        Assert.Equal("42, ?", spike.LeetConvert.ConvertToLeet("42. ?"));
    }

    [Fact]
    public void DragTogglesFollowingOnRightClickAndUndoStopsIt()
    {
        Button toggle = new Button { Location = new Point(300, 10) };
        Label label = new Label { Location = new Point(100, 100), Size = new Size(80, 20) };
        using (Form form = Show(toggle, label))
        {
            MulticastDelegate undo = spike.DragControl.Load(toggle);
            // The first right click starts following, so a move over the form centres the label on
            // the cursor; a second right click drops it.
            Raise(label, "OnMouseDown", MouseButtons.Right);
            MoveOver(form, new Point(300, 200), form);
            Assert.Equal(form.PointToClient(Control.MousePosition), Centre(label));

            Raise(label, "OnMouseDown", MouseButtons.Right);
            Point dropped = label.Location;
            MoveOver(form, new Point(200, 250), form, label);
            Assert.Equal(dropped, label.Location);

            // Undo during a drag stops it and removes the right-click hook.
            Raise(label, "OnMouseDown", MouseButtons.Right);
            undo.DynamicInvoke();
            // With the hook removed, neither right click starts following, so the last move leaves
            // the label where it is.
            Raise(label, "OnMouseDown", MouseButtons.Right);
            Raise(label, "OnMouseDown", MouseButtons.Right);
            Point undone = label.Location;
            MoveOver(form, new Point(100, 300), form, label);
            Assert.Equal(undone, label.Location);
        }
    }

    [Fact]
    public void EnableTurnsOnEveryControlUnderTheWindow()
    {
        Button disabled = new Button { Enabled = false };
        TextBox nested = new TextBox { Enabled = false };
        Panel panel = new Panel { Location = new Point(100, 100) };
        panel.Controls.Add(nested);
        using (Show(disabled, panel))
        {
            // Loading with the panel also enables the disabled button beside it and the text box
            // inside it, since both sit under the same window; the returned delegate is not used.
            spike.CodeEnable.Load(panel);
            Assert.True(disabled.Enabled);
            Assert.True(nested.Enabled);
        }
    }
}
