// Stand-in for iManage Work's COM library and server (not the real iManage product), written for this project.
// Entry points: ManDMS, sessions, login and the database with its searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IManage.Internal;

namespace IManage
{
    public class ManDMS
    {
        public ManDMS()
        {
            Sessions = new IManSessions();
        }

        public IManSessions Sessions { get; }
    }

    public class IManSessions
    {
        internal IManSessions()
        {
        }

        // No network: any server name works; its store is created from the sample data on first login.
        public IManSession Add(string serverName)
        {
            if (string.IsNullOrWhiteSpace(serverName))
            {
                throw new ArgumentException("A server name is required", nameof(serverName));
            }
            return new IManSession(serverName.Trim());
        }
    }

    public class IManSession
    {
        private IManDatabases databases;

        internal IManSession(string serverName)
        {
            ServerName = serverName;
        }

        public string ServerName { get; }

        public string UserID { get; private set; }

        public bool Connected => databases != null;

        public void Login(string userId, string password)
        {
            Store store = Store.Open(ServerName);
            UserRec user = store.FindUser(userId);
            if (user == null || !string.Equals(user.Password ?? "", password ?? "", StringComparison.Ordinal))
            {
                throw new Exception("Login failed: unknown user or wrong password");
            }
            Connect(store, user);
        }

        /// <summary>
        /// Unlike the real library, where a trusted login authenticates with the Windows account,
        /// this stub checks no credentials: it only looks up Environment.UserName,
        /// case-insensitively, among the users in the local store and fails if no user has that
        /// name.
        /// </summary>
        public void TrustedLogin()
        {
            Store store = Store.Open(ServerName);
            string name = Environment.UserName;
            UserRec user = store.FindUser(name);
            if (user == null)
            {
                throw new Exception("Login failed: no user \"" + name + "\" on server " + ServerName);
            }
            Connect(store, user);
        }

        public void Logout()
        {
            databases = null;
            UserID = null;
        }

        public IManDatabases Databases
        {
            get
            {
                if (!Connected)
                {
                    throw new InvalidOperationException("The session is not connected: log in first");
                }
                return databases;
            }
        }

        private void Connect(Store store, UserRec user)
        {
            UserID = user.Name;
            databases = new IManDatabases(store.Data.Databases.Select(d => new IManDatabase(this, store, d)).ToList());
        }
    }

    public class IManDatabases : IEnumerable<IManDatabase>
    {
        private readonly List<IManDatabase> items;

        internal IManDatabases(List<IManDatabase> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public IManDatabase ItemByName(string name) => items.FirstOrDefault(d => Store.Same(d.Name, name));

        public IEnumerator<IManDatabase> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class IManDatabase
    {
        internal readonly Store Store;
        internal readonly DatabaseRec Rec;

        internal IManDatabase(IManSession session, Store store, DatabaseRec rec)
        {
            Session = session;
            Store = store;
            Rec = rec;
        }

        public string Name => Rec.Name;

        public IManSession Session { get; }

        public IManDocument GetDocument(int number, int version)
        {
            DocRec rec = Rec.Documents.FirstOrDefault(d => d.Number == number && d.Version == version);
            return rec == null ? null : new IManDocument(this, rec);
        }

        public IManFolder GetFolder(int folderId)
        {
            FolderRec rec = FindFolder(folderId);
            return rec == null ? null : IManFolder.Wrap(this, rec);
        }

        public IManUser GetUser(string name)
        {
            UserRec rec = Store.FindUser(name);
            return rec == null ? null : new IManUser(rec);
        }

        public IManGroup GetGroup(string name)
        {
            GroupRec rec = Store.FindGroup(name);
            return rec == null ? null : new IManGroup(rec);
        }

        public IManDocument CreateDocument() => new IManDocument(this, new DocRec());

        public IEnumerable<IManDocument> SearchDocuments(IEnumerable<KeyValuePair<imProfileAttributeID, string>> criteria, bool allVersions)
        {
            return Rec.Documents
                .Where(d => allVersions || d == LatestRec(d.Number))
                .Select(d => new IManDocument(this, d))
                .Where(doc => criteria == null || criteria.All(c => Store.Matches(Store.Text(doc.GetAttributeValueByID(c.Key)), c.Value)))
                .OrderBy(doc => doc.Number).ThenBy(doc => doc.Version)
                .ToList();
        }

        public IEnumerable<IManFolder> SearchFolders(IEnumerable<KeyValuePair<imProfileAttributeID, string>> criteria)
            => Rec.Folders.Where(f => !f.Workspace && FolderMatches(f, criteria)).Select(f => IManFolder.Wrap(this, f)).ToList();

        public IEnumerable<IManWorkspace> SearchWorkspaces(IEnumerable<KeyValuePair<imProfileAttributeID, string>> criteria)
            => Rec.Folders.Where(f => f.Workspace && FolderMatches(f, criteria)).Select(f => new IManWorkspace(this, f)).ToList();

        public IEnumerable<IManUser> SearchUsers(string pattern)
            => Store.Data.Users.Where(u => Store.Matches(u.Name, pattern) || Store.Matches(u.FullName, pattern)).Select(u => new IManUser(u)).ToList();

        public IEnumerable<IManCustomAttribute> SearchCustomAttributes(imProfileAttributeID attribute, string pattern, string parentName)
        {
            int n = CustomNumber(attribute);
            if (n == 0)
            {
                throw new ArgumentException("Not a custom attribute: " + attribute, nameof(attribute));
            }
            return Rec.Customs
                .Where(c => c.Attr == n && (Store.Matches(c.Name, pattern) || Store.Matches(c.Description, pattern)))
                .Where(c => string.IsNullOrEmpty(parentName) || Store.Same(c.Parent, parentName))
                .Select(c => new IManCustomAttribute(this, c)).ToList();
        }

        public IEnumerable<IManDocumentClass> SearchDocumentClasses(string pattern, string parentClassName)
        {
            return Rec.Classes
                .Where(c => string.IsNullOrEmpty(parentClassName) ? c.Parent == null : Store.Same(c.Parent, parentClassName))
                .Where(c => Store.Matches(c.Name, pattern))
                .Select(c => new IManDocumentClass(this, c)).ToList();
        }

        // Plumbing shared by the object wrappers.

        internal static int CustomNumber(imProfileAttributeID id)
        {
            int value = (int)id;
            if (value >= 25 && value <= 54)
            {
                return value - 24;
            }
            return value >= 101 && value <= 130 ? value - 100 : 0;
        }

        internal DocRec LatestRec(int number)
            => Rec.Documents.Where(d => d.Number == number).OrderByDescending(d => d.Version).FirstOrDefault();

        internal FolderRec FindFolder(int id) => Rec.Folders.FirstOrDefault(f => f.Id == id);

        internal ClassRec FindClass(string name, string parent)
            => Rec.Classes.FirstOrDefault(c => Store.Same(c.Name, name) && (parent == null ? c.Parent == null : Store.Same(c.Parent, parent)));

        internal CustomRec FindCustom(int n, string name) => Rec.Customs.FirstOrDefault(c => c.Attr == n && Store.Same(c.Name, name));

        internal IManUser UserOrNull(string name) => string.IsNullOrEmpty(name) ? null : GetUser(name);

        private static bool FolderMatches(FolderRec folder, IEnumerable<KeyValuePair<imProfileAttributeID, string>> criteria)
        {
            if (criteria == null)
            {
                return true;
            }
            foreach (KeyValuePair<imProfileAttributeID, string> c in criteria)
            {
                string value;
                switch (c.Key)
                {
                    case imProfileAttributeID.imProfileName: value = folder.Name; break;
                    case imProfileAttributeID.imProfileDescription: value = folder.Description; break;
                    case imProfileAttributeID.imProfileDocNum: value = folder.Id.ToString(); break;
                    default:
                        value = IManFolder.PropertyValue(folder, c.Key);
                        break;
                }
                if (!Store.Matches(value, c.Value))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
