/*
 * Lets a field browse for the value of one numbered custom attribute by opening the shared search
 * form in custom-attribute mode. SettingDefinitions registers the attribute number, an optional
 * parent attribute name and a hidden form-position setting, and ShowBrowseDialog reads them back
 * by the same ids. ShowBrowseDialog opens a connection first, builds SearchFormParameters from the
 * connection's database and the resolved settings, then shows the form modally. Only an OK result
 * writes the single selected value into display_values, and hidden_values is never filled.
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
    [ActionDescriptor("CustomAttributeSearch", "Search for Custom Attribute", Description = "Search for a custom attribute.")]
    internal class CustomAttributeSearchProvider : IKfiBrowse
    {
        private const string CUSTOM_ATTRIBUTE_NUMBER = "CustomAttributeNumber";
        private const string PARENT_CUSTOM_ATTRIBUTE_NAME = "ParentCustomAttributeName";
        private const string FORM_POSITION = "FormPosition";

        private readonly Connector _connector;

        public CustomAttributeSearchProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            // Defaults to 1 and is validated as an integer in the editor, but ShowBrowseDialog
            // parses it only after placeholder substitution, so the resolved text must be an
            // integer too.
            kfi_field_settings.AddTextSetting(CUSTOM_ATTRIBUTE_NUMBER, "Custom attribute number", "Specify the custom attribute, between 1 and 30, to lookup", ConnectorTextBoxValidations.Integer, "1");
            kfi_field_settings.AddTextSetting(PARENT_CUSTOM_ATTRIBUTE_NAME, "Restrict view using parent attribute name");
     
            kfi_field_settings.AddTextSetting(FORM_POSITION, "Form Position");
            // Kept out of the settings editor; ShowBrowseDialog hands the setting object itself to
            // the search form.
            kfi_field_settings[FORM_POSITION].Visible = false;

            return true;
        }

        public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
        {
            // False because ShowBrowseDialog only ever fills display_values.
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
                    // Reads a setting by id and replaces placeholders only when the value is
                    // non-empty, so null or empty values come back unchanged; the resolved value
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
                // A failed connection returns Error with no message from here, and no form is
                // shown.
                if (_connector.CreateConnection(context, connection_settings, out dms_client) == false)
                {
                    return ActionResult.Error;
                }

                var search_params = new SearchFormParameters();
                search_params.DatabaseName = dms_client.ConnectionParams.Database;
                // The custom-attribute form never searches on open, unlike the class lookup, which
                // takes AutoSearch from a setting.
                search_params.AutoSearch = false;
                // A non-numeric resolved value makes Int32.Parse throw, and the catch below turns
                // that into an Error result.
                search_params.CustomAttributeNumber = Int32.Parse(GetSettingValue(CUSTOM_ATTRIBUTE_NUMBER));
                search_params.ParentCustomAttributeName = GetSettingValue(PARENT_CUSTOM_ATTRIBUTE_NAME);
                search_params.FormTitle = "PriraTor - WorkSite Custom Attribute Lookup";
                search_params.SearchMode = SearchModes.CustomAttribute;

                using (var search_form = new WorkSiteSearch_Form())
                {
                    var form_position_setting = kfi_field_settings[FORM_POSITION];
                    string selected_value = "";

                    // selected_value starts empty and is read only on OK; any other dialog result
                    // leaves display_values as it was and returns Cancel.
                    if (search_form.ShowDialog(context, dms_client, form_position_setting, context.OwnerWindow, search_params, ref selected_value) == DialogResult.OK)
                    {
                        // Clearing first means the field ends with exactly one value, the
                        // selection, which replaces anything set earlier.
                        display_values.Clear();
                        display_values.Add(selected_value);
                        return ActionResult.Success;
                    }

                    return ActionResult.Cancel;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including parse failures and those from the form, are logged in
                // full, shown to the user by message, and then reported as Error.
                context.LogException(LogLevel.Exception, ex, false);
                context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }
    }
}
