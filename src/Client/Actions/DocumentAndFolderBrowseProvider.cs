/*
 * Lets a field browse the document server for documents, folders and workspaces, and fills the
 * field with the chosen item. SettingDefinitions registers which object kinds may be picked, a
 * start folder and a multi-select flag. It also hooks OnSettingBrowsing so that the start-folder
 * setting can itself be filled by browsing folders and workspaces. ShowBrowseDialog connects,
 * turns the three check boxes into the list of browsable kinds, and calls BrowseFolders from the
 * resolved start folder. A successful pick goes through AppendOrOverwriteFieldValue, which either
 * replaces the field value or, when multi-select is on and a value is already present, asks
 * whether to join the two with the delimiter.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WorkSite.Library;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.WorkSite.Client.Actions
{
    [ActionDescriptor("DocumentAndFolderBrowse", "Browse for Document or Folder", Description = "Browse for a document, folder, or workspace.")]
    internal class DocumentAndFolderBrowseProvider : IKfiBrowse
    {
        private const string BROWSE_DOCUMENTS = "BrowseDocuments";
        private const string BROWSE_FOLDERS = "BrowseFolders";
        private const string BROWSE_WORKSPACES = "BrowseWorkspaces";
        private const string ROOT_FOLDER = "RootFolder";
        private const string ALLOW_MULTI_SELECT = "AllowMultiSelect";
        /// <summary>
        /// Joins appended selections inside the single display value; for example, "A" followed by
        /// an appended "B" gives "A || B".
        /// </summary>
        private const string DELIMITER = " || ";

        private readonly Connector _connector;

        public DocumentAndFolderBrowseProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            // Documents and multi-select default to checked while folders and workspaces default
            // to unchecked, so a fresh field browses documents only.
            kfi_field_settings.AddCheckBoxSetting(BROWSE_DOCUMENTS, "Browse Documents", "Browse for Documents to select", "true", "false", true);
            kfi_field_settings.AddCheckBoxSetting(BROWSE_FOLDERS, "Browse Folders", "Browse for Folders to select", "true", "false", false);
            kfi_field_settings.AddCheckBoxSetting(BROWSE_WORKSPACES, "Browse Workspaces", "Browse for Workspaces to select", "true", "false", false);

            kfi_field_settings.AddBrowseSetting(ROOT_FOLDER, "Start at folder", "Select the workspace/folder to start at when browsing for a folder, or to search within when using a lookup query", ConnectorBrowseButtons.Default);
            kfi_field_settings.AddCheckBoxSetting(ALLOW_MULTI_SELECT, "Allow Multiple Selections", "Allow multiple selections when browsing files or folders", "true", "false", true);

            // The handler is attached each time SettingDefinitions runs on a settings object, and
            // it serves the ROOT_FOLDER browse button.
            kfi_field_settings.SettingBrowsing += OnSettingBrowsing;
            return true;
        }

        /// <summary>
        /// Fills a setting from a server browse when its browse button is used. The connection is
        /// made before the setting id is checked, so a failed connection cancels the browse for any
        /// setting; ids other than ROOT_FOLDER leave the event untouched.
        /// </summary>
        private void OnSettingBrowsing(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                WorkSiteClient dms_client;
                if (_connector.CreateConnection(e.Context, e.ConnectionSettings, out dms_client) == false)
                {
                    e.Cancel = true;
                    return;
                }

                switch (e.CurrentSetting.Id)
                {
                    case ROOT_FOLDER:
                        string new_value;
                        string error_messages;

                        // Offers only folders and workspaces, starting from an empty path rather
                        // than from the setting's current value.
                        switch (dms_client.BrowseFolders(new BrowseObjectType[] { BrowseObjectType.Folder, BrowseObjectType.Workspace },
                                                         "",
                                                         out new_value,
                                                         out error_messages))
                        {
                            // Success stores the chosen path as the event's new value, while
                            // Cancelled and Error both set Cancel, and Error also shows the
                            // messages to the user; any other result leaves the event as it was.
                            case ActionResults.Success:
                                e.Context.LogDebugMessage(LogLevel.Full, "User selected folder: " + new_value);
                                e.NewValue = new_value;
                                break;
                            case ActionResults.Cancelled:
                                e.Cancel = true;
                                break;
                            case ActionResults.Error:
                                e.Context.LogUserErrorMessage(error_messages);
                                e.Cancel = true;
                                break;
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Exception, ex, false);
                e.Context.LogUserErrorMessage("OnSettingBrowsing Ex: " + ex.Message);
                // Any exception is logged, shown to the user and cancels the browse, so it does
                // not propagate out of the handler.
                e.Cancel = true;
            }
        }

        public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
        {
            returns_hidden_data = false;
            return ActionResult.Success;
        }

        public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            throw new NotImplementedException();
        }

        public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
        {
            field_type = KfiFieldTypes.String;
            return ActionResult.Success;
        }

        public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            try
            {
                // Local closure for setting modification
                string GetSettingValue(string setting_id)
                {
                    var setting_value = kfi_field_settings[setting_id].Value;

                    if (!string.IsNullOrEmpty(setting_value))
                    {
                        setting_value = context.ReplacePlaceholders(setting_value);
                    }

                    context.LogDebugMessage(LogLevel.Detailed, "Setting '" + setting_id + "' = '" + setting_value + "'");

                    return setting_value;
                }



                WorkSiteClient dms_client;
                if (_connector.CreateConnection(context, connection_settings, out dms_client) == false)
                {
                    return ActionResult.Error;
                }

                // Only the start folder goes through placeholder replacement; the check boxes are
                // read directly as booleans.
                string root_folder = GetSettingValue(ROOT_FOLDER);
                bool allow_multi_select = kfi_field_settings[ALLOW_MULTI_SELECT].Checked;
                var browse_object_types = new List<BrowseObjectType>();

                // Each checked box adds one kind in a fixed order of File, Folder, Workspace; for
                // example, Documents and Workspaces checked gives [File, Workspace].
                if (kfi_field_settings[BROWSE_DOCUMENTS].Checked)
                {
                    browse_object_types.Add(BrowseObjectType.File);
                }

                if (kfi_field_settings[BROWSE_FOLDERS].Checked)
                {
                    browse_object_types.Add(BrowseObjectType.Folder);
                }

                if (kfi_field_settings[BROWSE_WORKSPACES].Checked)
                {
                    browse_object_types.Add(BrowseObjectType.Workspace);
                }

                string new_value;
                string error_messages;

                // The chosen item comes back as one string in new_value, and error_messages is
                // used only on Error.
                var result = dms_client.BrowseFolders(browse_object_types.ToArray(),
                                                      root_folder,
                                                      out new_value,
                                                      out error_messages);

                // Cancelled, or any result not listed here, falls out of the switch to the Cancel
                // return after the try block.
                switch (result)
                {
                    case ActionResults.Success:
                        return AppendOrOverwriteFieldValue(context, display_values, new_value, DELIMITER, allow_multi_select);
                    case ActionResults.Error:
                        context.LogUserErrorMessage(error_messages);
                        return ActionResult.Error;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged in full, shown to the user and reported as Error.
                context.LogException(LogLevel.Exception, ex, false);
                context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);
                return ActionResult.Error;
            }

            return ActionResult.Cancel;
        }

        /// <summary>
        /// Returns Success after updating display_values, or Cancel when the user backs out. Only
        /// display_values[0] is read or changed on the append path, so the field is treated as one
        /// delimited string.
        /// </summary>
        private static ActionResult AppendOrOverwriteFieldValue(IContext context, List<string> display_values, string new_value, string delimiter, bool allow_multi_select)
        {
            // If there is an existing value, and multi select is allowed, provide the option to 
            // append the new value to the existing value or to overwrite the existing value.
            if (allow_multi_select && display_values.Any() && !string.IsNullOrEmpty(display_values[0]))
            {
                var buttons = new List<CustomMessageBoxButton>();
                buttons.Add(new CustomMessageBoxButton("&Append To", "", true));
                buttons.Add(new CustomMessageBoxButton("&Overwrite", "", true));
                buttons.Add(new CustomMessageBoxButton("&Cancel", "", true));

                // A result of 0 appends the new value after the delimiter, 1 replaces the existing
                // value, and any other return cancels with the field unchanged; for example, with
                // existing "A" and new "B", Append gives "A || B" and Overwrite gives "B".
                switch (context.FormTools.ShowCustomMessageBox("", "Existing value detected", buttons, CustomMessageBoxIcons.Question, 0, 2, context.OwnerWindow))
                {
                    case 0:
                        display_values[0] += delimiter + new_value;
                        return ActionResult.Success;
                    case 1:
                        display_values[0] = new_value;
                        return ActionResult.Success;
                    default:
                        return ActionResult.Cancel;
                }
            }
            else
            {
                // Reached when multi-select is off or the first value is empty or missing; the
                // list is reset to exactly the new value, so any value already present is replaced
                // without asking.
                display_values.Clear();
                display_values.Add(new_value);

                return ActionResult.Success;
            }
        }
    }
}
