/*
 * Offers a user search exposing one search type with a single Name field that supports only a
 * contains filter. SettingDefinitions registers a user-type list and a result limit, and
 * GetSearchTypesAsync describes the fixed search shape. SearchNodesAsync reads both settings,
 * opens a pooled connection via the shared connector, resolves the configured database, runs the
 * query and returns the users as leaf nodes sorted by full name. Failures on each path come back
 * as a status code with a message rather than an exception.
 */
using JetBrains.Annotations;
using System;
using System.Linq;

using PriraTor.Connectors.Sdk;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.WorkSite.Library;

namespace PriraTor.Connectors.WorkSite.Service.Actions
{
    [UsedImplicitly]
    [ActionDescriptor("User", "Search for Users", Description = "Search for users.")]
    internal class UserSearchProvider : ISearch
    {
        #region Setting Keys

        /// <summary>
        /// Setting keys shared between SettingDefinitions, which registers them, and
        /// SearchNodesAsync, which reads them; both places must use the same strings.
        /// </summary>
        private const string USER_TYPES = "UserType";
        private const string MAX_RESULTS = "MaxResults";

        #endregion

        #region User Types

        /// <summary>
        /// Choices for the user-type list; SearchNodesAsync compares the stored value against these
        /// exact strings, so renaming one changes which UserTypes value is sent.
        /// </summary>
        private const string ALL_USERS = "All";
        private const string INTERNAL_ONLY = "Internal Only";
        private const string EXTERNAL_ONLY = "External Only";

        /// <summary>
        /// ALL_USERS is also passed separately to AddListSetting as the default choice.
        /// </summary>
        private readonly string[] USER_TYPE_OPTIONS = new string[] { ALL_USERS, INTERNAL_ONLY, EXTERNAL_ONLY };

        #endregion

        #region Private Fields

        private readonly Connector _connector;

        #endregion

        #region Constructor

        public UserSearchProvider([NotNull] Connector connector)
        {
            _connector = connector;
        }

        #endregion

        #region ISearch Implementation

        public bool SettingDefinitions(IContext context, ISettings search_settings)
        {
            search_settings.AddListSetting(USER_TYPES, "User Types", "User types to return.", ALL_USERS, USER_TYPE_OPTIONS);
            // The default here is the text "200", and SearchNodesAsync also passes 200 to
            // ValueAsInt32 when reading this setting, so the two numbers should change together.
            search_settings.AddTextSetting(MAX_RESULTS, "Max Results", "Specify the maximum number of results that search can return", TextBoxValidations.Integer, "200");
            return true;
        }

        public async System.Threading.Tasks.Task<GetSearchTypesResult> GetSearchTypesAsync(
            IContext context,
            ISettings connection_settings,
            ClientAuthorisation client_authorisation,
            ISettings search_settings,
            System.Threading.CancellationToken cancellation_token)
        {
            // Builds a fixed description without opening a connection, so the connection settings
            // and authorisation are not used here.
            try
            {
                // The field id "Name" is what clients filter on; SearchNodesAsync reads only the
                // value of the first filter in the query.
                var search_type = new SearchType("User", "User");
                search_type.Fields.Add(new SearchField("Name", "Name", new[] { FilterOperators.Contains }));

                return new GetSearchTypesResult(StatusCodes.Success, new[] { search_type });
            }
            catch (Exception ex)
            {
                context.LogException(Sdk.Core.LogLevel.Error, ex);
                // Any exception is logged at error level and returned as a communications error
                // carrying its message.
                return new GetSearchTypesResult(StatusCodes.CommunicationsError, ex.Message);
            }
        }

        public async System.Threading.Tasks.Task<SearchNodesResult> SearchNodesAsync(
            IContext context,
            ISettings connection_settings,
            ClientAuthorisation client_authorisation,
            ISettings search_settings,
            SearchQuery search_query,
            string parent_id,
            System.Threading.CancellationToken cancellation_token)
        {
            try
            {
                // A non-success status from the connector is handed straight back with its
                // message, before any connection is used.
                var status_code = _connector.CreateConnection(context, connection_settings, out IPooledConnection connection, out var message);
                if (status_code != StatusCodes.Success)
                {
                    return new SearchNodesResult(status_code, message);
                }

                // Disposing at the end of this block, including on each early return below,
                // releases the connection obtained above.
                using (connection)
                {
                    // Get the database connection
                    if (!connection.Instance.GetDatabaseByName(connection.Parameters.Database, out var database, out message))
                    {
                        return new SearchNodesResult(StatusCodes.CommunicationsError, message);
                    }

                    // Get max results
                    var max_results = search_settings[MAX_RESULTS].ValueAsInt32(200);

                    // Get the user type
                    var name = search_query.Filters.FirstOrDefault()?.Value;
                    // The name comes from the first filter only, or is null when the query has no
                    // filters. Only exact matches on "Internal Only" or "External Only" narrow the
                    // search; "All" and any other stored value fall through to UserTypes.All. For
                    // example, a setting of "External Only" sends UserTypes.External.
                    var user_type = search_settings[USER_TYPES].Value == INTERNAL_ONLY ? UserTypes.Internal
                        : search_settings[USER_TYPES].Value == EXTERNAL_ONLY ? UserTypes.External
                        : UserTypes.All;

                    // Search users
                    if (!connection.Instance.SearchUsers(database, name, user_type, max_results, out var users, out message))
                    {
                        return new SearchNodesResult(StatusCodes.CommunicationsError, "Search users failed: " + message);
                    }

                    // Define the column headers
                    var column_headers = new System.Collections.Generic.List<NodeProperty>
                    {
                        new NodeProperty("Name", "Name"),
                        new NodeProperty("FullName", "Full Name")
                    };

                    // Build the results
                    var search_nodes = users.NonNull().OrderBy(user => user.FullName)
                        .Select(user => new SearchNode
                        {
                            Id = user.Name,
                            IsContainer = false,
                            Name = user.FullName,
                            HasChildren = false,
                            Properties = new System.Collections.Generic.Dictionary<string, string>
                                    {
                                        { "Name", user.Name },
                                        { "FullName", user.FullName }
                                    }
                        });

                    // The column header ids "Name" and "FullName" match the keys in each node's
                    // Properties. Each user is a non-container leaf whose Id is the user name and
                    // whose display name is the full name.
                    return new SearchNodesResult(StatusCodes.Success, column_headers, search_nodes);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the connector, the database call or the search are logged at
                // error level and mapped to a communications error carrying the exception message.
                context.LogException(Sdk.Core.LogLevel.Error, ex);
                return new SearchNodesResult(StatusCodes.CommunicationsError, ex.Message);
            }
        }

        #endregion
    }
}
