/*
 * A search-and-pick dialog: SearchFormParameters decides what is searched (custom attribute
 * values, document classes or subclasses, or users), in which database, and how the form is
 * titled. ShowDialog resets the form for each use and keeps the context, client and parameters in
 * fields for the search code. It applies a saved position through FormPosition, and on OK copies
 * the picked name into the ref argument. RunSearch runs on the Search button, on Enter in the
 * search box, or on show when AutoSearch is set; it resolves the database through the client,
 * calls the matching client search with MAX_RESULTS as the cap, and fills the list.
 * AcceptSelection takes the selected row's name and closes with OK.
 */
using IManage;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.WorkSite.Library;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace PriraTor.Connectors.WorkSite.Client
{
    /// <summary>
    /// What the search form looks for and how it is titled; filled by the browse providers.
    /// </summary>
    internal class SearchFormParameters
    {
        /// <summary>
        /// Blank means the database of the client's connection.
        /// </summary>
        public string DatabaseName { get; set; }
        /// <summary>
        /// When true, the search runs as soon as the form is shown, using the preset search text.
        /// </summary>
        public bool AutoSearch { get; set; }
        /// <summary>
        /// Read only in DocumentSubClasses mode, as the parent whose subclasses are searched.
        /// </summary>
        public string ParentDocumentClassName { get; set; }
        /// <summary>
        /// This and CustomAttributeNumber are read only in CustomAttribute mode and are passed
        /// straight to SearchCustomAttributes.
        /// </summary>
        public string ParentCustomAttributeName { get; set; }
        public int CustomAttributeNumber { get; set; }
        public string FormTitle { get; set; }
        public SearchModes SearchMode { get; set; }
        /// <summary>
        /// Read only in Users mode; by default all user types are included.
        /// </summary>
        public UserTypes UserTypeFilter { get; set; } = UserTypes.All;
    }

    /// <summary>
    /// Keeps a dialog's position in a hidden "x,y" setting between uses.
    /// </summary>
    internal static class FormPosition
    {
        /// <summary>
        /// Opens the form at the saved position when the setting holds a readable "x,y" that lies on
        /// a screen; otherwise the form is centred on its owner.
        /// </summary>
        public static void Apply(IContextBase context, Form form, ISetting form_position, IWin32Window owner)
        {
            // The centred placement is set first, so an early return or a rejected value still
            // leaves a sensible start position.
            form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;

            string value = form_position?.Value;
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // A value such as ' 120, 80' gives x 120 and y 80. The point is used only when it lies
            // in some screen's working area, which keeps the dialog from opening off every screen.
            string[] parts = value.Split(',');
            int x, y;
            if (parts.Length == 2
                && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out y)
                && Screen.AllScreens.Any(screen => screen.WorkingArea.Contains(x, y)))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(x, y);
            }
            else
            {
                context?.LogDebugMessage(LogLevel.Debug, "Ignoring form position '" + value + "'");
            }
        }

        /// <summary>
        /// Writes the form's current (or, when minimised or maximised, its normal) position back.
        /// </summary>
        public static void Save(IContextBase context, Form form, ISetting form_position)
        {
            if (form_position == null)
            {
                return;
            }

            try
            {
                // RestoreBounds gives the normal-state position while the form is minimised or
                // maximised, so that state's location is not saved.
                Point location = form.WindowState == FormWindowState.Normal ? form.Location : form.RestoreBounds.Location;
                // Written with the invariant culture to match how Apply parses it, whatever the
                // user's locale; location (120, 80) is stored as '120,80'.
                form_position.Value = location.X.ToString(CultureInfo.InvariantCulture) + "," + location.Y.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // Losing the position must never fail the dialog the user has just answered.
                context?.LogException(LogLevel.Warning, ex, false);
            }
        }
    }

    /// <summary>
    /// Searches custom attribute values, document classes, subclasses or users and lets the user
    /// pick one; the picked value is the object's name.
    /// </summary>
    internal class WorkSiteSearch_Form : Form
    {
        /// <summary>
        /// This cap is passed to every client search, and a result count that reaches it makes the
        /// status ask for a narrower search.
        /// </summary>
        private const int MAX_RESULTS = 200;

        private readonly TextBox _search_text;
        private readonly Button _search_button;
        private readonly ListView _results;
        private readonly Label _status;
        private readonly Button _ok_button;
        private readonly Button _cancel_button;

        /// <summary>
        /// Set by each ShowDialog call and read by the search code while the form is open.
        /// </summary>
        private IContext _context;
        private WorkSiteClient _client;
        private SearchFormParameters _parameters;
        private string _selected_value;

        public WorkSiteSearch_Form()
        {
            _search_text = new TextBox { Name = "searchText", Location = new Point(12, 12), Width = 352, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _search_button = new Button { Name = "searchButton", Text = "&Search", Location = new Point(372, 10), Size = new Size(80, 24), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _results = new ListView
            {
                Name = "results",
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Location = new Point(12, 42),
                Size = new Size(440, 262),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _status = new Label { Name = "status", AutoEllipsis = true, Location = new Point(12, 316), Size = new Size(264, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            // OK closes the form itself (see AcceptSelection), so it carries no DialogResult.
            _ok_button = new Button { Name = "okButton", Text = "OK", Location = new Point(284, 316), Size = new Size(80, 24), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _cancel_button = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(372, 316), Size = new Size(80, 24), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

            // Searches run only on demand: from the button, from Enter in the search box, or on
            // show when AutoSearch is set.
            _search_button.Click += (sender, e) => RunSearch();
            _ok_button.Click += (sender, e) => AcceptSelection();
            _results.DoubleClick += (sender, e) => AcceptSelection();

            ClientSize = new Size(464, 356);
            MinimumSize = new Size(360, 260);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Controls.AddRange(new Control[] { _search_text, _search_button, _results, _status, _ok_button, _cancel_button });
            // Enter normally clicks OK, except in the search box, where ProcessCmdKey turns it
            // into a search.
            AcceptButton = _ok_button;
            CancelButton = _cancel_button;
        }

        public DialogResult ShowDialog(IContext context, WorkSiteClient client, ISetting form_position, IWin32Window owner, SearchFormParameters parameters, ref string selected_value)
        {
            _context = context;
            _client = client;
            _parameters = parameters ?? new SearchFormParameters();
            // Cleared so that a value picked in an earlier use of the same form is never returned.
            _selected_value = null;

            Text = _parameters.FormTitle ?? "";
            // The caller's current value seeds the search text, and it stays unchanged unless OK
            // is chosen.
            _search_text.Text = selected_value ?? "";
            _results.Items.Clear();
            // Columns are rebuilt on every use because the second column's header depends on the
            // search mode.
            _results.Columns.Clear();
            _results.Columns.Add("Name", 150);
            _results.Columns.Add(_parameters.SearchMode == SearchModes.Users ? "Full Name" : "Description", 270);
            _status.Text = "";

            FormPosition.Apply(context, this, form_position, owner);
            DialogResult result = ShowDialog(owner);
            FormPosition.Save(context, this, form_position);

            if (result == DialogResult.OK)
            {
                selected_value = _selected_value;
            }

            return result;
        }

        protected override void OnShown(EventArgs e)
        {
            // Focus and AutoSearch wait until the form is shown, when the window and its text box
            // exist.
            base.OnShown(e);
            _search_text.SelectAll();
            _search_text.Focus();

            if (_parameters.AutoSearch)
            {
                RunSearch();
            }
        }

        /// <summary>
        /// Enter in the search box runs the search instead of pressing the OK (accept) button.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks the key as handled, so AcceptButton never receives this Enter.
            if (keyData == Keys.Enter && _search_text.Focused)
            {
                RunSearch();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void AcceptSelection()
        {
            // With nothing selected, OK and double-click do nothing and the dialog stays open.
            if (_results.SelectedItems.Count == 0)
            {
                return;
            }

            // The value is read from Tag, where CreateItem stores the same name it displays.
            _selected_value = (string)_results.SelectedItems[0].Tag;
            // Setting DialogResult on a modal form closes it with that result.
            DialogResult = DialogResult.OK;
        }

        private void RunSearch()
        {
            string search_text = _search_text.Text.Trim();
            _results.Items.Clear();
            _status.Text = "Searching...";
            // Refresh paints 'Searching...' at once, because the search blocks the UI thread until
            // it returns.
            _status.Refresh();
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                // A blank DatabaseName falls back to the database in the client's connection
                // parameters.
                string database_name = string.IsNullOrWhiteSpace(_parameters.DatabaseName) ? _client.ConnectionParams?.Database : _parameters.DatabaseName;
                _context.LogDebugMessage(LogLevel.Debug, "Searching " + _parameters.SearchMode + " in database '" + database_name + "' for '" + search_text + "'");

                IManDatabase database;
                List<ListViewItem> items;
                string message;
                // If the database lookup fails, Search is not called and the lookup's message is
                // shown instead.
                if (!_client.GetDatabaseByName(database_name, out database, out message) || !Search(database, search_text, out items, out message))
                {
                    _context.LogDebugMessage(LogLevel.Error, "Search failed: " + message);
                    // An empty message from the client is replaced by a generic failure text.
                    _status.Text = string.IsNullOrEmpty(message) ? "The search failed." : message;
                    return;
                }

                _results.Items.AddRange(items.ToArray());
                // With the cap at 200: 0 items shows 'No matches found.', 1 shows '1 match.', 37
                // shows '37 matches.', and 200 or more shows the truncation notice.
                _status.Text = items.Count == 0 ? "No matches found."
                    : items.Count >= MAX_RESULTS ? "The first " + MAX_RESULTS + " matches are shown; refine the search."
                    : items.Count + (items.Count == 1 ? " match." : " matches.");
            }
            catch (Exception ex)
            {
                // Errors are shown in the status label instead of closing the dialog, so the user
                // can change the text and search again.
                _context.LogException(LogLevel.Error, ex, false);
                _status.Text = ex.Message;
            }
            finally
            {
                // The cursor is restored on every exit, including the early return after a failed
                // search.
                Cursor.Current = Cursors.Default;
            }
        }

        private bool Search(IManDatabase database, string search_text, out List<ListViewItem> items, out string message)
        {
            items = null;
            bool found;

            switch (_parameters.SearchMode)
            {
                case SearchModes.CustomAttribute:
                    IEnumerable<IManCustomAttribute> attributes;
                    found = _client.SearchCustomAttributes(database, _parameters.ParentCustomAttributeName, _parameters.CustomAttributeNumber, search_text, false, MAX_RESULTS, out attributes, out message);
                    // On failure items stays null; RunSearch reads items only when Search returns
                    // true.
                    items = found ? attributes.NonNull().Select(attribute => CreateItem(attribute.Name, attribute.Description)).ToList() : null;
                    return found;

                case SearchModes.DocumentClasses:
                case SearchModes.DocumentSubClasses:
                    // Both class modes use one client call: DocumentClasses passes a null parent,
                    // and DocumentSubClasses passes the configured parent class name.
                    string parent_name = _parameters.SearchMode == SearchModes.DocumentSubClasses ? _parameters.ParentDocumentClassName : null;
                    IEnumerable<IManDocumentClass> classes;
                    found = _client.SearchDocumentClasses(database, parent_name, search_text, false, MAX_RESULTS, out classes, out message);
                    items = found ? classes.NonNull().Select(document_class => CreateItem(document_class.Name, document_class.Description)).ToList() : null;
                    return found;

                case SearchModes.Users:
                    IEnumerable<IManUser> users;
                    found = _client.SearchUsers(database, search_text, _parameters.UserTypeFilter, MAX_RESULTS, out users, out message);
                    // For users the second column holds the full name, matching the 'Full Name'
                    // header set in ShowDialog.
                    items = found ? users.NonNull().Select(user => CreateItem(user.Name, user.FullName)).ToList() : null;
                    return found;

                default:
                    message = "Unsupported search mode " + _parameters.SearchMode;
                    return false;
            }
        }

        private static ListViewItem CreateItem(string value, string description)
        {
            // A null name becomes an empty string in both text and Tag, so AcceptSelection's cast
            // of Tag never yields null.
            var item = new ListViewItem(value ?? "");
            item.SubItems.Add(description ?? "");
            item.Tag = value ?? "";
            return item;
        }
    }
}
