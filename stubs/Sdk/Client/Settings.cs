// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    public interface ISetting
    {
        string Id { get; }
        string Label { get; }
        string Value { get; set; }
        bool Checked { get; }
        bool Visible { get; set; }
    }

    public interface ISettings
    {
        void AddTextSetting(string id, string label);
        void AddTextSetting(string id, string label, string description);
        void AddTextSetting(string id, string label, string description, ConnectorTextBoxValidations validation, string default_value);
        void AddPasswordSetting(string id, string label, string description);
        void AddCheckBoxSetting(string id, string label, string description, string on_value, string off_value);
        void AddCheckBoxSetting(string id, string label, string description, string on_value, string off_value, bool default_checked);
        void AddBrowseSetting(string id, string label, string description);
        void AddBrowseSetting(string id, string label, string description, ConnectorBrowseButtons buttons);
        void AddListSetting(string id, string label, string description, ConnectorEditModes edit_mode, string default_value, string[] options);
        event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;
        ISetting this[string id] { get; }
    }

    /// <summary>
    /// The settings of a connection or an action, in definition order. The indexer throws
    /// KeyNotFoundException for an unknown id; setting a value checks it against the definition.
    /// </summary>
    public class Settings : ISettings, IEnumerable<ISetting>
    {
        private readonly SettingStore _store = new SettingStore();

        public event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        public ISetting this[string id] => _store.Get(id);

        public void AddTextSetting(string id, string label) => AddTextSetting(id, label, "", ConnectorTextBoxValidations.None, "");

        public void AddTextSetting(string id, string label, string description) => AddTextSetting(id, label, description, ConnectorTextBoxValidations.None, "");

        public void AddTextSetting(string id, string label, string description, ConnectorTextBoxValidations validation, string default_value)
        {
            var check = validation == ConnectorTextBoxValidations.Integer ? ValueCheck.Integer
                : validation == ConnectorTextBoxValidations.Numeric ? ValueCheck.Numeric : ValueCheck.None;
            _store.Add(new Setting(SettingKind.Text, id, label, description, check, default_value));
        }

        public void AddPasswordSetting(string id, string label, string description)
        {
            _store.Add(new Setting(SettingKind.Password, id, label, description, ValueCheck.None, ""));
        }

        public void AddCheckBoxSetting(string id, string label, string description, string on_value, string off_value)
            => AddCheckBoxSetting(id, label, description, on_value, off_value, false);

        public void AddCheckBoxSetting(string id, string label, string description, string on_value, string off_value, bool default_checked)
        {
            _store.Add(SettingStore.CheckBox(id, label, description, on_value, off_value, default_checked));
        }

        public void AddBrowseSetting(string id, string label, string description) => AddBrowseSetting(id, label, description, ConnectorBrowseButtons.Default);

        public void AddBrowseSetting(string id, string label, string description, ConnectorBrowseButtons buttons)
        {
            _store.Add(new Setting(SettingKind.Browse, id, label, description, ValueCheck.None, ""));
        }

        public void AddListSetting(string id, string label, string description, ConnectorEditModes edit_mode, string default_value, string[] options)
        {
            _store.Add(SettingStore.List(id, label, description, default_value, options, edit_mode == ConnectorEditModes.SelectOnly));
        }

        /// <summary>
        /// The host's browse button for a setting: raises SettingBrowsing; unless the handler cancels
        /// or leaves NewValue null, the setting takes NewValue and true is returned.
        /// </summary>
        public bool Browse(string setting_id, IContext context, ISettings connection_settings)
        {
            var setting = _store.Get(setting_id);
            var args = new SettingBrowsingEventArgs(context, connection_settings, setting);
            SettingBrowsing?.Invoke(this, args);
            if (args.Cancel || args.NewValue == null)
                return false;
            setting.Value = args.NewValue;
            return true;
        }

        public IEnumerator<ISetting> GetEnumerator() => _store.Items.Cast<ISetting>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
