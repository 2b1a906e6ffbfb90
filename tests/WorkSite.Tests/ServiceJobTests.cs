/*
 * Runs each service action as the host creates it and checks the results against the test server's
 * data. The actions covered are the connection pool, the user, custom attribute,
 * document-and-folder and document class searches and lookups, download and upload. Search and
 * Lookup create the action by id, apply settings through Configure and block on the async call
 * with Result. All calls share one ClientAuthorisation. Configure is internal so other tests can
 * reuse its "Id=Value;Id=Value" format.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.WorkSite.Library;
using PriraTor.Host;
using Xunit;

namespace PriraTor.Connectors.WorkSite.Tests
{
    /// <summary>
    /// The service jobs, each run through its action as the host creates it.
    /// </summary>
    public class ServiceJobTests : HostTest
    {
        /// <summary>
        /// One shared instance passed to every action call; nothing here sets any state on it.
        /// </summary>
        private static readonly ClientAuthorisation Authorisation = new ClientAuthorisation();

        /// <summary>
        /// Filters arrive as field, operator and value tuples. type_id becomes the query's TypeId,
        /// and null settings leave the action's defaults.
        /// </summary>
        private SearchNodesResult Search(ServiceHost host, string action_id, string type_id, string settings, params (string field, FilterOperators op, string value)[] filters)
        {
            var action = host.CreateAction<ISearch>(action_id);
            var search_settings = Configure(host.DefineSettings(action), settings);
            var query = new SearchQuery { TypeId = type_id };
            query.Filters.AddRange(filters.Select(filter => new SearchFilter { FieldId = filter.field, Operator = filter.op, Value = filter.value }));
            // Result blocks the test until the search finishes; a failure inside the task surfaces
            // wrapped in an AggregateException.
            return action.SearchNodesAsync(Context, host.ConnectionSettings, Authorisation, search_settings, query, null, CancellationToken.None).Result;
        }

        private LookupValuesResult Lookup(ServiceHost host, string action_id, string settings)
        {
            var action = host.CreateAction<ILookup>(action_id);
            return action.LookupValuesAsync(Context, host.ConnectionSettings, Authorisation, Configure(host.DefineSettings(action), settings), CancellationToken.None).Result;
        }

        /// <summary>
        /// Applies "Id=Value;Id=Value" to the action's settings.
        /// </summary>
        internal static Settings Configure(Settings settings, string values)
        {
            // Null is treated as no settings, and empty entries from a trailing ';' are skipped.
            // Every entry needs an '=', and "Id=" sets an empty value, as the missing-number
            // search relies on.
            foreach (var pair in (values ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=')))
            {
                settings[pair[0]].Value = pair[1];
            }

            return settings;
        }

        [Fact]
        public void Pool_reuses_a_returned_session_and_refuses_a_bad_login()
        {
            var host = Service();
            // The cast to the concrete connector gives access to CreateConnection and its pool.
            var connector = (Service.Connector)host.Connector;

            Assert.Equal(StatusCodes.Success, connector.CreateConnection(Context, host.ConnectionSettings, out var first, out _));
            var session = first.Instance;
            Assert.True(session.IsConnected);
            first.Dispose();
            // A second Dispose, as a using block after an explicit one, gives back no second slot.
            first.Dispose();
            Assert.Equal(StatusCodes.Success, connector.CreateConnection(Context, host.ConnectionSettings, out var second, out _));
            // The same session object comes back, so a disposed connection is reused instead of
            // opening a new login.
            Assert.Same(session, second.Instance);

            // The first session is in use, so the same settings need a second one.
            Assert.Equal(StatusCodes.Success, connector.CreateConnection(Context, host.ConnectionSettings, out var third, out _));
            Assert.NotSame(session, third.Instance);
            second.Dispose();
            third.Dispose();

            host.ConnectionSettings["Password"].Value = "wrong";
            // A wrong password is reported as CommunicationsError with a null connection and a
            // "Login failed" message, not as an exception.
            Assert.Equal(StatusCodes.CommunicationsError, connector.CreateConnection(Context, host.ConnectionSettings, out var refused, out var message));
            Assert.Null(refused);
            Assert.Contains("Login failed", message);

            // Unloading the host closes the pooled session that was handed back idle.
            host.Unload();
            Assert.False(session.IsConnected);
        }

        [Fact]
        public void User_search_filters_by_type_and_sorts_by_full_name()
        {
            var host = Service();
            // The Contains filter matches users whose name contains "a", and the nodes come back
            // sorted by full name.
            var all = Search(host, "User", "User", null, ("Name", FilterOperators.Contains, "a"));
            Assert.Equal(StatusCodes.Success, all.Status);
            Assert.Equal(new[] { "Alice Clark", "Mary Jones", "WorkSite Administrator" }, all.Nodes.Select(node => node.Name));

            // The UserType setting limits the results to external or internal users; node ids are
            // user ids.
            var external = Search(host, "User", "User", "UserType=External Only", ("Name", FilterOperators.Contains, "a"));
            Assert.Equal(new[] { "aclark" }, external.Nodes.Select(node => node.Id));
            var internal_users = Search(host, "User", "User", "UserType=Internal Only");
            Assert.Equal(new[] { "jsmith", "mjones", "wsadmin" }, internal_users.Nodes.Select(node => node.Id));
        }

        [Fact]
        public void Custom_attribute_lookup_lists_the_values_under_a_parent()
        {
            // Lists custom attribute 2 values whose parent custom attribute 1 value is 1001, as
            // Name=Value pairs sorted by name.
            var result = Lookup(Service(), "CustomAttribute", "CustomAttributeNumber=2;ParentCustomAttributeName=1001");
            Assert.Equal(StatusCodes.Ok, result.Status);
            Assert.Equal(new[] { "Acme Litigation=1001-002", "Acme Merger=1001-001" }, result.Values.Select(value => value.Name + "=" + value.Value));
        }

        [Fact]
        public void Custom_attribute_search_matches_equal_or_contains()
        {
            var host = Service();
            // The Contains filter matches "acme" regardless of case, and both values are returned.
            var contains = Search(host, "CustomAttribute", "CustomAttribute", "CustomAttributeNumber=2", ("Name", FilterOperators.Contains, "acme"));
            Assert.Equal(new[] { "1001-002", "1001-001" }, contains.Nodes.Select(node => node.Id));

            var equal = Search(host, "CustomAttribute", "CustomAttribute", "CustomAttributeNumber=1", ("Name", FilterOperators.Equal, "1002"));
            Assert.Equal("Globex Limited", equal.Nodes.Single().Name);

            // An empty attribute number yields an ERROR status instead of searching all
            // attributes.
            var missing_number = Search(host, "CustomAttribute", "CustomAttribute", "CustomAttributeNumber=", ("Name", FilterOperators.Equal, "1002"));
            Assert.Equal(StatusCodes.ERROR, missing_number.Status);
        }

        [Fact]
        public void Document_and_folder_search_serves_each_object_type()
        {
            var host = Service();
            // The query's type is a filter field offered for the configured SearchType.
            var documents = Search(host, "DocumentAndFolder", "CustomProperty2", "SearchType=Documents", ("CustomProperty2", FilterOperators.Equal, "1001-001"));
            Assert.Equal(StatusCodes.Success, documents.Status);
            Assert.Equal(new[] { "Letter to Acme", "Merger Agreement" }, documents.Nodes.Select(node => node.Name));
            // Document nodes carry the number in their DocNumber property; the second node is
            // document 1001.
            Assert.Equal("1001", documents.Nodes[1].Properties["DocNumber"]);

            // With no SearchType set, the results are folders, all marked as containers. Both
            // conditions apply together, so only folders ending in "dence" under client 1001
            // remain.
            var folders = Search(host, "DocumentAndFolder", "Name", null, ("Name", FilterOperators.EndsWith, "dence"), ("CustomProperty1", FilterOperators.Equal, "1001"));
            Assert.Equal(new[] { "Correspondence", "Correspondence" }, folders.Nodes.Select(node => node.Name));
            Assert.All(folders.Nodes, node => Assert.True(node.IsContainer));

            // StartsWith ignores case, and workspace nodes expose custom property 2 among their
            // properties.
            var workspaces = Search(host, "DocumentAndFolder", "Name", "SearchType=Workspaces", ("Name", FilterOperators.StartsWith, "acme"));
            Assert.Equal(new[] { "Acme Litigation", "Acme Merger" }, workspaces.Nodes.Select(node => node.Name));
            Assert.Equal("1001-002", workspaces.Nodes[0].Properties["CustomProperty2"]);
        }

        [Fact]
        public void Document_class_lookup_lists_classes_or_subclasses()
        {
            var host = Service();
            // With no parent set, the top-level classes are listed, ordered by value.
            var classes = Lookup(host, "DocumentClass", null);
            Assert.Equal(new[] { "CORR", "DOC", "PLEAD" }, classes.Values.Select(value => value.Value));

            // A parent class lists its subclasses, shown as Name=Value pairs.
            var subclasses = Lookup(host, "DocumentClass", "ParentDocumentClassName=DOC");
            Assert.Equal(new[] { "Letter=LETTER", "Memo=MEMO" }, subclasses.Values.Select(value => value.Name + "=" + value.Value));
        }

        [Fact]
        public void Document_class_search_matches_equal_or_begins_with()
        {
            var host = Service();
            // Within parent CORR, the BeginWith "e" filter finds only EMAIL.
            var begins = Search(host, "DocumentClass", "DocumentClass", "ParentDocumentClassName=CORR", ("Name", FilterOperators.BeginWith, "e"));
            Assert.Equal(StatusCodes.Ok, begins.Status);
            Assert.Equal("EMAIL", begins.Nodes.Single().Id);

            // EqualTo needs the whole class name, so "D" matches none of the classes.
            var equal = Search(host, "DocumentClass", "DocumentClass", null, ("Name", FilterOperators.EqualTo, "D"));
            Assert.Empty(equal.Nodes);
        }

        [Fact]
        public void Download_streams_the_latest_version_named_by_number_and_version()
        {
            var host = Service();
            var action = host.CreateAction<IDownload>("Document");
            // A bare number downloads the latest version; the file name joins number, version and
            // extension, here 1001v2.docx.
            var result = action.GetContentStreamAsync(Context, host.ConnectionSettings, Authorisation, host.DefineSettings(action), "1001", CancellationToken.None).Result;

            Assert.Equal(StatusCodes.OK, result.Status);
            Assert.Equal("1001v2.docx", result.FileName);
            using (var reader = new StreamReader(result.ContentStream))
            {
                Assert.Equal("Sample content of Merger Agreement (version 2)", reader.ReadToEnd());
            }

            // The download refuses the dialog-id form, which the client's TryParseDocumentId
            // accepts, and reports ERROR.
            var not_a_number = action.GetContentStreamAsync(Context, host.ConnectionSettings, Authorisation, host.DefineSettings(action), "!document:1001,1:", CancellationToken.None).Result;
            Assert.Equal(StatusCodes.ERROR, not_a_number.Status);
        }

        [Fact]
        public void Upload_files_a_new_document_with_its_profile()
        {
            var host = Service();
            var action = host.CreateAction<IUpload>("UploadDocument");
            var references = new DocumentReferenceCollection();
            // "Invoice Number" is not a profile field, and the check below finds it among the
            // document's additional properties.
            var fields = Fields("Description", "Scanned invoice", "Class", "DOC", "Folder", "102", "Custom1", "1001", "Invoice Number", "INV-7");

            var result = action.UploadDocumentAsync(Context, host.ConnectionSettings, Authorisation, host.DefineSettings(action), fields,
                NewFile("invoice.pdf", "invoice"), null, references, CancellationToken.None).Result;

            Assert.Equal(StatusCodes.Successful, result.Status);
            Assert.Equal(DocumentReferenceTypes.DocumentsId, references[0].Type);
            // A new document starts at version 1, so that version is the one read back by its
            // number.
            var document = Server().GetDocument(int.Parse(references[0].Value), 1);
            Assert.Equal("Scanned invoice", document.Description);
            // CustomAttributeNumberToId maps custom attribute 1 to its profile attribute id, where
            // the Custom1 field value was stored.
            Assert.Equal("1001", document.GetAttributeValueByID(WorkSiteClient.CustomAttributeNumberToId(1)));
            Assert.Equal("INV-7", document.AdditionalProperties.ItemByName("Invoice Number").Value);
            Assert.Equal(102, document.Folders.ItemByIndex(0).FolderID);
        }
    }
}
