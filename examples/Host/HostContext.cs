/*
 * Gives a host one object for both the client and service context interfaces, and keeps everything
 * in memory for the host to read afterwards. Each log call goes through Write, which formats the
 * line as "[level] message", adds it to Log, and echoes it to standard error when Verbose is set.
 * User errors are kept in UserErrors and also appear in Log. Placeholder replacement uses two
 * case-insensitive dictionaries. The owner window is built on the first read of OwnerWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Host
{
    /// <summary>
    /// The platform's context for both the client and the service side: placeholders, logging,
    /// user errors, the dialogs' owner window and the previous document references of the job.
    /// </summary>
    public class HostContext : Connectors.Sdk.Client.IContext, Connectors.Sdk.Service.IContext
    {
        /// <summary>
        /// A token is a '%', then one or more characters that are neither '%' nor whitespace, then
        /// a '%'. So "%a b%" and "%%" are left as they are.
        /// </summary>
        private static readonly Regex Token = new Regex("%([^%\\s]+)%");
        private Form _owner_window;

        public Dictionary<string, string> Placeholders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> SecurePlaceholders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> Log { get; } = new List<string>();
        public List<string> UserErrors { get; } = new List<string>();
        public bool Verbose { get; set; }
        public HostFormTools FormTools { get; } = new HostFormTools();
        public DocumentReferenceCollection PreviousDocumentReferences { get; } = new DocumentReferenceCollection();

        /// <summary>A hidden form, created (with its handle) on first use.</summary>
        public Form OwnerWindow
        {
            get
            {
                if (_owner_window == null)
                {
                    // As large as the screen, so that dialogs centred on it are centred on the screen.
                    _owner_window = new Form { Text = "PriraTor Host", ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.WorkingArea };
                    // Reading Handle forces the window handle to exist, so the hidden form can act
                    // as a dialog owner without ever being shown.
                    _owner_window.CreateControl();
                    var handle = _owner_window.Handle;
                }
                return _owner_window;
            }
        }

        /// <summary>
        /// These explicit implementations return the public members under the interface types.
        /// </summary>
        IWin32Window Connectors.Sdk.Client.IContext.OwnerWindow => OwnerWindow;
        IFormTools Connectors.Sdk.Client.IContext.FormTools => FormTools;
        IDocumentReferenceCollection Connectors.Sdk.Client.IContext.PreviousDocumentReferences => PreviousDocumentReferences;

        public string ReplacePlaceholders(string text) => ReplacePlaceholders(text, null);

        /// <summary>Replaces known %Name% tokens; secure ones only when the options ask for them.</summary>
        public string ReplacePlaceholders(string text, ReplacePlaceholderOptions options)
        {
            // Null and empty text come back unchanged.
            if (string.IsNullOrEmpty(text))
                return text;
            return Token.Replace(text, match =>
            {
                var name = match.Groups[1].Value;
                // A plain placeholder wins over a secure one with the same name. For example, with
                // User=Ann, "Hi %User%!" becomes "Hi Ann!".
                if (Placeholders.TryGetValue(name, out var value))
                    return value;
                if (options != null && options.IncludeSecurePlaceholders && SecurePlaceholders.TryGetValue(name, out value))
                    return value;
                // An unknown name keeps its token, so "%Missing%" stays in the text.
                return match.Value;
            });
        }

        public void LogDebugMessage(LogLevel level, string message) => Write(EnumName(level), message);

        public void LogDebugMessage(LogLevel level, string format, object arg) => Write(EnumName(level), string.Format(format, arg));

        public void LogUserErrorMessage(string message)
        {
            UserErrors.Add(message);
            Write("UserError", message);
        }

        public void LogUserErrorMessage(string format, object arg) => LogUserErrorMessage(string.Format(format, arg));

        public void LogException(LogLevel level, Exception ex) => LogException(level, ex, false);

        public void LogException(LogLevel level, Exception ex, bool show_user)
        {
            // The whole exception, stack trace included, goes to the log, but only its Message is
            // recorded as a user error.
            Write(EnumName(level), "Exception: " + ex);
            if (show_user)
                LogUserErrorMessage(ex.Message);
        }

        private void Write(string level, string message)
        {
            var line = $"[{level}] {message}";
            Log.Add(line);
            if (Verbose)
                Console.Error.WriteLine(line);
        }

        /// <summary>The first declared name of an enum value (the SDK's enums have aliases).</summary>
        internal static string EnumName(Enum value)
        {
            // Scans the enum's public static fields, which are its named members, and takes the
            // first one whose value equals the argument.
            var field = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => Equals(f.GetValue(null), value));
            // When no member matches, for example (LogLevel)99, this falls back to ToString,
            // giving "99".
            return field?.Name ?? value.ToString();
        }
    }
}
