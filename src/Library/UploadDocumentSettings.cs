/*
 * Plain data holders used by the library: connection parameters, plus the settings that say how an
 * uploaded document's profile, security, attributes and destination folder are filled in. Only
 * ConnectParameters carries behaviour, deciding trusted login and whether two parameter sets
 * describe the same session.
 */
using System.Collections.Generic;

namespace PriraTor.Connectors.WorkSite.Library
{
    internal class AdditionalPropertyValue
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public bool InheritFromFolder { get; set; }
    }

    internal class ConnectParameters
    {
        public string Server { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string Database { get; set; }

        /// <summary>
        /// True only when both Username and Password are null or empty; a username with a blank
        /// password still counts as explicit credentials.
        /// </summary>
        public bool UseTrustedLogin() => string.IsNullOrEmpty(this.Username) && string.IsNullOrEmpty(this.Password);

        /// <summary>
        /// An overload taking ConnectParameters, not an override of object.Equals. Server and
        /// Database compare case-insensitively under the current culture, Username and Password
        /// exactly, so "Alice" and "alice" are different users. A null argument throws
        /// ArgumentNullException.
        /// </summary>
        public bool Equals(ConnectParameters obj)
        {
            if (obj == null)
            {
                throw new System.ArgumentNullException(nameof(obj));
            }

            return string.Equals(obj.Server, this.Server, System.StringComparison.CurrentCultureIgnoreCase)
                && string.Equals(obj.Database, this.Database, System.StringComparison.CurrentCultureIgnoreCase)
                && string.Equals(obj.Username, this.Username)
                && string.Equals(obj.Password, this.Password);
        }

        /// <summary>
        /// The password is left out of the text.
        /// </summary>
        public override string ToString() => $"Server={this.Server} Database={this.Database} Username={this.Username}";
    }

    internal class CustomAttributeValue
    {
        public int Number { get; set; }

        public object Value { get; set; }

        public bool InheritFromFolder { get; set; }
    }

    internal class DocumentSecuritySettings
    {
        public string DefaultVisibility { get; set; }

        /// <summary>
        /// Nullable, so an unset value is kept apart from an explicit true or false.
        /// </summary>
        public bool? IncludeExternalMembers { get; set; }

        public bool? Inherited { get; set; }

        public string UserACLs { get; set; }

        public string GroupACLs { get; set; }
    }

    internal class DocumentSystemAttributes
    {
        /// <summary>
        /// Get-only with initializers, so these four are never null and their members are set in
        /// place.
        /// </summary>
        public AttributeValue Author { get; } = new AttributeValue();

        public AttributeValue Operator { get; } = new AttributeValue();

        public AttributeValue Class { get; } = new AttributeValue();

        public AttributeValue SubClass { get; } = new AttributeValue();

        public string Description { get; set; }

        public string Comment { get; set; }

        public string Location { get; set; }

        public bool DeclareAsRecord { get; set; }

        public class AttributeValue
        {
            public bool InheritFromFolder { get; set; }

            public string Value { get; set; }
        }
    }

    internal class UploadDocumentSettings
    {
        public string Database { get; set; }

        /// <summary>
        /// Nullable document numbers, so an unset value is distinct from any number.
        /// </summary>
        public int? CopyProfileFromDocument { get; set; }

        public int? CopySecurityFromDocument { get; set; }

        public DocumentSystemAttributes SystemAttributes { get; set; }

        public DocumentSecuritySettings SecuritySettings { get; set; }

        public string PopulateClientUsingMatter { get; set; }

        public ParentSelectionMode ParentMode { get; set; }

        public string ParentValue { get; set; }

        public string Subfolder { get; set; }

        /// <summary>
        /// No initializer, so these collections are null until assigned.
        /// </summary>
        public List<CustomAttributeValue> CustomAttributes { get; set; }

        public List<AdditionalPropertyValue> AdditionalProperties { get; set; }

        public int ClientAttributeNumber { get; set; }

        public int MatterAttributeNumber { get; set; }

        public bool CreateMissingFolders { get; set; }

        public IEnumerable<string> AdditionalFolders { get; set; }
    }
}
