/*
 * Connector entry point: it registers the action providers, defines the connection settings and
 * manages one cached WorkSiteClient that providers reach through CreateConnection. Each provider
 * factory passes this connector, so all providers share that client. CreateConnection resolves
 * placeholders in the settings and builds the client lazily. It reuses the current session while
 * the parameters match and the client is still connected, and otherwise reconnects. Unload calls
 * CloseConnections, which disposes the client so that the next CreateConnection starts afresh.
 */
using System;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WorkSite.Client.Actions;
using PriraTor.Connectors.WorkSite.Library;

namespace PriraTor.Connectors.WorkSite.Client
{
    internal class Connector : IConnector
    {
        private const string SERVER = "Server";
        private const string USERNAME = "Username";
        private const string PASSWORD = "Password";
        private const string DATABASE = "Database";

        /// <summary>
        /// This is the single client shared by all providers. It is null until the first
        /// CreateConnection and becomes null again after CloseConnections.
        /// </summary>
        private WorkSiteClient _worksite;

        #region IConnectorImpl

        /// <inheritdoc />
        public string Id { get; } = "iManage.Work";
        public string DisplayName { get; } = "iManage Work";
        public string Description { get; } = "iManage Work Connector";
        public string DocumentationPath { get; } = "PriraTor_iManage_Work_User_Guide.pdf";

        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            actions.RegsiterType<IJobImportDocument, JobImportDocumentProvider>(() => new JobImportDocumentProvider(this));
            actions.RegsiterType<IJobOutputDocument, JobOutputDocumentProvider>(() => new JobOutputDocumentProvider(this));
            actions.RegsiterType<IKfiBrowse, CustomAttributeSearchProvider>(() => new CustomAttributeSearchProvider(this));
            actions.RegsiterType<IKfiBrowse, DocumentAndFolderBrowseProvider>(() => new DocumentAndFolderBrowseProvider(this));
            actions.RegsiterType<IKfiBrowse, DocumentClassSearchProvider>(() => new DocumentClassSearchProvider(this));
            actions.RegsiterType<IKfiBrowse, ObjectPropertyLookupProvider>(() => new ObjectPropertyLookupProvider(this));
            actions.RegsiterType<IKfiBrowse, UserSearchProvider>(() => new UserSearchProvider(this));
            actions.RegsiterType<IUploadDocument, UploadDocumentProvider>(() => new UploadDocumentProvider(this));
        }

        public bool SettingDefinitions(IContext context, ISettings connection_settings)
        {
            // The keys double as labels for Server, Password and Database, while Username is
            // labelled User. CreateConnection reads the values back by the same keys.
            connection_settings.AddTextSetting(SERVER, SERVER, "Enter the name or IP address of the WorkSite Server");
            connection_settings.AddTextSetting(USERNAME, "User", "Enter the WorkSite user ID (leave blank to use trusted login)");
            connection_settings.AddPasswordSetting(PASSWORD, PASSWORD, "Enter the password associated with the WorkSite user ID (leave blank to use trusted login)");
            connection_settings.AddTextSetting(DATABASE, DATABASE, "Enter the WorkSite database name");
            return true;
        }

        /// <summary>
        /// Always reports success; no check against the server is made.
        /// </summary>
        public ActionResult Heartbeat(IContext context) => ActionResult.Success;

        #endregion

        public bool CreateConnection(IContext context, ISettings connection_settings, out WorkSiteClient client)
        {
            // Cleared first, so the out parameter is null if an exception occurs before the client
            // is assigned.
            client = null;
            try
            {
                // Only the password is resolved with IncludeSecurePlaceholders, so secure
                // placeholders are substituted in that field alone.
                var parameters = new ConnectParameters
                {
                    Server = context.ReplacePlaceholders(connection_settings[SERVER].Value.NonNull()),
                    Username = context.ReplacePlaceholders(connection_settings[USERNAME].Value.NonNull()),
                    Password = context.ReplacePlaceholders(connection_settings[PASSWORD].Value.NonNull(),
                        new ReplacePlaceholderOptions
                        {
                            IncludeSecurePlaceholders = true
                        }),
                    Database = context.ReplacePlaceholders(connection_settings[DATABASE].Value.NonNull())
                };

                // Initialise the worksite handler
                if (_worksite == null)
                {
                    context.LogDebugMessage(LogLevel.Trace, "Initialising WorkSite handler");
                    _worksite = new WorkSiteClient(context);
                }

                // The client is handed out before the reuse check and Connect. After a failed
                // connect the caller still receives the instance, so it must rely on the false
                // return.
                client = _worksite;

                // Already open?
                if (_worksite.ConnectionParams != null && _worksite.ConnectionParams.Equals(parameters) && _worksite.IsConnected)
                {
                    context.LogDebugMessage(LogLevel.Trace, "Using existing session {0}", parameters.Server);
                    return true;
                }

                // Reached on first use, when the parameters differ, or when the session is no
                // longer connected. ConnectionParams is null-checked above because Equals is
                // called on it. For example, changing Server from "SRV01" to "srv02" forces
                // Connect, but "SRV01" to "srv01" does not, because the server comparison ignores
                // case.
                if (_worksite.Connect(parameters, out var retMessage))
                {
                    context.LogDebugMessage(LogLevel.Trace, "Connected to WorkSite Server '{0}'", parameters.Server);
                    return true;
                }
                // The message from Connect is shown to the user. The client stays cached, and the
                // next call tries to connect again.
                context.LogUserErrorMessage("Connect failed - {0}", retMessage);
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into false, so callers only check the return
                // value.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage("CreateConnection Ex: {0}", ex.Message);
                return false;
            }
        }

        public void CloseConnections(IContext context)
        {
            try
            {
                if (_worksite != null)
                {
                    context.LogDebugMessage(LogLevel.Trace, "Terminating connection");
                    // Disposed before being nulled, so the next CreateConnection constructs a new
                    // client instead of reusing a disposed one.
                    _worksite.Dispose();
                    _worksite = null;
                }
            }
            catch (Exception ex)
            {
                // Failures while disposing are logged and not rethrown.
                context.LogException(LogLevel.Error, ex, false);
            }
        }

        #region IConnectorImplementation

        public ActionResult Load(IContext context) => ActionResult.Success;

        public ActionResult Unload(IContext context)
        {
            // Unload releases the shared client. Load does no setup, so the client is created on
            // the first CreateConnection.
            CloseConnections(context);
            return ActionResult.Success;
        }

        #endregion
    }
}
