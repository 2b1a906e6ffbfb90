// Stand-in for iManage Work's COM library and server (not the real iManage product), written for this project.
// Plain WinForms stand-ins for the browse and profile dialogs. Tests find the controls by Name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace IManage
{
    /// <summary>
    /// Two modal WinForms pickers share the DialogForms helpers, and each Show call builds a fresh
    /// form. ManBrowseDialog fills a tree from StartFolder, or else from every top-level folder and
    /// workspace in the database records. Its OK closes the form only when the selected node's
    /// object is a kind the Show flags allow; otherwise the dialog stays open and SelectedObject
    /// stays null. ManProfileDialog prefills its fields from the values already set, then from
    /// PreviousDocument. On OK it copies them back, and a blank class becomes null. Both dialogs
    /// throw once disposed. ShowModal gives the form an owner only when hwnd maps to a WinForms
    /// control.
    /// </summary>
    public class ManBrowseDialog : IDisposable
    {
        private readonly IManDatabase database;
        private bool disposed;

        public ManBrowseDialog(IManDatabase database)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            ShowDocuments = true;
            ShowFolders = true;
            ShowWorkspaces = true;
        }

        public bool ShowDocuments { get; set; }
        public bool ShowFolders { get; set; }
        public bool ShowWorkspaces { get; set; }
        public IManFolder StartFolder { get; set; }
        public object SelectedObject { get; private set; }

        public DialogResult Show(int hwnd)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ManBrowseDialog));
            }
            SelectedObject = null;
            using (Form form = DialogForms.NewForm("Browse", 420, 460))
            {
                TreeView tree = new TreeView { Name = "tree", Dock = DockStyle.Fill, HideSelection = false };
                IEnumerable<IManFolder> roots = StartFolder != null
                    ? new[] { StartFolder }
                    : database.Rec.Folders.Where(f => f.Parent == 0 || f.Workspace).Select(f => IManFolder.Wrap(database, f));
                foreach (IManFolder folder in roots)
                {
                    tree.Nodes.Add(FolderNode(folder));
                }
                Button ok = DialogForms.AddButtons(form, tree);
                ok.Click += (s, e) =>
                {
                    object picked = tree.SelectedNode?.Tag;
                    if (picked != null && CanPick(picked))
                    {
                        SelectedObject = picked;
                        form.DialogResult = DialogResult.OK;
                    }
                };
                return DialogForms.ShowModal(form, hwnd);
            }
        }

        public void Dispose()
        {
            disposed = true;
        }

        private bool CanPick(object item)
        {
            if (item is IManWorkspace)
            {
                return ShowWorkspaces;
            }
            return item is IManFolder ? ShowFolders : item is IManDocument && ShowDocuments;
        }

        private TreeNode FolderNode(IManFolder folder)
        {
            TreeNode node = new TreeNode(folder.Name) { Tag = folder };
            foreach (IManFolder sub in folder.SubFolders)
            {
                node.Nodes.Add(FolderNode(sub));
            }
            if (ShowDocuments)
            {
                foreach (IManDocument doc in folder.Documents)
                {
                    node.Nodes.Add(new TreeNode(doc.Name + " (" + doc.Number + "." + doc.Version + ")") { Tag = doc });
                }
            }
            return node;
        }
    }

    public class ManProfileDialog : IDisposable
    {
        private readonly IManDatabase database;
        private bool disposed;

        public ManProfileDialog(IManDatabase database)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
        }

        public IManDocument PreviousDocument { get; set; }
        public string Description { get; set; }
        public string ClassName { get; set; }
        public IManFolder TargetFolder { get; set; }

        public DialogResult Show(int hwnd)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ManProfileDialog));
            }
            using (Form form = DialogForms.NewForm(PreviousDocument != null ? "New Version" : "Save As", 420, 200))
            {
                TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(8) };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                TextBox description = new TextBox { Name = "description", Dock = DockStyle.Fill };
                description.Text = Description ?? PreviousDocument?.Description ?? "";
                ComboBox cls = new ComboBox { Name = "class", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
                cls.Items.AddRange(database.SearchDocumentClasses(null, null).Select(c => (object)c.Name).ToArray());
                cls.Text = ClassName ?? PreviousDocument?.Class?.Name ?? "";
                ComboBox folder = new ComboBox { Name = "folder", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                IManFolder start = TargetFolder ?? PreviousDocument?.Folders.ItemByIndex(0);
                foreach (FolderRecItem item in database.Rec.Folders.Select(f => new FolderRecItem(IManFolder.Wrap(database, f))))
                {
                    folder.Items.Add(item);
                    if (start != null && item.Folder.FolderID == start.FolderID)
                    {
                        folder.SelectedItem = item;
                    }
                }
                panel.Controls.Add(new Label { Text = "Description", AutoSize = true }, 0, 0);
                panel.Controls.Add(description, 1, 0);
                panel.Controls.Add(new Label { Text = "Class", AutoSize = true }, 0, 1);
                panel.Controls.Add(cls, 1, 1);
                panel.Controls.Add(new Label { Text = "Folder", AutoSize = true }, 0, 2);
                panel.Controls.Add(folder, 1, 2);
                Button ok = DialogForms.AddButtons(form, panel);
                ok.Click += (s, e) =>
                {
                    Description = description.Text;
                    ClassName = string.IsNullOrWhiteSpace(cls.Text) ? null : cls.Text.Trim();
                    TargetFolder = (folder.SelectedItem as FolderRecItem)?.Folder;
                    form.DialogResult = DialogResult.OK;
                };
                return DialogForms.ShowModal(form, hwnd);
            }
        }

        public void Dispose()
        {
            disposed = true;
        }

        // A folder choice: shows "<name> (<id>)" and carries the folder.
        internal sealed class FolderRecItem
        {
            public FolderRecItem(IManFolder folder)
            {
                Folder = folder;
            }

            public IManFolder Folder { get; }

            public override string ToString() => Folder.Name + " (" + Folder.FolderID + ")";
        }
    }

    internal static class DialogForms
    {
        public static Form NewForm(string text, int width, int height)
        {
            return new Form
            {
                Text = text,
                Name = text.Replace(" ", ""),
                Width = width,
                Height = height,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false
            };
        }

        // Adds the content plus a bottom row with "ok" (AcceptButton) and "cancel" (CancelButton); returns ok.
        public static Button AddButtons(Form form, Control content)
        {
            Button ok = new Button { Name = "ok", Text = "OK", Width = 80 };
            Button cancel = new Button { Name = "cancel", Text = "Cancel", Width = 80, DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            form.Controls.Add(content);
            form.Controls.Add(buttons);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return ok;
        }

        public static DialogResult ShowModal(Form form, int hwnd)
        {
            Control owner = hwnd == 0 ? null : Control.FromHandle(new IntPtr(hwnd));
            return owner != null ? form.ShowDialog(owner) : form.ShowDialog();
        }
    }
}
