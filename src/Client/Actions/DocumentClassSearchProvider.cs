/*
 * Lets a field browse for a document class, or for a subclass of a given class, through the shared
 * search form. SettingDefinitions registers the parent class name, an auto-search flag and a
 * hidden form-position setting. ShowBrowseDialog connects and picks class or subclass mode
 * depending on whether the resolved parent name is empty. It then shows the form modally, and only
 * an OK result writes the selected value as the field's only display value.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WorkSite.Library;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PriraTor.Connectors.WorkSite.Client.Actions
{
    [ActionDescriptor("DocumentClassSearch", "Search for Classes", Description = "Search for document classes.")]
    internal class DocumentClassSearchProvider : IKfiBrowse
    {
        private const string PARENT_DOCUMENT_CLASS_NAME = "ParentDocumentClassName";
        private const string AUTO_SEARCH = "AutoSearch";
        private const string FORM_POSITION = "FormPosition";

        private readonly Connector _connector;

        public DocumentClassSearchProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            kfi_field_settings.AddTextSetting(PARENT_DOCUMENT_CLASS_NAME, "Parent document class name");
            kfi_field_settings.AddCheckBoxSetting(AUTO_SEARCH, "Auto Search", "Check this option to automatically run a search when this field is browsed", "true", "false", false);

            kfi_field_settings.AddTextSetting(FORM_POSITION, "Form Position");
            // Kept out of the editor; the setting object is passed to the search form in
            // ShowBrowseDialog.
            kfi_field_settings[FORM_POSITION].Visible = false;

            return true;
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
                    // Replaces placeholders only for non-empty values, so an unset parent name
                    // stays null or empty and still selects class mode below; the resolved value
                    // is logged at Detailed level.
                    var setting_value = kfi_field_settings[setting_id].Value;

                    if (!string.IsNullOrEmpty(setting_value))
                    {
                        setting_value = context.ReplacePlaceholders(setting_value);
                    }

                    context.LogDebugMessage(LogLevel.Detailed, "Setting '" + setting_id + "' = '" + setting_value + "'");

                    return setting_value;
                }



                WorkSiteClient dms_client;
                // A failed connection returns Error before any form is created.
                if (_connector.CreateConnection(context, connection_settings, out dms_client) == false)
                {
                    return ActionResult.Error;
                }

                var search_params = new SearchFormParameters();
                search_params.DatabaseName = dms_client.ConnectionParams.Database;
                // When this box is checked, the form is told to run its search as soon as it opens
                // rather than waiting for the user.
                search_params.AutoSearch = kfi_field_settings[AUTO_SEARCH].Checked;
                search_params.ParentDocumentClassName = GetSettingValue(PARENT_DOCUMENT_CLASS_NAME);

                // A parent name that is empty after resolution means a top-level class lookup; any
                // text, for example a parent of "LIT", switches to a subclass lookup under that
                // class with its own form title.
                if (string.IsNullOrEmpty(search_params.ParentDocumentClassName))
                {
                    search_params.FormTitle = "PriraTor - WorkSite Class Lookup";
                    search_params.SearchMode = SearchModes.DocumentClasses;
                }
                else
                {
                    search_params.FormTitle = "PriraTor - WorkSite SubClass Lookup";
                    search_params.SearchMode = SearchModes.DocumentSubClasses;
                }

                using (var search_form = new WorkSiteSearch_Form())
                {
                    var form_position_setting = kfi_field_settings[FORM_POSITION];
                    string selected_value = "";

                    // Any result other than OK returns Cancel and leaves display_values untouched.
                    if (search_form.ShowDialog(context, dms_client, form_position_setting, context.OwnerWindow, search_params, ref selected_value) == DialogResult.OK)
                    {
                        // The list is cleared first so the field ends with exactly the selected
                        // value.
                        display_values.Clear();
                        display_values.Add(selected_value);
                        return ActionResult.Success;
                    }

                    return ActionResult.Cancel;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the connection, the settings or the form are logged, shown to
                // the user and reported as Error.
                context.LogException(LogLevel.Exception, ex, false);
                context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }
    }
}
