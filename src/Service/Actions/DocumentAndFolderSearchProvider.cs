/*
 * Exposes a search action that finds documents, folders or workspaces in one WorkSite database and
 * returns them as search nodes. SettingDefinitions registers a SearchType list setting and a
 * MaxResults text setting. GetSearchTypesAsync reads SearchType to tell the client which filter
 * fields it may offer, and SearchNodesAsync reads both settings to run the query. SearchNodesAsync
 * opens a pooled connection through the shared Connector, resolves the database and turns each
 * query filter into a ProfileSearchFilter with wildcard-wrapped values. It then projects the
 * sorted results into nodes whose property keys match the field ids used in GetSearchTypesAsync.
 */
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.WorkSite.Library;
using IManage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.WorkSite.Service.Actions
{
    [ActionDescriptor("DocumentAndFolder", "Search for Documents and Folders", Description = "Search for document, folders and/or workspaces.")]
    internal class DocumentAndFolderSearchProvider : ISearch
    {
        /// <summary>
        /// Shared connector, used only to open a fresh pooled connection for each call to
        /// SearchNodesAsync.
        /// </summary>
        private readonly Connector _connector;
        /// <summary>
        /// SettingDefinitions registers this key and both search methods read it back, so the
        /// strings must stay identical across all three methods.
        /// </summary>
        private const string SEARCH_TYPE = "SearchType";
        private const string MAX_RESULTS = "MaxResults";
        /// <summary>
        /// Values of the SearchType setting; they are also the case labels in GetSearchTypesAsync
        /// and the comparisons in SearchNodesAsync.
        /// </summary>
        private const string FOLDERS_SEARCH_TYPE = "Folders";
        private const string DOCUMENTS_SEARCH_TYPE = "Documents";
        private const string WORKSPACES_SEARCH_TYPE = "Workspaces";
        /// <summary>
        /// Choices offered in the SearchType list, in display order. A value added here also needs
        /// a branch in both search methods, otherwise GetSearchTypesAsync and SearchNodesAsync both
        /// answer InvalidValue for it.
        /// </summary>
        private readonly string[] SEARCH_TYPES = { DOCUMENTS_SEARCH_TYPE, FOLDERS_SEARCH_TYPE, WORKSPACES_SEARCH_TYPE };

        public DocumentAndFolderSearchProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings search_settings)
        {
            // Folders is the preselected choice, and both search methods pass the same value as
            // the fallback when reading the setting, so an unset SearchType behaves as Folders
            // everywhere.
            search_settings.AddListSetting(SEARCH_TYPE, "Search Type", "Select the type of search to perform", FOLDERS_SEARCH_TYPE, SEARCH_TYPES);
            // The limit is stored as validated text; SearchNodesAsync converts it with
            // ValueAsInt32 and uses the same 200 as its fallback.
            search_settings.AddTextSetting(MAX_RESULTS, "Max Results", "Specify the maximum number of results that search can return", TextBoxValidations.Numeric, "200");
            // Setting registration has no failure path here, so the method returns true
            // unconditionally.
            return true;
        }

        public async Task<GetSearchTypesResult> GetSearchTypesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, CancellationToken cancellation_token)
        {
            // Each branch lists the filter fields for one object type, and their ids are the exact
            // strings SearchNodesAsync switches on. For example, Documents offers DocNumber, while
            // Folders and Workspaces offer Name and ObjectId instead.
            switch (search_settings[SEARCH_TYPE].ValueAsString(FOLDERS_SEARCH_TYPE))
            {
                case DOCUMENTS_SEARCH_TYPE:
                    {
                        // Description and DocNumber use free-text filters, while the two custom
                        // properties use the list filter input.
                        var types = new List<SearchType>()
                        {
                            new SearchType("Description", SearchType.Inputs.FilterByTextField, "Description"),
                            new SearchType("CustomProperty1", SearchType.Inputs.FilterByListField, "Custom Property 1"),
                            new SearchType("CustomProperty2", SearchType.Inputs.FilterByListField, "Custom Property 2"),
                            new SearchType("DocNumber", SearchType.Inputs.FilterByTextField, "Document Number")
                        };

                        return new GetSearchTypesResult(StatusCodes.Success, types);
                    }

                case FOLDERS_SEARCH_TYPE:
                    {
                        // Folders add Name and ObjectId, labelled Folder ID, to the document
                        // fields minus DocNumber; the trailing false argument is given only to the
                        // ObjectId entry.
                        var types = new List<SearchType>()
                        {
                            new SearchType("Name", SearchType.Inputs.FilterByTextField, "Name"),
                            new SearchType("Description", SearchType.Inputs.FilterByTextField, "Description"),
                            new SearchType("CustomProperty1", SearchType.Inputs.FilterByListField, "Custom Property 1"),
                            new SearchType("CustomProperty2", SearchType.Inputs.FilterByListField, "Custom Property 2"),
                            new SearchType("ObjectId", SearchType.Inputs.FilterByTextField, "Folder ID", false)
                        };

                        return new GetSearchTypesResult(StatusCodes.Success, types);
                    }

                case WORKSPACES_SEARCH_TYPE:
                    {
                        // Same field set as folders, with the ObjectId filter labelled Workspace
                        // ID.
                        var types = new List<SearchType>()
                        {
                            new SearchType("Name", SearchType.Inputs.FilterByTextField, "Name"),
                            new SearchType("Description", SearchType.Inputs.FilterByTextField, "Description"),
                            new SearchType("CustomProperty1", SearchType.Inputs.FilterByListField, "Custom Property 1"),
                            new SearchType("CustomProperty2", SearchType.Inputs.FilterByListField, "Custom Property 2"),
                            new SearchType("ObjectId", SearchType.Inputs.FilterByTextField, "Workspace ID", false)
                        };

                        return new GetSearchTypesResult(StatusCodes.Success, types);
                    }
            }

            // Reached only when the SearchType setting holds a value outside SEARCH_TYPES.
            return new GetSearchTypesResult(StatusCodes.InvalidValue);
        }

        /// <summary>
        /// Runs one search and returns the nodes together with column definitions describing their
        /// Properties. A failed connection passes its own status and message back. A missing
        /// database, a failed search, an unknown search type or any thrown exception each come back
        /// as InvalidValue with a message.
        /// </summary>
        public async Task<SearchNodesResult> SearchNodesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings search_settings, SearchQuery search_query, string parent_id, CancellationToken cancellation_token)
        {
            try
            {
                IPooledConnection connection;
                string message;
                // CreateConnection reports failure through its status code and out message rather
                // than by throwing, so the status is checked before the connection is used.
                var status_code = _connector.CreateConnection(context, connection_settings, out connection, out message);
                if (status_code != StatusCodes.Success)
                    return new SearchNodesResult(status_code, message);

                // The using block disposes the connection on every return inside it, including the
                // early returns for a missing database or a failed search.
                using (connection)
                {
                    // The database name comes from the connection's parameters, not from
                    // search_settings.
                    if (!connection.Instance.GetDatabaseByName(connection.Parameters.Database, out IManDatabase database, out message))
                        return new SearchNodesResult(StatusCodes.InvalidValue, message);

                    // The configured SearchType picks the object type; the query's type is one of
                    // the filter fields offered by GetSearchTypesAsync.
                    string search_type = search_settings[SEARCH_TYPE].ValueAsString(FOLDERS_SEARCH_TYPE);

                    // The limit is handed straight to each library search call; with default
                    // settings it is 200.
                    int max_results = search_settings[MAX_RESULTS].ValueAsInt32(200);
                    if (search_type == DOCUMENTS_SEARCH_TYPE)
                    {
                        // Each query filter produces exactly one ProfileSearchFilter, so an empty
                        // Filters list gives SearchDocuments an empty filter list.
                        var filters = new List<ProfileSearchFilter>();
                        foreach (var filter in search_query.Filters)
                        {
                            // Description is the starting field. A FieldId that matches no case
                            // below, such as Name sent to a document search, therefore filters on
                            // Description.
                            var field = ProfileSearchFields.Description;
                            var value = filter.Value;

                            switch (filter.FieldId)
                            {
                                case "Description":
                                    field = ProfileSearchFields.Description;
                                    break;
                                case "CustomProperty1":
                                    field = ProfileSearchFields.CustomProperty1;
                                    break;
                                case "CustomProperty2":
                                    field = ProfileSearchFields.CustomProperty2;
                                    break;
                                case "DocNumber":
                                    field = ProfileSearchFields.DocumentNumber;
                                    break;
                            }

                            // Operators become wildcard patterns. For the value "smith", Contains
                            // yields "*smith*", StartsWith yields "smith*" and EndsWith yields
                            // "*smith"; any other operator leaves the value exactly as entered.
                            switch (filter.Operator)
                            {
                                case FilterOperators.Contains:
                                    value = $"*{value}*";
                                    break;
                                case FilterOperators.StartsWith:
                                    value = $"{value}*";
                                    break;
                                case FilterOperators.EndsWith:
                                    value = $"*{value}";
                                    break;
                            }

                            filters.Add(new ProfileSearchFilter(field, value));
                        }

                        // The search is capped at max_results. On failure the library's message is
                        // prefixed with the search kind so the caller can tell which query failed.
                        if (!connection.Instance.SearchDocuments(database, filters, null, false, max_results, out IEnumerable<IManDocument> documents, out message))
                            return new SearchNodesResult(StatusCodes.InvalidValue, $"Search documents failed: {message}");

                        // Column definitions for the node Properties. Each id must match a key in
                        // the dictionary built below and a field id from GetSearchTypesAsync;
                        // DocNumber is declared as a number column.
                        var properties = new List<NodeProperty>
                        {
                            new NodeProperty("Description", "Description", NodePropertyTypes.Text),
                            new NodeProperty("CustomProperty1", "Custom Property 1", NodePropertyTypes.Text),
                            new NodeProperty("CustomProperty2", "Custom Property 2", NodePropertyTypes.Text),
                            new NodeProperty("DocNumber", "Document Number", NodePropertyTypes.Number),
                        };

                        // Null documents are dropped before sorting by description. Each remaining
                        // document becomes a leaf node named by its description. Custom properties
                        // come from GetAttributeValueByID through Convert.ToString, which turns a
                        // null attribute into an empty string.
                        var nodes = documents.NonNull()
                            .OrderBy(document => document.Description)
                            .Select(document => new SearchNode
                            {
                                Id = document.ObjectID,
                                IsContainer = false,
                                Name = document.Description,
                                HasChildren = false,
                                Properties = new Dictionary<string, string>
                                {
                                    {"Description", document.Description},
                                    {"CustomProperty1", Convert.ToString(document.GetAttributeValueByID(imProfileAttributeID.imPAttrCustom1))},
                                    {"CustomProperty2", Convert.ToString(document.GetAttributeValueByID(imProfileAttributeID.imPAttrCustom2))},
                                    {"DocNumber", document.Number.ToString() }
                                }
                            });

                        return new SearchNodesResult(StatusCodes.Success, properties, nodes);
                    }

                    if (search_type == FOLDERS_SEARCH_TYPE)
                    {
                        var filters = new List<ProfileSearchFilter>();

                        foreach (var filter in search_query.Filters)
                        {
                            var field = ProfileSearchFields.Description;
                            var value = filter.Value;

                            // Same mapping as the document branch except that Name and ObjectId
                            // are accepted and DocNumber is not. An unmatched FieldId again falls
                            // back to Description.
                            switch (filter.FieldId)
                            {
                                case "Name":
                                    field = ProfileSearchFields.Name;
                                    break;
                                case "Description":
                                    field = ProfileSearchFields.Description;
                                    break;
                                case "CustomProperty1":
                                    field = ProfileSearchFields.CustomProperty1;
                                    break;
                                case "CustomProperty2":
                                    field = ProfileSearchFields.CustomProperty2;
                                    break;
                                case "ObjectId":
                                    field = ProfileSearchFields.ObjectId;
                                    break;
                            }

                            // Identical wildcard wrapping to the document branch; the three copies
                            // must be changed together to keep all object types consistent.
                            switch (filter.Operator)
                            {
                                case FilterOperators.Contains:
                                    value = $"*{value}*";
                                    break;
                                case FilterOperators.StartsWith:
                                    value = $"{value}*";
                                    break;
                                case FilterOperators.EndsWith:
                                    value = $"*{value}";
                                    break;
                            }

                            filters.Add(new ProfileSearchFilter(field, value));
                        }

                        // Folder search uses the same max_results cap and error prefixing as the
                        // document branch.
                        if (!connection.Instance.SearchFolders(database, filters, null, max_results, out IEnumerable<IManFolder> folders, out message))
                            return new SearchNodesResult(StatusCodes.InvalidValue, $"Search folders failed: {message}");

                        // Folder columns have no DocNumber. Their custom property values come from
                        // GetFolderProfileAttributeValue rather than GetAttributeValueByID.
                        var properties = new List<NodeProperty>
                        {
                            new NodeProperty("Name", "Name", NodePropertyTypes.Text),
                            new NodeProperty("Description", "Description", NodePropertyTypes.Text),
                            new NodeProperty("CustomProperty1", "Custom Property 1", NodePropertyTypes.Text),
                            new NodeProperty("CustomProperty2", "Custom Property 2", NodePropertyTypes.Text),
                        };

                        // Null folders are dropped and the rest sorted by name before
                        // CreateFolderSearchNode projects each one.
                        var nodes = folders.NonNull()
                            .OrderBy(folder => folder.Name)
                            .Select(CreateFolderSearchNode);

                        return new SearchNodesResult(StatusCodes.Success, properties, nodes);
                    }

                    if (search_type == WORKSPACES_SEARCH_TYPE)
                    {
                        var filters = new List<ProfileSearchFilter>();

                        foreach (var filter in search_query.Filters)
                        {
                            var field = ProfileSearchFields.Description;
                            var value = filter.Value;

                            // Same field mapping as the folder branch, so a workspace ObjectId
                            // filter maps to ProfileSearchFields.ObjectId.
                            switch (filter.FieldId)
                            {
                                case "Name":
                                    field = ProfileSearchFields.Name;
                                    break;
                                case "Description":
                                    field = ProfileSearchFields.Description;
                                    break;
                                case "CustomProperty1":
                                    field = ProfileSearchFields.CustomProperty1;
                                    break;
                                case "CustomProperty2":
                                    field = ProfileSearchFields.CustomProperty2;
                                    break;
                                case "ObjectId":
                                    field = ProfileSearchFields.ObjectId;
                                    break;
                            }

                            switch (filter.Operator)
                            {
                                case FilterOperators.Contains:
                                    value = $"*{value}*";
                                    break;
                                case FilterOperators.StartsWith:
                                    value = $"{value}*";
                                    break;
                                case FilterOperators.EndsWith:
                                    value = $"*{value}";
                                    break;
                            }

                            filters.Add(new ProfileSearchFilter(field, value));
                        }

                        // Workspace search is capped by max_results like the others, and a failure
                        // is prefixed with "Search workspaces failed".
                        if (!connection.Instance.SearchWorkspaces(database, filters, max_results, out IEnumerable<IManWorkspace> workspaces, out message))
                            return new SearchNodesResult(StatusCodes.InvalidValue, $"Search workspaces failed: {message}");

                        var properties = new List<NodeProperty>
                        {
                            new NodeProperty("Name", "Name", NodePropertyTypes.Text),
                            new NodeProperty("Description", "Description", NodePropertyTypes.Text),
                            new NodeProperty("CustomProperty1", "Custom Property 1", NodePropertyTypes.Text),
                            new NodeProperty("CustomProperty2", "Custom Property 2", NodePropertyTypes.Text),
                        };

                        // Null workspaces are dropped and the rest sorted by name before
                        // CreateWorkspaceSearchNode projects each one.
                        var nodes = workspaces.NonNull()
                            .OrderBy(workspace => workspace.Name)
                            .Select(CreateWorkspaceSearchNode);

                        return new SearchNodesResult(StatusCodes.Success, properties, nodes);
                    }

                    // Reached when the SearchType setting names none of the three types.
                    return new SearchNodesResult(StatusCodes.InvalidValue, $"Invalid search type '{search_type}'");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged before being reduced to its message, so the stack trace
                // is kept only in the log, while the caller sees just the message text.
                context.LogException(LogLevel.Error, ex, false);
                return new SearchNodesResult(StatusCodes.InvalidValue, ex.Message);
            }
        }

        /// <summary>
        /// Finds a folder profile attribute by scanning AdditionalProperties for a name built from
        /// the attribute's numeric enum value; an attribute whose value is N is looked up as
        /// "iMan___N". The match ignores case under the current culture, the first match wins, and
        /// an empty string is returned when nothing matches.
        /// </summary>
        public string GetFolderProfileAttributeValue(IManFolder folder, imProfileAttributeID attribute_id)
        {
            var profile_name = $"iMan___{(int)attribute_id}";
            foreach (IManAdditionalProperty attribute in folder.AdditionalProperties)
            {
                if (String.Equals(attribute.Name, profile_name, StringComparison.CurrentCultureIgnoreCase))
                    return attribute.Value;
            }

            return "";
        }

        /// <summary>
        /// Folders become container nodes that report no children. Their property keys must match
        /// the folder columns defined in SearchNodesAsync.
        /// </summary>
        private SearchNode CreateFolderSearchNode(IManFolder folder)
        {
            return new SearchNode
            {
                Id = folder.ObjectID,
                IsContainer = true,
                Name = folder.Name,
                HasChildren = false,
                Properties = new Dictionary<string, string>
                {
                     {"Name", folder.Name},
                     {"Description", folder.Description},
                     {"CustomProperty1", GetFolderProfileAttributeValue(folder, imProfileAttributeID.imPAttrCustom1)},
                     {"CustomProperty2", GetFolderProfileAttributeValue(folder, imProfileAttributeID.imPAttrCustom2)},
                }
            };
        }

        /// <summary>
        /// Each workspace is passed to GetFolderProfileAttributeValue where an IManFolder is
        /// expected. Its custom properties therefore come from the same AdditionalProperties lookup
        /// used for folders.
        /// </summary>
        private SearchNode CreateWorkspaceSearchNode(IManWorkspace workspace)
        {
            return new SearchNode
            {
                Id = workspace.ObjectID,
                IsContainer = true,
                Name = workspace.Name,
                HasChildren = false,
                Properties = new Dictionary<string, string>
                {
                     {"Name", workspace.Name},
                     {"Description", workspace.Description},
                     {"CustomProperty1", GetFolderProfileAttributeValue(workspace, imProfileAttributeID.imPAttrCustom1)},
                     {"CustomProperty2", GetFolderProfileAttributeValue(workspace, imProfileAttributeID.imPAttrCustom2)},
                }
            };
        }
    }
}
