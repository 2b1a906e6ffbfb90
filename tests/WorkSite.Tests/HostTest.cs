/*
 * Gives every test its own store directory and HostContext. The constructor points
 * IMANAGE_STUB_DIR at a new temporary directory with a work folder inside, Client and Service
 * build hosts whose connection settings log in to that server, Server opens a separate admin
 * session for checking results, and Dispose clears the variable and deletes the directory. The
 * variable is process-wide, which is why the assembly attribute turns off parallel test runs: two
 * tests running at once would point at each other's store.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriraTor.Connectors.WorkSite.Tests
{
    /// <summary>
    /// Each test gets a fresh WorkSite stand-in store and a host context; hosts are created the
    /// way examples/Host creates them.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Used both by the hosts' connection settings and by Server(); AddOsUserToServer also uses
        /// SERVER as the name of the store's subfolder.
        /// </summary>
        protected const string SERVER = "dms.test";
        protected const string DATABASE = "ACTIVE";

        /// <summary>
        /// xUnit makes one instance per test, and a new Guid per instance gives each test a
        /// directory of its own.
        /// </summary>
        private readonly string _stub_dir = Path.Combine(Path.GetTempPath(), "worksite-tests-" + Guid.NewGuid().ToString("N"));

        protected HostTest()
        {
            // Set first, before any host or session is made in this test.
            Environment.SetEnvironmentVariable("IMANAGE_STUB_DIR", _stub_dir);
            WorkDir = Directory.CreateDirectory(Path.Combine(_stub_dir, "work")).FullName;
        }

        protected HostContext Context { get; } = new HostContext();

        protected string WorkDir { get; }

        protected ClientHost Client(string user = "jsmith", string password = "secret1")
        {
            var host = new ClientHost(Context);
            Connect((id, value) => host.ConnectionSettings[id].Value = value, user, password);
            return host;
        }

        protected ServiceHost Service(string user = "jsmith", string password = "secret1")
        {
            var host = new ServiceHost(Context);
            Connect((id, value) => host.ConnectionSettings[id].Value = value, user, password);
            return host;
        }

        private static void Connect(Action<string, string> set, string user, string password)
        {
            set("Server", SERVER);
            set("Username", user);
            set("Password", password);
            set("Database", DATABASE);
        }

        protected string NewFile(string name, string text)
        {
            var path = Path.Combine(WorkDir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A session of its own on the stand-in, to see what the connector saved.
        /// </summary>
        protected IManage.IManDatabase Server(string user = "wsadmin", string password = "admin")
        {
            var session = new IManage.ManDMS().Sessions.Add(SERVER);
            session.Login(user, password);
            return session.Databases.ItemByName(DATABASE);
        }

        /// <summary>
        /// Lets the operating system's user log in to the stand-in, as a trusted login needs.
        /// </summary>
        protected void AddOsUserToServer()
        {
            // Server() logs in once before store.xml under the SERVER folder is read. The new User
            // element is inserted ahead of the root's other children, and the file is saved back
            // in place.
            Server();
            var store_path = Path.Combine(_stub_dir, SERVER, "store.xml");
            var store = XDocument.Load(store_path);
            store.Root.AddFirst(new XElement("User", new XAttribute("Name", Environment.UserName), new XAttribute("FullName", "Operating System User")));
            store.Save(store_path);
        }

        /// <summary>
        /// Names and values alternate, as in Configure; an odd count throws when the last name has
        /// no value.
        /// </summary>
        protected static FieldSet Fields(params string[] name_value_pairs)
        {
            var fields = new FieldSet();
            for (int i = 0; i < name_value_pairs.Length; i += 2)
            {
                fields.Add(name_value_pairs[i], name_value_pairs[i + 1]);
            }

            return fields;
        }

        public void Dispose()
        {
            // Clears the variable first, then removes the whole directory tree, including WorkDir
            // and the store.
            Environment.SetEnvironmentVariable("IMANAGE_STUB_DIR", null);
            Directory.Delete(_stub_dir, true);
        }
    }
}
