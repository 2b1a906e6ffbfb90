// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System;
using System.Collections;
using System.Collections.Generic;

namespace PriraTor.Connectors.Sdk.Core
{
    /// <summary>Log levels, most to least important. Aliases share the value of the level they spell.</summary>
    public enum LogLevel
    {
        Error = 0,
        Errors = Error,
        Exception = Error,
        Warning = 1,
        Info = 2,
        Information = Info,
        Debug = 3,
        Detailed = Debug,
        Trace = 4,
        Verbose = Trace,
        Full = Trace,
        LOG_DATA = Trace
    }

    /// <summary>Logging shared by the client and the service context.</summary>
    public interface IContextBase
    {
        void LogDebugMessage(LogLevel level, string message);
        void LogException(LogLevel level, Exception ex);
        void LogException(LogLevel level, Exception ex, bool show_user);
    }

    public class ReplacePlaceholderOptions
    {
        /// <summary>When true, secure placeholders (e.g. passwords) are replaced too.</summary>
        public bool IncludeSecurePlaceholders { get; set; }
    }

    /// <summary>Kinds of document reference a connector hands back to the platform.</summary>
    public enum DocumentReferenceTypes
    {
        Default = 0,
        Metadata,
        OutputFromMatter,
        DocumentsId
    }

    public class DocumentReference
    {
        public DocumentReference(string name, string displayName, string value, string externalValue, string internalValue, DocumentReferenceTypes type)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A document reference needs a name", nameof(name));
            Name = name;
            DisplayName = displayName;
            Value = value;
            ExternalValue = externalValue;
            InternalValue = internalValue;
            Type = type;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string Value { get; }
        public string ExternalValue { get; }
        public string InternalValue { get; }
        public DocumentReferenceTypes Type { get; }
    }

    public interface IDocumentReferenceCollection : IEnumerable<DocumentReference>
    {
        void Add(string name, string displayName, string value, string externalValue, string internalValue, DocumentReferenceTypes type);
        int Count { get; }
        DocumentReference this[int index] { get; }
    }

    /// <summary>Holds document references in the order they were added.</summary>
    public class DocumentReferenceCollection : IDocumentReferenceCollection
    {
        private readonly List<DocumentReference> _items = new List<DocumentReference>();

        public void Add(string name, string displayName, string value, string externalValue, string internalValue, DocumentReferenceTypes type)
        {
            _items.Add(new DocumentReference(name, displayName, value, externalValue, internalValue, type));
        }

        public int Count => _items.Count;

        public DocumentReference this[int index] => _items[index];

        public IEnumerator<DocumentReference> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
