/*
 * Saves a generated file into WorkSite as a job output action and records the resulting document
 * number as a reference on the job. OutputDocument first connects through the shared Connector.
 * When the job already carries a previous document reference, it looks that document up and shows
 * a dialog where the user picks a new document, a new version or a replacement of the original.
 * The chosen option selects one library call, and that call's result code is mapped onto the SDK's
 * ActionResult.
 */
using System;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WorkSite.Client.Actions.Dialogs;
using PriraTor.Connectors.WorkSite.Library;
using System.Windows.Forms;

namespace PriraTor.Connectors.WorkSite.Client.Actions
{
    [ActionDescriptor(ActionName, ActionDisplayName, Description = "Output document.")]
    internal class JobOutputDocumentProvider : IJobOutputDocument
    {
        private const string ActionName = "OutputDocument";

        private const string ActionDisplayName = "Output Document";

        /// <summary>
        /// Text setting that is defined hidden in SettingDefinitions and is handed to the save
        /// options dialog on each run that shows it.
        /// </summary>
        private const string FORM_POSITION = "FormPosition";
        private readonly Connector _connector;

        public JobOutputDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings output_settings)
        {
            output_settings.AddTextSetting(FORM_POSITION, "Form Position");
            output_settings[FORM_POSITION].Visible = false;
            return true;
        }

        public ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path,
            IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                // Connect to WorkSite
                if (!_connector.CreateConnection(context, connection_settings, out var worksite))
                {
                    return ActionResult.Error;
                }

                // These defaults apply when the job has no previous document: the dialog is
                // skipped, option stays NewDocument and previousDocumentValue stays empty, since
                // only the NewVersion and ReplaceOriginal branches read it.
                var option = SaveAsOption.NewDocument;
                var previousDocumentValue = "";
                var wsDocumentNumber = 0;

                if (context.PreviousDocumentReferences.Count > 0)
                {
                    // Only the first previous reference is used. Its internal value is the key
                    // passed to GetDocumentInfo and later to the new-version or replace call.
                    previousDocumentValue = context.PreviousDocumentReferences[0].InternalValue;
                    var docInfo = worksite.GetDocumentInfo(previousDocumentValue);
                    if (docInfo == null)
                    {
                        context.LogDebugMessage(LogLevel.Error, "Could not find document " + previousDocumentValue);
                        context.LogUserErrorMessage($"Could not find document " + previousDocumentValue);
                        return ActionResult.Error;
                    }
                    
                    using (var dlg = new SaveAsOptions_Dialog())
                    {
                        var setting = output_settings[FORM_POSITION];
                        // The dialog receives option by ref and may overwrite it with the user's
                        // choice. Any result other than OK ends the action as UserCancelled before
                        // anything is saved.
                        if (dlg.ShowDialog(context, setting, context.OwnerWindow, docInfo, ref option) != DialogResult.OK)
                        {
                            context.LogDebugMessage(LogLevel.Warning, "User cancelled dialog");
                            return ActionResult.UserCancelled;
                        }
                    }

                }

                context.LogDebugMessage(LogLevel.Trace, $"Using save option {option}");
                // Starts as Cancelled, so an option the switch does not handle ends as
                // UserCancelled rather than Success.
                var actionResult = ActionResults.Cancelled;
                var errorMessage = string.Empty;

                switch (option)
                {
                    case SaveAsOption.NewDocument:
                        // The owner window handle is passed as an Int32 for the library's save
                        // dialog, and the new document number comes back through wsDocumentNumber.
                        actionResult = worksite.SaveFileUsingDialog(context.OwnerWindow.Handle.ToInt32(), document_path, out wsDocumentNumber, out errorMessage);
                        context.LogDebugMessage(LogLevel.Trace, $"SaveFileUsingDialog returned code: {actionResult}");
                        break;
                    case SaveAsOption.NewVersion:
                        actionResult = worksite.NewVersionUsingDialog(context.OwnerWindow.Handle.ToInt32(), document_path, previousDocumentValue, out wsDocumentNumber, out errorMessage);
                        context.LogDebugMessage(LogLevel.Trace, $"NewVersionUsingDialog returned code: {actionResult}");
                        break;
                    case SaveAsOption.ReplaceOriginal:
                        // Replace shows no dialog and returns a bool, so it is mapped to Success
                        // or Error here.
                        actionResult = worksite.ReplaceDocument(document_path, previousDocumentValue, out wsDocumentNumber, out errorMessage)
                            ? ActionResults.Success
                            : ActionResults.Error;
                        break;
                    default:
                        break;
                }

                switch (actionResult)
                {
                    case ActionResults.Success:
                        context.LogDebugMessage(LogLevel.Info, $"Adding document reference: DocumentId={wsDocumentNumber}");
                        // The same number is stored as value, external value and internal value;
                        // for example, document 4711 yields "4711" in all three.
                        document_references.Add(
                            name: "DOCID",
                            displayName: "Document ID",
                            value: wsDocumentNumber.ToString(),
                            externalValue: wsDocumentNumber.ToString(),
                            internalValue: wsDocumentNumber.ToString(),
                            type: DocumentReferenceTypes.Default);
                        return ActionResult.Success;
                    case ActionResults.Cancelled:
                        return ActionResult.UserCancelled;
                    case ActionResults.Error:
                    default:
                        // Error and any other result code report the message set by whichever
                        // library call ran.
                        context.LogUserErrorMessage(errorMessage);
                        return ActionResult.Error;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from connecting or from the dialog, is logged and
                // returned as Error instead of being propagated to the host.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage("OutputDocument Ex: {0}", ex.Message);
                return ActionResult.Error;
            }
        }
    }
}
