/*
 * Tests the connector's rules against the test host. It covers how the connection pool handles
 * expired, server-closed and surplus idle sessions and failed logins, and the limits on document
 * and folder searches. It also checks how document ids parse, which errors the object-property
 * lookup query reports, and how an upload chooses its parent, class, version and security. The
 * helpers Parameters, Connected, Filter and Upload build the inputs for each case. Upload reads
 * the new document back from Server() by number so tests can inspect its profile. Assertions
 * search Context.UserErrors and Context.Log, which HostTest supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IManage;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WorkSite.Library;
using Xunit;

namespace PriraTor.Connectors.WorkSite.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the pool, the searches, the lookup query and the upload's
    /// parent selection.
    /// </summary>
    public class RulesTests : HostTest
    {
        /// <summary>
        /// Builds connect settings for the test server and database; the defaults log in correctly,
        /// and tests override them to log in as another user or with a wrong password.
        /// </summary>
        private static ConnectParameters Parameters(string user = "jsmith", string password = "secret1")
            => new ConnectParameters { Server = SERVER, Username = user, Password = password, Database = DATABASE };

        [Fact]
        public void Pool_drops_expired_closed_and_surplus_idle_sessions()
        {
            // A pool of one slot, so every Acquire after a Dispose must either reuse or replace
            // the single idle session; nothing can be opened alongside it.
            using (var pool = new ConnectionPool(1))
            {
                // The cast to PooledConnection is needed so that reflection can reach the private
                // expiry field set below.
                var first = (PooledConnection)pool.Acquire(Context, Parameters());
                var session = first.Instance;
                // Dispose hands the session back to the pool as idle instead of closing it, which
                // is why the expiry can still be changed on it afterwards.
                first.Dispose();

                // Expired while idle: the next caller gets a new session and the old one is closed.
                typeof(PooledConnection).GetField("_expiresAt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(first, DateTime.Now.AddMinutes(-1));
                var second = pool.Acquire(Context, Parameters());
                Assert.NotSame(session, second.Instance);
                // The expired session must also have been disconnected, not merely skipped, or it
                // would stay open outside the pool.
                Assert.False(session.IsConnected);

                // Closed by the server while idle: dropped the same way.
                var closed = second.Instance;
                second.Dispose();
                // Logging out the idle session makes it look closed by the server; the next
                // Acquire must notice it is no longer connected and open a new one.
                closed.SessionInfo.Logout();
                var third = pool.Acquire(Context, Parameters());
                Assert.NotSame(closed, third.Instance);

                // Other settings with the only slot idle: the idle session makes room.
                var other_user = third.Instance;
                third.Dispose();
                // A different user and password cannot reuse the idle session, and the single slot
                // is taken, so the pool must close that idle session to make room instead of
                // failing or waiting.
                var fourth = pool.Acquire(Context, Parameters("mjones", "secret2"));
                Assert.Equal("mjones", fourth.Instance.SessionInfo.UserID);
                Assert.False(other_user.IsConnected);
                fourth.Dispose();
            }
        }

        [Fact]
        public void Pool_gives_back_the_slot_of_a_failed_login()
        {
            using (var pool = new ConnectionPool(1))
            {
                // A wrong password throws; the next Acquire on this one-slot pool succeeds only if
                // the failed login released its slot.
                Assert.Throws<Exception>(() => pool.Acquire(Context, Parameters(password: "wrong")));
                var connection = pool.Acquire(Context, Parameters());
                Assert.True(connection.Instance.IsConnected);
                connection.Dispose();
            }
        }

        /// <summary>
        /// Connects a client with the default login and resolves the test database; both steps are
        /// asserted so a broken setup fails here instead of as a null database in the search calls.
        /// </summary>
        private WorkSiteClient Connected(out IManDatabase database)
        {
            var client = new WorkSiteClient(Context, true);
            Assert.True(client.Connect(Parameters(), out _));
            Assert.True(client.GetDatabaseByName(DATABASE, out database, out _));
            return client;
        }

        /// <summary>
        /// Wraps one field and value as a single-condition filter list, the shape the search
        /// methods take.
        /// </summary>
        private static List<ProfileSearchFilter> Filter(ProfileSearchFields field, string value)
            => new List<ProfileSearchFilter> { new ProfileSearchFilter(field, value) };

        [Fact]
        public void Document_search_limits_to_the_root_folder_and_latest_versions()
        {
            var client = Connected(out var database);
            // Folder 200 limits the results to the documents filed in that folder; in the test
            // data only document 1003 is there, even though the description filter matches
            // everything.
            Assert.True(client.SearchDocuments(database, Filter(ProfileSearchFields.Description, "*"), "200", false, 10, out var in_litigation, out _));
            Assert.Equal(new[] { 1003 }, in_litigation.Select(document => document.Number));

            // Document 1001 has versions 1 and 2; with the all-versions flag false only the
            // latest, 2, comes back, while true on the next call returns both in order.
            Assert.True(client.SearchDocuments(database, Filter(ProfileSearchFields.DocumentNumber, "1001"), null, false, 10, out var latest, out _));
            Assert.Equal(new[] { 2 }, latest.Select(document => document.Version));
            Assert.True(client.SearchDocuments(database, Filter(ProfileSearchFields.DocumentNumber, "1001"), null, true, 10, out var all_versions, out _));
            Assert.Equal(new[] { 1, 2 }, all_versions.Select(document => document.Version));

            // The limit of 2 caps the result count even though more documents have names
            // containing "a".
            Assert.True(client.SearchDocuments(database, Filter(ProfileSearchFields.Name, "*a*"), null, false, 2, out var limited, out _));
            Assert.Equal(2, limited.Count());

            // An unknown folder makes the search return false, with the reason in the error out
            // parameter and no exception.
            Assert.False(client.SearchDocuments(database, Filter(ProfileSearchFields.Name, "*"), "999", false, 10, out _, out var no_folder));
            Assert.Equal("Folder '999' was not found", no_folder);
            // Folder searches refuse the ParentName field, and the message names that field.
            Assert.False(client.SearchFolders(database, Filter(ProfileSearchFields.ParentName, "x"), null, 10, out _, out var unsupported));
            Assert.Contains("ParentName", unsupported);
        }

        [Fact]
        public void Folder_search_within_a_workspace_excludes_the_workspace_itself()
        {
            var client = Connected(out var database);
            // Inside workspace 100 the "*" name filter also matches the workspace, but only its
            // folders 101 and 102 are returned.
            Assert.True(client.SearchFolders(database, Filter(ProfileSearchFields.Name, "*"), "100", 10, out var folders, out _));
            Assert.Equal(new[] { 101, 102 }, folders.Select(folder => folder.FolderID));
        }

        [Fact]
        public void Document_ids_parse_from_numbers_and_dialog_ids_only()
        {
            // Surrounding spaces are trimmed, and a plain number yields version 0.
            Assert.True(WorkSiteClient.TryParseDocumentId(Context, " 1001 ", out var number, out var version));
            Assert.Equal((1001, 0), (number, version));
            // The dialog-id form yields both the document number and the version.
            Assert.True(WorkSiteClient.TryParseDocumentId(Context, "!database:ACTIVE:!document:1004,3:", out number, out version));
            Assert.Equal((1004, 3), (number, version));
            // Any other text returns false and writes a log line instead of a user error.
            Assert.False(WorkSiteClient.TryParseDocumentId(Context, "DOC-12", out number, out _));
            Assert.Contains(Context.Log, line => line.Contains("'DOC-12' is not a document number"));
        }

        /// <summary>
        /// Each case pairs a lookup query with the exact user error expected. After the object
        /// type, each condition is Field/Operator/Value and conditions are joined by And. The empty
        /// query therefore reports filter 1 with 0 parts, and the trailing "Description" reports
        /// filter 2 with 1 part.
        /// </summary>
        [Theory]
        [InlineData("", "Profile search filter 1 is not valid, expecting 3 parts but found 0")]
        [InlineData("Document/Name/Equals/A/And/Description", "Profile search filter 2 is not valid, expecting 3 parts but found 1")]
        [InlineData("Document/Colour/Equals/Red", "Profile field 'Colour' is not supported")]
        [InlineData("Document/Name/Like/A", "Profile filter operator 'Like' is not supported")]
        [InlineData("Widget/Name/Equals/A", "Object type 'Widget' is not supported")]
        [InlineData("CustomPropertyX/Name/Equals/A", "Invalid custom property number: X")]
        [InlineData("CustomProperty1/Number/Equals/A", "Search field is not supported: DocumentNumber")]
        [InlineData("User/Description/Equals/A", "User search only supports searching by name and is limited to a single condition")]
        [InlineData("Folder/Number/Equals/1", "Search documents error - Search field 'DocumentNumber' is not supported for folders")]
        public void Lookup_query_errors_reach_the_user(string query, string error)
        {
            var host = Client();
            var action = (IKfiBrowse)host.CreateAction("ObjectPropertyLookup");
            var settings = ClientJobTests.Configure(host.DefineSettings(action), "LookupQuery", query, "ReturnFormat", "{Name}");
            // A bad query surfaces as ActionResult.Error, with the message recorded for the user
            // instead of thrown.
            Assert.Equal(ActionResult.Error, action.ShowBrowseDialog(Context, host.ConnectionSettings, settings, new List<string>(), new List<string>()));
            Assert.Contains(error, Context.UserErrors);
        }

        [Fact]
        public void Lookup_return_format_resolves_placeholders_and_refuses_unknown_properties()
        {
            var host = Client();
            var action = (IKfiBrowse)host.CreateAction("ObjectPropertyLookup");
            // The %Matter% placeholder in the query is filled from Context.Placeholders before the
            // workspace search runs.
            Context.Placeholders["Matter"] = "acme merger";
            var values = new List<string>();
            var settings = ClientJobTests.Configure(host.DefineSettings(action), "LookupQuery", "Workspace/Name/Equals/%Matter%",
                "ReturnFormat", "{ObjectId}: {CustomProperty[2]} {Class} [{AdditionalProperty[iMan___25]}]");
            Assert.Equal(ActionResult.Success, action.ShowBrowseDialog(Context, host.ConnectionSettings, settings, values, new List<string>()));
            // The object id resolves to 100, custom property 2 to 1001-001 and the additional
            // property to 1001; the class resolves to empty, which leaves two spaces before the
            // bracket.
            Assert.Equal("100: 1001-001  [1001]", values.Single());

            // The same settings are reused with only the return format changed, so the failure
            // below comes from the unknown property alone.
            settings["ReturnFormat"].Value = "{Colour}";
            Assert.Equal(ActionResult.Error, action.ShowBrowseDialog(Context, host.ConnectionSettings, settings, values, new List<string>()));
            Assert.Contains("ShowBrowseDialog Ex: Workspace property 'Colour' is not supported", Context.UserErrors);
        }

        /// <summary>
        /// Uploads through the client's action; returns the new document, or null with the user
        /// error in Context.UserErrors.
        /// </summary>
        private IManDocument Upload(bool create_missing_folders, params string[] fields)
        {
            var host = Client();
            var action = (IUploadDocument)host.CreateAction("UploadDocument");
            // The client settings take CreateMissingFolders as the text "true" or "false", not as
            // a bool.
            var settings = ClientJobTests.Configure(host.DefineSettings(action), "CreateMissingFolders", create_missing_folders ? "true" : "false");
            var references = new DocumentReferenceCollection();
            var result = action.UploadDocument(Context, host.ConnectionSettings, settings, Fields(fields), NewFile("upload.txt", "content"), null, references, null);
            // Any result other than success yields null, leaving the reason in Context.UserErrors
            // for the caller to assert.
            if (result != ActionResult.Success)
            {
                return null;
            }

            // The action reports the new document as a single reference whose value is its number
            // in text form.
            var number = int.Parse(references.Single().Value);
            // Searching by document number must match exactly one document, so Single fails the
            // test if the upload left none or several.
            return Server().SearchDocuments(new[] { new KeyValuePair<imProfileAttributeID, string>(imProfileAttributeID.imProfileDocNum, number.ToString()) }, false).Single();
        }

        [Fact]
        public void Upload_creates_a_missing_folder_only_when_allowed()
        {
            // "102 || 2026" names folder 102, which the message calls Documents, and a child 2026
            // under it; Sub Folder adds Invoices below that. Without CreateMissingFolders the
            // absent 2026 stops the upload.
            Assert.Null(Upload(false, "Class", "DOC", "Folder", "102 || 2026", "Sub Folder", "Invoices"));
            Assert.Contains("Folder '2026' does not exist in 'Documents' and Create Missing Folders is not set", Context.UserErrors);

            // With creation allowed, both 2026 and Invoices are made, giving the chain Invoices →
            // 2026 → 102 checked below.
            var document = Upload(true, "Class", "DOC", "Folder", "102 || 2026", "Sub Folder", "Invoices");
            var folder = document.Folders.ItemByIndex(0);
            Assert.Equal("Invoices", folder.Name);
            Assert.Equal("2026", folder.Parent.Name);
            Assert.Equal(102, folder.Parent.Parent.FolderID);
        }

        [Fact]
        public void Upload_refuses_an_unknown_parent()
        {
            // Each unresolvable parent stops the upload with its own message: an unknown parent
            // document, an unmatched workspace name, and a class inherited from a folder when no
            // folder is chosen.
            Assert.Null(Upload(false, "Class", "DOC", "Parent Document New Version", "9999"));
            Assert.Contains("Document '9999' was not found", Context.UserErrors);
            Assert.Null(Upload(false, "Class", "DOC", "Workspace By Name", "No Such Matter"));
            Assert.Contains("No folder was found for WorkspaceByName 'No Such Matter'", Context.UserErrors);
            Assert.Null(Upload(false, "Class", "INHERIT_FROM_FOLDER"));
            Assert.Contains("Class inherits from the folder, but no folder is selected", Context.UserErrors);
        }

        [Fact]
        public void Upload_inherits_from_the_folder_and_fills_the_client_from_the_matter()
        {
            // The workspace found by custom property 1002-001, with its Documents sub folder,
            // resolves to folder 301. That folder supplies the inherited class DOC and Custom2,
            // and the matter setting then overwrites Custom2.
            var inherited = Upload(false, "Class", "INHERIT_FROM_FOLDER", "Custom2", "INHERIT_FROM_FOLDER", "Workspace By Custom Property", "1002-001",
                "Sub Folder", "Documents", "Populate Client Using Matter", "1001-002", "Security Inherited", "true");
            Assert.Equal("DOC", inherited.Class.Name);
            Assert.Equal(301, inherited.Folders.ItemByIndex(0).FolderID);
            // The matter setting runs after the inherited values, so its client and matter win.
            Assert.Equal("1001-002", inherited.GetAttributeValueByID(imProfileAttributeID.imPAttrCustom2));
            // Custom1 becomes 1001, the client of the matter 1001-002, not the client of the
            // workspace the folder came from.
            Assert.Equal("1001", inherited.GetAttributeValueByID(imProfileAttributeID.imPAttrCustom1));
        }

        [Fact]
        public void Upload_adds_versions_and_finds_private_and_public_folders()
        {
            // A new version whose profile fails leaves no version behind, so the good one is still version 2.
            Assert.Null(Upload(false, "Parent Document New Version", "1002", "Class", "NOPE"));
            // The message starts with the class error, so StartsWith is used instead of an exact
            // match.
            Assert.Contains(Context.UserErrors, error => error.StartsWith("Upload failed: Unknown class: NOPE"));
            // Only the description is given, yet the class below is CORR, carried over from the
            // parent document.
            var version = Upload(false, "Parent Document New Version", "1002", "Description", "Letter to Acme, signed");
            Assert.Equal((1002, 2), (version.Number, version.Version));
            Assert.Equal("CORR", version.Class.Name);

            // Replacing version 1 of document 1001 overwrites that version's content in place;
            // copying it out and reading "content" proves it.
            Assert.NotNull(Upload(false, "Parent Document Replace Version", "!database:ACTIVE:!document:1001,1:"));
            var path = NewFile("replaced.txt", "");
            Server().GetDocument(1001, 1).GetCopy(path);
            Assert.Equal("content", System.IO.File.ReadAllText(path));

            // The private search folder My Drafts resolves to 400 and the public folder Templates
            // to 500. Asking for My Drafts as a public folder finds nothing, so the upload is
            // refused.
            Assert.Equal(400, Upload(false, "Class", "DOC", "Private Search Folder", "My Drafts").Folders.ItemByIndex(0).FolderID);
            Assert.Equal(500, Upload(false, "Class", "DOC", "Public Search Folder", "Templates").Folders.ItemByIndex(0).FolderID);
            Assert.Null(Upload(false, "Class", "DOC", "Public Search Folder", "My Drafts"));
        }

        [Fact]
        public void Upload_security_copies_parses_and_leaves_out_external_members()
        {
            // Security is copied from document 1003 and then extended by the user and group lists,
            // with external members excluded.
            var document = Upload(false, "Class", "DOC", "Copy Security From Document", "1003", "Security User ACL", "aclark:read; mjones:ReadWrite",
                "Security Group ACL", "CLIENTS:read", "Security Include External Users/Groups", "false");
            // The default visibility comes over from the copied document as private.
            Assert.Equal(imSecurityType.imPrivate, document.Security.DefaultVisibility);
            // The external user from the user list is absent; the names are sorted so the
            // comparison does not depend on ACL order.
            Assert.Equal(new[] { "jsmith:imRightAll", "mjones:imRightReadWrite" }, document.Security.UserACLs.Select(access => access.Name + ":" + access.Right).OrderBy(text => text));
            // Only the copied group remains; the group from the group list is excluded as
            // external.
            Assert.Equal(new[] { "LEGAL" }, document.Security.GroupACLs.Select(access => access.Name));

            // Each access entry must be written as name:right, so an entry using '=' is refused
            // before upload.
            Assert.Null(Upload(false, "Class", "DOC", "Security User ACL", "mjones=read"));
            Assert.Contains("Access entry 'mjones=read' is not written as name:None|Read|ReadWrite|All", Context.UserErrors);
            // The visibility text must be Public, Private or View.
            Assert.Null(Upload(false, "Class", "DOC", "Security Default Visibility", "secret"));
            Assert.Contains("Default visibility 'secret' is not one of Public, Private or View", Context.UserErrors);
        }
    }
}
