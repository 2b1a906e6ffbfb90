using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WorkSite.Library;

namespace PriraTor.Connectors.WorkSite.Client.Actions
{
    /// <summary>
    /// Implementation of the Import Document action.
    /// </summary>
    [ActionDescriptor("ImportDocument", "Import Document", Description = "Import a document.")]
    internal class JobImportDocumentProvider : IJobImportDocument, IActionProvider
    {
        // The connector to use.
        readonly Connector _connector;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connector"></param>
        public JobImportDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Obtain any action controls that should be shown on the settings.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings import_document_settings)
        {
            // No action controls required
            return true;
        }

        /// <summary>
        /// Import a document into the DMS.
        /// </summary>
        /// <param name="context">Context object for logging etc.</param>
        /// <param name="connection_settings">Settings used to connect to the DMS.  There are where the user changes standard settings such as username, server name etc.</param>
        /// <param name="import_document_settings">Settings used by the action.</param>
        /// <param name="files_to_import">List of local filenames that need to be imported.  For the initial implementation there will only be one filename in this list.</param>
        /// <param name="files_to_delete">List of files that were supplied, but should now be deleted.  If left here PriraTor will automatically delete the files.</param>
        /// <param name="target_folder">The suggested target folder.  Leave blank if a target folder does not make sense with your DMS.</param>
        /// <param name="returned_document_path">The full DMS path of the saved document - if one is available.</param>
        /// <param name="document_references">A list of document type references to return to PriraTor. Most DMS systems have some sort of unique reference for the document.  It should be supplied here.</param>
        /// <returns>Returns success, failure or validation error.  If Validation Error is returned the import process will continue, and this action will be called again with new settings values.</returns>
        public ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references)
        {
            // The out parameter must be assigned on every path, including the early return and the
            // catch, so it starts as null.
            returned_document_path = null;

            try
            {
                WorkSiteClient client;
                // A failed connection is reported as a plain failure without a user message; any
                // detail is left to CreateConnection.
                if (!_connector.CreateConnection(context, connection_settings, out client))
                    return ActionResult.Failure;

                string input_filename;
                string message_for_user;
                ActionResults result;
                string document_id;
                // The owner window handle parents the dialog so it stays modal over the host
                // window. ToInt32 throws on a 64-bit process if the handle does not fit in 32
                // bits, which lands in the catch below.
                result = client.OpenFileUsingDialog(
                    context.OwnerWindow.Handle.ToInt32(),
                    target_folder,
                    out returned_document_path,
                    out document_id,
                    out message_for_user);

                // The raw result code is logged before mapping, because only Success and Cancelled
                // are mapped explicitly.
                context.LogDebugMessage(LogLevel.Full, String.Format("OpenFileUsingDialog returned code: {0}", result));
                switch (result)
                {
                case ActionResults.Success:
                    context.LogDebugMessage(LogLevel.Detailed, "Adding document reference: DocumentId=" + document_id);
                    // The same document ID is passed as every value of the reference, so it is
                    // returned as the single DOCID metadata item.
                    document_references.Add("DOCID", "Document ID", document_id, document_id, document_id,
                        DocumentReferenceTypes.Metadata);
                    return ActionResult.Success;

                // Cancellation returns without logging an error, so the user sees no message.
                case ActionResults.Cancelled:
                    return ActionResult.Cancelled;

                // Any other code counts as an error, and the message from the dialog call is shown
                // as it is.
                default:
                    // Some sort of error occurred - tell the user.
                    context.LogUserErrorMessage(message_for_user);
                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                // Log the entire exception to the log file as an error.
                context.LogException(LogLevel.Errors, ex);

                // Tell the user that an error happened, but show them the short message, not the entire exception.
                context.LogUserErrorMessage("ImportDocument Ex: " + ex.Message);

                 // All exceptions, including COM ones, become a failure so that nothing propagates
                 // to the host.
                 return ActionResult.Failure;
            }
        }

    }
}
