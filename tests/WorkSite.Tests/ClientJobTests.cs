/*
 * Runs each client action the way a host would: ClientHost.CreateAction builds it by id,
 * DefineSettings gives its settings, Configure fills them from id/value pairs, and a DialogDriver
 * with one handler per window title plays the user in each dialog the action opens. PickInTree,
 * Pick and SearchAndPick build those handlers, and Browse wraps the shared path for browse fields.
 * After an action runs, a test checks the values and references the action filled in, or reads
 * saved documents back through Server(), a session of its own. All state sits in the per-test
 * store directory and Context that HostTest creates, so nothing one test saves is seen by another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IManage;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WorkSite.Library;
using PriraTor.Host;
using Xunit;
using static PriraTor.Connectors.WorkSite.Tests.DialogDriver;

namespace PriraTor.Connectors.WorkSite.Tests
{
    /// <summary>
    /// The client jobs, each run through its action as the host registers it, with the
    /// dialogs driven as a user would.
    /// </summary>
    public class ClientJobTests : HostTest
    {
        /// <summary>
        /// Reads the array as id, value, id, value; an odd count throws IndexOutOfRangeException at
        /// i + 1 because the last id has no value. Pairs are applied in order, so a later pair for
        /// the same id wins. It returns the Settings object it was given so the call can be nested,
        /// as Browse does.
        /// </summary>
        internal static Settings Configure(Settings settings, params string[] id_value_pairs)
        {
            for (int i = 0; i < id_value_pairs.Length; i += 2)
            {
                settings[id_value_pairs[i]].Value = id_value_pairs[i + 1];
            }

            return settings;
        }

        /// <summary>
        /// Handler for tree dialogs: SelectNode picks the node whose tag passes the predicate,
        /// which the tests write as a type check plus a number or id, and then the button named
        /// "ok" closes the dialog.
        /// </summary>
        private static Action<Form> PickInTree(Func<object, bool> predicate) => form =>
        {
            SelectNode(form, predicate);
            Click(form, "ok");
        };

        /// <summary>
        /// Handler for list dialogs, whose confirm button is named "okButton", not "ok" as in the
        /// tree dialogs.
        /// </summary>
        private static Action<Form> Pick(string value) => form =>
        {
            SelectItem(form, value);
            Click(form, "okButton");
        };

        /// <summary>
        /// Clicks searchButton before picking, so the list is filled before Pick selects from it;
        /// lookups run with AutoSearch set to true are handled with Pick alone.
        /// </summary>
        private static Action<Form> SearchAndPick(string value) => form =>
        {
            Click(form, "searchButton");
            Pick(value)(form);
        };

        /// <summary>
        /// Runs a browse field with the driver playing the user; returns the field's values.
        /// </summary>
        private (ActionResult result, List<string> values) Browse(ClientHost host, string action_id, DialogDriver driver, string existing_value, params string[] settings)
        {
            // values holds existing_value when one is given, so a field that already has a value
            // can be tested. ShowBrowseDialog gets this list and changes it in place, and that
            // list is returned as the field's new content.
            var action = (IKfiBrowse)host.CreateAction(action_id);
            var values = existing_value == null ? new List<string>() : new List<string> { existing_value };
            var field_settings = Configure(host.DefineSettings(action), settings);
            // Browse-only: the host never asks these fields for values while the user types.
            action.GetKfiFieldType(Context, host.ConnectionSettings, field_settings, out var field_type);
            Assert.Equal(KfiFieldTypes.String, field_type);
            using (driver)
            {
                // The tests read the field's outcome from values, not from result; result only
                // reports how the action ended.
                var result = action.ShowBrowseDialog(Context, host.ConnectionSettings, field_settings, values, new List<string>());
                Assert.True(driver.Done);
                return (result, values);
            }
        }

        [Fact]
        public void Connect_reuses_the_session_while_the_settings_match_and_unload_closes_it()
        {
            var host = Client();
            var connector = (Client.Connector)host.Connector;
            // Two connects with unchanged settings must give back the very same SessionInfo
            // object, not a new login.
            Assert.True(connector.CreateConnection(Context, host.ConnectionSettings, out var client));
            var session = client.SessionInfo;
            Assert.True(connector.CreateConnection(Context, host.ConnectionSettings, out client));
            Assert.Same(session, client.SessionInfo);

            // With a blank username and password the connect logs in as the operating system's
            // user; here it fails because that user is not in the store yet, and the failure is
            // reported through Context.UserErrors.
            host.ConnectionSettings["Username"].Value = "";
            host.ConnectionSettings["Password"].Value = "";
            Assert.False(connector.CreateConnection(Context, host.ConnectionSettings, out client));
            Assert.Contains(Context.UserErrors, error => error.Contains("Connect failed"));

            // Once the OS user exists, the same blank settings succeed with that user's name as
            // UserID. Because the settings changed, the first session is closed rather than
            // reused, so session.Connected turns false.
            AddOsUserToServer();
            Assert.True(connector.CreateConnection(Context, host.ConnectionSettings, out client));
            Assert.Equal(Environment.UserName, client.SessionInfo.UserID);
            Assert.False(session.Connected);

            // Unload disconnects the client that the last successful connect returned.
            Assert.Equal(ActionResult.Success, host.Unload());
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void Import_copies_the_picked_document_into_the_target_folder()
        {
            var host = Client();
            var action = (IJobImportDocument)host.CreateAction("ImportDocument");
            var references = new DocumentReferenceCollection();
            // The tree handler picks document number 1002. The action copies its content into the
            // folder it is given, WorkDir here, and returns the file's path through the out
            // parameter.
            var driver = new DialogDriver().On("Browse", PickInTree(tag => tag is IManDocument document && document.Number == 1002));
            using (driver)
            {
                Assert.Equal(ActionResult.Success, action.ImportDocument(Context, host.ConnectionSettings, host.DefineSettings(action),
                    new string[0], new string[0], WorkDir, out var path, references));
                Assert.Equal(Path.Combine(WorkDir, "Letter to Acme.pdf"), path);
                Assert.Equal("Sample content of Letter to Acme", File.ReadAllText(path));
            }

            // The reference that is added names the database, the document number and version 1 of
            // the picked document.
            Assert.Equal("!database:ACTIVE:!document:1002,1:", references.Single().InternalValue);

            // Cancelling the tree dialog gives ActionResult.Cancelled here, while cancelling in
            // the output action further on gives UserCancelled.
            using (var cancel = new DialogDriver().On("Browse", form => Click(form, "cancel")))
            {
                Assert.Equal(ActionResult.Cancelled, action.ImportDocument(Context, host.ConnectionSettings, host.DefineSettings(action),
                    new string[0], new string[0], WorkDir, out var path, references));
                Assert.True(cancel.Done);
            }
        }

        [Fact]
        public void Output_saves_a_new_document_then_a_new_version_then_replaces_it()
        {
            var host = Client();
            var action = (IJobOutputDocument)host.CreateAction("OutputDocument");
            var settings = host.DefineSettings(action);
            var references = new DocumentReferenceCollection();
            // Each call writes scan.txt with new text, so the version contents checked at the end
            // show which call wrote which version. The settings and the reference collection are
            // shared by all four calls.
            ActionResult Output(string text, DialogDriver driver)
            {
                using (driver)
                {
                    var result = action.OutputDocument(Context, host.ConnectionSettings, settings, NewFile("scan.txt", text), references, null);
                    Assert.True(driver.Done);
                    return result;
                }
            }

            // With no previous document reference the action asks through Save As. The class typed
            // there ends up on the new document, which gets number 1005.
            Assert.Equal(ActionResult.Success, Output("first", new DialogDriver().On("Save As", form =>
            {
                Find<TextBox>(form, "description").Text = "Scanned letter";
                Find<ComboBox>(form, "class").Text = "CORR";
                Click(form, "ok");
            })));
            Assert.Equal("1005", references[0].InternalValue);
            Assert.Equal("CORR", Server().GetDocument(1005, 1).Class.Name);

            // Registering 1005 as the previous document makes the outputs after this one open the
            // save options dialog for it instead of Save As.
            Context.PreviousDocumentReferences.Add("DOCID", "Document ID", "1005", "1005", "1005", DocumentReferenceTypes.Default);
            // The label must show the document's latest version: 1 on the second output, before
            // any new version exists, and 2 on the third. choose derives that number from the
            // option, which works only because newVersion is used first and replaceOriginal after
            // it.
            Action<Form> choose(string option) => form =>
            {
                Assert.Equal("Database: ACTIVE  Document: 1005  Version: " + (option == "newVersion" ? 1 : 2), Find<Label>(form, "documentLabel").Text);
                Find<RadioButton>(form, option).Checked = true;
                Click(form, "okButton");
            };
            Assert.Equal(ActionResult.Success, Output("second", new DialogDriver()
                .On("PriraTor - WorkSite Save Options", choose("newVersion"))
                .On("New Version", form => Click(form, "ok"))));
            // Replacing writes over version 2 instead of adding a version. Cancelling the options
            // dialog returns UserCancelled and leaves version 2 as it was, so it still holds
            // "third".
            Assert.Equal(ActionResult.Success, Output("third", new DialogDriver().On("PriraTor - WorkSite Save Options", choose("replaceOriginal"))));
            Assert.Equal(ActionResult.UserCancelled, Output("fourth", new DialogDriver().On("PriraTor - WorkSite Save Options", form => Click(form, "cancelButton"))));

            // Reads both versions back through the admin session: version 2 has the replacing text
            // and version 1 still has the first output.
            var path = Path.Combine(WorkDir, "latest.txt");
            Server().GetDocument(1005, 2).GetCopy(path);
            Assert.Equal("third", File.ReadAllText(path));
            Server().GetDocument(1005, 1).GetCopy(path);
            Assert.Equal("first", File.ReadAllText(path));
        }

        [Fact]
        public void Output_refuses_an_unknown_previous_document()
        {
            var host = Client();
            var action = (IJobOutputDocument)host.CreateAction("OutputDocument");
            // 9999 is a number with no document in the store, so the action returns Error and
            // reports the missing number in Context.UserErrors.
            Context.PreviousDocumentReferences.Add("DOCID", "Document ID", "9999", "9999", "9999", DocumentReferenceTypes.Default);
            Assert.Equal(ActionResult.Error, action.OutputDocument(Context, host.ConnectionSettings, host.DefineSettings(action),
                NewFile("scan.txt", "scan"), new DocumentReferenceCollection(), null));
            Assert.Contains("Could not find document 9999", Context.UserErrors);
        }

        [Fact]
        public void Custom_attribute_field_lists_values_under_the_parent_placeholder()
        {
            // The placeholder is set on the shared Context before the host is created. The value
            // %Client% in ParentCustomAttributeName resolves through it, so the search on custom
            // attribute 2 lists only the one item under parent 1002.
            Context.Placeholders["Client"] = "1002";
            var host = Client();
            var (result, values) = Browse(host, "CustomAttributeSearch",
                new DialogDriver().On("PriraTor - WorkSite Custom Attribute Lookup", form =>
                {
                    Click(form, "searchButton");
                    Assert.Single(Find<ListView>(form, "results").Items);
                    Pick("1002-001")(form);
                }),
                null, "CustomAttributeNumber", "2", "ParentCustomAttributeName", "%Client%");

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(new[] { "1002-001" }, values);
        }

        [Fact]
        public void Document_and_folder_field_appends_or_overwrites_and_browses_its_start_folder()
        {
            var host = Client();
            var pick_folder = PickInTree(tag => tag is IManFolder folder && folder.FolderID == 102);
            // Folders only, rooted at folder 100. Both browses start from the existing value 101,
            // so the dialog for appending or overwriting appears.
            string[] settings = { "BrowseDocuments", "false", "BrowseFolders", "true", "RootFolder", "100" };

            // button0 appends the pick to the existing value with " || " between them, so 101 and
            // a picked 102 give "101 || 102"; button1 in the next browse replaces the value with
            // 102.
            var appended = Browse(host, "DocumentAndFolderBrowse", new DialogDriver().On("Browse", pick_folder)
                .On("customMessageBox", form => Click(form, "button0")), "101", settings);
            Assert.Equal(ActionResult.Success, appended.result);
            Assert.Equal("101 || 102", appended.values.Single());

            var overwritten = Browse(host, "DocumentAndFolderBrowse", new DialogDriver().On("Browse", pick_folder)
                .On("customMessageBox", form => Click(form, "button1")), "101", settings);
            Assert.Equal("102", overwritten.values.Single());

            // The RootFolder setting itself is browsed through Settings.Browse, and a workspace
            // picked there is stored by its id, 200.
            var action = host.CreateAction("DocumentAndFolderBrowse");
            var action_settings = host.DefineSettings(action);
            using (new DialogDriver().On("Browse", PickInTree(tag => tag is IManWorkspace workspace && workspace.WorkspaceID == 200)))
            {
                Assert.True(action_settings.Browse("RootFolder", Context, host.ConnectionSettings));
            }

            Assert.Equal("200", action_settings["RootFolder"].Value);
        }

        [Fact]
        public void Document_class_field_auto_searches_classes_or_subclasses()
        {
            var host = Client();
            // With AutoSearch on, the lookup fills its list when it opens, so the handler only
            // picks. Without a parent it is the class lookup; with ParentDocumentClassName set to
            // CORR it is the subclass lookup, which lists EMAIL and FAX in that order.
            var classes = Browse(host, "DocumentClassSearch", new DialogDriver().On("PriraTor - WorkSite Class Lookup", Pick("PLEAD")),
                null, "AutoSearch", "true");
            Assert.Equal(new[] { "PLEAD" }, classes.values);

            var subclasses = Browse(host, "DocumentClassSearch", new DialogDriver().On("PriraTor - WorkSite SubClass Lookup", form =>
            {
                Assert.Equal(new[] { "EMAIL", "FAX" }, Find<ListView>(form, "results").Items.Cast<ListViewItem>().Select(item => item.Tag));
                Pick("FAX")(form);
            }), null, "AutoSearch", "true", "ParentDocumentClassName", "CORR");
            Assert.Equal(new[] { "FAX" }, subclasses.values);
        }

        [Fact]
        public void Object_property_lookup_fills_the_return_format()
        {
            var host = Client();
            // No dialog handler is registered, and the value still comes back filled, so the
            // lookup needs no user input. Each brace token in ReturnFormat is replaced by a
            // property of the found document; dotted paths such as Author.FullName step through
            // related objects.
            var document = Browse(host, "ObjectPropertyLookup", new DialogDriver(), null, "RootFolder", "100",
                "LookupQuery", "Document/Number/Equals/1001",
                "ReturnFormat", "{Description} by {Author.FullName} in {Folder[0].Workspace.Name} for {CustomProperty[1]}");
            Assert.Equal(ActionResult.Success, document.result);
            Assert.Equal("Merger Agreement by John Smith in Acme Merger for 1001", document.values.Single());

            // RootFolder is not set here, and the query on CustomProperty2 still finds the item.
            // Parent.Description reads the description of the item it sits under.
            var matter = Browse(host, "ObjectPropertyLookup", new DialogDriver(), null,
                "LookupQuery", "CustomProperty2/Name/Equals/1001-002", "ReturnFormat", "{Description} of {Parent.Description}");
            Assert.Equal("Acme Litigation of Acme Corporation", matter.values.Single());

            // RootFolder can also be browsed; picking folder 201 stores its id.
            var action = host.CreateAction("ObjectPropertyLookup");
            var settings = host.DefineSettings(action);
            using (new DialogDriver().On("Browse", PickInTree(tag => tag is IManFolder folder && folder.FolderID == 201)))
            {
                Assert.True(settings.Browse("RootFolder", Context, host.ConnectionSettings));
            }

            Assert.Equal("201", settings["RootFolder"].Value);
        }

        [Fact]
        public void User_field_lists_the_users_of_each_type()
        {
            var host = Client();
            // After searching, the list holds 4 users for All, 3 for Internal and 1 for External,
            // so Internal and External together make up All. The picked user must be in the listed
            // type, which is why External picks a different name.
            foreach (var (type, expected) in new[] { ("All", 4), ("Internal", 3), ("External", 1) })
            {
                var users = Browse(host, "UserSearch", new DialogDriver().On("PriraTor - WorkSite User Lookup", form =>
                {
                    Click(form, "searchButton");
                    Assert.Equal(expected, Find<ListView>(form, "results").Items.Count);
                    Pick(type == "External" ? "aclark" : "mjones")(form);
                }), null, "UserTypes", type);
                Assert.Equal(ActionResult.Success, users.result);
            }
        }

        [Fact]
        public void Upload_browses_its_fields_and_files_the_document()
        {
            var host = Client();
            var action = (IUploadDocument)host.CreateAction("UploadDocument");
            var settings = host.DefineSettings(action);
            var definition = new FieldSetDefinition();
            // The built-in upload fields go up to at least Custom30.
            Assert.Equal(ActionResult.Success, action.GetBuiltinUploadFields(Context, host.ConnectionSettings, settings, definition));
            Assert.Contains(definition.Fields, field => field.Name == "Custom30");

            // Every browse below gets this same field set, with Class set to CORR.
            var fields = Fields("Class", "CORR");
            string BrowseField(string field_name, DialogDriver driver)
            {
                // value starts empty and is passed by ref; the browse writes the chosen value back
                // into it.
                var value = "";
                using (driver)
                {
                    Assert.Equal(ActionResult.Success, action.BrowseStaticFieldValue(Context, host.ConnectionSettings, settings, fields, field_name, ref value));
                }

                return value;
            }

            Assert.Equal("DOC", BrowseField("Class", new DialogDriver().On("WorkSite Classes", SearchAndPick("DOC"))));
            Assert.Equal("EMAIL", BrowseField("SubClass", new DialogDriver().On("WorkSite Sub Classes", SearchAndPick("EMAIL"))));
            Assert.Equal("mjones", BrowseField("Operator", new DialogDriver().On("WorkSite Operators", SearchAndPick("mjones"))));
            Assert.Equal("1002-001", BrowseField("Populate Client Using Matter", new DialogDriver().On("WorkSite Matters", SearchAndPick("1002-001"))));
            Assert.Equal("301", BrowseField("Folder", new DialogDriver().On("Browse", PickInTree(tag => tag is IManFolder folder && folder.FolderID == 301))));
            // All four document fields store the picked document as the same database, document
            // and version reference that the import test records.
            foreach (var document_field in new[] { "Parent Document New Version", "Parent Document Replace Version", "Copy Profile From Document", "Copy Security From Document" })
            {
                Assert.Equal("!database:ACTIVE:!document:1004,1:", BrowseField(document_field, new DialogDriver().On("Browse", PickInTree(tag => tag is IManDocument document && document.Number == 1004))));
            }

            var references = new DocumentReferenceCollection();
            // Fields are given by their display names. custom7 sets custom attribute 7 directly,
            // and the matter field also fills custom attribute 1 with the matter's client, 1002
            // for matter 1002-001. "private" becomes imPrivate, and the user:right entry becomes
            // one user ACL with read access.
            var upload_fields = Fields("Description", "Lease notice", "Class", "CORR", "SubClass", "EMAIL", "Folder", "301", "custom7", "urgent",
                "Populate Client Using Matter", "1002-001", "Security Default Visibility", "private", "Security User ACL", "mjones:read");
            Assert.Equal(ActionResult.Success, action.UploadDocument(Context, host.ConnectionSettings, settings, upload_fields, NewFile("notice.pdf", "notice"), null, references, null));

            // The reference's Value is the new document's number, and its type is
            // OutputFromMatter.
            var uploaded = Server().GetDocument(int.Parse(references.Single().Value), 1);
            Assert.Equal(DocumentReferenceTypes.OutputFromMatter, references[0].Type);
            Assert.Equal("urgent", uploaded.GetAttributeValueByID(WorkSiteClient.CustomAttributeNumberToId(7)));
            Assert.Equal("1002", uploaded.GetAttributeValueByID(WorkSiteClient.CustomAttributeNumberToId(1)));
            Assert.Equal("EMAIL", uploaded.SubClass.Name);
            Assert.Equal(imSecurityType.imPrivate, uploaded.Security.DefaultVisibility);
            Assert.Equal(imAccessRight.imRightRead, uploaded.Security.UserACLs.Single().Right);
            Assert.Equal(301, uploaded.Folders.ItemByIndex(0).FolderID);
        }
    }
}
