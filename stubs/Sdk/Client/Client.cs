// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    /// <summary>What the desktop client gives a connector: logging, placeholders, UI helpers.</summary>
    public interface IContext : IContextBase
    {
        string ReplacePlaceholders(string text);
        string ReplacePlaceholders(string text, ReplacePlaceholderOptions options);
        void LogDebugMessage(LogLevel level, string format, object arg);
        void LogUserErrorMessage(string message);
        void LogUserErrorMessage(string format, object arg);
        IWin32Window OwnerWindow { get; }
        IFormTools FormTools { get; }
        IDocumentReferenceCollection PreviousDocumentReferences { get; }
    }

    /// <summary>Results of client actions. Aliases share the value of the result they spell.</summary>
    public enum ActionResult
    {
        Success = 0,
        Cancel = 1,
        Cancelled = Cancel,
        UserCancelled = Cancel,
        Error = 2,
        Failure = Error
    }

    public enum KfiFieldTypes { String, LookupAndAutocomplete }

    public enum ConnectorTextBoxValidations { None = 0, Integer, Numeric }

    public enum ConnectorEditModes { Editable, SelectOnly }

    public enum ConnectorBrowseButtons { Default }

    /// <summary>Information about the document being processed (the connector only receives it).</summary>
    public interface IDocumentInfo
    {
    }

    public interface IConnector
    {
        string Id { get; }
        string DisplayName { get; }
        string Description { get; }
        string DocumentationPath { get; }
        void RegisterActions(IContext context, IConnectorActions actions);
        bool SettingDefinitions(IContext context, ISettings connection_settings);
        ActionResult Heartbeat(IContext context);
        ActionResult Load(IContext context);
        ActionResult Unload(IContext context);
    }

    public interface IConnectorActions
    {
        /// <summary>Registers a provider of an action interface (the misspelling is the SDK's).</summary>
        void RegsiterType<TAction, TProvider>(Func<TProvider> factory) where TProvider : TAction;
    }

    public class ActionRegistration
    {
        public ActionRegistration(Type action_type, Type provider_type, Func<object> factory)
        {
            ActionType = action_type;
            ProviderType = provider_type;
            Factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public Type ActionType { get; }
        public Type ProviderType { get; }
        public Func<object> Factory { get; }
    }

    /// <summary>Collects the registrations a connector makes, in order.</summary>
    public class ConnectorActions : IConnectorActions
    {
        public IList<ActionRegistration> Registrations { get; } = new List<ActionRegistration>();

        public void RegsiterType<TAction, TProvider>(Func<TProvider> factory) where TProvider : TAction
        {
            if (factory == null)
                throw new ArgumentNullException(nameof(factory));
            Registrations.Add(new ActionRegistration(typeof(TAction), typeof(TProvider), () => factory()));
        }
    }

    public class SettingBrowsingEventArgs : EventArgs
    {
        public SettingBrowsingEventArgs(IContext context, ISettings connection_settings, ISetting current_setting)
        {
            Context = context;
            ConnectionSettings = connection_settings;
            CurrentSetting = current_setting;
        }

        public IContext Context { get; }
        public ISettings ConnectionSettings { get; }
        public ISetting CurrentSetting { get; }
        public bool Cancel { get; set; }
        public string NewValue { get; set; }
    }
}
