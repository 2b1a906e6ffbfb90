/*
 * Provides a WorkSite document upload action: it declares the action's settings, publishes the
 * upload field names a profile can map, and performs the upload. At upload time
 * UploadDocumentAsync opens a pooled connection through the injected connector and calls
 * GetUploadProperties to turn the settings and mapped field values into an UploadDocumentSettings
 * object. It fills in the database from the connection when no field supplied one, then passes the
 * file and properties to the connection's instance. The names offered by
 * GetBuiltinUploadFieldsAsync are the same constants that the switch in GetUploadProperties
 * matches, so the two lists must change together. Any other name becomes a numbered custom
 * attribute or a named additional property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.WorkSite.Library;

namespace PriraTor.Connectors.WorkSite.Service.Actions
{
    /// <summary>
    /// Provides the Upload Document service functionality.
    /// </summary>
    [ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a new document or revision.")]
    internal class UploadDocumentProvider : IUpload
    {
        /// <summary>
        /// Connector used to open a pooled connection for each upload; this class keeps no other
        /// per-upload state, so each call to UploadDocumentAsync opens and disposes its own
        /// connection.
        /// </summary>
        private readonly Connector _connector;
                
        /// <summary>
        /// Prefix shared by the offered custom field names (Custom1, Custom2, ...) and by the
        /// regular expression in GetUploadProperties that recognises them. Both places depend on
        /// it, so changing it changes both the offered names and which mapped names are parsed as
        /// custom attributes.
        /// </summary>
        private const string CUSTOM_FIELD_PREFIX = "Custom";
        /// <summary>
        /// Upper bound of the loop that offers Custom1 to Custom30. It does not limit parsing:
        /// GetUploadProperties accepts any one- or two-digit suffix.
        /// </summary>
        private const int MAX_WORKSITE_CUSTOM_FIELDS = 30;

        /// <summary>
        /// Type list for the built-in fields, which may only be mapped as strings.
        /// </summary>
        private readonly string[] STRING_FIELD_TYPES = new string[] { FIELD_TYPE_STRING };
        /// <summary>
        /// Types a custom or arbitrarily named field may be mapped as. ConvertUploadFieldValue
        /// switches on the chosen type, so each entry here except String needs a matching case
        /// there, or its value passes through as a plain string.
        /// </summary>
        private readonly string[] CUSTOM_FIELD_TYPES = new string[]
        { 
            FIELD_TYPE_STRING, FIELD_TYPE_BOOLEAN, FIELD_TYPE_CURRENCY, FIELD_TYPE_DATE, FIELD_TYPE_NUMBER
        };   

        // Constants for action parameters.
        private const string PARAM_ID_CLIENT_ATTRIBUTE = "ClientAttribute";
        /// <summary>
        /// Setting IDs are the keys GetUploadProperties uses to read the values back from
        /// upload_settings, so they must match the IDs registered in SettingDefinitions.
        /// </summary>
        private const string PARAM_ID_MATTER_ATTRIBUTE = "MatterAttribute";
        private const string PARAM_ID_CREATE_MISSING_FOLDERS = "CreateMissingFolders";

        // Constants for available upload fields
        private const string FIELD_NAME_DESCRIPTION = "Description";
        /// <summary>
        /// Each field name below is both shown to users in the field list and matched exactly, by
        /// case-sensitive string comparison, in the switch of GetUploadProperties.
        /// </summary>
        private const string FIELD_NAME_AUTHOR = "Author";
        private const string FIELD_NAME_CLASS = "Class";
        private const string FIELD_NAME_COMMENTS = "Comments";
        private const string FIELD_NAME_DATABASE = "Database";
        private const string FIELD_NAME_DECLARE_AS_RECORD = "Declare As Record";
        private const string FIELD_NAME_FOLDER = "Folder";
        private const string FIELD_NAME_LOCATION = "Location";
        private const string FIELD_NAME_OPERATOR = "Operator";
        private const string FIELD_NAME_POPULATE_CLIENT_USING_MATTER = "Populate Client Using Matter";
        private const string FIELD_NAME_PRIVATE_SEARCH_FOLDER = "Private Search Folder";
        private const string FIELD_NAME_PUBLIC_SEARCH_FOLDER = "Public Search Folder";
        private const string FIELD_NAME_PARENT_DOCUMENT_NEW_VERSION = "Parent Document New Version";
        private const string FIELD_NAME_PARENT_DOCUMENT_REPLACE_VERSION = "Parent Document Replace Version";
        private const string FIELD_NAME_SECURITY_DEFAULT_VISIBILITY = "Security Default Visibility";
        private const string FIELD_NAME_SECURITY_INCLUDE_EXTERNAL_MEMBERS = "Security Include External Users/Groups";
        private const string FIELD_NAME_SECURITY_INHERITED = "Security Inherited";
        private const string FIELD_NAME_SECURITY_USER_ACL = "Security User ACL";
        private const string FIELD_NAME_SECURITY_GROUP_ACL = "Security Group ACL";
        private const string FIELD_NAME_SHAREDAS = "SharedAs";
        private const string FIELD_NAME_SUBCLASS = "SubClass";
        private const string FIELD_NAME_SUB_FOLDER = "Sub Folder";
        private const string FIELD_NAME_WORKSPACE_BY_CUSTOM_PROPERTY = "Workspace By Custom Property";
        private const string FIELD_NAME_WORKSPACE_BY_DESCRIPTION = "Workspace By Description";
        private const string FIELD_NAME_WORKSPACE_BY_NAME = "Workspace By Name";
        private const string FIELD_NAME_COPY_PROFILE_FROM_DOCUMENT = "Copy Profile From Document";
        private const string FIELD_NAME_COPY_SECURITY_FROM_DOCUMENT = "Copy Security From Document";

        private const string FIELD_TYPE_STRING = "String";
        private const string FIELD_TYPE_BOOLEAN = "Boolean";
        private const string FIELD_TYPE_CURRENCY = "Currency";
        private const string FIELD_TYPE_DATE = "Date";
        private const string FIELD_TYPE_NUMBER = "Number";

        /// <summary>
        /// Separator inside the Folder field value, with a space on each side. "123 || A || B"
        /// splits into parent folder "123" and additional folders "A" and "B".
        /// </summary>
        private const string FOLDER_DELIMITER = " || ";


        /// <summary>
        /// Keeps the connector for later calls; the constructor opens no connection.
        /// </summary>
        public UploadDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Define the settings required for the Upload Document function.
        /// </summary>
        /// <param name="context">The action context.</param>
        /// <param name="upload_settings">The action settings.</param>
        /// <returns>true if successful; otherwise false.</returns>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            // Attribute number read back with int.Parse in GetUploadProperties. The integer-only
            // validation and the default of "1" are what keep that parse from failing in the
            // normal case.
            upload_settings.AddTextSetting(
                PARAM_ID_CLIENT_ATTRIBUTE,
                "Client Attribute",
                "The WorkSite Client Attribute. Default is 1",
                TextBoxValidations.IntegerOnly,
                "1");

            // Matter attribute number, handled like the client attribute above, with a default of
            // "2".
            upload_settings.AddTextSetting(
                PARAM_ID_MATTER_ATTRIBUTE,
                "Matter Attribute",
                "The WorkSite Matter Attribute. Default is 2",
                TextBoxValidations.IntegerOnly,
                "2");

            // Checkbox read back through its Checked property into CreateMissingFolders. The
            // description explains that leaving it unchecked makes the upload fail when a sub
            // folder is missing.
            upload_settings.AddCheckBoxSetting(
                PARAM_ID_CREATE_MISSING_FOLDERS, 
                "Create Missing Folders", 
                "Check this option to automatically create missing sub folders, or leave unchecked to force the upload to fail when a sub folder is missing", 
                "true", 
                "false",
                false);

            // Always reports success; this method has no failure path.
            return true;
        }

        /// <summary>
        /// Get builtin upload fields Async.
        /// </summary>
        public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, 
            ISettings connection_settings, 
            ClientAuthorisation client_authorisation, 
            ISettings upload_settings, 
            IFieldSetDefinition upload_field_set, 
            CancellationToken cancellation_token)
        {   
            // Specify the available field types and indicate that the user is allowed to enter their own field names.
            upload_field_set.AvailableFieldTypes = CUSTOM_FIELD_TYPES;
            // With arbitrary names allowed, a user may map names that are not in the list below.
            // GetUploadProperties sends those to the default branch of its switch, where they
            // become custom attributes or additional properties.
            upload_field_set.AllowArbitraryFieldNameEntry = true;

            // Add field name definitions ordered by name.
            // Field name required value should be set to true if the field must be mapped in every profile.
            upload_field_set.AddField(
                FIELD_NAME_DESCRIPTION,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_AUTHOR,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            // Class is the only built-in field marked as required, with "DOC" as its default
            // value; every other built-in field is optional and has an empty default.
            upload_field_set.AddField(
                FIELD_NAME_CLASS,
                "DOC",
                true, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_COMMENTS,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_DATABASE,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_DECLARE_AS_RECORD,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            // Folder takes a folder ID and, optionally, sub folder names joined with
            // FOLDER_DELIMITER. GetUploadProperties splits the value into a parent and additional
            // folders.
            upload_field_set.AddField(
                FIELD_NAME_FOLDER,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_LOCATION,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_OPERATOR,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_PARENT_DOCUMENT_NEW_VERSION,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_PARENT_DOCUMENT_REPLACE_VERSION,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_POPULATE_CLIENT_USING_MATTER,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_PRIVATE_SEARCH_FOLDER,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_PUBLIC_SEARCH_FOLDER,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_SECURITY_DEFAULT_VISIBILITY,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_SECURITY_INCLUDE_EXTERNAL_MEMBERS,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_SECURITY_INHERITED,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_SECURITY_USER_ACL,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_SECURITY_GROUP_ACL,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_SHAREDAS,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_SUBCLASS,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_SUB_FOLDER,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_WORKSPACE_BY_CUSTOM_PROPERTY,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_WORKSPACE_BY_DESCRIPTION,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_WORKSPACE_BY_NAME,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_COPY_PROFILE_FROM_DOCUMENT,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            upload_field_set.AddField(
                FIELD_NAME_COPY_SECURITY_FROM_DOCUMENT,
                "",
                false, 
                STRING_FIELD_TYPES, 
                FIELD_TYPE_STRING);

            // Offers Custom1 to Custom30. Each may be mapped as any of the custom types, with
            // String preselected.
            for (int i = 1; i <= MAX_WORKSITE_CUSTOM_FIELDS; i++)
            {
                upload_field_set.AddField(
                    CUSTOM_FIELD_PREFIX + i.ToString(),
                    "",
                    false, 
                    CUSTOM_FIELD_TYPES, 
                    FIELD_TYPE_STRING);   
            }

            // An empty result signals success to the caller.
            return new ActionResult();
        }

        /// <summary>
        /// Get custom upload fields Async. For details about custom fields, see the documentation for ICustomFields.
        /// </summary>
        public async Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, 
            ISettings connection_settings, 
            ClientAuthorisation client_authorisation, 
            ISettings upload_settings, 
            IFieldSet current_field_set,
            ICustomFields custom_fields,
            CancellationToken cancellation_token)
        {
            // Adds nothing to custom_fields and reports success; every field comes from the
            // built-in list above or from names the user enters.
            return new ActionResult();
        }

        /// <summary>
        /// Upload Document Async.
        /// </summary>
        public async Task<ActionResult> UploadDocumentAsync(IContext context, 
            ISettings connection_settings,
            ClientAuthorisation client_authorisation, 
            ISettings upload_settings, 
            IFieldSet upload_field_set, 
            string document_path, 
            string index_file_path, 
            IDocumentReferenceCollection document_references, 
            CancellationToken cancellation_token)
        {
                // The outer try turns any exception into a failed result with the message prefixed
                // by "UploadDocumentAsync Ex: ". This covers a bad setting value or an unparsable
                // Copy Profile or Copy Security document ID thrown from GetUploadProperties.
                try
                {
                    IPooledConnection connection;
                    string message;

                    // Create an PriraTor version of a WorkSite connection.
                    StatusCodes status = _connector.CreateConnection(context, connection_settings, out connection, out message);
                    // When the connection cannot be created, the connector's status and message
                    // are returned unchanged, and nothing below runs.
                    if (status != StatusCodes.Successful)
                        return new ActionResult(status, message);

                    // The inner try/finally disposes the connection whether the upload succeeds,
                    // fails or throws. Exceptions still pass through to the outer catch after the
                    // dispose.
                    try
                    {
                        // Get the upload settings
                        UploadDocumentSettings upload_properties = GetUploadProperties(context, upload_settings, upload_field_set.Fields);

                        // Fill in the optional database
                        if (string.IsNullOrWhiteSpace(upload_properties.Database))
                        {
                            // The blank check also catches whitespace: GetUploadProperties only
                            // skips null or empty values, so a Database field holding spaces is
                            // stored and then replaced here.
                            context.LogDebugMessage(LogLevel.Verbose, "Database upload field is blank, using Database connection setting instead");
                            upload_properties.Database = connection.Parameters.Database;
                        }

                        // Upload document
                        int new_document_id = 0;
                        // new_document_id starts at 0 and is only read when the call returns true.
                        // On false, message is sent back in the failed result instead.
                        if (connection.Instance.UploadDocument(document_path, upload_properties, ref new_document_id, out message))
                        {
                            string document_id = new_document_id.ToString();

                            context.LogDebugMessage(LogLevel.Debug, $"Adding document reference: DocumentId={document_id}");
                            // The numeric document ID is used as the reference's value and both of
                            // its display texts, tagged with the "DOCID" key.
                            document_references.Add("DOCID", "Document ID", document_id, document_id, document_id, DocumentReferenceTypes.DocumentsId);

                            return new ActionResult();
                        }

                        // Reached when the upload call returns false; message holds the text
                        // returned by that call.
                        return new ActionResult(StatusCodes.Failed, message);

                    }
                    finally
                    {
                        // The finally clause runs after both return statements above, so the
                        // connection is released before the result reaches the caller.
                        connection.Dispose();
                    }

                }
                catch (Exception ex)
                {
                    // The full exception goes to the log, while the caller only gets its message
                    // in the failed result.
                    context.LogException(LogLevel.Error, ex);
                    return new ActionResult(StatusCodes.Failed, "UploadDocumentAsync Ex: " + ex.Message);
                }
        }

        /// <summary>
        /// Get upload properties
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="upload_settings">Upload settings</param>
        /// <param name="upload_fields">Upload fields</param>
        /// <returns>Upload properties</returns>
        private UploadDocumentSettings GetUploadProperties(IContextBase context, ISettings upload_settings, IEnumerable<ITargetField> upload_fields)
        {
            // Builds a fresh settings object for each upload. The security, attribute and property
            // containers are created up front, so the switch below can write into them without
            // null checks.
            UploadDocumentSettings upload_properties = new UploadDocumentSettings();

            // int.Parse throws if the setting holds anything other than an integer. The exception
            // reaches the catch in UploadDocumentAsync and fails the upload.
            upload_properties.ClientAttributeNumber = int.Parse(upload_settings[PARAM_ID_CLIENT_ATTRIBUTE].Value);
            upload_properties.MatterAttributeNumber = int.Parse(upload_settings[PARAM_ID_MATTER_ATTRIBUTE].Value);
            // The checkbox setting is read through Checked rather than Value.
            upload_properties.CreateMissingFolders = upload_settings[PARAM_ID_CREATE_MISSING_FOLDERS].Checked;
            upload_properties.SystemAttributes = new DocumentSystemAttributes();
            upload_properties.SecuritySettings = new DocumentSecuritySettings();
            upload_properties.CustomAttributes = new List<CustomAttributeValue>();
            upload_properties.AdditionalProperties = new List<AdditionalPropertyValue>();

            // Fields are handled in the order given. Several fields write the same properties,
            // ParentMode and ParentValue, so when more than one of them is mapped with a value,
            // the last one handled wins.
            foreach (var upload_field in upload_fields)
            {
                string value = upload_field.Value;

                // A null or empty value skips the field entirely, so the defaults set above, or
                // the connection's database, apply instead.
                if (!string.IsNullOrEmpty(value))
                {
                    switch (upload_field.Name)
                    {
                        // SharedAs is offered in the field list but its value is ignored. Inside
                        // this foreach, continue and break have the same effect, because nothing
                        // follows the switch in the loop body.
                        case FIELD_NAME_SHAREDAS:
                            continue;
                        case FIELD_NAME_DESCRIPTION:
                            upload_properties.SystemAttributes.Description = value;
                            break;
                        case FIELD_NAME_AUTHOR:
                            // A value starting with "INHERIT_FROM_FOLDER", in any case, sets the
                            // inherit flag. The raw value is still stored as Value alongside it.
                            // The same pattern is used for Class, Operator and SubClass.
                            upload_properties.SystemAttributes.Author.InheritFromFolder = ShouldInheritValueFromFolder(value);
                            upload_properties.SystemAttributes.Author.Value = value;
                            break;
                        case FIELD_NAME_CLASS:
                            upload_properties.SystemAttributes.Class.InheritFromFolder = ShouldInheritValueFromFolder(value);
                            upload_properties.SystemAttributes.Class.Value = value;
                            break;
                        case FIELD_NAME_COMMENTS:
                            upload_properties.SystemAttributes.Comment = value;
                            break;
                        case FIELD_NAME_DATABASE:
                            upload_properties.Database = value;
                            break;
                        case FIELD_NAME_DECLARE_AS_RECORD:
                            // The value is converted to a boolean with StringConverter before it
                            // is stored.
                            upload_properties.SystemAttributes.DeclareAsRecord = StringConverter.ConvertToBoolean(value);
                            continue;
                        case FIELD_NAME_FOLDER:
                            // Splits on the whole delimiter " || ", not on single characters. A
                            // value with no delimiter gives a one-element array, so
                            // AdditionalFolders ends up empty.
                            string[] folderInformation = value.NonNull().Split(new string[] { FOLDER_DELIMITER }, StringSplitOptions.None);
                            upload_properties.ParentMode = ParentSelectionMode.FolderByID;
                            // The first segment becomes the parent folder ID and the remaining
                            // segments, in order, become AdditionalFolders. Example: "45 ||
                            // Drafts" gives ParentValue "45" and additional folder "Drafts".
                            upload_properties.ParentValue = folderInformation.FirstOrDefault();
                            upload_properties.AdditionalFolders = folderInformation.Skip(1);
                            break;
                        case FIELD_NAME_LOCATION:
                            upload_properties.SystemAttributes.Location = value;
                            break;
                        case FIELD_NAME_OPERATOR:
                            upload_properties.SystemAttributes.Operator.InheritFromFolder = ShouldInheritValueFromFolder(value);
                            upload_properties.SystemAttributes.Operator.Value = value;
                            break;
                        case FIELD_NAME_POPULATE_CLIENT_USING_MATTER:
                            upload_properties.PopulateClientUsingMatter = value;
                            continue;
                        case FIELD_NAME_PRIVATE_SEARCH_FOLDER:
                            // Each of the parent-selecting fields sets a mode together with the
                            // value to look up under that mode. The mode and value are stored as a
                            // pair, so each case must set both.
                            upload_properties.ParentMode = ParentSelectionMode.PrivateSearchFolder;
                            upload_properties.ParentValue = value;
                            break;
                        case FIELD_NAME_PUBLIC_SEARCH_FOLDER:
                            upload_properties.ParentMode = ParentSelectionMode.PublicSearchFolder;
                            upload_properties.ParentValue = value;
                            break;
                        case FIELD_NAME_PARENT_DOCUMENT_NEW_VERSION:
                            upload_properties.ParentMode = ParentSelectionMode.DocumentNewVersion;
                            upload_properties.ParentValue = value;
                            break;
                        case FIELD_NAME_PARENT_DOCUMENT_REPLACE_VERSION:
                            upload_properties.ParentMode = ParentSelectionMode.DocumentReplaceVersion;
                            upload_properties.ParentValue = value;
                            break;
                        case FIELD_NAME_SECURITY_DEFAULT_VISIBILITY:
                            upload_properties.SecuritySettings.DefaultVisibility = value;
                            break;
                        case FIELD_NAME_SECURITY_INCLUDE_EXTERNAL_MEMBERS:
                            upload_properties.SecuritySettings.IncludeExternalMembers = StringConverter.ConvertToBoolean(value);
                            break;
                        case FIELD_NAME_SECURITY_INHERITED:
                            upload_properties.SecuritySettings.Inherited = StringConverter.ConvertToBoolean(value);
                            break;
                        case FIELD_NAME_SECURITY_USER_ACL:
                            upload_properties.SecuritySettings.UserACLs = value;
                            break;
                        case FIELD_NAME_SECURITY_GROUP_ACL:
                            upload_properties.SecuritySettings.GroupACLs = value;
                            break;
                        case FIELD_NAME_SUBCLASS:
                            upload_properties.SystemAttributes.SubClass.InheritFromFolder = ShouldInheritValueFromFolder(value);
                            upload_properties.SystemAttributes.SubClass.Value = value;
                            break;
                        case FIELD_NAME_SUB_FOLDER:
                            upload_properties.Subfolder = value;
                            break;
                        case FIELD_NAME_WORKSPACE_BY_CUSTOM_PROPERTY:
                            upload_properties.ParentMode = ParentSelectionMode.WorkspaceByCustomProperty;
                            upload_properties.ParentValue = value;
                            break;
                        case FIELD_NAME_WORKSPACE_BY_DESCRIPTION:
                            upload_properties.ParentMode = ParentSelectionMode.WorkspaceByDescription;
                            upload_properties.ParentValue = value;
                            break;
                        case FIELD_NAME_WORKSPACE_BY_NAME:
                            upload_properties.ParentMode = ParentSelectionMode.WorkspaceByName;
                            upload_properties.ParentValue = value;
                            break;
                        case FIELD_NAME_COPY_PROFILE_FROM_DOCUMENT:
                            int profile_document_number;
                            int profile_document_version;
                            // Only the document number is kept. The parsed version is discarded,
                            // and a value that does not parse throws, which fails the whole
                            // upload.
                            if (!WorkSiteClient.TryParseDocumentId(context, value, out profile_document_number, out profile_document_version))
                            {
                                throw new Exception(
                                    $"Unable to extract document number from field '{FIELD_NAME_COPY_PROFILE_FROM_DOCUMENT}', " +
                                    $"Value = '{value}'");
                            }
                            // The profile is copied from the document by number only.
                            upload_properties.CopyProfileFromDocument = profile_document_number;
                            break;
                        case FIELD_NAME_COPY_SECURITY_FROM_DOCUMENT:
                            int security_document_number;
                            int security_document_version;
                            // The security document is parsed the same way as the profile document
                            // above; a value that does not parse throws and fails the upload.
                            if (!WorkSiteClient.TryParseDocumentId(context, value, out security_document_number, out security_document_version))
                            {
                                throw new Exception(
                                    $"Unable to extract document number from field '{FIELD_NAME_COPY_SECURITY_FROM_DOCUMENT}', " +
                                    $"Value = '{value}'");
                            }
                            upload_properties.CopySecurityFromDocument = security_document_number;
                            break;
                        default:
                            // The pattern matches the prefix followed by one or two digits,
                            // ignoring case. For example, "custom7" and "Custom12" match, while
                            // "Custom123" and "CustomX" fall through to the additional property
                            // branch.
                            if (Regex.IsMatch(upload_field.Name, @"^" + CUSTOM_FIELD_PREFIX + "[0-9]{1,2}$", RegexOptions.IgnoreCase))
                            {
                                // Custom Attribut
                                CustomAttributeValue attr = new CustomAttributeValue();
                                // The digits after the prefix become the attribute number.
                                // "Custom12" gives the substring "12" and number 12. The regular
                                // expression has already guaranteed that only digits remain, so
                                // this parse cannot fail.
                                attr.Number = int.Parse(upload_field.Name.Substring(CUSTOM_FIELD_PREFIX.Length));
                                // The stored value is typed according to the type selected in the
                                // mapping, such as a decimal for Currency or a string for String.
                                attr.Value = ConvertUploadFieldValue(upload_field);
                                upload_properties.CustomAttributes.Add(attr);
                            }
                            else
                            {
                                // Additional Property
                                AdditionalPropertyValue property = new AdditionalPropertyValue();
                                // Any unrecognised name is passed through as an additional
                                // property. Its name is kept exactly as mapped, including its
                                // case.
                                property.Name = upload_field.Name;
                                property.Value = ConvertUploadFieldValue(upload_field);
                                upload_properties.AdditionalProperties.Add(property);
                            }
                            break;
                    }
                }
            }

            // Database may still be unset here; the caller fills it from the connection when it is
            // blank.
            return upload_properties;
        }

        /// <summary>
        /// Returns true only for a non-blank value that starts with the marker, using the current
        /// culture and ignoring case. For example, "Inherit_From_Folder:X" gives true, and "X
        /// INHERIT_FROM_FOLDER" gives false.
        /// </summary>
        private static bool ShouldInheritValueFromFolder(string value_to_test)
        {
            return !string.IsNullOrWhiteSpace(value_to_test) && value_to_test.StartsWith("INHERIT_FROM_FOLDER", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Convert value of upload field
        /// </summary>
        /// <param name="upload_field">Upload field</param>
        /// <returns>Converted field value</returns>
        private static object ConvertUploadFieldValue(ITargetField upload_field)
        {
            // Switches on the type chosen for the field in the mapping. Only the custom types
            // listed in CUSTOM_FIELD_TYPES have cases here.
            switch (upload_field.SelectedType)
            {
                case FIELD_TYPE_BOOLEAN:
                    return StringConverter.ConvertToBoolean(upload_field.Value);
                case FIELD_TYPE_CURRENCY:
                    return ConvertCurrencyString(upload_field.Value);
                case FIELD_TYPE_DATE:
                    return StringConverter.ConvertToDate(upload_field.Value);
                case FIELD_TYPE_NUMBER:
                    return StringConverter.ConvertToInteger(upload_field.Value);
                default:
                    // String, and any type without a case above, is returned as the raw string.
                    return upload_field.Value;
            }
        }

        /// <summary>
        /// Convert currency string
        /// </summary>
        /// <param name="input_value"></param>
        /// <returns></returns>
        private static decimal ConvertCurrencyString(string input_value)
        {
            // Removes every character except digits, dots and minus signs, then parses what is
            // left. "$1,234.50" becomes "1234.50", which is 1234.50. If nothing is left, as with
            // "N/A", decimal.Parse throws a FormatException, which fails the upload.
            return decimal.Parse(Regex.Replace(input_value, @"[^\d\.-]", ""));
        }
    }
}
