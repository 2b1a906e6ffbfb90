/*
 * Builds a lookup field action with three settings: a root folder picked through a browse dialog,
 * a slash-separated lookup query, and a return format with {…} placeholders. On ShowBrowseDialog
 * it connects and parses the query into an object type and profile search filters. It then runs
 * one search against the connection's database and fills display_values with the return format,
 * its placeholders replaced by properties of the first hit. Placeholder text such as
 * {Author.Email} or {CustomProperty[3]} is split into selectors and walked through per-type getter
 * methods, each consuming the first selector and passing the rest to a nested object. Failures are
 * both logged for debugging and reported to the user, and exceptions become an Error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WorkSite.Library;

namespace PriraTor.Connectors.WorkSite.Client.Actions
{
    /// <summary>
    /// Holds no state besides the connector; each browse or lookup call opens its own connection
    /// through CreateConnection rather than sharing one.
    /// </summary>
    [ActionDescriptor("ObjectPropertyLookup", "Lookup Object Properties", Description = "Lookup an object's properties.")]
    internal class ObjectPropertyLookupProvider : IKfiBrowse
    {
        /// <summary>
        /// Setting ids; the same strings key kfi_field_settings when read back in ShowBrowseDialog
        /// and are compared against e.CurrentSetting.Id in OnSettingBrowsing, so a rename must
        /// cover both uses.
        /// </summary>
        private const string ROOT_FOLDER = "RootFolder";
        private const string LOOKUP_QUERY = "LookupQuery";
        private const string RETURN_FORMAT = "ReturnFormat";

        private readonly Connector _connector;

        public ObjectPropertyLookupProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Registers the three settings in display order and hooks the browse event so the root
        /// folder setting gets a picker; returning true reports the definitions were added.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            kfi_field_settings.AddBrowseSetting(ROOT_FOLDER, "Search Within", "Select the workspace/folder to search within.");
            kfi_field_settings.AddTextSetting(LOOKUP_QUERY, "Lookup Query", "Specify the search query used to retrieve the desired metadata. Queries must be in the following format: ObjectType/SearchField/FilterOperator/SearchValue eg: Document/Name/Equals/1234 (Document Type must be one of Document, Folder, User, or Workspace)");
            kfi_field_settings.AddTextSetting(RETURN_FORMAT, "Return Format", "Specify the return text format, including placeholders to be used to retrieve the query lookup value. eg: {Description}");
            kfi_field_settings.SettingBrowsing += OnSettingBrowsing;
            return true;
        }

        /// <summary>
        /// Handles browse requests from the settings UI. Only the root folder setting is answered:
        /// a folder/workspace picker runs and its path becomes the new value. Setting e.Cancel
        /// leaves the setting unchanged, which happens on a failed connection, a user cancel, a
        /// picker error or any exception; browses for other settings pass through with e untouched.
        /// </summary>
        private void OnSettingBrowsing(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                // Connection settings come from the event args; without a connection nothing can
                // be browsed, so the browse is cancelled.
                if (!_connector.CreateConnection(e.Context, e.ConnectionSettings,
                    out WorkSiteClient work_site_client))
                {
                    e.Cancel = true;
                    return;
                }

                // note this setting is single-value only, so no point checking the SelectionMode
                if (e.CurrentSetting.Id == ROOT_FOLDER)
                {
                    // Folders and workspaces are both selectable roots; the returned path is later
                    // passed to the document and folder searches as the root.
                    var object_types = new[]
                    {BrowseObjectType.Folder, BrowseObjectType.Workspace};
                    // Each outcome sets either a new value or Cancel; an error also shows the
                    // client's message to the user.
                    switch (work_site_client.BrowseFolders(object_types, "", out string folder_path, out string error))
                    {
                        case ActionResults.Success:
                            e.Context.LogDebugMessage(LogLevel.Info, $"User selected folder: {folder_path}");
                            e.NewValue = folder_path;
                            break;
                        case ActionResults.Cancelled:
                            e.Cancel = true;
                            break;
                        case ActionResults.Error:
                            e.Context.LogUserErrorMessage(error);
                            e.Cancel = true;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage("OnSettingBrowsing Ex: " + ex.Message);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Lookups fill only display_values, so no hidden data is reported.
        /// </summary>
        public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
        {
            returns_hidden_data = false;
            return ActionResult.Success;
        }

        /// <summary>
        /// Values are produced only through ShowBrowseDialog; callers of this method get a
        /// NotSupportedException.
        /// </summary>
        public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The lookup result is one formatted string.
        /// </summary>
        public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
        {
            field_type = KfiFieldTypes.String;
            return ActionResult.Success;
        }

        /// <summary>
        /// Runs the lookup: connect, read the settings, parse the query, resolve the database named
        /// in the connection parameters, then search by object type and write one formatted string
        /// into display_values. hidden_values is never touched. Returns Error after logging on any
        /// failed step; exceptions, including the ArgumentException and parse errors thrown by the
        /// property getters for bad placeholders, end in the catch below.
        /// </summary>
        public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            try
            {
                if (!_connector.CreateConnection(context, connection_settings, out WorkSiteClient work_site_client))
                {
                    return ActionResult.Error;
                }

                // Reads a setting by id and logs its value. Placeholder substitution is optional:
                // the root folder gets it, the lookup query has its values substituted one by one
                // after splitting in TryParseLookupQuery, and the return format's braces are
                // property selectors, not context placeholders.
                string Field(string setting_id, bool replace_placeholders)
                {
                    string value = kfi_field_settings[setting_id].Value;
                    // Empty or null values skip substitution and are returned as read.
                    if (replace_placeholders && !string.IsNullOrEmpty(value))
                    {
                        value = context.ReplacePlaceholders(value);
                    }

                    context.LogDebugMessage(LogLevel.Debug, $"Setting '{setting_id}' = '{value}'");
                    return value;
                }

                var root_folder = Field(ROOT_FOLDER, true);
                var lookup_query = Field(LOOKUP_QUERY, false);
                var return_format = Field(RETURN_FORMAT, false);

                // A failed parse has already logged its reason, so only Error needs returning.
                if (!TryParseLookupQuery(context, lookup_query, out string object_type,
                    out List<ProfileSearchFilter> profile_search_filters))
                {
                    return ActionResult.Error;
                }

                // Searches run against the database named in the client's connection parameters,
                // resolved once here for every branch.
                if (!work_site_client.GetDatabaseByName(work_site_client.ConnectionParams.Database, out var database,
                    out string error))
                {
                    context.LogDebugMessage(LogLevel.Warning, "Get database failed - " + error);
                    context.LogUserErrorMessage("Get database failed - " + error);
                    return ActionResult.Error;
                }

                // The object type match ignores case, so 'Document' and 'document' both hit the
                // first branch; anything unlisted falls to default, which also handles
                // CustomPropertyN.
                switch (object_type.ToLowerInvariant())
                {
                    case "document":
                        // Searches under the root folder with a result limit of 1, so at most one
                        // document is looked at.
                        if (!work_site_client.SearchDocuments(database, profile_search_filters, root_folder,
                            false, 1, out var documents, out error))
                        {
                            context.LogDebugMessage(LogLevel.Warning, "Search documents error - " + error);
                            context.LogUserErrorMessage("Search documents error - " + error);
                            return ActionResult.Error;
                        }

                        // No hit leaves document null; GetDocumentPropertyValue then returns null
                        // for every placeholder instead of throwing.
                        var document = documents.FirstOrDefault();
                        // Each {…} in the return format is replaced independently and text outside
                        // the braces is kept. Example: 'Doc {Number} by {Author.FullName}' gives
                        // selectors [Number] and [Author, FullName]; the second resolves the
                        // author user, then its full name.
                        string display_value = Regex.Replace(return_format, @"\{(?<name>[^\}]+)\}",
                            match =>
                            {
                                var property_selectors = ParseNestedObjectPropertySelector(match.Groups["name"].Value);
                                return GetDocumentPropertyValue(context, document, property_selectors);
                            });

                        // The output list is cleared so exactly one value is returned per lookup.
                        display_values.Clear();
                        display_values.Add(display_value);
                        return ActionResult.Success;
                    case "folder":
                        // Folders are searched like documents, limited to one result under the
                        // root folder.
                        if (!work_site_client.SearchFolders(database, profile_search_filters, root_folder, 1,
                            out var folders, out error))
                        {
                            context.LogDebugMessage(LogLevel.Warning, "Search documents error - " + error);
                            context.LogUserErrorMessage("Search documents error - " + error);
                            return ActionResult.Error;
                        }

                        var folder = folders.FirstOrDefault();
                        var folder_display_value = Regex.Replace(return_format, @"\{(?<name>[^\}]+)\}",
                            match =>
                            {
                                var property_selectors = ParseNestedObjectPropertySelector(match.Groups["name"].Value);
                                return GetFolderPropertyValue(context, folder, property_selectors);
                            });

                        display_values.Clear();
                        display_values.Add(folder_display_value);
                        return ActionResult.Success;
                    case "user":
                        // The user search takes only a name string, so more than one filter, or a
                        // filter on another field, is rejected. Example:
                        // 'User/Name/StartsWith/smi' passes, 'User/Description/Equals/x' does not.
                        if (profile_search_filters.Count > 1 ||
                            profile_search_filters.Any(filter => filter.Field != ProfileSearchFields.Name))
                        {
                            context.LogDebugMessage(LogLevel.Warning,
                                "User search only supports searching by name and is limited to a single condition");
                            context.LogUserErrorMessage(
                                "User search only supports searching by name and is limited to a single condition");
                            return ActionResult.Error;
                        }

                        // TryParseLookupQuery succeeds only after adding at least one filter, so
                        // First() has an element here; any wildcards added for
                        // Contains/StartsWith/EndsWith are already in the value.
                        string name = profile_search_filters.First().Value;

                        // All user types are searched, and only the first match is kept.
                        if (!work_site_client.SearchUsers(database, name, UserTypes.All, 1, out var users, out error))
                        {
                            context.LogDebugMessage(LogLevel.Warning, "Search documents error - " + error);
                            context.LogUserErrorMessage("Search documents error - " + error);
                            return ActionResult.Error;
                        }

                        var user = users.FirstOrDefault();
                        var user_display_value = Regex.Replace(return_format, @"\{(?<name>[^\}]+)\}",
                            match =>
                            {
                                var property_selectors = ParseNestedObjectPropertySelector(match.Groups["name"].Value);
                                return GetUserPropertyValue(user, property_selectors);
                            });

                        display_values.Clear();
                        display_values.Add(user_display_value);
                        return ActionResult.Success;
                    case "workspace":
                        // The workspace search takes the filters but no root folder, so the Search
                        // Within setting does not narrow it.
                        if (!work_site_client.SearchWorkspaces(database, profile_search_filters, 1, out var workspaces, out error))
                        {
                            context.LogDebugMessage(LogLevel.Warning, "Search workspace error - " + error);
                            context.LogUserErrorMessage("Search workspace error - " + error);
                            return ActionResult.Error;
                        }

                        var workspace = workspaces.FirstOrDefault();

                        var workspace_display_value = Regex.Replace(return_format, @"\{(?<name>[^\}]+)\}",
                            match =>
                            {
                                var property_selectors = ParseNestedObjectPropertySelector(match.Groups["name"].Value);
                                return GetWorkspacePropertyValue(context, workspace, property_selectors);
                            });

                        display_values.Clear();
                        display_values.Add(workspace_display_value);
                        return ActionResult.Success;
                    default:
                        // Object types of the form CustomPropertyN look up a custom attribute
                        // definition rather than an object. Example:
                        // 'CustomProperty3/Name/Equals/Alpha' gives number 3 and an exact name
                        // match on 'Alpha'.
                        if (object_type.StartsWith("customproperty", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The text after the prefix must parse as an int; 'CustomProperty'
                            // alone leaves an empty string and fails here.
                            var number_string = object_type.Substring("customproperty".Length);
                            if (!int.TryParse(number_string, out int number))
                            {
                                context.LogDebugMessage(LogLevel.Warning, "Invalid custom property number: " + number_string);
                                context.LogUserErrorMessage("Invalid custom property number: " + number_string);
                                return ActionResult.Error;
                            }

                            // Name and Description filters decide what is matched and how; if both
                            // are given, the later one in the query wins. A ParentName filter
                            // becomes the search string. With no Name or Description filter,
                            // name_or_description stays null and no attribute can match below.
                            string search_string = null;
                            string name_or_description = null;
                            var search_type = AttributeSearchType.Name;

                            foreach (var filter in profile_search_filters)
                            {
                                switch (filter.Field)
                                {
                                    case ProfileSearchFields.Name:
                                        name_or_description = filter.Value;
                                        search_type = AttributeSearchType.Name;
                                        break;
                                    case ProfileSearchFields.Description:
                                        name_or_description = filter.Value;
                                        search_type = AttributeSearchType.Description;
                                        break;
                                    case ProfileSearchFields.ParentName:
                                        search_string = filter.Value;
                                        break;
                                    // Any other field, such as ObjectId or DocumentNumber, ends
                                    // the lookup with an error.
                                    default:
                                        context.LogDebugMessage(LogLevel.Warning, $"Search field is not supported: {filter.Field}");
                                        context.LogUserErrorMessage($"Search field is not supported: {filter.Field}");
                                        return ActionResult.Error;
                                }
                            }

                            // Enumerate all attributes and match on name, as this API is case sensitive when an
                            // exact name search is required
                            if (!work_site_client.SearchCustomAttributes(database, search_string, number,
                                name_or_description, true, 200, out var attributes, out error))
                            {
                                context.LogDebugMessage(LogLevel.Warning,
                                    "Search custom property error - " + error);
                                context.LogUserErrorMessage("Search custom property error - " + error);
                                return ActionResult.Error;
                            }

                            // Filters the returned attributes case-insensitively using the current
                            // culture; if several match, the last one in the list is kept. With no
                            // match, exact_match stays null and every placeholder resolves to
                            // null.
                            IManage.IManCustomAttribute exact_match = null;
                            foreach (var attribute in attributes)
                            {
                                switch (search_type)
                                {
                                    case AttributeSearchType.Name:
                                        if (attribute.Name.Equals(name_or_description, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            exact_match = attribute;
                                        }
                                        break;
                                    case AttributeSearchType.Description:
                                        if (attribute.Description.Equals(name_or_description, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            exact_match = attribute;
                                        }
                                        break;
                                }
                            }

                            // Placeholders apply to the attribute definition itself, such as
                            // {Description} or {Parent.Name}.
                            string attribute_display_value = Regex.Replace(return_format, @"\{(?<name>[^\}]+)\}",
                                match =>
                                {
                                    var property_selectors = ParseNestedObjectPropertySelector(match.Groups["name"].Value);
                                    return GetCustomAttributeValue(exact_match, property_selectors);
                                });

                            display_values.Clear();
                            display_values.Add(attribute_display_value);
                            return ActionResult.Success;
                        }

                        // Reached for any object type outside the four named ones that lacks the
                        // customproperty prefix.
                        context.LogDebugMessage(LogLevel.Warning, $"Object type '{object_type}' is not supported");
                        context.LogUserErrorMessage($"Object type '{object_type}' is not supported");
                        return ActionResult.Error;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Splits the query on '/' into the object type, then one or more field/operator/value
        /// triples, with one extra part between triples that is dropped unread. Example:
        /// 'Folder/Name/Equals/A/And/Description/StartsWith/B' gives object type Folder and filters
        /// (Name,'A') and (Description,'B*'). Returns false with the reason logged on an unknown
        /// field or operator or a short triple.
        /// </summary>
        private bool TryParseLookupQuery(IContext context, string lookup_query, out string object_type,
            out List<ProfileSearchFilter> profile_search_filters)
        {
            object_type = null;
            profile_search_filters = null;

            // Parts are queued so they are consumed strictly left to right.
            var lookup_query_parts = new Queue<string>(lookup_query.NonNull().Split('/'));
            if (lookup_query_parts.Count() == 0)
            {
                context.LogDebugMessage(LogLevel.Warning, "Lookup query cannot be blank");
                context.LogUserErrorMessage("Lookup query cannot be blank");
                return false;
            }

            // The first part is the object type, kept as typed; ShowBrowseDialog compares it
            // without case.
            object_type = lookup_query_parts.Dequeue();
            profile_search_filters = new List<ProfileSearchFilter>();
            while (true)
            {
                // From the second pass on, the one part separating triples is discarded before the
                // next triple is read; its text is not checked.
                if (profile_search_filters.Count > 0)
                {
                    lookup_query_parts.Dequeue();
                }

                // Each filter needs three more parts. Example: 'Document/Name/Equals' leaves 2 and
                // fails as filter 1; a trailing separator with nothing after it leaves 0 and fails
                // under the next filter number.
                if (lookup_query_parts.Count() < 3)
                {
                    context.LogDebugMessage(LogLevel.Warning,
                        $"Profile search filter {profile_search_filters.Count + 1} is not valid, expecting 3 parts but found {lookup_query_parts.Count()}");
                    context.LogUserErrorMessage(
                        $"Profile search filter {profile_search_filters.Count + 1} is not valid, expecting 3 parts but found {lookup_query_parts.Count()}");
                    return false;
                }

                var profile_search_field = lookup_query_parts.Dequeue();
                var profile_field_filter = lookup_query_parts.Dequeue();
                // Only the value gets context placeholders substituted, after the split, so a
                // substituted value containing '/' cannot add extra parts.
                var profile_search_value = context.ReplacePlaceholders(lookup_query_parts.Dequeue());

                ProfileSearchFields profile_search_field_type;
                // Field names match without case; 'number' and 'documentnumber' are aliases for
                // the same field.
                switch (profile_search_field.ToLowerInvariant())
                {
                    case "name":
                        profile_search_field_type = ProfileSearchFields.Name;
                        break;
                    case "parent.name":
                        profile_search_field_type = ProfileSearchFields.ParentName;
                        break;
                    case "description":
                        profile_search_field_type = ProfileSearchFields.Description;
                        break;
                    case "customproperty[1]":
                        profile_search_field_type = ProfileSearchFields.CustomProperty1;
                        break;
                    case "customproperty[2]":
                        profile_search_field_type = ProfileSearchFields.CustomProperty2;
                        break;
                    case "number":
                    case "documentnumber":
                        profile_search_field_type = ProfileSearchFields.DocumentNumber;
                        break;
                    case "objectid":
                        profile_search_field_type = ProfileSearchFields.ObjectId;
                        break;
                    default:
                        context.LogDebugMessage(LogLevel.Warning, $"Profile field '{profile_search_field}' is not supported");
                        context.LogUserErrorMessage($"Profile field '{profile_search_field}' is not supported");
                        return false;
                }

                // Operators turn into wildcard patterns on the value and then fall through to
                // equals, which adds the filter. Example: Contains with 'abc' gives '*abc*',
                // StartsWith gives 'abc*', EndsWith gives '*abc'.
                switch (profile_field_filter.ToLowerInvariant())
                {
                    case "contains":
                        profile_search_value = "*" + profile_search_value + "*";
                        goto case "equals";
                    case "startswith":
                        profile_search_value += "*";
                        goto case "equals";
                    case "endswith":
                        profile_search_value = "*" + profile_search_value;
                        goto case "equals";
                    case "equals":
                        var profile_search_filter = new ProfileSearchFilter(profile_search_field_type, profile_search_value);
                        profile_search_filters.Add(profile_search_filter);
                        if (lookup_query_parts.Count() > 0) // check for another
                        {
                            break;
                        }

                        // The only exit with true, reached right after a filter is added, so a
                        // successful parse has at least one filter.
                        return true;
                    default:
                        context.LogDebugMessage(LogLevel.Warning,
                            $"Profile filter operator '{profile_field_filter}' is not supported");
                        context.LogUserErrorMessage(
                            $"Profile filter operator '{profile_field_filter}' is not supported");
                        return false;
                }
            }
        }

        /// <summary>
        /// One step of a placeholder path: Name is the property, and Key is the text inside square
        /// brackets, or null when there are none.
        /// </summary>
        private struct ObjectPropertySelector
        {
            public ObjectPropertySelector(string name, string key)
            {
                Name = name;
                Key = key;
            }

            public string Name { get; }

            public string Key { get; }
        }

        /// <summary>
        /// Which attribute text the custom property lookup compares against name_or_description.
        /// </summary>
        private enum AttributeSearchType
        {
            Name,
            Description
        }

        /// <summary>
        /// Turns placeholder text into selectors by splitting on '.' and reading an optional [key]
        /// in each part. Example: 'Folder[0].Workspace.Name' gives (Folder,'0'), (Workspace,null),
        /// (Name,null). The result is a lazy query, re-run each time a getter enumerates it.
        /// </summary>
        private static IEnumerable<ObjectPropertySelector>
            ParseNestedObjectPropertySelector(string input_value)
        {
            return input_value.Split('.').Select(part =>
            {
                if (part.Contains('[') && part.Contains(']'))
                {
                    // Splitting 'CustomProperty[3]' on both brackets yields 'CustomProperty', '3'
                    // and an empty tail; only the first two are used.
                    var sub_parts = part.Split(new[] {'[', ']'});
                    return new ObjectPropertySelector(sub_parts.ElementAt(0), sub_parts.ElementAt(1));
                }

                return new ObjectPropertySelector(part, null);
            });
        }

        /// <summary>
        /// Drops the selector just handled so a nested object gets the rest of the path; if nothing
        /// is left, it falls back to that object's name. Example: {Author} alone yields [name], so
        /// the author's user name is returned.
        /// </summary>
        private static IEnumerable<ObjectPropertySelector> GetSubPropertySelectorsOrDefault(IEnumerable<ObjectPropertySelector> property_selectors)
        {
            property_selectors = property_selectors.Skip(1);
            if (property_selectors.Any())
            {
                return property_selectors;
            }

            return new[] { new ObjectPropertySelector("name", null) };
        }

        /// <summary>
        /// Resolves one placeholder path against a document. Only the first selector is read here;
        /// author, class, subclass and folder hand the remaining path to the matching getter. An
        /// unknown property throws ArgumentException, which ShowBrowseDialog's catch reports to the
        /// user.
        /// </summary>
        private string GetDocumentPropertyValue(IContextBase context, IManage.IManDocument document,
                    IEnumerable<ObjectPropertySelector> property_selectors)
        {
            // A missing document, as when the search had no hit, gives null for any placeholder.
            if (document == null) return null;

            var property_selector = property_selectors.First();

            switch (property_selector.Name.ToLowerInvariant())
            {
                case "name":
                    return document.Name;
                case "description":
                    return document.Description;
                case "number":
                    return document.Number.ToString();
                case "author":
                    return GetUserPropertyValue(document.Author, GetSubPropertySelectorsOrDefault(property_selectors));
                case "class":
                    return GetDocumentClassPropertyValue(document.Class,
                        GetSubPropertySelectorsOrDefault(property_selectors));
                case "subclass":
                    return GetDocumentClassPropertyValue(document.SubClass,
                        GetSubPropertySelectorsOrDefault(property_selectors));
                case "customproperty":
                    // Needs a bracketed number such as CustomProperty[2]; without brackets the key
                    // is null and int.Parse throws. The number is mapped to an attribute id, and
                    // an unset attribute becomes an empty string.
                    var attribute_id = WorkSiteClient.CustomAttributeNumberToId(int.Parse(property_selector.Key));
                    return Convert.ToString(document.GetAttributeValueByID(attribute_id) ?? "");
                case "custompropertydescription":
                    // Uses the same bracket numbering as customproperty but maps it through the
                    // description id mapping.
                    var description_id = WorkSiteClient.CustomAttributeDescriptionNumberToId(
                        int.Parse(property_selector.Key));
                    return Convert.ToString(document.GetAttributeValueByID(description_id) ?? "");
                case "additionalproperty":
                    // Looks up by the bracket key; a missing property yields null through the
                    // null-conditional.
                    return document.AdditionalProperties.ItemByName(property_selector.Key)?.Value;
                case "folder":
                    // Folder[i] picks the folder at index i from the document's Folders collection
                    // and continues the path on it, defaulting to the folder name.
                    var folder_index = int.Parse(property_selector.Key);
                    var folder = document.Folders.ItemByIndex(folder_index);
                    return GetFolderPropertyValue(context, folder, GetSubPropertySelectorsOrDefault(property_selectors));
                default:
                    throw new ArgumentException("Document property '" + property_selector.Name + "' is not supported");
            }
        }

        /// <summary>
        /// Folder counterpart of the document getter; class, subclass and custom properties are
        /// read through the client's folder profile helper, and workspace continues the path on the
        /// folder's workspace.
        /// </summary>
        private string GetFolderPropertyValue(IContextBase context, IManage.IManFolder folder,
            IEnumerable<ObjectPropertySelector> property_selectors)
        {
            if (folder == null) return null;

            var property_selector = property_selectors.First();

            switch (property_selector.Name.ToLowerInvariant())
            {
                case "name":
                    return folder.Name;
                case "class":
                    return
                        WorkSiteClient.GetFolderProfileAttributeValue(context, folder, IManage.imProfileAttributeID.imProfileClass);
                case "subclass":
                    return
                        WorkSiteClient.GetFolderProfileAttributeValue(context, folder, IManage.imProfileAttributeID.imProfileSubClass);
                case "description":
                    return folder.Description;
                case "objectid":
                    return folder.FolderID.ToString();
                case "customproperty":
                    var attribute_id = WorkSiteClient.CustomAttributeNumberToId(int.Parse(property_selector.Key));
                    return WorkSiteClient.GetFolderProfileAttributeValue(context, folder, attribute_id);
                case "additionalproperty":
                    return folder.AdditionalProperties.ItemByName(property_selector.Key)?.Value;
                case "workspace":
                    return GetWorkspacePropertyValue(context, folder.Workspace, GetSubPropertySelectorsOrDefault(property_selectors));
                default:
                    throw new ArgumentException("Folder property '" + property_selector.Name + "' is not supported");
            }
        }

        /// <summary>
        /// Workspace getter; class, subclass and custom properties come from the workspace profile,
        /// with null turned into an empty string. Nothing nests further from a workspace.
        /// </summary>
        private string GetWorkspacePropertyValue(IContextBase context, IManage.IManWorkspace workspace,
            IEnumerable<ObjectPropertySelector> property_selectors)
        {
            if (workspace == null) return null;

            var property_selector = property_selectors.First();

            switch (property_selector.Name.ToLowerInvariant())
            {
                case "name":
                    return workspace.Name;
                case "description":
                    return workspace.Description;
                case "objectid":
                    return workspace.WorkspaceID.ToString();
                case "class":
                    return
                        Convert.ToString(workspace.Profile.GetAttributeValueByID(IManage.imProfileAttributeID
                                             .imProfileClass) ?? "");
                case "subclass":
                    return
                        Convert.ToString(workspace.Profile.GetAttributeValueByID(IManage.imProfileAttributeID
                                             .imProfileSubClass) ?? "");
                case "customproperty":
                    var attribute_id = WorkSiteClient.CustomAttributeNumberToId(int.Parse(property_selector.Key));
                    return Convert.ToString(workspace.Profile.GetAttributeValueByID(attribute_id) ?? "");
                case "additionalproperty":
                    return workspace.AdditionalProperties.ItemByName(property_selector.Key)?.Value;
                default:
                    throw new ArgumentException("Workspace property '" + property_selector.Name + "' is not supported");
            }
        }

        /// <summary>
        /// User getter for flat string properties; selectors after the first are ignored, so
        /// {Author.Email.X} reads Email.
        /// </summary>
        private string GetUserPropertyValue(IManage.IManUser user,
            IEnumerable<ObjectPropertySelector> property_selectors)
        {
            if (user == null) return null;

            var property_selector = property_selectors.First();

            switch (property_selector.Name.ToLowerInvariant())
            {
                case "name":
                    return user.Name;
                case "fullname":
                    return user.FullName;
                case "domainname":
                    return user.DomainName;
                case "email":
                    return user.Email;
                case "email2":
                    return user.Email2;
                case "email3":
                    return user.Email3;
                case "email4":
                    return user.Email4;
                case "email5":
                    return user.Email5;
                default:
                    throw new ArgumentException("User property '" + property_selector.Name + "' is not supported");
            }
        }

        /// <summary>
        /// Reached from a document's class or subclass; nothing nests further.
        /// </summary>
        private string GetDocumentClassPropertyValue(IManage.IManDocumentClass document_class, IEnumerable<ObjectPropertySelector> property_selectors)
        {
            if (document_class == null) return null;

            var property_selector = property_selectors.First();

            switch (property_selector.Name.ToLowerInvariant())
            {
                case "name":
                    return document_class.Name;
                case "description":
                    return document_class.Description;
                case "objectid":
                    return document_class.ObjectID;
                default:
                    throw new ArgumentException("Document class property '" + property_selector.Name + "' is not supported");
            }
        }

        /// <summary>
        /// Attribute definition getter; parent recurses on the parent attribute with the remaining
        /// path, so {Parent.Parent.Name} walks two levels and a missing parent gives null.
        /// </summary>
        private string GetCustomAttributeValue(IManage.IManCustomAttribute custom_attribute, IEnumerable<ObjectPropertySelector> property_selectors)
        {
            if (custom_attribute == null) return null;

            var property_selector = property_selectors.First();
            switch (property_selector.Name.ToLowerInvariant())
            {
                case "name":
                    return custom_attribute.Name;
                case "description":
                    return custom_attribute.Description;
                case "objectid":
                    return custom_attribute.ObjectID;
                case "parent":
                    return GetCustomAttributeValue(custom_attribute.Parent, GetSubPropertySelectorsOrDefault(property_selectors));
                default:
                    throw new ArgumentException("Custom attribute property '" + property_selector.Name + "' is not supported");
            }
        }
    }
}
