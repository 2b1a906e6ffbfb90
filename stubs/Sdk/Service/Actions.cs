// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service.Actions.Download;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Sdk.Service.Actions
{
    /// <summary>Names a service action provider.</summary>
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

    /// <summary>Outcome of a service action: a status and, usually on failure, a message.</summary>
    public class ActionResult
    {
        public ActionResult() : this(StatusCodes.Ok, null)
        {
        }

        public ActionResult(StatusCodes status, string message)
        {
            Status = status;
            Message = message;
        }

        public StatusCodes Status { get; }
        public string Message { get; }
    }

    public interface ILookup
    {
        bool SettingDefinitions(IContext context, ISettings lookup_settings);
        Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings lookup_settings, CancellationToken cancellation_token);
    }

    public interface ISearch
    {
        bool SettingDefinitions(IContext context, ISettings search_settings);
        Task<GetSearchTypesResult> GetSearchTypesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings search_settings, CancellationToken cancellation_token);
        Task<SearchNodesResult> SearchNodesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings search_settings, SearchQuery search_query, string parent_id, CancellationToken cancellation_token);
    }

    public interface IDownload
    {
        bool SettingDefinitions(IContext context, ISettings download_settings);
        Task<GetContentStreamResult> GetContentStreamAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings download_settings, string node_id, CancellationToken cancellation_token);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Upload
{
    public interface IUpload
    {
        bool SettingDefinitions(IContext context, ISettings upload_settings);
        Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token);
        Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token);
        Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path,
            IDocumentReferenceCollection document_references, CancellationToken cancellation_token);
    }
}
