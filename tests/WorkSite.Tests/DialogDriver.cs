using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PriraTor.Connectors.WorkSite.Tests
{
    /// <summary>
    /// Plays the user at the screen: each expected step waits for a form with the given name or
    /// title to open, then acts on it. Steps run in order, inside the modal loop of the dialog.
    /// </summary>
    internal sealed class DialogDriver : IDisposable
    {
        private readonly Queue<KeyValuePair<string, Action<Form>>> _steps = new Queue<KeyValuePair<string, Action<Form>>>();
        private readonly HashSet<Form> _handled = new HashSet<Form>();
        private readonly HashSet<Form> _seen_once = new HashSet<Form>();
        private readonly Timer _timer = new Timer { Interval = 50 };

        public DialogDriver()
        {
            _timer.Tick += (sender, args) => Step();
            _timer.Start();
        }

        public List<string> Seen { get; } = new List<string>();

        public DialogDriver On(string form_name_or_title, Action<Form> action)
        {
            _steps.Enqueue(new KeyValuePair<string, Action<Form>>(form_name_or_title, action));
            return this;
        }

        public bool Done => _steps.Count == 0;

        private void Step()
        {
            if (_steps.Count == 0)
            {
                return;
            }

            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Visible && !_handled.Contains(open)
                && (open.Name == _steps.Peek().Key || open.Text == _steps.Peek().Key));
            // A form is acted on at the tick after it was first seen, once its Shown work is done.
            if (form == null || !_seen_once.Remove(form) && _seen_once.Add(form))
            {
                return;
            }

            _handled.Add(form);
            Seen.Add(form.Text);
            _steps.Dequeue().Value(form);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static void Click(Form form, string button_name)
        {
            Find<Button>(form, button_name).PerformClick();
        }

        /// <summary>
        /// Selects the tree node whose tag satisfies the predicate, expanding its parents.
        /// </summary>
        public static void SelectNode(Form form, Func<object, bool> predicate)
        {
            var tree = Find<TreeView>(form, "tree");
            IEnumerable<TreeNode> All(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(node => new[] { node }.Concat(All(node.Nodes)));
            tree.SelectedNode = All(tree.Nodes).First(node => node.Tag != null && predicate(node.Tag));
        }

        public static void SelectItem(Form form, string value)
        {
            var list = Find<ListView>(form, "results");
            var item = list.Items.Cast<ListViewItem>().First(candidate => Equals(candidate.Tag, value));
            item.Selected = true;
            list.FocusedItem = item;
        }
    }
}
