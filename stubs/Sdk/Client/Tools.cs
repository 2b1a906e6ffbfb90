// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System.Collections.Generic;
using System.Windows.Forms;

namespace PriraTor.Connectors.Sdk.Client.Tools
{
    public class CustomMessageBoxButton
    {
        public CustomMessageBoxButton(string text, string tooltip, bool enabled)
        {
            Text = text;
            ToolTip = tooltip;
            Enabled = enabled;
        }

        public string Text { get; }
        public string ToolTip { get; }
        public bool Enabled { get; }
    }

    public enum CustomMessageBoxIcons { None, Information, Question, Warning, Error }

    /// <summary>UI helpers the host provides to connectors.</summary>
    public interface IFormTools
    {
        /// <summary>Shows a message box with the given buttons; returns the index of the chosen one, or cancel_button when closed.</summary>
        int ShowCustomMessageBox(string text, string caption, List<CustomMessageBoxButton> buttons, CustomMessageBoxIcons icon,
            int default_button, int cancel_button, IWin32Window owner);
    }
}
