/*
 * Uploads a local file into a WorkSite database in one of three ways: as a new document, as a new
 * version of an existing document, or as replacement content for an existing document.
 * UploadDocument first resolves the database. It then finds either the parent document or the
 * folder to file into: TryGetParentFolder finds the folder, and TryGetSubfolder can descend
 * further from it. Next it applies the profile and then the security to the document, and finally
 * checks the document in or updates it and files it. Each helper reports failure as false with a
 * message for the user rather than throwing. Profile and security both receive the chosen folder,
 * so that values marked to inherit can read it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IManage;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.WorkSite.Library
{
    internal partial class WorkSiteClient
    {
        /// <summary>
        /// Uploads the file as a new document, a new version or replaced content, as the parent
        /// mode says, applying the profile and security of the settings. On success the document's
        /// number comes back; otherwise false with a message for the user.
        /// </summary>
        public bool UploadDocument(string path, UploadDocumentSettings settings, ref int document_number, out string message)
        {
            try
            {
                // A blank Database in the settings falls back to the connection's database, and
                // the name is null when ConnectionParams is null.
                var database_name = string.IsNullOrWhiteSpace(settings.Database) ? ConnectionParams?.Database : settings.Database;
                if (!GetDatabaseByName(database_name, out var database, out message))
                {
                    return false;
                }

                IManDocument document;
                // The folder stays null in both document modes and in mode None, so a Subfolder or
                // any value that inherits from the folder fails later in those modes.
                IManFolder folder = null;
                switch (settings.ParentMode)
                {
                    case ParentSelectionMode.DocumentNewVersion:
                    case ParentSelectionMode.DocumentReplaceVersion:
                        var parent_document = FindDocument(database, settings.ParentValue, out message);
                        if (parent_document == null)
                        {
                            return false;
                        }

                        // NewVersion adds a version to the latest version using the file path.
                        // ReplaceVersion reuses the found document itself, and its content is
                        // replaced by the CheckIn further down.
                        document = settings.ParentMode == ParentSelectionMode.DocumentNewVersion
                            ? parent_document.LatestVersion.AddNewVersion(path)
                            : parent_document;
                        break;
                    // Covers None, FolderByID, the workspace modes and the search-folder modes.
                    // Each of them creates a new document, which is still numbered 0 until it is
                    // checked in.
                    default:
                        if (!TryGetParentFolder(database, settings, out folder, out message))
                        {
                            return false;
                        }

                        document = database.CreateDocument();
                        break;
                }

                if (!string.IsNullOrWhiteSpace(settings.Subfolder))
                {
                    // For example, ParentMode None leaves no folder, so a Subfolder has nothing to
                    // be looked up under.
                    if (folder == null)
                    {
                        message = $"Sub folder '{settings.Subfolder}' needs a parent folder";
                        return false;
                    }

                    // The folder is passed as the parent by value, so writing the result back into
                    // folder through the out parameter does not disturb the lookup.
                    if (!TryGetSubfolder(folder, settings.Subfolder, settings.CreateMissingFolders, out folder, out message))
                    {
                        return false;
                    }
                }

                // The profile goes first, and the security step is skipped if the profile step
                // fails. Both change the document before CheckIn or Update, so both are saved with
                // it.
                if (!TryApplyProfile(database, document, folder, settings, out message) || !TryApplySecurity(database, document, folder, settings, out message))
                {
                    return false;
                }

                // A new document gets its number, and a replaced version its content, on check-in.
                if (document.Number == 0 || settings.ParentMode == ParentSelectionMode.DocumentReplaceVersion)
                {
                    document.CheckIn(path);
                }
                else
                {
                    // A document that already has a number in NewVersion mode only needs its
                    // changed profile and security saved.
                    document.Update();
                }

                // Only the folder modes have a folder here, so in the document modes the document
                // stays filed where it already was.
                folder?.AddDocument(document);
                // The ref value is written only on success, so every failure path leaves the
                // caller's number unchanged.
                document_number = document.Number;
                Logger.LogDebugMessage(LogLevel.Debug, $"Uploaded '{path}' as document {document.Number} version {document.Version}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogLevel.Error, ex, false);
                // Any exception from the steps above, including the helpers, ends here as a failed
                // upload, not as an exception to the caller.
                message = "Upload failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The folder the new document is filed in, found as the parent mode says; null for None.
        /// </summary>
        private bool TryGetParentFolder(IManDatabase database, UploadDocumentSettings settings, out IManFolder folder, out string message)
        {
            // Both outputs are set up front so that every return path leaves them assigned.
            folder = null;
            message = null;
            var value = settings.ParentValue;
            // The list is built for every mode, but only the two search-folder cases use it.
            var by_name = new List<KeyValuePair<imProfileAttributeID, string>> { new KeyValuePair<imProfileAttributeID, string>(imProfileAttributeID.imProfileName, value) };
            switch (settings.ParentMode)
            {
                case ParentSelectionMode.None:
                    return true;
                case ParentSelectionMode.FolderByID:
                    // In FolderByID mode, ParentValue goes to TryGetRootFolder, and then each
                    // AdditionalFolders name is looked up under the previous folder. For example,
                    // root folder 12 with ["A", "B"] files the document into 12/A/B.
                    if (!TryGetRootFolder(database, value, out folder, out message))
                    {
                        return false;
                    }

                    foreach (var folder_name in settings.AdditionalFolders ?? Enumerable.Empty<string>())
                    {
                        if (!TryGetSubfolder(folder, folder_name, settings.CreateMissingFolders, out folder, out message))
                        {
                            return false;
                        }
                    }

                    // This case returns before the null check below, because TryGetRootFolder and
                    // TryGetSubfolder already write their own messages.
                    return true;
                case ParentSelectionMode.WorkspaceByName:
                    // The workspace modes take the first match. MatterAttributeNumber matters only
                    // for the custom-property search.
                    folder = FindWorkspace(database, WorkspaceSearchFields.Name, value, settings.MatterAttributeNumber);
                    break;
                case ParentSelectionMode.WorkspaceByDescription:
                    folder = FindWorkspace(database, WorkspaceSearchFields.Description, value, settings.MatterAttributeNumber);
                    break;
                case ParentSelectionMode.WorkspaceByCustomProperty:
                    folder = FindWorkspace(database, WorkspaceSearchFields.CustomProp, value, settings.MatterAttributeNumber);
                    break;
                case ParentSelectionMode.PrivateSearchFolder:
                    // Takes the first search folder of that name whose owner's name equals the
                    // session user, ignoring case. A folder with no owner never matches.
                    folder = database.SearchFolders(by_name).FirstOrDefault(found => string.Equals(found.Owner?.Name, _session.UserID, StringComparison.OrdinalIgnoreCase));
                    break;
                case ParentSelectionMode.PublicSearchFolder:
                    // Takes the first search folder of that name whose default visibility is
                    // public.
                    folder = database.SearchFolders(by_name).FirstOrDefault(found => found.Security.DefaultVisibility == imSecurityType.imPublic);
                    break;
            }

            // A mode that no case handles also arrives here with a null folder and fails with this
            // message.
            if (folder == null)
            {
                message = $"No folder was found for {settings.ParentMode} '{value}'";
                return false;
            }

            return true;
        }

        /// <summary>
        /// A workspace by name, description or the matter custom property.
        /// </summary>
        private static IManWorkspace FindWorkspace(IManDatabase database, WorkspaceSearchFields field, string value, int matter_attribute_number)
        {
            // Name and Description map to fixed profile attributes. Any other field searches the
            // custom attribute numbered matter_attribute_number.
            var attribute = field == WorkspaceSearchFields.Name ? imProfileAttributeID.imProfileName
                : field == WorkspaceSearchFields.Description ? imProfileAttributeID.imProfileDescription
                : CustomAttributeNumberToId(matter_attribute_number);
            // Returns null when nothing matches. When several match, whichever the search returns
            // first is used.
            return database.SearchWorkspaces(new[] { new KeyValuePair<imProfileAttributeID, string>(attribute, value) }).FirstOrDefault();
        }

        /// <summary>
        /// The subfolder of that name, created when missing only if create_missing is set.
        /// </summary>
        private static bool TryGetSubfolder(IManFolder parent, string name, bool create_missing, out IManFolder folder, out string message)
        {
            message = null;
            // The name is compared ignoring case under the current culture, and the first match
            // wins among duplicates.
            folder = parent.SubFolders.FirstOrDefault(sub_folder => string.Equals(sub_folder.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (folder == null && create_missing)
            {
                // The name is passed for both arguments of AddSubFolder.
                folder = parent.AddSubFolder(name, name);
            }

            // This is reached when the folder is missing and create_missing is false, and also if
            // AddSubFolder returns null.
            if (folder == null)
            {
                message = $"Folder '{name}' does not exist in '{parent.Name}' and Create Missing Folders is not set";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the profile of CopyProfileFromDocument first, then sets the profile values,
        /// taking the folder's where a value inherits from it, and fills client and matter from the
        /// matter value.
        /// </summary>
        private bool TryApplyProfile(IManDatabase database, IManDocument document, IManFolder folder, UploadDocumentSettings settings, out string message)
        {
            message = null;
            // The copy runs first, so values in the settings below overwrite copied ones. A blank
            // setting keeps the copied value, because SetProfileValue skips blanks.
            if (settings.CopyProfileFromDocument.HasValue)
            {
                var source = GetDocumentByNumber(database, settings.CopyProfileFromDocument.Value);
                if (source == null)
                {
                    message = $"Document {settings.CopyProfileFromDocument} to copy the profile from was not found";
                    return false;
                }

                foreach (var attribute_id in CopiedProfileAttributes)
                {
                    // Blank values in the source are skipped here too, so they leave the new
                    // document's value as it is.
                    SetProfileValue(document, attribute_id, source.GetAttributeValueByID(attribute_id));
                }

                foreach (var property in source.AdditionalProperties.Cast<IManAdditionalProperty>())
                {
                    // Every additional property of the source is added under its own name and
                    // value.
                    document.AdditionalProperties.Add(property.Name, property.Value);
                }
            }

            // A value that inherits takes the folder's, so it cannot inherit without a folder.
            bool TryGetValue(bool inherit, object own_value, Func<IManFolder, object> folder_value, out object value)
            {
                value = own_value;
                if (!inherit)
                {
                    return true;
                }

                if (folder == null)
                {
                    value = null;
                    return false;
                }

                value = folder_value(folder);
                return true;
            }

            // A missing SystemAttributes is treated as a default instance.
            var system = settings.SystemAttributes ?? new DocumentSystemAttributes();
            // Description, Comment and Location have no inherit option and are set straight from
            // the settings.
            SetProfileValue(document, imProfileAttributeID.imProfileDescription, system.Description);
            SetProfileValue(document, imProfileAttributeID.imProfileComment, system.Comment);
            SetProfileValue(document, imProfileAttributeID.imProfileLocation, system.Location);

            // Item1 is the label used in the error message, Item2 is the profile attribute, and
            // Item3 holds the value together with its InheritFromFolder flag.
            var system_values = new[]
            {
                Tuple.Create("Author", imProfileAttributeID.imProfileAuthor, system.Author),
                Tuple.Create("Operator", imProfileAttributeID.imProfileOperator, system.Operator),
                Tuple.Create("Class", imProfileAttributeID.imProfileClass, system.Class),
                Tuple.Create("SubClass", imProfileAttributeID.imProfileSubClass, system.SubClass)
            };
            foreach (var system_value in system_values)
            {
                if (!TryGetValue(system_value.Item3.InheritFromFolder, system_value.Item3.Value,
                    inherit_folder => GetFolderProfileAttributeValue(Logger, inherit_folder, system_value.Item2), out var value))
                {
                    message = $"{system_value.Item1} inherits from the folder, but no folder is selected";
                    return false;
                }

                SetProfileValue(document, system_value.Item2, value);
            }

            foreach (var custom_attribute in settings.CustomAttributes ?? new List<CustomAttributeValue>())
            {
                // For example, Number 3 maps through CustomAttributeNumberToId, and a failure is
                // reported as "Custom3 inherits...".
                var attribute_id = CustomAttributeNumberToId(custom_attribute.Number);
                if (!TryGetValue(custom_attribute.InheritFromFolder, custom_attribute.Value,
                    inherit_folder => GetFolderProfileAttributeValue(Logger, inherit_folder, attribute_id), out var value))
                {
                    message = $"Custom{custom_attribute.Number} inherits from the folder, but no folder is selected";
                    return false;
                }

                SetProfileValue(document, attribute_id, value);
            }

            foreach (var property in settings.AdditionalProperties ?? new List<AdditionalPropertyValue>())
            {
                if (!TryGetValue(property.InheritFromFolder, property.Value,
                    inherit_folder => inherit_folder.AdditionalProperties.ItemByName(property.Name)?.Value, out var value))
                {
                    message = $"{property.Name} inherits from the folder, but no folder is selected";
                    return false;
                }

                // Null values are skipped. Other values are converted with the invariant culture,
                // so numbers and dates do not depend on the machine's culture. Unlike
                // SetProfileValue, an empty string is still added here.
                if (value != null)
                {
                    document.AdditionalProperties.Add(property.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }

            // False leaves the document's record flag as it is rather than clearing it.
            if (system.DeclareAsRecord)
            {
                document.DeclaredAsRecord = true;
            }

            // This runs last, so the matter and client it finds overwrite any values copied from a
            // document or set as custom attributes.
            return TryPopulateClientUsingMatter(database, document, settings, out message);
        }

        /// <summary>
        /// Sets the matter attribute to the named matter value and the client attribute to that
        /// value's parent.
        /// </summary>
        private static bool TryPopulateClientUsingMatter(IManDatabase database, IManDocument document, UploadDocumentSettings settings, out string message)
        {
            message = null;
            var matter_name = settings.PopulateClientUsingMatter;
            if (string.IsNullOrWhiteSpace(matter_name))
            {
                return true;
            }

            var matter_id = CustomAttributeNumberToId(settings.MatterAttributeNumber);
            // Only results whose name equals the setting, ignoring case, are kept. The first of
            // those is used.
            var matter = database.SearchCustomAttributes(matter_id, matter_name, null)
                .FirstOrDefault(attribute => string.Equals(attribute.Name, matter_name, StringComparison.CurrentCultureIgnoreCase));
            if (matter == null)
            {
                message = $"Matter '{matter_name}' was not found in custom attribute {settings.MatterAttributeNumber}";
                return false;
            }

            // Stores the found attribute's own name, with its stored casing, rather than the text
            // in the settings.
            document.SetAttributeValueByID(matter_id, matter.Name);
            // A matter without a parent leaves the client attribute unchanged.
            if (matter.Parent != null)
            {
                document.SetAttributeValueByID(CustomAttributeNumberToId(settings.ClientAttributeNumber), matter.Parent.Name);
            }

            return true;
        }

        /// <summary>
        /// Lists the seven system attributes, followed by custom attributes 1 through
        /// MAX_CUSTOM_ATTRIBUTES, in that order.
        /// </summary>
        private static readonly imProfileAttributeID[] CopiedProfileAttributes = new[]
        {
            imProfileAttributeID.imProfileDescription, imProfileAttributeID.imProfileAuthor, imProfileAttributeID.imProfileOperator,
            imProfileAttributeID.imProfileClass, imProfileAttributeID.imProfileSubClass, imProfileAttributeID.imProfileComment,
            imProfileAttributeID.imProfileLocation
        }.Concat(Enumerable.Range(1, MAX_CUSTOM_ATTRIBUTES).Select(CustomAttributeNumberToId)).ToArray();

        /// <summary>
        /// Blank values leave the profile as it is.
        /// </summary>
        private static void SetProfileValue(IManDocument document, imProfileAttributeID attribute_id, object value)
        {
            // Null and whitespace-only strings are skipped. Any other value is set, including 0
            // and false.
            if (value != null && !(value is string text && string.IsNullOrWhiteSpace(text)))
            {
                document.SetAttributeValueByID(attribute_id, value);
            }
        }

        /// <summary>
        /// Security comes from CopySecurityFromDocument, then the folder when inherited, then the
        /// default visibility and access lists of the settings; external users and groups are
        /// taken out when IncludeExternalMembers is false.
        /// </summary>
        private bool TryApplySecurity(IManDatabase database, IManDocument document, IManFolder folder, UploadDocumentSettings settings, out string message)
        {
            message = null;
            // A missing SecuritySettings is treated as a default instance.
            var security = settings.SecuritySettings ?? new DocumentSecuritySettings();
            // The order is: copy from a document, then from the folder, then apply visibility,
            // then add the access lists. Later steps overwrite visibility and add entries on top
            // of the lists already copied.
            if (settings.CopySecurityFromDocument.HasValue)
            {
                var source = GetDocumentByNumber(database, settings.CopySecurityFromDocument.Value);
                if (source == null)
                {
                    message = $"Document {settings.CopySecurityFromDocument} to copy the security from was not found";
                    return false;
                }

                CopySecurity(source.Security, document.Security);
            }

            // Inherited is nullable, and only an explicit true inherits.
            if (security.Inherited == true)
            {
                if (folder == null)
                {
                    message = "Security inherits from the folder, but no folder is selected";
                    return false;
                }

                CopySecurity(folder.Security, document.Security);
            }

            if (!string.IsNullOrWhiteSpace(security.DefaultVisibility))
            {
                // "public" becomes "impublic", which parses to imPublic because case is ignored.
                // IsDefined rejects numeric text such as "7", which Enum.TryParse accepts even
                // when 7 is not a defined member.
                if (!Enum.TryParse("im" + security.DefaultVisibility.Trim(), true, out imSecurityType visibility) || !Enum.IsDefined(typeof(imSecurityType), visibility))
                {
                    message = $"Default visibility '{security.DefaultVisibility}' is not one of Public, Private or View";
                    return false;
                }

                document.Security.DefaultVisibility = visibility;
            }

            // The group list is not read when the user list fails. Entries already added stay on
            // the document object.
            if (!TryAddAccessList(document.Security.UserACLs, security.UserACLs, out message) || !TryAddAccessList(document.Security.GroupACLs, security.GroupACLs, out message))
            {
                return false;
            }

            // Only an explicit false removes external members; null keeps them. This runs after
            // every entry has been added, so it also strips external members that were copied from
            // a document or folder.
            if (security.IncludeExternalMembers == false)
            {
                // A name that the database does not return is counted as not external and is kept.
                RemoveExternal(document.Security.UserACLs, name => database.GetUser(name)?.IsExternal == true);
                RemoveExternal(document.Security.GroupACLs, name => database.GetGroup(name)?.IsExternal == true);
            }

            return true;
        }

        private static void CopySecurity(IManSecurity from, IManSecurity to)
        {
            // Visibility is overwritten, while entries are added to the existing lists. Copying
            // from both a document and a folder therefore merges their entries.
            to.DefaultVisibility = from.DefaultVisibility;
            foreach (var access in from.UserACLs.ToList())
            {
                to.UserACLs.Add(access.Name, access.Right);
            }

            foreach (var access in from.GroupACLs.ToList())
            {
                to.GroupACLs.Add(access.Name, access.Right);
            }
        }

        private static void RemoveExternal(IManAccessList access_list, Func<string, bool> is_external)
        {
            // The entries to keep are collected before Clear, then added back with their original
            // rights.
            var kept = access_list.Where(access => !is_external(access.Name)).ToList();
            access_list.Clear();
            foreach (var access in kept)
            {
                access_list.Add(access.Name, access.Right);
            }
        }

        /// <summary>
        /// Reads an access list written as "name:right; name:right", the right being None, Read,
        /// ReadWrite or All; an unknown right, user or group fails with a message.
        /// </summary>
        private static bool TryAddAccessList(IManAccessList access_list, string text, out string message)
        {
            message = null;
            // A null text adds nothing. Blank segments are dropped, so "alpha:Read; ;beta:All"
            // gives exactly two entries.
            foreach (var entry in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(entry => entry.Trim().Length > 0))
            {
                // A name that contains a colon splits into more than two parts and fails the
                // format check.
                var parts = entry.Split(':');
                // "read" becomes "imRightread", which parses to imRightRead because case is
                // ignored. IsDefined rejects numeric rights.
                if (parts.Length != 2 || !Enum.TryParse("imRight" + parts[1].Trim(), true, out imAccessRight right) || !Enum.IsDefined(typeof(imAccessRight), right))
                {
                    message = $"Access entry '{entry.Trim()}' is not written as name:None|Read|ReadWrite|All";
                    return false;
                }

                try
                {
                    access_list.Add(parts[0].Trim(), right);
                }
                catch (ArgumentException ex)
                {
                    message = ex.Message;
                    return false;
                }
            }

            return true;
        }
    }
}
