/*
 * A modal dialog that asks how a scan is saved when the job refers to an existing document: as a
 * new document, as a new version, or by replacing the original. The constructor fixes the layout.
 * ShowDialog with the extra arguments fills the document label, preselects the radio button
 * matching the incoming option, and restores the form position through FormPosition before showing
 * and saves it after closing. It writes the choice back to option only when the result is OK. The
 * three radio buttons share one container, so checking one clears the others.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WorkSite.Library;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PriraTor.Connectors.WorkSite.Client.Actions.Dialogs
{
    /// <summary>
    /// Asks how a job that refers to an existing WorkSite document is saved: as a new document, as
    /// a new version of it, or by replacing its content.
    /// </summary>
    internal class SaveAsOptions_Dialog : Form
    {
        private readonly Label _document_label;
        private readonly RadioButton _new_document;
        private readonly RadioButton _new_version;
        private readonly RadioButton _replace_original;
        private readonly Button _ok_button;
        private readonly Button _cancel_button;

        public SaveAsOptions_Dialog()
        {
            // Controls use fixed positions inside a 400 by 196 client area, with the two buttons
            // at the bottom right.
            var prompt_label = new Label { Text = "This job refers to an existing WorkSite document. Save the scanned file as:", Location = new Point(12, 12), Size = new Size(376, 32) };
            _document_label = new Label { Name = "documentLabel", Location = new Point(12, 48), Size = new Size(376, 20), AutoEllipsis = true };
            _new_document = new RadioButton { Name = "newDocument", Text = "New document", Location = new Point(24, 76), AutoSize = true };
            _new_version = new RadioButton { Name = "newVersion", Text = "New version", Location = new Point(24, 100), AutoSize = true };
            _replace_original = new RadioButton { Name = "replaceOriginal", Text = "Replace original", Location = new Point(24, 124), AutoSize = true };
            // Both buttons carry a DialogResult, so clicking either one closes the modal dialog
            // with that result without any handler.
            _ok_button = new Button { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(220, 160), Size = new Size(80, 24) };
            _cancel_button = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(308, 160), Size = new Size(80, 24) };

            Text = "PriraTor - WorkSite Save Options";
            ClientSize = new Size(400, 196);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Controls.AddRange(new Control[] { prompt_label, _document_label, _new_document, _new_version, _replace_original, _ok_button, _cancel_button });
            AcceptButton = _ok_button;
            CancelButton = _cancel_button;
        }

        /// <summary>
        /// option is the preselected choice on entry and, only when OK is returned, the chosen one.
        /// </summary>
        internal DialogResult ShowDialog(IContext context, ISetting form_position, IWin32Window owner, DocumentInfo document_info, ref SaveAsOption option)
        {
            // A missing document is rejected before the form is changed or shown.
            if (document_info == null)
            {
                throw new ArgumentNullException(nameof(document_info));
            }

            _document_label.Text = "Database: " + document_info.Database + "  Document: " + document_info.Number + "  Version: " + document_info.Version;
            // An unknown stored value falls back to a new document, the choice that changes nothing existing.
            _new_version.Checked = option == SaveAsOption.NewVersion;
            _replace_original.Checked = option == SaveAsOption.ReplaceOriginal;
            // New document is checked only when neither other choice is, so exactly one button
            // starts selected.
            _new_document.Checked = !_new_version.Checked && !_replace_original.Checked;

            // The position is restored before showing and saved after closing whatever the result,
            // so Cancel also remembers where the dialog was.
            FormPosition.Apply(context, this, form_position, owner);
            DialogResult result = ShowDialog(owner);
            FormPosition.Save(context, this, form_position);

            if (result == DialogResult.OK)
            {
                // The buttons are read back in the same order they were set, and NewDocument is
                // the fallback.
                option = _new_version.Checked ? SaveAsOption.NewVersion : _replace_original.Checked ? SaveAsOption.ReplaceOriginal : SaveAsOption.NewDocument;
                // Without a context no debug message is written.
                context?.LogDebugMessage(LogLevel.Debug, "User chose save option " + option);
            }

            return result;
        }
    }
}
