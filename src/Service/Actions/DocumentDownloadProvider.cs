/*
 * Serves a document's content as a stream for download. GetContentStreamAsync opens a connection,
 * resolves the configured database, parses the node id as a document number and fetches that
 * document. A document that is already checked out is read from its existing checkout file.
 * Otherwise the content is checked out to a new temporary file, which is opened so that it is
 * deleted when the stream closes, and the document's content is unlocked before returning. The
 * open stream is handed to the caller inside the result, so the caller owns it and must dispose
 * it.
 */
using PriraTor.Connectors.Sdk.Common.Diagnostics;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.WorkSite.Service.Actions
{
    [ActionDescriptor("Document", "Download Document", Description = "Download a document.")]
    class DocumentDownloadProvider : IDownload
    {
        private readonly Connector _connector;

        public DocumentDownloadProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// No download settings exist, so nothing is registered.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings download_settings)
        {
            return true;
        }

        public Task<Sdk.Service.Actions.Download.GetContentStreamResult> GetContentStreamAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings download_settings, string node_id, CancellationToken cancellation_token)
        {
            try
            {
				// A non-OK status from CreateConnection is returned as is, together with its
				// message.
				var status = _connector.CreateConnection(context, connection_settings, out var connection, out var errorMessage);
				if (status != StatusCodes.OK)
                    return Task.FromResult(new Sdk.Service.Actions.Download.GetContentStreamResult(status, errorMessage));

                // Disposing the connection here does not close the returned FileStream, which
                // lives on past this block.
                using (connection)
                {
                    if (!connection.Instance.GetDatabaseByName(connection.Parameters.Database, out var database, out errorMessage))
                        return Task.FromResult(new Sdk.Service.Actions.Download.GetContentStreamResult(StatusCodes.ERROR, errorMessage));

                    // Node ids are document numbers: "1234" is accepted, while "abc" or "12.5"
                    // gives an ERROR result.
                    if(!int.TryParse(node_id, out var documentNumber))
                    {
                        context.LogDebugMessage(Sdk.Core.LogLevel.Warning, $"Document id '{node_id}' is not a number");
                        return Task.FromResult(new Sdk.Service.Actions.Download.GetContentStreamResult(StatusCodes.ERROR, $"Document number '{node_id}' is not an integer"));
                    }

                    context.LogDebugMessage(Sdk.Core.LogLevel.Trace, $"Getting document by number '{documentNumber}'");
                    var document = connection.Instance.GetDocumentByNumber(database, documentNumber);
                    // A null from GetDocumentByNumber ends the download with an ERROR naming the
                    // number.
                    if (document == null) return Task.FromResult(new Sdk.Service.Actions.Download.GetContentStreamResult(StatusCodes.ERROR, $"Could not get document with number '{documentNumber}'"));

                    // This flag is set only after a successful checkout by this method, so the
                    // finally block unlocks content only for documents checked out here, never for
                    // ones already checked out.
                    var cleanUpDocument = false;
                    FileStream fileStream = null;
                    try
                    {
                        if (document.CheckedOut)
                        {
                            context.LogDebugMessage(Sdk.Core.LogLevel.Trace, $"Document already checked-out to '{document.CheckoutPath}'");
                            context.LogDebugMessage(Sdk.Core.LogLevel.Trace, $"Opening file stream '{document.CheckoutPath}'");
                            // The existing checkout file is opened read-only and left in place,
                            // because it belongs to that earlier checkout.
                            fileStream = new FileStream(document.CheckoutPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }
                        else
                        {
                            context.LogDebugMessage(Sdk.Core.LogLevel.Trace, "Checking-out document to file");
                            // Checks out to a new temporary file. The file is never checked back
                            // in, and is deleted if the checkout fails.
                            var checkoutPath = Path.GetTempFileName();
                            try
                            {
                                document.CheckOut(checkoutPath, IManage.imCheckOutOptions.IM_HARDCOPY_BOTH, DateTime.Now, "Checked-out by PriraTor Integration Services for download");
                            }
                            catch
                            {
                                File.Delete(checkoutPath);
                                throw;
                            }
                            context.LogDebugMessage(Sdk.Core.LogLevel.Trace, $"Document checked-out to '{document.CheckoutPath}'");
                            cleanUpDocument = true;
                            //set deleteonclose as we don't check-in the document once it's read. The temp file would remain on the server.
                            context.LogDebugMessage(Sdk.Core.LogLevel.Trace, $"Opening file stream with DeleteOnClose option '{document.CheckoutPath}'");
                            fileStream = new FileStream(document.CheckoutPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, bufferSize: 4096, FileOptions.DeleteOnClose);
                        }

                        var result = new Sdk.Service.Actions.Download.GetContentStreamResult();
                        result.Status = StatusCodes.OK;
                        // The name is built from number, version and extension, with a leading dot
                        // trimmed so that ".docx" and "docx" both give "1234v2.docx" for document
                        // 1234, version 2.
                        result.FileName = $"{document.Number}v{document.Version}.{document.Extension.TrimStart('.')}";
                        // The length is read from the open stream, so it reflects the checked-out
                        // file on disk.
                        result.ContentLength = fileStream.Length;
                        result.ContentStream = fileStream;
                        return Task.FromResult(result);
                    }
                    finally
                    {
                        // This runs after the result is built but before the task is returned, so
                        // the content is unlocked while the stream is still open; the temporary
                        // file is removed only when the caller closes the stream.
                        if (cleanUpDocument)
                        {
                            context.LogDebugMessage(Sdk.Core.LogLevel.Trace, "Unlocking document content");
                            document.UnlockContent();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends up here, including a failed checkout rethrown above, and is
                // reported with a "GetContentStreamAsync Ex: " prefix on its message.
                context.LogException(Sdk.Core.LogLevel.Error, ex);
				var result = new Sdk.Service.Actions.Download.GetContentStreamResult(StatusCodes.ERROR, "GetContentStreamAsync Ex: "+ex.Message);
				return Task.FromResult(result);
			}
		}
    }
}
