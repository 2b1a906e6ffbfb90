// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Core
{
    internal enum SettingKind { Text, Password, CheckBox, Browse, List }

    internal enum ValueCheck { None, Integer, Numeric }

    /// <summary>One setting, as seen by both the client and the service side.</summary>
    internal sealed class Setting : Client.ISetting, Service.ISetting
    {
        private string _value;

        public Setting(SettingKind kind, string id, string label, string description, ValueCheck check, string default_value)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("A setting needs an id", nameof(id));
            Kind = kind;
            Id = id;
            Label = label;
            Description = description;
            Check = check;
            _value = default_value;
        }

        public SettingKind Kind { get; }
        public string Id { get; }
        public string Label { get; }
        public string Description { get; }
        public ValueCheck Check { get; }
        public bool Visible { get; set; } = true;
        public string OnValue { get; set; }
        public string OffValue { get; set; }
        public string[] Options { get; set; }
        public bool SelectOnly { get; set; }

        public string Value
        {
            get => _value;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (Check == ValueCheck.Integer && !int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                        throw new FormatException($"Setting '{Id}' takes an integer, not '{value}'");
                    if (Check == ValueCheck.Numeric && !double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        throw new FormatException($"Setting '{Id}' takes a number, not '{value}'");
                }
                if (SelectOnly && !Options.Contains(value))
                    throw new ArgumentException($"Setting '{Id}' takes one of: {string.Join(", ", Options)}; not '{value}'");
                _value = value;
            }
        }

        /// <summary>True when the value is the check box's "on" value.</summary>
        public bool Checked => OnValue != null && string.Equals(_value, OnValue, StringComparison.OrdinalIgnoreCase);

        public int ValueAsInt32() => int.Parse(_value, NumberStyles.Integer, CultureInfo.InvariantCulture);

        public int ValueAsInt32(int default_value) =>
            int.TryParse(_value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : default_value;

        public string ValueAsString(string default_value) => string.IsNullOrWhiteSpace(_value) ? default_value : _value;
    }

    /// <summary>The settings of one Settings object, in definition order; ids are case-insensitive.</summary>
    internal sealed class SettingStore
    {
        public readonly List<Setting> Items = new List<Setting>();

        public Setting Add(Setting setting)
        {
            if (Items.Any(s => string.Equals(s.Id, setting.Id, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"Setting '{setting.Id}' is already defined");
            Items.Add(setting);
            return setting;
        }

        public Setting Get(string id)
        {
            return Items.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                   ?? throw new KeyNotFoundException($"No setting '{id}'");
        }

        public static Setting CheckBox(string id, string label, string description, string on_value, string off_value, bool default_checked)
        {
            return new Setting(SettingKind.CheckBox, id, label, description, ValueCheck.None, default_checked ? on_value : off_value)
            {
                OnValue = on_value, OffValue = off_value
            };
        }

        public static Setting List(string id, string label, string description, string default_value, string[] options, bool select_only)
        {
            return new Setting(SettingKind.List, id, label, description, ValueCheck.None, default_value)
            {
                Options = options ?? new string[0], SelectOnly = select_only
            };
        }
    }
}
