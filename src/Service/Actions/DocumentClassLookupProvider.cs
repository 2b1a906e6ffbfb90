/*
 * Supplies the selectable document classes for a lookup field, optionally narrowed to the children
 * of one parent class. SettingDefinitions registers the single parent-name setting that
 * LookupValuesAsync later reads back by the same key. Each lookup opens a pooled connection
 * through the shared connector, resolves the configured database, searches for classes and maps
 * them to sorted display/value pairs. Failures become a status code with a message instead of an
 * exception.
 */
using JetBrains.Annotations;
using System;
using System.Linq;

using PriraTor.Connectors.Sdk;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.WorkSite.Service.Actions
{
    [UsedImplicitly]
    [ActionDescriptor("DocumentClass", "Lookup Document Classes", Description = "Lookup document classes.")]
    internal class DocumentClassLookupProvider : ILookup
    {
        #region Constants

        /// <summary>
        /// Passed as the result limit to SearchDocumentClasses on every lookup.
        /// </summary>
        private const int MAX_RESULTS = 500;

        #endregion

        #region Setting Keys

        /// <summary>
        /// Key under which the parent class name is stored; SettingDefinitions registers it and
        /// LookupValuesAsync reads it back, so both uses must keep the same string.
        /// </summary>
        private const string PARENT_DOCUMENT_CLASS_NAME = "ParentDocumentClassName";

        #endregion

        #region Private Fields

        private readonly Connector _connector;

        #endregion

        #region Constructor

        public DocumentClassLookupProvider([NotNull] Connector connector)
        {
            _connector = connector;
        }

        #endregion

        #region ILookup Implementation

        /// <summary>
        /// Registers one free-text setting with an empty default and no validation.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings lookup_settings)
        {
            lookup_settings.AddTextSetting(PARENT_DOCUMENT_CLASS_NAME, "Parent document class name", "", TextBoxValidations.None, "");
            return true;
        }

        public async System.Threading.Tasks.Task<LookupValuesResult> LookupValuesAsync(
            IContext context,
            ISettings connection_settings,
            ClientAuthorisation client_authorisation,
            ISettings lookup_settings,
            System.Threading.CancellationToken cancellation_token)
        {
            try
            {
                // A non-success status from the connector is handed straight back with its
                // message, before any connection is used.
                var status_code = _connector.CreateConnection(context, connection_settings, out WorkSite.Library.IPooledConnection connection, out var message);
                if (status_code != StatusCodes.Success)
                {
                    return new LookupValuesResult(status_code, message);
                }

                // Disposing at the end of this block, including on each early return below,
                // releases the connection obtained above.
                using (connection)
                {
                    // Get the database connection
                    if (!connection.Instance.GetDatabaseByName(connection.Parameters.Database, out var database, out message))
                    {
                        return new LookupValuesResult(StatusCodes.CommunicationsError, message);
                    }

                    // Get document classes
                    var parent_name = lookup_settings[PARENT_DOCUMENT_CLASS_NAME].Value;
                    // The parent name is passed as stored, so an empty setting reaches the search
                    // unchanged; the null and true arguments are fixed for every lookup.
                    if (!connection.Instance.SearchDocumentClasses(database, parent_name, null, true, MAX_RESULTS, out var document_classes, out message))
                    {
                        return new LookupValuesResult(StatusCodes.CommunicationsError, "Lookup document classes failed: " + message);
                    }

                    // Build the lookup values
                    var lookup_values = document_classes.NonNull().OrderBy(document_class => document_class.Description).Select(document_class => new LookupValue
                    {
                        Name = document_class.Description,
                        Value = document_class.Name
                    });

                    // Entries are ordered by description, which is the text shown, while the class
                    // name becomes the stored value.
                    return new LookupValuesResult(StatusCodes.Success, lookup_values);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the connector, the database call or the search is logged at
                // error level and returned as a communications error carrying its message.
                context.LogException(Sdk.Core.LogLevel.Error, ex);
                return new LookupValuesResult(StatusCodes.CommunicationsError, ex.Message);
            }
        }

        #endregion
    }
}
