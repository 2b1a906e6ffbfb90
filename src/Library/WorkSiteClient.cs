using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IManage;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.WorkSite.Library
{
    /// <summary>
    /// One WorkSite session and every operation the actions run on it. In batch mode (the
    /// service's pooled sessions) no dialog is ever opened.
    /// </summary>
    internal partial class WorkSiteClient : IDisposable
    {
        private readonly bool _batchMode;
        private ManDMS _dms;
        private IManSession _session;

        public WorkSiteClient(IContextBase context, bool batch_mode = false)
        {
            Logger = context;
            _batchMode = batch_mode;
        }

        /// <summary>
        /// Where log output goes; the pool points it at each new caller.
        /// </summary>
        public IContextBase Logger { get; set; }

        /// <summary>
        /// The settings of the open session, or null when none is open.
        /// </summary>
        public ConnectParameters ConnectionParams { get; private set; }

        public IManSession SessionInfo => _session;

        public bool IsConnected => _session != null && _session.Connected;

        /// <summary>
        /// Closes any open session, then logs in with the user name and password, or as the current
        /// Windows user when both are blank. The named database must exist on the server.
        /// </summary>
        public bool Connect(ConnectParameters parameters, out string message)
        {
            message = null;
            Logout();

            try
            {
                if (string.IsNullOrWhiteSpace(parameters.Server))
                {
                    message = "No WorkSite server is set";
                    return false;
                }

                if (_dms == null)
                {
                    _dms = new ManDMS();
                }

                var session = _dms.Sessions.Add(parameters.Server);
                if (parameters.UseTrustedLogin())
                {
                    session.TrustedLogin();
                }
                else
                {
                    session.Login(parameters.Username, parameters.Password);
                }

                if (session.Databases.ItemByName(parameters.Database) == null)
                {
                    session.Logout();
                    message = $"Database '{parameters.Database}' was not found on server '{parameters.Server}'";
                    return false;
                }

                _session = session;
                ConnectionParams = parameters;
                Logger.LogDebugMessage(LogLevel.Debug, $"Logged in to WorkSite as '{session.UserID}': {parameters}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogLevel.Error, ex, false);
                message = ex.Message;
                return false;
            }
        }

        public void Dispose()
        {
            Logout();
        }

        private void Logout()
        {
            if (_session != null && _session.Connected)
            {
                _session.Logout();
            }

            _session = null;
            ConnectionParams = null;
        }

        public bool GetDatabaseByName(string name, out IManDatabase database, out string message)
        {
            database = null;
            message = null;
            if (!IsConnected)
            {
                message = "Not connected to WorkSite";
                return false;
            }

            database = _session.Databases.ItemByName(name);
            if (database == null)
            {
                message = $"Database '{name}' was not found";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The latest version of the document, or null when there is no such document.
        /// </summary>
        public IManDocument GetDocumentByNumber(IManDatabase database, int number)
        {
            return database.GetDocument(number, 1)?.LatestVersion;
        }

        /// <summary>
        /// Finds a document in the connection's database by its number (latest version) or its
        /// document id (that version); null when it cannot be found.
        /// </summary>
        public DocumentInfo GetDocumentInfo(string document_reference)
        {
            if (!GetDatabaseByName(ConnectionParams?.Database, out var database, out var message))
            {
                Logger.LogDebugMessage(LogLevel.Warning, message);
                return null;
            }

            return DocumentInfo.Parse(FindDocument(database, document_reference, out message));
        }

        /// <summary>
        /// Resolves a document number or document id to a document; null with a message otherwise.
        /// </summary>
        private IManDocument FindDocument(IManDatabase database, string document_reference, out string message)
        {
            message = null;
            if (!TryParseDocumentId(Logger, document_reference, out int number, out int version))
            {
                message = $"'{document_reference}' is not a document number or document id";
                return null;
            }

            var document = version > 0 ? database.GetDocument(number, version) : GetDocumentByNumber(database, number);
            if (document == null)
            {
                message = $"Document '{document_reference}' was not found";
            }

            return document;
        }

        #region Searches

        /// <summary>
        /// Documents whose profile matches every filter ('*' is a wildcard). With all_versions
        /// false only the latest version of each document is returned; a root folder keeps only
        /// documents filed in it or below it.
        /// </summary>
        public bool SearchDocuments(IManDatabase database, IEnumerable<ProfileSearchFilter> filters, string root_folder, bool all_versions, int max_results, out IEnumerable<IManDocument> documents, out string message)
        {
            documents = null;
            if (!TryGetCriteria(filters, true, out var criteria, out message) || !TryGetRootFolder(database, root_folder, out var root, out message))
            {
                return false;
            }

            var found = database.SearchDocuments(criteria, all_versions);
            if (root != null)
            {
                found = found.Where(document => document.Folders.Any(folder => IsWithin(folder, root, true)));
            }

            documents = Limit(found, max_results);
            return true;
        }

        /// <summary>
        /// Ordinary folders (not workspaces) matching every filter; a root folder keeps only the
        /// folders below it.
        /// </summary>
        public bool SearchFolders(IManDatabase database, IEnumerable<ProfileSearchFilter> filters, string root_folder, int max_results, out IEnumerable<IManFolder> folders, out string message)
        {
            folders = null;
            if (!TryGetCriteria(filters, false, out var criteria, out message) || !TryGetRootFolder(database, root_folder, out var root, out message))
            {
                return false;
            }

            var found = database.SearchFolders(criteria);
            if (root != null)
            {
                found = found.Where(folder => IsWithin(folder, root, false));
            }

            folders = Limit(found, max_results);
            return true;
        }

        public bool SearchWorkspaces(IManDatabase database, IEnumerable<ProfileSearchFilter> filters, int max_results, out IEnumerable<IManWorkspace> workspaces, out string message)
        {
            workspaces = null;
            if (!TryGetCriteria(filters, false, out var criteria, out message))
            {
                return false;
            }

            workspaces = Limit(database.SearchWorkspaces(criteria), max_results);
            return true;
        }

        /// <summary>
        /// Users whose name or full name contains the text (or matches it, when it has a '*');
        /// blank finds all users of the given type.
        /// </summary>
        public bool SearchUsers(IManDatabase database, string name, UserTypes user_types, int max_results, out IEnumerable<IManUser> users, out string message)
        {
            message = null;
            var pattern = string.IsNullOrEmpty(name) || name.Contains("*") ? name : $"*{name}*";
            var found = database.SearchUsers(pattern)
                .Where(user => user_types == UserTypes.All || user.IsExternal == (user_types == UserTypes.External));
            users = Limit(found, max_results);
            return true;
        }

        /// <summary>
        /// Values of custom attribute attribute_number whose name or description equals the value
        /// (exact) or contains it; a blank exact value finds all. A parent name keeps only the
        /// values under that parent value.
        /// </summary>
        public bool SearchCustomAttributes(IManDatabase database, string parent_name, int attribute_number, string value, bool exact_match, int max_results, out IEnumerable<IManCustomAttribute> attributes, out string message)
        {
            attributes = null;
            message = null;
            if (attribute_number < 1 || attribute_number > MAX_CUSTOM_ATTRIBUTES)
            {
                message = $"Custom attribute number {attribute_number} is not between 1 and {MAX_CUSTOM_ATTRIBUTES}";
                return false;
            }

            var pattern = exact_match ? value : $"*{value}*";
            attributes = Limit(database.SearchCustomAttributes(CustomAttributeNumberToId(attribute_number), pattern, parent_name), max_results);
            return true;
        }

        /// <summary>
        /// Document classes, or the subclasses of the parent class, whose name equals the value
        /// (exact) or begins with it; a blank value finds all.
        /// </summary>
        public bool SearchDocumentClasses(IManDatabase database, string parent_class_name, string value, bool exact_match, int max_results, out IEnumerable<IManDocumentClass> classes, out string message)
        {
            message = null;
            var pattern = exact_match ? value : $"{value}*";
            classes = Limit(database.SearchDocumentClasses(pattern, parent_class_name), max_results);
            return true;
        }

        /// <summary>
        /// Turns filters into search criteria. The parent name has no meaning for a profile search
        /// and the document number none for folders, so either is refused with a message.
        /// </summary>
        private static bool TryGetCriteria(IEnumerable<ProfileSearchFilter> filters, bool documents, out List<KeyValuePair<imProfileAttributeID, string>> criteria, out string message)
        {
            criteria = new List<KeyValuePair<imProfileAttributeID, string>>();
            message = null;
            foreach (var filter in filters)
            {
                imProfileAttributeID attribute;
                switch (filter.Field)
                {
                    case ProfileSearchFields.Name:
                        attribute = imProfileAttributeID.imProfileName;
                        break;
                    case ProfileSearchFields.Description:
                        attribute = imProfileAttributeID.imProfileDescription;
                        break;
                    case ProfileSearchFields.DocumentNumber when documents:
                    case ProfileSearchFields.ObjectId:
                        // Documents are found by number, folders and workspaces by folder ID.
                        attribute = imProfileAttributeID.imProfileDocNum;
                        break;
                    case ProfileSearchFields.CustomProperty1:
                        attribute = imProfileAttributeID.imPAttrCustom1;
                        break;
                    case ProfileSearchFields.CustomProperty2:
                        attribute = imProfileAttributeID.imPAttrCustom2;
                        break;
                    default:
                        message = $"Search field '{filter.Field}' is not supported for {(documents ? "documents" : "folders")}";
                        return false;
                }

                criteria.Add(new KeyValuePair<imProfileAttributeID, string>(attribute, filter.Value));
            }

            return true;
        }

        /// <summary>
        /// A blank root folder means no limit; otherwise it must be the ID of an existing folder or
        /// workspace.
        /// </summary>
        private static bool TryGetRootFolder(IManDatabase database, string root_folder, out IManFolder root, out string message)
        {
            root = null;
            message = null;
            if (string.IsNullOrWhiteSpace(root_folder))
            {
                return true;
            }

            if (int.TryParse(root_folder.Trim(), out int folder_id))
            {
                root = database.GetFolder(folder_id);
            }

            if (root == null)
            {
                message = $"Folder '{root_folder}' was not found";
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the folder lies below root, or is root itself when include_root is set.
        /// </summary>
        private static bool IsWithin(IManFolder folder, IManFolder root, bool include_root)
        {
            for (var current = include_root ? folder : folder.Parent; current != null; current = current.Parent)
            {
                if (current.FolderID == root.FolderID)
                {
                    return true;
                }
            }

            return false;
        }

        private static IEnumerable<T> Limit<T>(IEnumerable<T> items, int max_results)
        {
            return (max_results > 0 ? items.Take(max_results) : items).ToList();
        }

        #endregion

        #region Dialogs

        /// <summary>
        /// Lets the user pick a document, folder or workspace (as the types allow) starting at the
        /// root folder. A folder or workspace comes back as its folder ID, a document as its
        /// document id.
        /// </summary>
        public ActionResults BrowseFolders(BrowseObjectType[] types, string root_folder, out string value, out string error)
        {
            value = null;
            if (!TryGetDialogDatabase(out var database, out error) || !TryGetRootFolder(database, root_folder, out var root, out error))
            {
                return ActionResults.Error;
            }

            using (var dialog = new ManBrowseDialog(database))
            {
                dialog.ShowDocuments = types.Contains(BrowseObjectType.File);
                dialog.ShowFolders = types.Contains(BrowseObjectType.Folder);
                dialog.ShowWorkspaces = types.Contains(BrowseObjectType.Workspace);
                dialog.StartFolder = root;
                if (dialog.Show(0) != DialogResult.OK)
                {
                    return ActionResults.Cancelled;
                }

                value = dialog.SelectedObject is IManDocument document ? document.ObjectID : ((IManFolder)dialog.SelectedObject).FolderID.ToString();
                return ActionResults.Success;
            }
        }

        /// <summary>
        /// Lets the user pick a document and writes a copy of it, under its name and extension,
        /// into the target folder (the temp folder when blank).
        /// </summary>
        public ActionResults OpenFileUsingDialog(int hwnd, string target_folder, out string document_path, out string document_id, out string message)
        {
            document_path = null;
            document_id = null;
            if (!TryGetDialogDatabase(out var database, out message))
            {
                return ActionResults.Error;
            }

            try
            {
                using (var dialog = new ManBrowseDialog(database))
                {
                    dialog.ShowDocuments = true;
                    dialog.ShowFolders = false;
                    dialog.ShowWorkspaces = false;
                    if (dialog.Show(hwnd) != DialogResult.OK)
                    {
                        return ActionResults.Cancelled;
                    }

                    var document = (IManDocument)dialog.SelectedObject;
                    var folder = string.IsNullOrWhiteSpace(target_folder) ? Path.GetTempPath() : target_folder;
                    var file_name = string.Concat(document.Name.Split(Path.GetInvalidFileNameChars()));
                    Directory.CreateDirectory(folder);
                    document_path = Path.Combine(folder, string.IsNullOrEmpty(document.Extension) ? file_name : file_name + "." + document.Extension);
                    document.GetCopy(document_path);
                    document_id = document.ObjectID;
                    return ActionResults.Success;
                }
            }
            catch (Exception ex)
            {
                return Failed(ex, "Open document failed", out message);
            }
        }

        /// <summary>
        /// Saves the file as a new document with the description, class and folder entered in the
        /// profile dialog.
        /// </summary>
        public ActionResults SaveFileUsingDialog(int hwnd, string path, out int document_number, out string message)
        {
            document_number = 0;
            if (!TryGetDialogDatabase(out var database, out message))
            {
                return ActionResults.Error;
            }

            try
            {
                using (var dialog = new ManProfileDialog(database))
                {
                    dialog.Description = Path.GetFileNameWithoutExtension(path);
                    if (dialog.Show(hwnd) != DialogResult.OK)
                    {
                        return ActionResults.Cancelled;
                    }

                    var document = database.CreateDocument();
                    document.SetAttributeValueByID(imProfileAttributeID.imProfileAuthor, _session.UserID);
                    document.SetAttributeValueByID(imProfileAttributeID.imProfileOperator, _session.UserID);
                    SaveProfileDialogValues(dialog, document);
                    document.CheckIn(path);
                    dialog.TargetFolder?.AddDocument(document);
                    document_number = document.Number;
                    return ActionResults.Success;
                }
            }
            catch (Exception ex)
            {
                return Failed(ex, "Save document failed", out message);
            }
        }

        /// <summary>
        /// Saves the file as a new version of the previous document (a document number or id),
        /// with the values entered in the profile dialog.
        /// </summary>
        public ActionResults NewVersionUsingDialog(int hwnd, string path, string previous, out int document_number, out string message)
        {
            document_number = 0;
            if (!TryGetDialogDatabase(out var database, out message))
            {
                return ActionResults.Error;
            }

            try
            {
                var previous_document = FindDocument(database, previous, out message);
                if (previous_document == null)
                {
                    return ActionResults.Error;
                }

                using (var dialog = new ManProfileDialog(database))
                {
                    dialog.PreviousDocument = previous_document;
                    if (dialog.Show(hwnd) != DialogResult.OK)
                    {
                        return ActionResults.Cancelled;
                    }

                    var version = previous_document.LatestVersion.AddNewVersion(path);
                    SaveProfileDialogValues(dialog, version);
                    version.Update();
                    dialog.TargetFolder?.AddDocument(version);
                    document_number = version.Number;
                    return ActionResults.Success;
                }
            }
            catch (Exception ex)
            {
                return Failed(ex, "New version failed", out message);
            }
        }

        /// <summary>
        /// Replaces the content of the previous document (the latest version for a number, the
        /// given version for a document id) with the file; no dialog is shown.
        /// </summary>
        public bool ReplaceDocument(string path, string previous, out int document_number, out string message)
        {
            document_number = 0;
            try
            {
                if (!GetDatabaseByName(ConnectionParams?.Database, out var database, out message))
                {
                    return false;
                }

                var document = FindDocument(database, previous, out message);
                if (document == null)
                {
                    return false;
                }

                document.CheckIn(path);
                document_number = document.Number;
                return true;
            }
            catch (Exception ex)
            {
                return Failed(ex, "Replace document failed", out message) == ActionResults.Success;
            }
        }

        private static void SaveProfileDialogValues(ManProfileDialog dialog, IManDocument document)
        {
            document.SetAttributeValueByID(imProfileAttributeID.imProfileDescription, dialog.Description);
            if (!string.IsNullOrWhiteSpace(dialog.ClassName))
            {
                document.SetAttributeValueByID(imProfileAttributeID.imProfileClass, dialog.ClassName);
            }
        }

        /// <summary>
        /// Dialogs need a user at the screen, so batch mode refuses them.
        /// </summary>
        private bool TryGetDialogDatabase(out IManDatabase database, out string message)
        {
            database = null;
            if (_batchMode)
            {
                message = "WorkSite dialogs are not available in batch mode";
                return false;
            }

            return GetDatabaseByName(ConnectionParams?.Database, out database, out message);
        }

        private ActionResults Failed(Exception ex, string what, out string message)
        {
            Logger.LogException(LogLevel.Error, ex, false);
            message = what + ": " + ex.Message;
            return ActionResults.Error;
        }

        #endregion

        #region Static helpers

        private const int MAX_CUSTOM_ATTRIBUTES = 30;

        /// <summary>
        /// Accepts a plain document number (version 0, meaning the latest) or a document id as the
        /// browse and open dialogs give it, which also carries the version.
        /// </summary>
        public static bool TryParseDocumentId(IContextBase context, string value, out int document_number, out int document_version)
        {
            document_version = 0;
            var text = (value ?? "").Trim();
            if (int.TryParse(text, out document_number) && document_number > 0)
            {
                return true;
            }

            var match = Regex.Match(text, @"!document:(\d+),(\d+):");
            if (match.Success)
            {
                document_number = int.Parse(match.Groups[1].Value);
                document_version = int.Parse(match.Groups[2].Value);
                return true;
            }

            document_number = 0;
            context.LogDebugMessage(LogLevel.Warning, $"'{value}' is not a document number or document id");
            return false;
        }

        public static imProfileAttributeID CustomAttributeNumberToId(int number)
        {
            CheckCustomAttributeNumber(number);
            return imProfileAttributeID.imPAttrCustom1 + (number - 1);
        }

        public static imProfileAttributeID CustomAttributeDescriptionNumberToId(int number)
        {
            CheckCustomAttributeNumber(number);
            return imProfileAttributeID.imPAttrCustom1Description + (number - 1);
        }

        private static void CheckCustomAttributeNumber(int number)
        {
            if (number < 1 || number > MAX_CUSTOM_ATTRIBUTES)
            {
                throw new ArgumentOutOfRangeException(nameof(number), number, $"Custom attribute numbers run from 1 to {MAX_CUSTOM_ATTRIBUTES}");
            }
        }

        /// <summary>
        /// A folder keeps its profile values as additional properties named "iMan___" and the
        /// attribute ID; empty when it has none.
        /// </summary>
        public static string GetFolderProfileAttributeValue(IContextBase context, IManFolder folder, imProfileAttributeID attribute_id)
        {
            var value = folder.AdditionalProperties.ItemByName($"iMan___{(int)attribute_id}")?.Value;
            if (value == null)
            {
                context.LogDebugMessage(LogLevel.Debug, $"Folder {folder.FolderID} has no value for {attribute_id}");
            }

            return value ?? "";
        }

        #endregion
    }
}
