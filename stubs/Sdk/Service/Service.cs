// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Service
{
    /// <summary>What the platform service gives a connector.</summary>
    public interface IContext : IContextBase
    {
        string ReplacePlaceholders(string text);
        string ReplacePlaceholders(string text, ReplacePlaceholderOptions options);
    }

    /// <summary>Status of a service call. Aliases share the value of the status they spell.</summary>
    public enum StatusCodes
    {
        Ok = 0,
        OK = Ok,
        Success = Ok,
        Successful = Ok,
        Error = 1,
        ERROR = Error,
        Failed = Error,
        CommunicationsError = 2,
        InvalidValue = 3
    }

    /// <summary>Checks on a text setting's value. Aliases share the value of the check they spell.</summary>
    public enum TextBoxValidations
    {
        None = 0,
        String = None,
        Integer,
        IntegerOnly = Integer,
        Numeric
    }

    public interface IConnector
    {
        bool SettingDefinitions(IContext context, ISettings connection_settings);
        void Unload(IContext context);
    }

    public interface ISetting
    {
        string Id { get; }
        string Value { get; set; }
        bool Checked { get; }
        /// <summary>The value as an integer; throws when it is not one.</summary>
        int ValueAsInt32();
        /// <summary>The value as an integer, or default_value when blank or not an integer.</summary>
        int ValueAsInt32(int default_value);
        /// <summary>The value, or default_value when blank.</summary>
        string ValueAsString(string default_value);
    }

    public interface ISettings
    {
        void AddTextSetting(string id, string label, string description, TextBoxValidations validation, string default_value);
        void AddCheckBoxSetting(string id, string label, string description, string on_value, string off_value, bool default_checked);
        void AddListSetting(string id, string label, string description, string default_value, string[] options);
        ISetting this[string id] { get; }
    }

    /// <summary>
    /// The settings of a connection or an action, in definition order. The indexer throws
    /// KeyNotFoundException for an unknown id; setting a value checks it against the definition.
    /// </summary>
    public class Settings : ISettings, IEnumerable<ISetting>
    {
        private readonly SettingStore _store = new SettingStore();

        public ISetting this[string id] => _store.Get(id);

        public void AddTextSetting(string id, string label, string description, TextBoxValidations validation, string default_value)
        {
            var check = validation == TextBoxValidations.Integer ? ValueCheck.Integer
                : validation == TextBoxValidations.Numeric ? ValueCheck.Numeric : ValueCheck.None;
            _store.Add(new Setting(SettingKind.Text, id, label, description, check, default_value));
        }

        public void AddCheckBoxSetting(string id, string label, string description, string on_value, string off_value, bool default_checked)
        {
            _store.Add(SettingStore.CheckBox(id, label, description, on_value, off_value, default_checked));
        }

        public void AddListSetting(string id, string label, string description, string default_value, string[] options)
        {
            _store.Add(SettingStore.List(id, label, description, default_value, options, false));
        }

        public IEnumerator<ISetting> GetEnumerator() => _store.Items.Cast<ISetting>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace PriraTor.Connectors.Sdk.Service.Authorisation
{
    /// <summary>Who the service call is made for (the connector only receives it).</summary>
    public class ClientAuthorisation
    {
        public string UserName { get; set; }
    }
}
