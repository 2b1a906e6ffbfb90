// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client.Actions
{
    /// <summary>Names a client action provider.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : Attribute
    {
        public ActionDescriptorAttribute(string id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string Description { get; set; }
    }

    public interface IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings settings);
    }

    /// <summary>Fills an index field (KFI) from the document system.</summary>
    public interface IKfiBrowse : IActionProvider
    {
        ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data);
        ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
        ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type);
        ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
    }

    public interface IJobImportDocument : IActionProvider
    {
        ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings,
            IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder,
            out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IJobOutputDocument : IActionProvider
    {
        ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path,
            IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }

    public interface IUploadDocument : IActionProvider
    {
        ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set);
        ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields);
        ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value);
        ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set,
            string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
    public enum ValueRequiredTypes { Unset, Required, NotRequired }
}
