/*
 * Lets a field browse for a user through the shared search form, optionally limited to internal or
 * external users. SettingDefinitions registers a select-only list of user types that defaults to
 * All, plus a hidden form-position setting. ShowBrowseDialog connects, maps the chosen list entry
 * onto a UserTypes filter and shows the form in user mode. Only an OK result writes the selection
 * into display_values.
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
    [ActionDescriptor("UserSearch", "Search for User", Description = "Search for a user.")]
    internal class UserSearchProvider : IKfiBrowse
    {
        private const string USER_TYPES = "UserTypes";
        private const string FORM_POSITION = "FormPosition";

        /// <summary>
        /// These texts are both the list entries offered in the editor and the values the switch in
        /// ShowBrowseDialog matches, so changing one text changes both sides together.
        /// </summary>
        private const string ALL_USERS = "All";
        private const string INTERNAL_ONLY = "Internal";
        private const string EXTERNAL_ONLY = "External";

        private readonly Connector _connector;

        private readonly string[] USER_TYPE_OPTIONS = new string[] { ALL_USERS, INTERNAL_ONLY, EXTERNAL_ONLY };

        public UserSearchProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            // A select-only list with All as the default, whose entries are the same constants the
            // switch in ShowBrowseDialog compares against.
            kfi_field_settings.AddListSetting(USER_TYPES, "User Types", "User types to return.", ConnectorEditModes.SelectOnly, ALL_USERS, USER_TYPE_OPTIONS);

            kfi_field_settings.AddTextSetting(FORM_POSITION, "Form Position");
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
                WorkSiteClient dms_client;
                // A connection failure returns Error and no form is shown.
                if (_connector.CreateConnection(context, connection_settings, out dms_client) == false)
                {
                    return ActionResult.Error;
                }


                var search_params = new SearchFormParameters();
                search_params.DatabaseName = dms_client.ConnectionParams.Database;
                // The user form never searches on open.
                search_params.AutoSearch = false;
                search_params.FormTitle = "PriraTor - WorkSite User Lookup";
                search_params.SearchMode = SearchModes.Users;

                // Read without placeholder replacement, unlike the text settings in the other
                // lookups. The comparison is exact and case-sensitive, and a value matching no
                // case leaves UserTypeFilter as SearchFormParameters sets it.
                string user_type = kfi_field_settings[USER_TYPES].Value;
                switch (user_type)
                {
                    case ALL_USERS:
                        search_params.UserTypeFilter = UserTypes.All;
                        break;
                    case INTERNAL_ONLY:
                        search_params.UserTypeFilter = UserTypes.Internal;
                        break;
                    case EXTERNAL_ONLY:
                        search_params.UserTypeFilter = UserTypes.External;
                        break;
                }


                using (var search_form = new WorkSiteSearch_Form())
                {
                    var form_position_setting = kfi_field_settings[FORM_POSITION];
                    string selected_value = "";

                    // On OK the list is cleared and then holds only the selected user; any other
                    // result returns Cancel with the field unchanged.
                    if (search_form.ShowDialog(context, dms_client, form_position_setting, context.OwnerWindow, search_params, ref selected_value) == DialogResult.OK)
                    {
                        display_values.Clear();
                        display_values.Add(selected_value);
                        return ActionResult.Success;
                    }

                    return ActionResult.Cancel;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged in full, shown to the user and reported as Error.
                context.LogException(LogLevel.Exception, ex, false);
                context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }
    }
}
