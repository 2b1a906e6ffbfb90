using System;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.WorkSite.Library;

namespace PriraTor.Connectors.WorkSite.Service
{
    /// <summary>
    /// Service twin of the client connector: every action asks it for a pooled WorkSite session,
    /// which is reused while the settings match and returned to the pool when the action disposes
    /// it.
    /// </summary>
    internal class Connector : IConnector
    {
        private const string SERVER = "Server";
        private const string USERNAME = "Username";
        private const string PASSWORD = "Password";
        private const string DATABASE = "Database";

        /// <summary>
        /// Most sessions open at once; a further caller waits until one is returned.
        /// </summary>
        private const int POOL_SIZE = 10;

        private readonly ConnectionPool _pool = new ConnectionPool(POOL_SIZE);

        public bool SettingDefinitions(IContext context, ISettings connection_settings)
        {
            connection_settings.AddTextSetting(SERVER, SERVER, "Enter the name or IP address of the WorkSite Server", TextBoxValidations.None, "");
            // Leaving both user name and password blank switches the connection to trusted login.
            connection_settings.AddTextSetting(USERNAME, "User", "Enter the WorkSite user ID (leave blank to use trusted login)", TextBoxValidations.None, "");
            connection_settings.AddTextSetting(PASSWORD, PASSWORD, "Enter the password associated with the WorkSite user ID (leave blank to use trusted login)", TextBoxValidations.None, "");
            connection_settings.AddTextSetting(DATABASE, DATABASE, "Enter the WorkSite database name", TextBoxValidations.None, "");
            return true;
        }

        /// <summary>
        /// Takes a session from the pool for these settings. The caller owns the connection and
        /// disposes it to hand the session back; on failure connection is null and message says why.
        /// </summary>
        public StatusCodes CreateConnection(IContext context, ISettings connection_settings, out IPooledConnection connection, out string message)
        {
            connection = null;
            message = null;
            try
            {
                // As on the client side, only the password may resolve secure placeholders.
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

                connection = _pool.Acquire(context, parameters);
                return StatusCodes.Success;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex, false);
                message = "Connect failed - " + ex.Message;
                return StatusCodes.CommunicationsError;
            }
        }

        /// <summary>
        /// Closes every pooled session; connections still in use close when their action disposes
        /// them.
        /// </summary>
        public void Unload(IContext context)
        {
            _pool.Dispose();
        }
    }
}
