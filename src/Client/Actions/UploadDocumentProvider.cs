/*
 * Provides a WorkSite "Upload Document" action: it declares the action's settings and its upload
 * fields, offers pickers for some field values, and performs the upload. Three groups of fields
 * are defined: fixed built-in names, Custom1 to Custom30, and any name the user types.
 * UploadDocument opens a connection through the shared connector and turns the field values into
 * an UploadDocumentSettings object with GetUploadProperties. It then passes that object to
 * WorkSiteClient.UploadDocument and records the new document number as a document reference. The
 * field-name constants link GetBuiltinUploadFields, BrowseStaticFieldValue and
 * GetUploadProperties, so a renamed field must change the same way in all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using System.Text.RegularExpressions;

using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;

using PriraTor.Connectors.Sdk.Common;

using PriraTor.Connectors.WorkSite.Library;

namespace PriraTor.Connectors.WorkSite.Client.Actions
{
  /// <summary>
  /// Registered under the action id "UploadDocument"; the connector creates it with its Connector
  /// and calls the IUploadDocument members on it.
  /// </summary>
  [ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a new document or revision.")]
  internal class UploadDocumentProvider : IUploadDocument
  {

    //-------------------------------------------------------------------------------------------------------
    // Constants
    //-------------------------------------------------------------------------------------------------------

    private const string CUSTOM_FIELD_PREFIX = "Custom";
    /// <summary>
    /// Sets how many CustomN fields GetBuiltinUploadFields offers. GetUploadProperties recognises
    /// any one- or two-digit suffix, so a typed name such as "Custom45" is also sent as a custom
    /// attribute.
    /// </summary>
    private const int MAX_WORKSITE_CUSTOM_FIELDS = 30;

    /// <summary>
    /// The text of this setting is parsed as an integer with int.Parse when uploading, so any
    /// non-integer value makes the upload fail.
    /// </summary>
    private const string PARAM_ID_CLIENT_ATTRIBUTE                      = "ClientAttribute";
    /// <summary>
    /// Parsed in two places: with TryParse when browsing Populate Client Using Matter, and with
    /// int.Parse when uploading.
    /// </summary>
    private const string PARAM_ID_MATTER_ATTRIBUTE                      = "MatterAttribute";

    /// <summary>
    /// Read through the setting's Checked flag and copied to
    /// UploadDocumentSettings.CreateMissingFolders.
    /// </summary>
    private const string PARAM_ID_CREATE_MISSING_FOLDERS                = "CreateMissingFolders";

    /// <summary>
    /// These strings serve both as the type names offered to the user and as the case labels in
    /// ConvertUploadFieldValue, so the two must stay identical.
    /// </summary>
    private const string FIELD_TYPE_STRING = "String";
    private const string FIELD_TYPE_BOOLEAN = "Boolean";
    private const string FIELD_TYPE_CURRENCY = "Currency";
    private const string FIELD_TYPE_DATE = "Date";
    private const string FIELD_TYPE_NUMBER = "Number";

    /// <summary>
    /// The spaces are part of the delimiter. "12 || A || B" splits into three parts, but "12||A"
    /// stays a single folder ID.
    /// </summary>
    private const string FOLDER_DELIMITER = " || ";

    //-------------------------------------------------------------------------------------------------------
    // Member Variables
    //-------------------------------------------------------------------------------------------------------
    private readonly Connector _connector;

    /// <summary>
    /// Built-in fields may only be typed String, so their values reach GetUploadProperties as raw
    /// text.
    /// </summary>
    readonly string[] STRING_FIELD_TYPES = { FIELD_TYPE_STRING };
    /// <summary>
    /// CustomN fields and typed names may pick any of these types. The chosen type later drives the
    /// conversion in ConvertUploadFieldValue.
    /// </summary>
    readonly string[] CUSTOM_FIELD_TYPES = { FIELD_TYPE_STRING, FIELD_TYPE_BOOLEAN, FIELD_TYPE_CURRENCY, FIELD_TYPE_DATE, FIELD_TYPE_NUMBER };

    //-------------------------------------------------------------------------------------------------------
    // Constructors
    //-------------------------------------------------------------------------------------------------------

    public UploadDocumentProvider(Connector connector)
    {
      // Each browse and upload call opens its own client through this connector; no connection is
      // kept between calls.
      _connector = connector;
    }

    //---------------------------------------------------------------------------------------------
    // IActionProvider
    //---------------------------------------------------------------------------------------------

    const string FIELD_NAME_DESCRIPTION = "Description";
    const string FIELD_NAME_AUTHOR = "Author";
    const string FIELD_NAME_CLASS = "Class";
    const string FIELD_NAME_COMMENTS = "Comments";
    const string FIELD_NAME_DATABASE = "Database";
    const string FIELD_NAME_DECLARE_AS_RECORD = "Declare As Record";
    const string FIELD_NAME_FOLDER = "Folder";
    const string FIELD_NAME_LOCATION = "Location";
    const string FIELD_NAME_OPERATOR = "Operator";
    const string FIELD_NAME_POPULATE_CLIENT_USING_MATTER = "Populate Client Using Matter";
    const string FIELD_NAME_PRIVATE_SEARCH_FOLDER = "Private Search Folder";
    const string FIELD_NAME_PUBLIC_SEARCH_FOLDER = "Public Search Folder";
    const string FIELD_NAME_PARENT_DOCUMENT_NEW_VERSION = "Parent Document New Version";
    const string FIELD_NAME_PARENT_DOCUMENT_REPLACE_VERSION = "Parent Document Replace Version";
    const string FIELD_NAME_SECURITY_DEFAULT_VISIBILITY = "Security Default Visibility";
    const string FIELD_NAME_SECURITY_INCLUDE_EXTERNAL_MEMBERS = "Security Include External Users/Groups";    
    const string FIELD_NAME_SECURITY_INHERITED = "Security Inherited";
    const string FIELD_NAME_SECURITY_USER_ACL = "Security User ACL";
    const string FIELD_NAME_SECURITY_GROUP_ACL = "Security Group ACL";
    const string FIELD_NAME_SHAREDAS = "SharedAs";
    const string FIELD_NAME_SUBCLASS = "SubClass";
    const string FIELD_NAME_SUB_FOLDER = "Sub Folder";
    const string FIELD_NAME_WORKSPACE_BY_CUSTOM_PROPERTY = "Workspace By Custom Property";
    const string FIELD_NAME_WORKSPACE_BY_DESCRIPTION = "Workspace By Description";
    const string FIELD_NAME_WORKSPACE_BY_NAME = "Workspace By Name";

    const string FIELD_NAME_COPY_PROFILE_FROM_DOCUMENT = "Copy Profile From Document";
    const string FIELD_NAME_COPY_SECURITY_FROM_DOCUMENT = "Copy Security From Document";

    /// <summary>
    /// Declares the client and matter attribute numbers (defaults 1 and 2, checked as integers) and
    /// the create-missing-folders checkbox. The method always returns true.
    /// </summary>
    public bool SettingDefinitions(IContext context, ISettings upload_settings)
    {
      upload_settings.AddTextSetting(PARAM_ID_CLIENT_ATTRIBUTE, "Client Attribute", "The WorkSite Client Attribute. Default is 1", ConnectorTextBoxValidations.Integer, "1");
      upload_settings.AddTextSetting(PARAM_ID_MATTER_ATTRIBUTE, "Matter Attribute", "The WorkSite Matter Attribute. Default is 2", ConnectorTextBoxValidations.Integer, "2");

      upload_settings.AddCheckBoxSetting(PARAM_ID_CREATE_MISSING_FOLDERS, "Create Missing Folders", "Check this option to automatically create missing sub folders, or leave unchecked to force the upload to fail when a sub folder is missing", "true", "false");

      return true;
    }

    public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
    {
      // Because arbitrary names are allowed, any field name that is not a known constant reaches
      // the default branch of GetUploadProperties. There it becomes a custom attribute or an
      // additional property.
      upload_field_set.AvailableFieldTypes = CUSTOM_FIELD_TYPES;
      upload_field_set.AllowArbitraryFieldNameEntry = true;

      // The fields added with the trailing true argument are exactly those that
      // BrowseStaticFieldValue has a case for; keep the two lists matched when adding a browsable
      // field.
      upload_field_set.AddField(FIELD_NAME_DESCRIPTION, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_AUTHOR, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      // Class is the only built-in with a starting value, "DOC".
      upload_field_set.AddField(FIELD_NAME_CLASS, "DOC", true, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Unset, true);
      upload_field_set.AddField(FIELD_NAME_COMMENTS, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_DATABASE, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_DECLARE_AS_RECORD, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_FOLDER, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Unset, true);
      upload_field_set.AddField(FIELD_NAME_LOCATION, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_OPERATOR, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Unset, true);
      upload_field_set.AddField(FIELD_NAME_PARENT_DOCUMENT_NEW_VERSION, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Unset, true);
      upload_field_set.AddField(FIELD_NAME_PARENT_DOCUMENT_REPLACE_VERSION, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Unset, true);
      upload_field_set.AddField(FIELD_NAME_POPULATE_CLIENT_USING_MATTER, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Unset, true);
      upload_field_set.AddField(FIELD_NAME_PRIVATE_SEARCH_FOLDER, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_PUBLIC_SEARCH_FOLDER, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_SECURITY_DEFAULT_VISIBILITY, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_SECURITY_INCLUDE_EXTERNAL_MEMBERS, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_SECURITY_INHERITED, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_SECURITY_USER_ACL, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_SECURITY_GROUP_ACL, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_SHAREDAS, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_SUBCLASS, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Unset, true);
      upload_field_set.AddField(FIELD_NAME_SUB_FOLDER, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_WORKSPACE_BY_CUSTOM_PROPERTY, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_WORKSPACE_BY_DESCRIPTION, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_WORKSPACE_BY_NAME, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING);
      upload_field_set.AddField(FIELD_NAME_COPY_PROFILE_FROM_DOCUMENT, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Unset, true);
      upload_field_set.AddField(FIELD_NAME_COPY_SECURITY_FROM_DOCUMENT, "", false, STRING_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Unset, true);

      // Adds Custom1 to Custom30. Each one starts as String but may be switched to any type in
      // CUSTOM_FIELD_TYPES.
      for (int i = 1; i <= MAX_WORKSITE_CUSTOM_FIELDS; i++)
      {
        upload_field_set.AddField($"{CUSTOM_FIELD_PREFIX}{i.ToString()}", "", false, CUSTOM_FIELD_TYPES, FIELD_TYPE_STRING);
      }

      return ActionResult.Success;
    }

    /// <summary>
    /// Adds no fields; the fixed set from GetBuiltinUploadFields, plus free-typed names, is the
    /// whole field list.
    /// </summary>
    public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
    {
      return ActionResult.Success;
    }

    /// <summary>
    /// Fills in one field's value through a picker. It opens a connection, chooses a dialog by
    /// field name and writes the pick back through field_value. For the search dialogs, OK gives
    /// Success and any other dialog result gives Cancel. Unknown field names return Cancel without
    /// showing anything.
    /// </summary>
    public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
    {
      try
      {
        WorkSiteClient client;
        // A failed connection returns Failure with no message logged here.
        if (!_connector.CreateConnection(context, connection_settings, out client))
        {
          return ActionResult.Failure;
        }

        switch (field_name)
        {
          case FIELD_NAME_CLASS:
            {
              var search_params = new SearchFormParameters
              {
                SearchMode = SearchModes.DocumentClasses,
                FormTitle = "WorkSite Classes"
              };

              // Provide one field for searching that yields a list of search results
              using (WorkSiteSearch_Form search = new WorkSiteSearch_Form())
              {
                var results = search.ShowDialog(context, client, null, context.OwnerWindow, search_params, ref field_value);

                return results == DialogResult.OK ? ActionResult.Success : ActionResult.Cancel;
              }
            }

          case FIELD_NAME_SUBCLASS:
            {
              // The sub-class search is limited to whatever value the Class field holds at that
              // moment, so Class should be chosen first.
              var search_params = new SearchFormParameters
              {
                SearchMode = SearchModes.DocumentSubClasses,
                ParentDocumentClassName = current_field_set.Fields[FIELD_NAME_CLASS].Value,
                FormTitle = "WorkSite Sub Classes"
              };

              // Provide one field for searching that yields a list of search results
              using (WorkSiteSearch_Form search = new WorkSiteSearch_Form())
              {
                var results = search.ShowDialog(context, client, null, context.OwnerWindow, search_params, ref field_value);

                return results == DialogResult.OK ? ActionResult.Success : ActionResult.Cancel;
              }
            }

          case FIELD_NAME_FOLDER:
            {
              BrowseObjectType[] folder_browse_types = { BrowseObjectType.Folder };
              string browse_error;

              // field_value is an out argument, so the client's BrowseFolders overwrites it on
              // every outcome, including cancel and error.
              switch (client.BrowseFolders(folder_browse_types, "", out field_value, out browse_error))
              {
                case ActionResults.Success:
                  return ActionResult.Success;

                case ActionResults.Cancelled:
                  return ActionResult.Cancel;

                // Error and any unexpected result are treated alike: the client's error text is
                // logged and Failure is returned.
                case ActionResults.Error:
                default:
                  context.LogUserErrorMessage(browse_error);
                  return ActionResult.Failure;
              }
            }

          // These four fields all pick a document through the file browser. GetUploadProperties
          // later uses the two parent fields as ParentValue and parses the two copy fields with
          // TryParseDocumentId.
          case FIELD_NAME_PARENT_DOCUMENT_NEW_VERSION:
          case FIELD_NAME_PARENT_DOCUMENT_REPLACE_VERSION:
          case FIELD_NAME_COPY_PROFILE_FROM_DOCUMENT:
          case FIELD_NAME_COPY_SECURITY_FROM_DOCUMENT:
            {
              BrowseObjectType[] file_browse_types = { BrowseObjectType.File };
              string browse_error;

              switch (client.BrowseFolders(file_browse_types, "", out field_value, out browse_error))
              {
                case ActionResults.Success:
                  return ActionResult.Success;

                case ActionResults.Cancelled:
                  return ActionResult.Cancel;

                case ActionResults.Error:
                default:
                  context.LogUserErrorMessage(browse_error);
                  return ActionResult.Failure;
              }
            }

          case FIELD_NAME_OPERATOR:
            {
              var search_params = new SearchFormParameters
              {
                SearchMode = SearchModes.Users,
                FormTitle = "WorkSite Operators"
              };

              using (WorkSiteSearch_Form search = new WorkSiteSearch_Form())
              {
                var results = search.ShowDialog(context, client, null, context.OwnerWindow, search_params, ref field_value);

                return results == DialogResult.OK ? ActionResult.Success : ActionResult.Cancel;
              }
            }

          case FIELD_NAME_POPULATE_CLIENT_USING_MATTER:
            {
              int matter_attribute = 0;
              // The matter attribute number scopes the custom-attribute search. A non-integer
              // setting is logged and fails before the dialog opens.
              if (!int.TryParse(upload_settings[PARAM_ID_MATTER_ATTRIBUTE].Value, out matter_attribute))
              {
                context.LogUserErrorMessage($"Invalid Matter Attribute ID: {upload_settings[PARAM_ID_MATTER_ATTRIBUTE].Value}");
                return ActionResult.Failure;
              }

              var search_params = new SearchFormParameters
              {
                SearchMode = SearchModes.CustomAttribute,
                CustomAttributeNumber = matter_attribute,
                FormTitle = "WorkSite Matters"
              };

              using (WorkSiteSearch_Form search = new WorkSiteSearch_Form())
              {
                var results = search.ShowDialog(context, client, null, context.OwnerWindow, search_params, ref field_value);

                return results == DialogResult.OK ? ActionResult.Success : ActionResult.Cancel;
              }
            }

          default:
            break;
        }

        // Reached only by field names without a case above.
        return ActionResult.Cancel;
      }
      catch (Exception ex)
      {
        // Any exception, including one from the dialogs or the connection, is logged with its
        // detail and reported to the user as Failure.
        context.LogException(LogLevel.Error, ex, false);
        context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
        return ActionResult.Failure;
      }
    }

    /// <summary>
    /// Uploads document_path as a new document or version. It connects, builds the settings from
    /// the fields, fills in the database if needed and calls the client. On success it adds a
    /// single DOCID reference. The index_file_path, document_info and SharedAs inputs are not used.
    /// </summary>
    public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
    {
      try
      {
        WorkSiteClient client;
        if (!_connector.CreateConnection(context, connection_settings, out client))
        {
          return ActionResult.Failure;
        }

        // This can throw on a non-integer attribute setting or an unparsable copy-from document;
        // the catch below turns either into Failure.
        var upload_settings_obj = GetUploadProperties(context, upload_settings, upload_field_set.Fields);

        // An empty or whitespace-only Database field falls back to the database of the connection
        // settings. A filled field overrides it.
        if (string.IsNullOrWhiteSpace(upload_settings_obj.Database))
        {
          context.LogDebugMessage(LogLevel.Trace, "Database upload field is blank, using Database connection setting instead");
          upload_settings_obj.Database = client.ConnectionParams.Database;
        }

        int document_id = 0;
        string error_message;
        // document_id starts at 0 and is filled in by the client through ref. It is read only when
        // the call returns true.
        if (client.UploadDocument(document_path, upload_settings_obj, ref document_id, out error_message))
        {
          string document_id_str = document_id.ToString();

          context.LogDebugMessage(LogLevel.Debug, $"Adding document reference: DocumentId={document_id_str}");
          // The same number string is passed for all three value arguments of the reference.
          document_references.Add("DOCID", "Document ID", document_id_str, document_id_str, document_id_str, DocumentReferenceTypes.OutputFromMatter);

          return ActionResult.Success;
        }
        else
        {
          // The client's error text is the only message logged for a failed upload.
          context.LogUserErrorMessage(error_message);
          return ActionResult.Failure;
        }

      }
      catch (Exception ex)
      {
        context.LogException(LogLevel.Error, ex, false);
        context.LogUserErrorMessage("UploadDocument Ex: " + ex.Message);
        return ActionResult.Failure;
      }
    }

    /// <summary>
    /// Builds UploadDocumentSettings from the action settings, then applies each upload field by
    /// name. Fields whose value is null or "" are skipped; whitespace-only values are applied.
    /// Every parent field writes ParentMode and ParentValue, so when several are filled the one
    /// enumerated last wins. For example, with both Folder and Workspace By Name filled, the later
    /// field in upload_fields decides the parent.
    /// </summary>
    private UploadDocumentSettings GetUploadProperties(IContextBase context, ISettings upload_settings, IEnumerable<ITargetField> upload_fields)
    {
      var upload_settings_obj = new UploadDocumentSettings();

      // Setup Default settings first
      upload_settings_obj.ClientAttributeNumber = int.Parse(upload_settings[PARAM_ID_CLIENT_ATTRIBUTE].Value);
      // Like the client attribute line above, int.Parse throws on non-integer text. The exception
      // propagates to UploadDocument's catch.
      upload_settings_obj.MatterAttributeNumber = int.Parse(upload_settings[PARAM_ID_MATTER_ATTRIBUTE].Value);

      upload_settings_obj.CreateMissingFolders = upload_settings[PARAM_ID_CREATE_MISSING_FOLDERS].Checked;

      // Fresh containers are created here so that the field cases below can set nested members
      // directly.
      upload_settings_obj.SystemAttributes = new DocumentSystemAttributes();
      upload_settings_obj.SecuritySettings = new DocumentSecuritySettings();

      // These lists start empty. Each CustomN field adds one entry to CustomAttributes, and each
      // unrecognised name adds one to AdditionalProperties, in field order.
      upload_settings_obj.CustomAttributes = new List<CustomAttributeValue>();
      upload_settings_obj.AdditionalProperties = new List<AdditionalPropertyValue>();

      foreach (var field in upload_fields)
      {
        var field_value = field.Value;
        if (!string.IsNullOrEmpty(field_value))
        {
          switch (field.Name)
          {
            // A filled SharedAs value is deliberately ignored, and it does not fall into the
            // default branch.
            case FIELD_NAME_SHAREDAS:
              // this field is not used by the UploadDocument function
              break;

            case FIELD_NAME_DESCRIPTION:
              upload_settings_obj.SystemAttributes.Description = field_value;
              break;

            case FIELD_NAME_AUTHOR:
              // The raw text is stored as Value even when the inherit flag is set; CustomN fields
              // behave differently and leave Value unset in that case.
              upload_settings_obj.SystemAttributes.Author.InheritFromFolder = ShouldInheritValueFromFolder(field_value);
              upload_settings_obj.SystemAttributes.Author.Value = field_value;
              break;

            case FIELD_NAME_CLASS:
              upload_settings_obj.SystemAttributes.Class.InheritFromFolder = ShouldInheritValueFromFolder(field_value);
              upload_settings_obj.SystemAttributes.Class.Value = field_value;
              break;

            case FIELD_NAME_COMMENTS:
              upload_settings_obj.SystemAttributes.Comment = field_value;
              break;

            // This value takes precedence over the connection database because UploadDocument
            // applies its fallback only when this stays blank.
            case FIELD_NAME_DATABASE:
              upload_settings_obj.Database = field_value;
              break;

            case FIELD_NAME_DECLARE_AS_RECORD:
              // The text is turned into a bool by StringConverter; the accepted spellings are
              // decided there.
              upload_settings_obj.SystemAttributes.DeclareAsRecord = StringConverter.ConvertToBoolean(field_value);
              break;

            case FIELD_NAME_FOLDER:
              {
                // Example: "4711 || Drafts || 2024" gives ParentValue "4711" and AdditionalFolders
                // ["Drafts", "2024"]. A value with no delimiter gives one part and no additional
                // folders.
                var folderPathParts = field_value.NonNull().Split(new[] { FOLDER_DELIMITER }, System.StringSplitOptions.None);
                upload_settings_obj.ParentMode = ParentSelectionMode.FolderByID;
                upload_settings_obj.ParentValue = folderPathParts.FirstOrDefault();
                // Skip returns a lazy sequence over the split array; it is evaluated when the
                // client reads it.
                upload_settings_obj.AdditionalFolders = folderPathParts.Skip(1);
              }
              break;

            case FIELD_NAME_LOCATION:
              upload_settings_obj.SystemAttributes.Location = field_value;
              break;

            case FIELD_NAME_OPERATOR:
              upload_settings_obj.SystemAttributes.Operator.InheritFromFolder = ShouldInheritValueFromFolder(field_value);
              upload_settings_obj.SystemAttributes.Operator.Value = field_value;
              break;

            // The matter string is passed through unchanged; the client resolves the client value
            // from it.
            case FIELD_NAME_POPULATE_CLIENT_USING_MATTER:
              upload_settings_obj.PopulateClientUsingMatter = field_value;
              break;

            // The search-folder, parent-document and workspace cases below all use the same
            // ParentMode and ParentValue pair, each with its own mode.
            case FIELD_NAME_PRIVATE_SEARCH_FOLDER:
              upload_settings_obj.ParentMode = ParentSelectionMode.PrivateSearchFolder;
              upload_settings_obj.ParentValue = field_value;
              break;

            case FIELD_NAME_PUBLIC_SEARCH_FOLDER:
              upload_settings_obj.ParentMode = ParentSelectionMode.PublicSearchFolder;
              upload_settings_obj.ParentValue = field_value;
              break;

            case FIELD_NAME_PARENT_DOCUMENT_NEW_VERSION:
              upload_settings_obj.ParentMode = ParentSelectionMode.DocumentNewVersion;
              upload_settings_obj.ParentValue = field_value;
              break;

            case FIELD_NAME_PARENT_DOCUMENT_REPLACE_VERSION:
              upload_settings_obj.ParentMode = ParentSelectionMode.DocumentReplaceVersion;
              upload_settings_obj.ParentValue = field_value;
              break;

            case FIELD_NAME_SECURITY_DEFAULT_VISIBILITY:
              upload_settings_obj.SecuritySettings.DefaultVisibility = field_value;
              break;

            case FIELD_NAME_SECURITY_INCLUDE_EXTERNAL_MEMBERS:
              // Inherited and include-external are parsed as booleans, while the ACL and
              // visibility fields are passed on as raw strings.
              upload_settings_obj.SecuritySettings.IncludeExternalMembers = StringConverter.ConvertToBoolean(field_value);
              break;

            case FIELD_NAME_SECURITY_INHERITED:
              upload_settings_obj.SecuritySettings.Inherited = StringConverter.ConvertToBoolean(field_value);
              break;

            case FIELD_NAME_SECURITY_USER_ACL:
              upload_settings_obj.SecuritySettings.UserACLs = field_value;
              break;

            case FIELD_NAME_SECURITY_GROUP_ACL:
              upload_settings_obj.SecuritySettings.GroupACLs = field_value;
              break;

            case FIELD_NAME_SUBCLASS:
              upload_settings_obj.SystemAttributes.SubClass.InheritFromFolder = ShouldInheritValueFromFolder(field_value);
              upload_settings_obj.SystemAttributes.SubClass.Value = field_value;
              break;

            // Subfolder is a separate setting from the extra folders taken from the Folder field.
            case FIELD_NAME_SUB_FOLDER:
              upload_settings_obj.Subfolder = field_value;
              break;

            case FIELD_NAME_WORKSPACE_BY_CUSTOM_PROPERTY:
              upload_settings_obj.ParentMode = ParentSelectionMode.WorkspaceByCustomProperty;
              upload_settings_obj.ParentValue = field_value;
              break;

            case FIELD_NAME_WORKSPACE_BY_DESCRIPTION:
              upload_settings_obj.ParentMode = ParentSelectionMode.WorkspaceByDescription;
              upload_settings_obj.ParentValue = field_value;
              break;

            case FIELD_NAME_WORKSPACE_BY_NAME:
              upload_settings_obj.ParentMode = ParentSelectionMode.WorkspaceByName;
              upload_settings_obj.ParentValue = field_value;
              break;

            case FIELD_NAME_COPY_PROFILE_FROM_DOCUMENT:
              // Throwing aborts the whole upload through the caller's catch, instead of uploading
              // without the copied profile. Only the document number is kept; the parsed version is
              // discarded.
              if (!WorkSiteClient.TryParseDocumentId(context, field_value, out int cpp_document_number, out int cpp_document_version))
              {
                  throw new Exception($"Unable to extract document number from field 'Copy Profile From Document', Value = '{field_value}'");
              }

              upload_settings_obj.CopyProfileFromDocument = cpp_document_number;
              break;

            case FIELD_NAME_COPY_SECURITY_FROM_DOCUMENT:
              // Follows the same rule as Copy Profile From Document: failure to parse throws, and
              // only the document number is kept.
              if (!WorkSiteClient.TryParseDocumentId(context, field_value, out int csp_document_number, out int csp_document_version))
              {
                  throw new Exception($"Unable to extract document number from field 'Copy Security From Document', Value = '{field_value}'");
              }

              upload_settings_obj.CopySecurityFromDocument = csp_document_number;
              break;

            default:
              // Matches the prefix in any case, followed by one or two digits and nothing else.
              // "Custom7", "CUSTOM12" and "custom05" match. "Custom", "Custom123" and "Custom 7"
              // do not, and are handled as additional properties.
              if (Regex.IsMatch(field.Name, @"^" + CUSTOM_FIELD_PREFIX + "[0-9]{1,2}$", RegexOptions.IgnoreCase))
              {
                // We have a custom field in the format 'CustomX', where X is the Custom Attribute number
                var custom_attr = new CustomAttributeValue();
                // The number comes after the prefix's length, so "Custom7" and "custom7" both become
                // attribute 7. The regex has already guaranteed that only digits follow the prefix.
                custom_attr.Number = int.Parse(field.Name.Substring(CUSTOM_FIELD_PREFIX.Length));

                // When the value asks to inherit, no conversion runs, so an inherit marker in a
                // Date or Number field cannot cause a parse error.
                custom_attr.InheritFromFolder = ShouldInheritValueFromFolder(field.Value);
                if (!custom_attr.InheritFromFolder)
                {
                  custom_attr.Value = ConvertUploadFieldValue(field);
                }

                upload_settings_obj.CustomAttributes.Add(custom_attr);
              }
              else
              {
                // Any other field name is sent under its exact name as an additional property. It
                // uses the same inherit and conversion rules as the custom attributes.
                var custom_attr = new AdditionalPropertyValue();
                custom_attr.Name = field.Name;

                custom_attr.InheritFromFolder = ShouldInheritValueFromFolder(field.Value);
                if (!custom_attr.InheritFromFolder)
                {
                  custom_attr.Value = ConvertUploadFieldValue(field);
                }

                upload_settings_obj.AdditionalProperties.Add(custom_attr);
              }
              break;
          }
        }
      }
      return upload_settings_obj;
    }

    /// <summary>
    /// True when the text starts with the marker in any case, compared under the current culture.
    /// "inherit_from_folder" and "INHERIT_FROM_FOLDER_X" give true; " INHERIT_FROM_FOLDER" with a
    /// leading space, null or blank give false.
    /// </summary>
    private static bool ShouldInheritValueFromFolder(string value_to_test)
    {
      return !string.IsNullOrWhiteSpace(value_to_test) && value_to_test.StartsWith("INHERIT_FROM_FOLDER", System.StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Converts the field's text according to the type the user picked. String, or any type not
    /// listed, returns the text unchanged; other conversion failures are decided by
    /// StringConverter.
    /// </summary>
    private static object ConvertUploadFieldValue(ITargetField upload_field)
    {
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
          return upload_field.Value;
      }
    }

    /// <summary>
    /// Removes every character except digits, '.' and '-' before parsing. For example, "$1,234.50"
    /// becomes "1234.50", which yields 1234.50. Text with no digits, such as "N/A", becomes "" and
    /// decimal.Parse throws, which fails the upload.
    /// </summary>
    private static decimal ConvertCurrencyString(string input_value)
    {
      var clean_value = Regex.Replace(input_value, @"[^\d\.-]", "");

      return decimal.Parse(clean_value);
    }

  }
}
