/*
 * Offers a search over the custom attribute values of the configured database. SettingDefinitions
 * registers three settings, GetSearchTypesAsync advertises one search type whose Name field
 * accepts Equal or Contains, and SearchNodesAsync runs the query. SearchNodesAsync opens a
 * connection from the connection settings and resolves the database. It then reads the attribute
 * number, optional parent name and result cap from the search settings, and turns the first query
 * filter into a name and a match mode. Matching attributes come back as leaf nodes sorted by
 * description, and failures, whether thrown or returned as false, become ERROR results.
 */
using PriraTor.Connectors.Sdk.Common.Diagnostics;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.WorkSite.Service.Actions
{
    /// <summary>
    /// The first argument, "CustomAttribute", is the same id that GetSearchTypesAsync gives its
    /// single search type.
    /// </summary>
    [ActionDescriptor("CustomAttribute", "Search for Custom Attributes", Description="Search for custom attributes.")]
    class CustomAttributeSearchProvider : ISearch
    {
        /// <summary>
        /// Setting keys: SettingDefinitions registers them and SearchNodesAsync reads them back by
        /// the same names, so a rename must change both places.
        /// </summary>
        private const string CUSTOM_ATTRIBUTE_NUMBER = "CustomAttributeNumber";
        private const string PARENT_CUSTOM_ATTRIBUTE_NAME = "ParentCustomAttributeName";
        private const string MAX_RESULTS = "MaxResults";
        private readonly Connector _connector;

        public CustomAttributeSearchProvider(Connector connector)
        {
            _connector = connector;
        }

		public bool SettingDefinitions(IContext context, ISettings search_settings)
        {
            // The number and cap are marked for integer validation with defaults "1" and "200";
            // the parent name is a free string that defaults to empty.
            search_settings.AddTextSetting(CUSTOM_ATTRIBUTE_NUMBER, "Custom attribute number", "Specify the custom attribute, between 1 and 30, to lookup", TextBoxValidations.Integer, "1");
            search_settings.AddTextSetting(PARENT_CUSTOM_ATTRIBUTE_NAME, "Restrict view using parent attribute name", "Filter customer attributes by parent value, or leave blank", TextBoxValidations.String, "");
            search_settings.AddTextSetting(MAX_RESULTS, "Max Results", "Specify the maximum number of results that search can return", TextBoxValidations.Integer, "200");
            return true;
        }

        public Task<GetSearchTypesResult> GetSearchTypesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, CancellationToken cancellation_token)
        {
            try
            {
                var search_type = new SearchType("CustomAttribute", "Custom Attribute", null);
                // Only the Name field is searchable, and SearchNodesAsync maps these two operators
                // to exact and partial matching.
                search_type.Fields.Add(new SearchField("Name", "Name", new[] { FilterOperators.Equal, FilterOperators.Contains }));
                var result = new GetSearchTypesResult(StatusCodes.OK, new[] { search_type });
                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                // A failure while building the type list is logged and returned as an ERROR result
                // carrying the exception message.
                context.LogException(Sdk.Core.LogLevel.Error, ex);
                var result = new GetSearchTypesResult(StatusCodes.ERROR, ex.Message);
                return Task.FromResult(result);
            }
        }

        public Task<SearchNodesResult> SearchNodesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, SearchQuery search_query, string parent_id, CancellationToken cancellation_token)
        {
            try
            {
				// A non-OK status from CreateConnection is passed straight back with its message,
				// and no connection is used in that case.
				var status = _connector.CreateConnection(context, connection_settings, out var connection, out var errorMessage);
				if (status != StatusCodes.OK)
                    return Task.FromResult(new SearchNodesResult(status, errorMessage));

                // Disposing the connection at the end of this block also covers every early return
                // below.
                using (connection)
                {

                    if (!connection.Instance.GetDatabaseByName(connection.Parameters.Database, out var database, out errorMessage))
                        return Task.FromResult(new SearchNodesResult(StatusCodes.ERROR, errorMessage));

                    // The 200 here mirrors the setting's own default value.
                    var search_maxresults = search_settings[MAX_RESULTS].ValueAsInt32(200);

                    // The attribute number has no fallback, so an empty value stops the search
                    // with an ERROR before any lookup is made.
                    if (string.IsNullOrEmpty(search_settings[CUSTOM_ATTRIBUTE_NUMBER].Value))
                    {
                        context.LogDebugMessage(Sdk.Core.LogLevel.Warning, "Custom attribute number is required to lookup custom attributes");
                        return Task.FromResult(new SearchNodesResult(StatusCodes.ERROR, "Custom attribute number is required to lookup custom attributes"));
                    }

                    var customAttrNumber = search_settings[CUSTOM_ATTRIBUTE_NUMBER].ValueAsInt32();
                    var parentCustomAttrName = search_settings[PARENT_CUSTOM_ATTRIBUTE_NAME].Value;

                    // Only the first filter is used, and any further filters in the query are
                    // ignored.
                    var filter = search_query.Filters.FirstOrDefault();
                    var customAttrName = filter.Value;
                    bool exactMatch;
                    // Contains gives a partial match, while Equal and any other operator give an
                    // exact match: Name Contains "Lon" sets exactMatch to false, and Name Equal
                    // "London" sets it to true.
                    switch (filter.Operator)
                    {
                        case FilterOperators.Contains:
                            exactMatch = false; break;
                        case FilterOperators.Equal:
                            exactMatch = true; break;
                        default: exactMatch = true; break;
                    }

                    //get the custom attribute list
                    if (!connection.Instance.SearchCustomAttributes(database, parentCustomAttrName, customAttrNumber, customAttrName, exactMatch, search_maxresults, out var attributes, out errorMessage))
                        return Task.FromResult(new SearchNodesResult(StatusCodes.ERROR, "Search custom attributes failed: " + errorMessage));

                    // Column definitions for the result; their keys match the Properties
                    // dictionary of each node built below.
                    var props = new List<NodeProperty>();
                    props.Add(new NodeProperty("Name", "Name", NodePropertyTypes.String));
                    props.Add(new NodeProperty("Description", "Description", NodePropertyTypes.String));

                    // Each attribute becomes a leaf node whose Id is its Name and whose display
                    // name is its Description, ordered by Description: attributes (B2, "Beta") and
                    // (A1, "Alpha") come back as Alpha, then Beta.
                    var nodes = attributes.NonNull().OrderBy(attribute => attribute.Description).Select(attribute => new SearchNode
                    {
                        Id = attribute.Name,
                        IsContainer = false,
                        Name = attribute.Description,
                        HasChildren = false,
                        Properties = new Dictionary<string, string>
                        {
                            {"Name", attribute.Name},
                            {"Description", attribute.Description}
                        }
                    });

                    var results = new SearchNodesResult(StatusCodes.OK, props, nodes);
                    return Task.FromResult(results);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the connection or the lookup, is logged and
                // reported as an ERROR result with its message.
                context.LogException(Sdk.Core.LogLevel.Error, ex);
				var result = new SearchNodesResult(StatusCodes.ERROR, ex.Message);
				return Task.FromResult(result);
            }
        }
    }
}
