/*
 * Loads a connector assembly, either from the given path or from the default file beside the
 * host's own assembly, and runs the client-side connector lifecycle in a fixed order. The order
 * is: create the single IConnector implementation, let it define connection settings, call Load,
 * then let it register its actions. Load must return Success before RegisterActions runs; any
 * other result throws, so a constructed host always has its actions registered. Afterwards
 * CreateAction finds a registration by the Id on its provider type's ActionDescriptor attribute
 * and runs its factory, and DefineSettings asks that provider for its own settings. FindType is
 * shared with ServiceHost, so both sides pick the connector type the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;

namespace PriraTor.Host
{
    /// <summary>
    /// The desktop client's part: loads the connector, defines its connection settings, loads it
    /// and collects its action registrations.
    /// </summary>
    public class ClientHost
    {
        /// <summary>The connector assembly beside Host.exe.</summary>
        public static string DefaultAssemblyPath =>
            Path.Combine(Path.GetDirectoryName(typeof(ClientHost).Assembly.Location), "PriraTor.Connectors.WorkSite.dll");

        public ClientHost(HostContext context, string assembly_path = null)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            var assembly = Assembly.LoadFrom(assembly_path ?? DefaultAssemblyPath);
            // Passing true to Activator allows a connector whose parameterless constructor is not
            // public.
            Connector = (IConnector)Activator.CreateInstance(FindType(assembly, typeof(IConnector)), true);
            ConnectionSettings = new Settings();
            // Connection settings are defined before Load, so the collection already holds the
            // connector's definitions when Load runs.
            Connector.SettingDefinitions(Context, ConnectionSettings);
            var loaded = Connector.Load(Context);
            if (loaded != ActionResult.Success)
                throw new InvalidOperationException("Connector Load returned " + HostContext.EnumName(loaded));
            Connector.RegisterActions(Context, Actions);
        }

        public HostContext Context { get; }
        public IConnector Connector { get; }
        public Settings ConnectionSettings { get; }
        public ConnectorActions Actions { get; } = new ConnectorActions();

        /// <summary>Creates the registered provider whose ActionDescriptor has this id.</summary>
        public object CreateAction(string action_id)
        {
            // The Id comparison ignores case, so 'Search' and 'SEARCH' find the same registration;
            // when several match, the first in registration order wins.
            var registration = Actions.Registrations.FirstOrDefault(r =>
                string.Equals(r.ProviderType.GetCustomAttribute<ActionDescriptorAttribute>()?.Id, action_id, StringComparison.OrdinalIgnoreCase));
            // The message lists every registered Id, so the caller sees the valid choices.
            if (registration == null)
                throw new ArgumentException($"No client action '{action_id}'; known: " + string.Join(", ",
                    Actions.Registrations.Select(r => r.ProviderType.GetCustomAttribute<ActionDescriptorAttribute>()?.Id)));
            return registration.Factory();
        }

        /// <summary>The action's settings, as defined by the action.</summary>
        public Settings DefineSettings(object action)
        {
            var settings = new Settings();
            ((IActionProvider)action).SettingDefinitions(Context, settings);
            return settings;
        }

        public ActionResult Unload() => Connector.Unload(Context);

        /// <summary>The one concrete type in the assembly that implements the interface.</summary>
        internal static Type FindType(Assembly assembly, Type interface_type)
        {
            // Exactly one concrete class must implement the interface. Zero matches throw, and so
            // do two or more: an assembly with two connectors is rejected rather than one being
            // picked.
            var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && interface_type.IsAssignableFrom(t)).ToList();
            if (types.Count != 1)
                throw new InvalidOperationException($"Expected one {interface_type.FullName} in {assembly.GetName().Name}, found {types.Count}");
            return types[0];
        }
    }
}
