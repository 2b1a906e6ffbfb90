// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System;
using System.Collections;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;

namespace PriraTor.Connectors.Sdk.Common
{
    /// <summary>Upload fields a connector offers (built-in field definitions).</summary>
    public interface IFieldSetDefinition
    {
        string[] AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }
        void AddField(string name, string default_value, bool required, string[] field_types, string selected_type);
        void AddField(string name, string default_value, bool required, string[] field_types, string selected_type,
            int min_length, int max_length, ValueRequiredTypes value_required, bool browsable);
    }

    public class FieldDefinition
    {
        public string Name { get; set; }
        public string DefaultValue { get; set; }
        public bool Required { get; set; }
        public string[] FieldTypes { get; set; }
        public string SelectedType { get; set; }
        public int MinLength { get; set; }
        public int MaxLength { get; set; }
        public ValueRequiredTypes ValueRequired { get; set; }
        public bool Browsable { get; set; }
    }

    /// <summary>Holds the field definitions in the order they were added.</summary>
    public class FieldSetDefinition : IFieldSetDefinition
    {
        public string[] AvailableFieldTypes { get; set; } = new string[0];
        public bool AllowArbitraryFieldNameEntry { get; set; }
        public IList<FieldDefinition> Fields { get; } = new List<FieldDefinition>();

        public void AddField(string name, string default_value, bool required, string[] field_types, string selected_type)
        {
            AddField(name, default_value, required, field_types, selected_type, 0, 0, ValueRequiredTypes.Unset, false);
        }

        public void AddField(string name, string default_value, bool required, string[] field_types, string selected_type,
            int min_length, int max_length, ValueRequiredTypes value_required, bool browsable)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A field needs a name", nameof(name));
            Fields.Add(new FieldDefinition
            {
                Name = name, DefaultValue = default_value, Required = required, FieldTypes = field_types ?? new string[0],
                SelectedType = selected_type, MinLength = min_length, MaxLength = max_length,
                ValueRequired = value_required, Browsable = browsable
            });
        }
    }

    /// <summary>One upload field with the value and the type the user selected for it.</summary>
    public interface ITargetField
    {
        string Name { get; }
        string Value { get; }
        string SelectedType { get; }
    }

    public class TargetField : ITargetField
    {
        public TargetField(string name, string value, string selected_type)
        {
            Name = name;
            Value = value;
            SelectedType = selected_type;
        }

        public string Name { get; }
        public string Value { get; }
        public string SelectedType { get; }
    }

    public interface ITargetFields : IEnumerable<ITargetField>
    {
        /// <summary>The field with this exact (case-sensitive) name, or null.</summary>
        ITargetField this[string name] { get; }
    }

    public interface IFieldSet
    {
        ITargetFields Fields { get; }
    }

    /// <summary>The fields of one upload, in the order they were added.</summary>
    public class FieldSet : IFieldSet
    {
        private readonly TargetFields _fields = new TargetFields();

        public ITargetFields Fields => _fields;

        /// <summary>Adds a field; adding a name again replaces that field's value and type.</summary>
        public void Add(string name, string value, string selected_type = "String")
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A field needs a name", nameof(name));
            var field = new TargetField(name, value, selected_type);
            var index = _fields.Items.FindIndex(f => f.Name == name);
            if (index >= 0)
                _fields.Items[index] = field;
            else
                _fields.Items.Add(field);
        }

        private sealed class TargetFields : ITargetFields
        {
            public readonly List<ITargetField> Items = new List<ITargetField>();

            public ITargetField this[string name] => Items.Find(f => f.Name == name);

            public IEnumerator<ITargetField> GetEnumerator() => Items.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>Custom upload fields (the connector only receives this as a parameter).</summary>
    public interface ICustomFields
    {
    }

    public class CustomFields : ICustomFields
    {
    }
}
