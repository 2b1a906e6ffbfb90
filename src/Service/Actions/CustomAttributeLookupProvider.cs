/*
 * Lists custom attributes as lookup values, for picking one attribute by its description while
 * storing its name. SettingDefinitions registers the two setting keys that LookupValuesAsync later
 * reads from the lookup settings. A lookup opens a connection through the shared connector,
 * resolves the database named in the connection parameters, runs a capped attribute search and
 * returns the results sorted by description. Each failure, and each thrown exception, comes back
 * as an Error result instead of escaping the method.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.WorkSite.Service.Actions
{
    [ActionDescriptor("CustomAttribute", "Lookup Custom Attributes", Description = "Lookup custom attributes.")]
    internal class CustomAttributeLookupProvider : ILookup
    {
        /// <summary>
        /// Fixed cap passed to the attribute search on every lookup; unlike the document class
        /// search, it cannot be changed through a setting.
        /// </summary>
        private const int MAX_RESULTS = 500;

        private readonly Connector _connector;

        private const string CUSTOM_ATTRIBUTE_NUMBER = "CustomAttributeNumber";

        private const string PARENT_CUSTOM_ATTRIBUTE_NAME = "ParentCustomAttributeName";

        public CustomAttributeLookupProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings lookup_settings)
        {
            // Numeric validation with a default of "1"; the value is read back as an Int32 during
            // the lookup.
            lookup_settings.AddTextSetting(CUSTOM_ATTRIBUTE_NUMBER, "Custom attribute number", "Specify the custom attribute, between 1 and 30, to lookup", TextBoxValidations.Numeric, "1");
            // Blank by default; whatever is entered is passed unchanged to the attribute search.
            lookup_settings.AddTextSetting(PARENT_CUSTOM_ATTRIBUTE_NAME, "Restrict view using parent attribute name", "", TextBoxValidations.None, "");

            return true;
        }

        public async Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings lookup_settings, CancellationToken cancellation_token)
        {
            // Connection creation sits inside the try as well, so an exception from any step
            // becomes an Error result carrying the exception message.
            try
            {
                // A non-Ok status and its message are passed back to the caller unchanged.
                var status = _connector.CreateConnection(context, connection_settings, out var connection, out var status_message);

                if (status != StatusCodes.Ok)
                {
                    return new LookupValuesResult(status, status_message);
                }

                // Disposes the connection on every return path below, error returns included.
                using (connection)
                {
                    if (!connection.Instance.GetDatabaseByName(connection.Parameters.Database, out var database, out status_message))
                    {
                        return new LookupValuesResult(StatusCodes.Error, status_message);
                    }

                    // The blank check runs before the integer conversion, so an empty number gets
                    // a logged, readable error instead of reaching ValueAsInt32.
                    if (string.IsNullOrEmpty(lookup_settings[CUSTOM_ATTRIBUTE_NUMBER].Value))
                    {
                        context.LogDebugMessage(LogLevel.Information, "Custom attribute number is required to lookup custom attributes");

                        return new LookupValuesResult(StatusCodes.Error, "Custom attribute number is required to lookup custom attributes");
                    }

                    var custom_attribute_number = lookup_settings[CUSTOM_ATTRIBUTE_NUMBER].ValueAsInt32();
                    var parent_attribute_name = lookup_settings[PARENT_CUSTOM_ATTRIBUTE_NAME].Value;

                    // On failure, the search's message is prefixed with "Lookup custom attributes
                    // failed: ".
                    if (!connection.Instance.SearchCustomAttributes(database, parent_attribute_name, custom_attribute_number, "", true, MAX_RESULTS, out var custom_attributes, out status_message))
                    {
                        return new LookupValuesResult(StatusCodes.Error, "Lookup custom attributes failed: " + status_message);
                    }

                    // NonNull drops null entries; attributes described "Beta" and "Alpha" come out
                    // as Alpha then Beta, each showing its description and carrying its name as
                    // the value. The query is deferred, so it runs only when the result is
                    // enumerated.
                    var lookup_values = from attribute in custom_attributes.NonNull().OrderBy(attribute => attribute.Description)
                                        select new LookupValue
                                        {
                                            Name = attribute.Description,
                                            Value = attribute.Name
                                        };

                    return new LookupValuesResult(StatusCodes.Ok, lookup_values);
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged at Error level, and only its message goes into the
                // result.
                context.LogException(LogLevel.Error, ex);

                return new LookupValuesResult(StatusCodes.Error, ex.Message);
            }
        }
    }
}
