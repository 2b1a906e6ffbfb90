/*
 * Service-side counterpart of ClientHost. It loads the same connector assembly, creates the single
 * IConnector and lets it define connection settings, but it never calls Load and keeps no action
 * registrations. CreateAction instead scans the loaded assembly for a concrete class that
 * implements the requested interface and carries an ActionDescriptor with the given Id. It then
 * constructs that class with the connector as its only argument, and DefineSettings dispatches on
 * which service interface the provider implements.
 */
using System;
using System.Linq;
using System.Reflection;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;

namespace PriraTor.Host
{
    /// <summary>
    /// The platform service's part: loads the connector, defines its connection settings and
    /// creates action providers with the connector instance.
    /// </summary>
    public class ServiceHost
    {
        /// <summary>
        /// Kept so CreateAction searches the same assembly the connector came from.
        /// </summary>
        private readonly Assembly _assembly;

        public ServiceHost(HostContext context, string assembly_path = null)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            _assembly = Assembly.LoadFrom(assembly_path ?? ClientHost.DefaultAssemblyPath);
            Connector = (IConnector)Activator.CreateInstance(ClientHost.FindType(_assembly, typeof(IConnector)), true);
            ConnectionSettings = new Settings();
            Connector.SettingDefinitions(Context, ConnectionSettings);
        }

        public HostContext Context { get; }
        public IConnector Connector { get; }
        public Settings ConnectionSettings { get; }

        /// <summary>Creates the provider that implements T and whose ActionDescriptor has this id.</summary>
        public T CreateAction<T>(string action_id)
        {
            // Both the interface and the Id must match, and the Id comparison ignores case. An Id
            // shared by providers of different interfaces is therefore resolved by which interface
            // is requested.
            var type = _assembly.GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t) &&
                string.Equals(t.GetCustomAttribute<ActionDescriptorAttribute>()?.Id, action_id, StringComparison.OrdinalIgnoreCase));
            if (type == null)
                throw new ArgumentException($"No service action '{action_id}' implementing {typeof(T).Name}");
            // NonPublic is included so a provider whose constructor taking the connector is not
            // public can still be created.
            return (T)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { Connector }, null);
        }

        /// <summary>The action's settings, as defined by the action.</summary>
        public Settings DefineSettings(object action)
        {
            var settings = new Settings();
            // Cases are tried in order, so a provider implementing more than one service interface
            // is handled as the first match, starting with ILookup.
            switch (action)
            {
                case ILookup lookup: lookup.SettingDefinitions(Context, settings); break;
                case ISearch search: search.SettingDefinitions(Context, settings); break;
                case IDownload download: download.SettingDefinitions(Context, settings); break;
                case IUpload upload: upload.SettingDefinitions(Context, settings); break;
                default: throw new ArgumentException($"{action?.GetType().Name} is not a service action");
            }
            return settings;
        }

        public void Unload() => Connector.Unload(Context);
    }
}
