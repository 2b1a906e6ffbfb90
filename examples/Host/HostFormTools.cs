/*
 * Implements the IFormTools message box by building a Windows Forms dialog at run time, so any
 * number of buttons can be shown, each with its own text, enabled state and tooltip. The form
 * sizes itself around a top-down layout: first an optional system icon with a label capped at 400
 * pixels wide, then a row of buttons. Each button's click handler stores its index in a captured
 * local and closes the form. Closing the form any other way leaves that local at cancel_button,
 * which is then returned.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client.Tools;

namespace PriraTor.Host
{
    /// <summary>The platform's UI helpers for connectors.</summary>
    public class HostFormTools : IFormTools
    {
        /// <summary>
        /// Shows a modal box "customMessageBox" with a label and one button per entry ("button0",
        /// "button1", ...); returns the clicked button's index, or cancel_button when closed.
        /// </summary>
        public int ShowCustomMessageBox(string text, string caption, List<CustomMessageBoxButton> buttons, CustomMessageBoxIcons icon,
            int default_button, int cancel_button, IWin32Window owner)
        {
            // Starting from cancel_button means that closing through the title bar, where no click
            // handler runs, still reports the cancel choice.
            var result = cancel_button;
            using (var form = new Form())
            {
                form.Name = "customMessageBox";
                form.Text = caption;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = form.MaximizeBox = form.ShowInTaskbar = false;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                form.Padding = new Padding(10);

                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
                var top = new FlowLayoutPanel { AutoSize = true };
                var system_icon = IconFor(icon);
                if (system_icon != null)
                    top.Controls.Add(new PictureBox { Image = system_icon.ToBitmap(), Size = system_icon.Size });
                // A maximum height of 0 limits only the width, so long text wraps at 400 pixels
                // and the label grows downward.
                top.Controls.Add(new Label { Name = "messageLabel", Text = text, AutoSize = true, MaximumSize = new Size(400, 0) });
                layout.Controls.Add(top);

                var row = new FlowLayoutPanel { AutoSize = true };
                var tool_tip = new ToolTip();
                for (var i = 0; i < buttons.Count; i++)
                {
                    // A per-iteration copy of i is captured because the handler runs after the
                    // loop, when i would equal buttons.Count.
                    var index = i;
                    var button = new Button { Name = "button" + i, Text = buttons[i].Text, Enabled = buttons[i].Enabled, AutoSize = true };
                    button.Click += (sender, e) =>
                    {
                        result = index;
                        form.Close();
                    };
                    if (!string.IsNullOrEmpty(buttons[i].ToolTip))
                        tool_tip.SetToolTip(button, buttons[i].ToolTip);
                    // AcceptButton makes Enter click the default button and CancelButton makes
                    // Escape click the cancel button. An index that matches no button leaves that
                    // property unset.
                    if (i == default_button)
                        form.AcceptButton = button;
                    if (i == cancel_button)
                        form.CancelButton = button;
                    row.Controls.Add(button);
                }
                layout.Controls.Add(row);
                form.Controls.Add(layout);

                // With an owner the dialog is modal to that window, and CenterParent places it
                // over that window.
                if (owner != null)
                    form.ShowDialog(owner);
                else
                    form.ShowDialog();
                // The ToolTip was created without a container, so it is released here explicitly.
                tool_tip.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Maps the icon choice to a system icon; any other value yields null, and then no picture
        /// box is added.
        /// </summary>
        private static Icon IconFor(CustomMessageBoxIcons icon)
        {
            switch (icon)
            {
                case CustomMessageBoxIcons.Information: return SystemIcons.Information;
                case CustomMessageBoxIcons.Question: return SystemIcons.Question;
                case CustomMessageBoxIcons.Warning: return SystemIcons.Warning;
                case CustomMessageBoxIcons.Error: return SystemIcons.Error;
                default: return null;
            }
        }
    }
}
