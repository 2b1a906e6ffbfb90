/*
 * Searches the document classes of the configured database and returns them as leaf nodes. The
 * settings supply a parent class name and a result cap. GetSearchTypesAsync describes a single
 * searchable Name field without connecting. SearchNodesAsync opens a connection for each call and
 * turns the first query filter into a search value and an exact-or-prefix flag. It sends these,
 * with the parent name and the cap, to the connection's class search. The results are mapped to
 * nodes sorted by description, and exceptions are logged and returned as Error results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.WorkSite.Service.Actions
{
    [ActionDescriptor("DocumentClass", "Search for Document Classes", Description = "Search for document classes.")]
    internal class DocumentClassSearchProvider : ISearch
    {
        private const string PARENT_DOCUMENT_CLASS_NAME = "ParentDocumentClassName";

        /// <summary>
        /// Holds the key of the setting, not a count; the count itself is read from the setting at
        /// search time.
        /// </summary>
        private const string MAX_RESULTS = "MaxResults";

        private readonly Connector _connector;

        public DocumentClassSearchProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings search_settings)
        {
            search_settings.AddTextSetting(PARENT_DOCUMENT_CLASS_NAME, "Parent document class name", "Enter the name of the parent class to get sub classes, or leave blank", TextBoxValidations.None, "");

            // The default of "200" matches the fallback passed to ValueAsInt32 when the search
            // runs.
            search_settings.AddTextSetting(MAX_RESULTS, "Max Results", "Specify the maximum number of results that search can return", TextBoxValidations.Numeric, "200");

            return true;
        }

        /// <summary>
        /// Builds a fixed definition without opening a connection, so the settings and
        /// authorisation passed in do not affect the result.
        /// </summary>
        public async Task<GetSearchTypesResult> GetSearchTypesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, CancellationToken cancellation_token)
        {
            try
            {
                var search_type = new SearchType("DocumentClass", "Document Class");

                // The two operators offered here are the ones the switch in SearchNodesAsync maps
                // to a match mode.
                search_type.Fields.Add(new SearchField("Name", "Name", new[] { FilterOperators.EqualTo, FilterOperators.BeginWith }));

                return new GetSearchTypesResult(StatusCodes.Ok, new[] { search_type });
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);

                return new GetSearchTypesResult(StatusCodes.Error, ex.Message);
            }
        }

        public async Task<SearchNodesResult> SearchNodesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, SearchQuery search_query, string parent_id, CancellationToken cancellation_token)
        {
            try
            {
                // A non-Ok status from the connector is returned together with its message.
                var status = _connector.CreateConnection(context, connection_settings, out var connection, out var status_message);

                if (status != StatusCodes.Ok)
                {
                    return new SearchNodesResult(status, status_message);
                }

                // Disposes the connection on every return path inside, error returns included.
                using (connection)
                {
                    if (!connection.Instance.GetDatabaseByName(connection.Parameters.Database, out var database, out status_message))
                    {
                        return new SearchNodesResult(StatusCodes.Error, status_message);
                    }

                    // 200 is the fallback passed to the conversion and matches the setting's
                    // default.
                    var max_results = search_settings[MAX_RESULTS].ValueAsInt32(200);

                    var parent_document_class_name = search_settings[PARENT_DOCUMENT_CLASS_NAME].Value;

                    // Only the first filter is used and any others are ignored. With no filters
                    // this is null, and the search lists every class under the parent.
                    var search_filter = search_query.Filters.FirstOrDefault();

                    // Null when the query has no filters, and that null is passed as the search
                    // value.
                    var search_value = search_filter?.Value;

                    // Exact matching is the default, so with no filter, or with any operator other
                    // than BeginWith, the search stays exact.
                    var exact_match = true;

                    switch (search_filter?.Operator)
                    {
                        // For example, Name BeginWith "Con" gives search value "Con" with
                        // exact_match false, while Name EqualTo "Contract" keeps exact_match true.
                        case FilterOperators.BeginWith:
                            exact_match = false;
                            break;
                        case FilterOperators.EqualTo:
                            exact_match = true;
                            break;
                    }

                    // On failure, the search's message is prefixed with "Search document classes
                    // failed: ".
                    if (!connection.Instance.SearchDocumentClasses(database, parent_document_class_name, search_value, exact_match, max_results, out var document_classes, out status_message))
                    {
                        return new SearchNodesResult(StatusCodes.Error, "Search document classes failed: " + status_message);
                    }

                    // These column definitions are returned with the nodes; their keys, "Name" and
                    // "Description", match the keys of each node's Properties dictionary.
                    var generic_document_properties = new List<NodeProperty>();

                    generic_document_properties.Add(new NodeProperty("Name", "Name", NodePropertyTypes.Value));
                    generic_document_properties.Add(new NodeProperty("Description", "Description", NodePropertyTypes.Value));

                    // Null classes are dropped and the rest are sorted by description, which is
                    // also the display name, while the class name becomes the node Id. The query
                    // is deferred until the result enumerates it.
                    var nodes = from document_class in document_classes.NonNull().OrderBy(document_class => document_class.Description)
                                select new SearchNode
                                {
                                    // Each node is marked as neither a container nor having
                                    // children, so every class appears as a leaf.
                                    Id = document_class.Name,
                                    IsContainer = false,
                                    Name = document_class.Description,
                                    HasChildren = false,
                                    Properties = new Dictionary<string, string>
                                    {
                                        { "Name", document_class.Name },
                                        { "Description", document_class.Description }
                                    }
                                };

                    return new SearchNodesResult(StatusCodes.Ok, generic_document_properties, nodes);
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged at Error level, and only its message goes into the
                // result.
                context.LogException(LogLevel.Error, ex);

                return new SearchNodesResult(StatusCodes.Error, ex.Message);
            }
        }
    }
}
