/*
 * A command-line host that runs one connector action as the platform would, on either the client
 * or the service side. Parse turns the arguments into an Options object and writes placeholders,
 * previous document references and verbosity straight into the shared HostContext. RunClient or
 * RunService then builds its host, creates the action by Id, defines the action's settings and
 * applies --set and --conn, and dispatches the verb to the matching action interface. Afterwards
 * it unloads the connector and prints the result and any document references. Exit codes are 0 for
 * success, 1 for a failed action or any other error, and 2 for bad usage; Setup turns a caller's
 * mistakes during setup into usage errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using ClientResult = PriraTor.Connectors.Sdk.Client.ActionResult;
using ServiceStatus = PriraTor.Connectors.Sdk.Service.StatusCodes;

namespace PriraTor.Host
{
    /// <summary>Runs one connector action the way the platform would: Host.exe client|service ActionId verb [options].</summary>
    public static class Program
    {
        private const string UsageText =
@"Usage: Host.exe client|service <ActionId> <verb> [options]
  client verbs:  browse | browse-setting <SettingId> | browse-field <FieldName> | fields | upload | import | output
  service verbs: types | search | lookup | fields | upload | download
Options:
  --conn Key=Value      connection setting (Server, Username, Password, Database)
  --set Key=Value       action setting
  --ph Name=Value       placeholder          --secure-ph Name=Value  secure placeholder
  --field Name[:Type]=Value                  upload field (type default String)
  --prev VALUE          previous document reference (DOCID)
  --value TEXT          current value of a browse field
  --file PATH           document to output/upload
  --target DIR          import target folder
  --type TypeId         search type          --filter FieldId:Operator:Value  search filter
  --node ID             node to download     --out DIR  where the download is saved (default .)
  --verbose             log to stderr";

        /// <summary>
        /// Signals a mistake in the command line or in a name given on it; Main prints its message
        /// with the usage text and returns 2.
        /// </summary>
        private sealed class UsageException : Exception
        {
            public UsageException(string message) : base(message) { }
        }

        /// <summary>
        /// Parse always sets Side, ActionId and Verb. Target is set only for browse-setting and
        /// browse-field, the other fields only when their option appears, and Out defaults to the
        /// current directory.
        /// </summary>
        private sealed class Options
        {
            public string Side, ActionId, Verb, Target;
            public readonly List<KeyValuePair<string, string>> Conn = new List<KeyValuePair<string, string>>();
            public readonly List<KeyValuePair<string, string>> Set = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Fields and Query are filled in place while parsing and handed to the actions as they
            /// are.
            /// </summary>
            public readonly FieldSet Fields = new FieldSet();
            public readonly SearchQuery Query = new SearchQuery();
            public string Value, File, ImportTarget, Node, Out = ".";
        }

        /// <summary>
        /// The client side shows Windows Forms dialogs, which need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var context = new HostContext();
            try
            {
                var options = Parse(args, context);
                // Parse has already rejected any side other than client and service, so every
                // non-client run here is a service run.
                var ok = options.Side == "client" ? RunClient(options, context) : RunService(options, context);
                // User errors collected by the context are printed even when the action succeeded.
                foreach (var error in context.UserErrors)
                    Console.WriteLine("Error: " + error);
                return ok ? 0 : 1;
            }
            catch (UsageException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(UsageText);
                return 2;
            }
            catch (Exception e)
            {
                // Errors the context collected before the failure are printed ahead of the
                // exception's own message.
                foreach (var error in context.UserErrors)
                    Console.WriteLine("Error: " + error);
                // Activator wraps an exception thrown in a constructor in a
                // TargetInvocationException, so the inner exception carries the useful message.
                Console.WriteLine("Error: " + (e.InnerException ?? e).Message);
                return 1;
            }
        }

        private static Options Parse(string[] args, HostContext context)
        {
            // The side, action Id and verb are positional and required; options may only follow
            // them.
            if (args.Length < 3 || (args[0] != "client" && args[0] != "service"))
                throw new UsageException("Expected: client|service <ActionId> <verb>");
            var options = new Options { Side = args[0], ActionId = args[1], Verb = args[2] };
            var i = 3;
            // These two verbs take one extra positional argument before any option. For example,
            // 'client Search browse-setting Folder --conn Server=s' sets Target to Folder.
            if (options.Verb == "browse-setting" || options.Verb == "browse-field")
            {
                if (args.Length < 4 || args[3].StartsWith("--"))
                    throw new UsageException($"{options.Verb} needs a setting id or field name");
                options.Target = args[i++];
            }
            for (; i < args.Length; i++)
            {
                var name = args[i];
                // --verbose is the only option without a value, so it does not consume the next
                // argument.
                if (name == "--verbose")
                {
                    context.Verbose = true;
                    continue;
                }
                // Every other option takes the following argument as its value, even if that
                // argument starts with '--'.
                if (i + 1 >= args.Length)
                    throw new UsageException($"Missing value for {name}");
                var value = args[++i];
                switch (name)
                {
                    // Conn and Set are kept as ordered lists, so a key given twice is assigned
                    // twice and the later value is the one left.
                    case "--conn": options.Conn.Add(Pair(name, value)); break;
                    case "--set": options.Set.Add(Pair(name, value)); break;
                    // Placeholders are stored in the context by name, not in Options; secure ones
                    // go to their own collection.
                    case "--ph": var ph = Pair(name, value); context.Placeholders[ph.Key] = ph.Value; break;
                    case "--secure-ph": var sph = Pair(name, value); context.SecurePlaceholders[sph.Key] = sph.Value; break;
                    case "--field":
                        var field = Pair(name, value);
                        // The type is split from the name at the first colon. '--field
                        // Author:String=Ann' adds Author with value Ann and type String, while
                        // '--field Author=Ann' adds it without an explicit type.
                        var colon = field.Key.IndexOf(':');
                        if (colon < 0)
                            options.Fields.Add(field.Key, field.Value);
                        else
                            options.Fields.Add(field.Key.Substring(0, colon), field.Value, field.Key.Substring(colon + 1));
                        break;
                    // Each --prev adds a reference named DOCID and uses the given value for all
                    // three of its text arguments.
                    case "--prev": context.PreviousDocumentReferences.Add("DOCID", "Document ID", value, value, value, DocumentReferenceTypes.Default); break;
                    case "--value": options.Value = value; break;
                    case "--file": options.File = value; break;
                    case "--target": options.ImportTarget = value; break;
                    case "--type": options.Query.TypeId = value; break;
                    case "--filter":
                        // Splitting into at most three parts lets the value contain colons:
                        // 'F:Op:a:b' gives field F, operator Op and value 'a:b'. The operator name
                        // is parsed ignoring case.
                        var parts = value.Split(new[] { ':' }, 3);
                        if (parts.Length != 3 || !Enum.TryParse(parts[1], true, out FilterOperators op))
                            throw new UsageException($"--filter takes FieldId:Operator:Value, not '{value}'");
                        options.Query.Filters.Add(new SearchFilter { FieldId = parts[0], Operator = op, Value = parts[2] });
                        break;
                    case "--node": options.Node = value; break;
                    case "--out": options.Out = value; break;
                    default: throw new UsageException($"Unknown option {name}");
                }
            }
            return options;
        }

        private static KeyValuePair<string, string> Pair(string option, string text)
        {
            var equals = text.IndexOf('=');
            // equals <= 0 rejects both a missing '=' and an empty name such as '=x', while an
            // empty value such as 'Name=' is allowed. Only the first '=' splits, so 'A=b=c' gives
            // name A and value 'b=c'.
            if (equals <= 0)
                throw new UsageException($"{option} takes Name=Value, not '{text}'");
            return new KeyValuePair<string, string>(text.Substring(0, equals), text.Substring(equals + 1));
        }

        /// <summary>Runs setup steps whose failures are the caller's mistake (unknown action, setting or bad value).</summary>
        private static T Setup<T>(Func<T> step)
        {
            // Only argument, lookup, format and cast exceptions are rewrapped. Any other failure
            // passes through to Main, which reports it with exit code 1.
            try
            {
                return step();
            }
            catch (Exception e) when (e is ArgumentException || e is KeyNotFoundException || e is FormatException || e is InvalidCastException)
            {
                throw new UsageException(e.Message);
            }
        }

        /// <summary>
        /// Each verb needs a particular action interface; an action without it becomes a usage
        /// error that names the action and the verb.
        /// </summary>
        private static TAction As<TAction>(object action, Options options) where TAction : class
        {
            return action as TAction ?? throw new UsageException($"Action {options.ActionId} does not support '{options.Verb}'");
        }

        private static bool RunClient(Options options, HostContext context)
        {
            // Visual styles are enabled before any form is created, so the connector's dialogs use
            // themed controls.
            Application.EnableVisualStyles();
            // Constructing the host loads the connector and registers its actions, so a failed
            // Load ends the run here with exit code 1.
            var host = new ClientHost(context);
            var action = Setup(() => host.CreateAction(options.ActionId));
            var settings = Setup(() =>
            {
                var defined = host.DefineSettings(action);
                // The action's settings are defined first, then --set and --conn are applied. Any
                // argument, lookup, format or cast exception from these assignments becomes a
                // usage error through Setup.
                foreach (var pair in options.Set) defined[pair.Key].Value = pair.Value;
                foreach (var pair in options.Conn) host.ConnectionSettings[pair.Key].Value = pair.Value;
                return defined;
            });
            var connection = host.ConnectionSettings;
            var references = new DocumentReferenceCollection();
            ClientResult result;

            switch (options.Verb)
            {
                case "browse":
                    var display = new List<string>();
                    var hidden = new List<string>();
                    // --value seeds the display list as the field's current value. The dialog
                    // fills the display and hidden lists, which are printed afterwards.
                    if (options.Value != null) display.Add(options.Value);
                    result = As<IKfiBrowse>(action, options).ShowBrowseDialog(context, connection, settings, display, hidden);
                    display.ForEach(v => Console.WriteLine("Display: " + v));
                    hidden.ForEach(v => Console.WriteLine("Hidden: " + v));
                    break;
                case "browse-setting":
                    // The setting is looked up first inside Setup only so that an unknown setting
                    // id becomes a usage error before Browse runs.
                    Setup(() => settings[options.Target]);
                    // A false return from Browse is reported as Cancel.
                    result = settings.Browse(options.Target, context, connection) ? ClientResult.Success : ClientResult.Cancel;
                    Console.WriteLine($"Setting: {options.Target}={settings[options.Target].Value}");
                    break;
                case "browse-field":
                    var value = options.Value;
                    // The current value goes in by reference, and whatever the action leaves in it
                    // is printed.
                    result = As<IUploadDocument>(action, options).BrowseStaticFieldValue(context, connection, settings, options.Fields, options.Target, ref value);
                    Console.WriteLine($"Field: {options.Target}={value}");
                    break;
                case "fields":
                    var definition = new FieldSetDefinition();
                    result = As<IUploadDocument>(action, options).GetBuiltinUploadFields(context, connection, settings, definition);
                    PrintFields(definition);
                    break;
                case "upload":
                    result = As<IUploadDocument>(action, options).UploadDocument(context, connection, settings, options.Fields, options.File, null, references, null);
                    break;
                case "import":
                    // The import gets an empty array and an empty list, together with the target
                    // folder; the path the action returns, if any, is printed.
                    result = As<IJobImportDocument>(action, options).ImportDocument(context, connection, settings, new string[0], new List<string>(),
                        options.ImportTarget, out var path, references);
                    if (path != null) Console.WriteLine("Path: " + path);
                    break;
                case "output":
                    result = As<IJobOutputDocument>(action, options).OutputDocument(context, connection, settings, options.File, references, null);
                    break;
                default:
                    throw new UsageException($"Unknown client verb '{options.Verb}'");
            }

            host.Unload();
            Console.WriteLine("Result: " + HostContext.EnumName(result));
            PrintReferences(references);
            // Only Success counts; Cancel and every other result make Main return 1.
            return result == ClientResult.Success;
        }

        private static bool RunService(Options options, HostContext context)
        {
            // Unlike the client side, the service host never calls Load and registers no actions;
            // providers are created straight from the assembly by interface and Id.
            var host = new ServiceHost(context);
            // Every action gets a fresh ClientAuthorisation and CancellationToken.None, so no call
            // can be cancelled.
            var auth = new ClientAuthorisation();
            var token = CancellationToken.None;
            var connection = host.ConnectionSettings;
            var references = new DocumentReferenceCollection();
            ServiceStatus status;
            string message;

            switch (options.Verb)
            {
                case "types":
                {
                    var action = Setup(() => host.CreateAction<ISearch>(options.ActionId));
                    // Each async call is waited on synchronously; GetAwaiter().GetResult()
                    // rethrows the action's own exception rather than an AggregateException.
                    var types = action.GetSearchTypesAsync(context, connection, auth, Settings(host, action, options), token).GetAwaiter().GetResult();
                    status = types.Status;
                    message = types.Message;
                    foreach (var type in types.SearchTypes)
                    {
                        Console.WriteLine($"Type: {type.Id} '{type.Name}' {HostContext.EnumName(type.Input)}{(type.Visible ? "" : " hidden")}");
                        foreach (var field in type.Fields)
                            Console.WriteLine($"  Field: {field.Id} '{field.Name}' [{string.Join(", ", field.Operators.Select(o => HostContext.EnumName(o)))}]");
                    }
                    break;
                }
                case "search":
                {
                    var action = Setup(() => host.CreateAction<ISearch>(options.ActionId));
                    var nodes = action.SearchNodesAsync(context, connection, auth, Settings(host, action, options), options.Query, null, token).GetAwaiter().GetResult();
                    status = nodes.Status;
                    message = nodes.Message;
                    foreach (var property in nodes.Properties)
                        Console.WriteLine($"Property: {property.Id} '{property.Name}' {HostContext.EnumName(property.Type)}");
                    foreach (var node in nodes.Nodes)
                    {
                        Console.WriteLine($"Node: {node.Id} '{node.Name}'{(node.IsContainer ? " container" : "")}{(node.HasChildren ? " has-children" : "")}");
                        // A node with null properties prints no property lines instead of failing.
                        foreach (var property in node.Properties ?? new Dictionary<string, string>())
                            Console.WriteLine($"  {property.Key}={property.Value}");
                    }
                    break;
                }
                case "lookup":
                {
                    var action = Setup(() => host.CreateAction<ILookup>(options.ActionId));
                    var values = action.LookupValuesAsync(context, connection, auth, Settings(host, action, options), token).GetAwaiter().GetResult();
                    status = values.Status;
                    message = values.Message;
                    foreach (var value in values.Values)
                        Console.WriteLine($"Value: {value.Name}={value.Value}");
                    break;
                }
                case "fields":
                {
                    var action = Setup(() => host.CreateAction<IUpload>(options.ActionId));
                    var definition = new FieldSetDefinition();
                    var result = action.GetBuiltinUploadFieldsAsync(context, connection, auth, Settings(host, action, options), definition, token).GetAwaiter().GetResult();
                    status = result.Status;
                    message = result.Message;
                    PrintFields(definition);
                    break;
                }
                case "upload":
                {
                    var action = Setup(() => host.CreateAction<IUpload>(options.ActionId));
                    var result = action.UploadDocumentAsync(context, connection, auth, Settings(host, action, options), options.Fields, options.File, null, references, token)
                        .GetAwaiter().GetResult();
                    status = result.Status;
                    message = result.Message;
                    break;
                }
                case "download":
                {
                    var action = Setup(() => host.CreateAction<IDownload>(options.ActionId));
                    var content = action.GetContentStreamAsync(context, connection, auth, Settings(host, action, options), options.Node, token).GetAwaiter().GetResult();
                    status = content.Status;
                    message = content.Message;
                    // With no stream nothing is written; only the status and message are printed.
                    if (content.ContentStream != null)
                    {
                        using (var stream = content.ContentStream)
                        {
                            // The --out folder is created if it does not exist yet.
                            Directory.CreateDirectory(options.Out);
                            // Path.GetFileName keeps only the last part of the returned name, so
                            // 'a\b.pdf' is saved as b.pdf inside --out.
                            var path = Path.Combine(options.Out, Path.GetFileName(content.FileName));
                            using (var file = System.IO.File.Create(path))
                                stream.CopyTo(file);
                            Console.WriteLine($"File: {content.FileName} ({content.ContentLength} bytes) saved to {path}");
                        }
                    }
                    break;
                }
                default:
                    throw new UsageException($"Unknown service verb '{options.Verb}'");
            }

            host.Unload();
            // The action's message is appended only when it is not empty.
            Console.WriteLine("Result: " + HostContext.EnumName(status) + (string.IsNullOrEmpty(message) ? "" : " - " + message));
            PrintReferences(references);
            // Only Ok counts as success; any other status makes Main return 1.
            return status == ServiceStatus.Ok;
        }

        /// <summary>Defines the action's settings and applies --set and --conn to them.</summary>
        private static Connectors.Sdk.Service.Settings Settings(ServiceHost host, object action, Options options)
        {
            // These are the same steps the client side runs inline, applied to the service host's
            // settings types.
            return Setup(() =>
            {
                var settings = host.DefineSettings(action);
                foreach (var pair in options.Set) settings[pair.Key].Value = pair.Value;
                // Connection settings belong to the host, so every call applies the same --conn
                // values again.
                foreach (var pair in options.Conn) host.ConnectionSettings[pair.Key].Value = pair.Value;
                return settings;
            });
        }

        private static void PrintFields(FieldSetDefinition definition)
        {
            // A null list of field types prints as empty instead of failing.
            Console.WriteLine($"Field types: {string.Join(", ", definition.AvailableFieldTypes ?? new string[0])}; arbitrary names: {definition.AllowArbitraryFieldNameEntry}");
            foreach (var field in definition.Fields)
                Console.WriteLine($"Field: {field.Name} [{string.Join(", ", field.FieldTypes)}] type={field.SelectedType} default='{field.DefaultValue}'" +
                                  (field.Required ? " required" : "") + (field.Browsable ? " browsable" : ""));
        }

        private static void PrintReferences(DocumentReferenceCollection references)
        {
            foreach (var reference in references)
                Console.WriteLine($"Reference: {reference.Name}={reference.Value} {HostContext.EnumName(reference.Type)}");
        }
    }
}
