// Stand-in for iManage Work's COM library and server (not the real iManage product), written for this project.
// Users, groups, classes, custom attribute values, additional properties, security, folders and workspaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IManage.Internal;

namespace IManage
{
    public enum imSecurityType
    {
        imPublic = 0,
        imPrivate = 1,
        imView = 2
    }

    public enum imAccessRight
    {
        imRightNone = 0,
        imRightRead = 1,
        imRightReadWrite = 2,
        imRightAll = 3
    }

    public class IManUser
    {
        private readonly UserRec rec;

        internal IManUser(UserRec rec)
        {
            this.rec = rec;
        }

        public string Name => rec.Name;
        public string FullName => rec.FullName;
        public string DomainName => rec.DomainName;
        public string Email => rec.Email;
        public string Email2 => rec.Email2;
        public string Email3 => rec.Email3;
        public string Email4 => rec.Email4;
        public string Email5 => rec.Email5;
        public bool IsExternal => rec.IsExternal;
        public string ObjectID => "!user:" + rec.Name + ":";
    }

    public class IManGroup
    {
        private readonly GroupRec rec;

        internal IManGroup(GroupRec rec)
        {
            this.rec = rec;
        }

        public string Name => rec.Name;
        public string FullName => rec.FullName;
        public bool IsExternal => rec.IsExternal;
    }

    public class IManDocumentClass
    {
        private readonly IManDatabase database;
        private readonly ClassRec rec;

        internal IManDocumentClass(IManDatabase database, ClassRec rec)
        {
            this.database = database;
            this.rec = rec;
        }

        public string Name => rec.Name;
        public string Description => rec.Description;
        public string ObjectID => "!database:" + database.Name + ":!class:" + rec.Name + ":";

        public IManDocumentClass Parent
        {
            get
            {
                ClassRec parent = rec.Parent == null ? null : database.FindClass(rec.Parent, null);
                return parent == null ? null : new IManDocumentClass(database, parent);
            }
        }
    }

    public class IManCustomAttribute
    {
        private readonly IManDatabase database;
        private readonly CustomRec rec;

        internal IManCustomAttribute(IManDatabase database, CustomRec rec)
        {
            this.database = database;
            this.rec = rec;
        }

        public string Name => rec.Name;
        public string Description => rec.Description;
        public string ObjectID => "!database:" + database.Name + ":!custom" + rec.Attr + ":" + rec.Name + ":";
        public imProfileAttributeID Type => (imProfileAttributeID)(24 + rec.Attr);

        // The parent of a value of custom attribute N is a value of custom attribute N-1.
        public IManCustomAttribute Parent
        {
            get
            {
                CustomRec parent = rec.Parent == null ? null : database.FindCustom(rec.Attr - 1, rec.Parent);
                return parent == null ? null : new IManCustomAttribute(database, parent);
            }
        }
    }

    public class IManAdditionalProperty
    {
        private readonly PropRec rec;
        private readonly Action changed;

        internal IManAdditionalProperty(PropRec rec, Action changed)
        {
            this.rec = rec;
            this.changed = changed;
        }

        public string Name => rec.Name;

        public string Value
        {
            get { return rec.Value; }
            set
            {
                rec.Value = value;
                changed?.Invoke();
            }
        }
    }

    public class IManAdditionalProperties : IEnumerable<IManAdditionalProperty>
    {
        private readonly List<PropRec> props;
        private readonly Action changed;   // persists at once for folders; null for documents (saved on Update/CheckIn)

        internal IManAdditionalProperties(List<PropRec> props, Action changed)
        {
            this.props = props;
            this.changed = changed;
        }

        public int Count => props.Count;

        public IManAdditionalProperty ItemByName(string name)
        {
            PropRec rec = props.FirstOrDefault(p => Store.Same(p.Name, name));
            return rec == null ? null : new IManAdditionalProperty(rec, changed);
        }

        public void Add(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A property name is required", nameof(name));
            }
            PropRec rec = props.FirstOrDefault(p => Store.Same(p.Name, name));
            if (rec == null)
            {
                props.Add(new PropRec { Name = name, Value = value });
            }
            else
            {
                rec.Value = value;
            }
            changed?.Invoke();
        }

        public IEnumerator<IManAdditionalProperty> GetEnumerator()
            => props.Select(p => new IManAdditionalProperty(p, changed)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class IManAccess
    {
        internal IManAccess(string name, imAccessRight right)
        {
            Name = name;
            Right = right;
        }

        public string Name { get; }
        public imAccessRight Right { get; }
    }

    public class IManAccessList : IEnumerable<IManAccess>
    {
        private readonly List<AclRec> entries;
        private readonly Func<string, string> resolve;   // canonical user or group name, null when unknown
        private readonly Action changed;

        internal IManAccessList(List<AclRec> entries, Func<string, string> resolve, Action changed)
        {
            this.entries = entries;
            this.resolve = resolve;
            this.changed = changed;
        }

        public int Count => entries.Count;

        public void Add(string name, imAccessRight right)
        {
            string canonical = resolve(name);
            if (canonical == null)
            {
                throw new ArgumentException("Unknown user or group: " + name, nameof(name));
            }
            AclRec rec = entries.FirstOrDefault(e => Store.Same(e.Name, canonical));
            if (rec == null)
            {
                entries.Add(new AclRec { Name = canonical, Right = right });
            }
            else
            {
                rec.Right = right;
            }
            changed?.Invoke();
        }

        public void Clear()
        {
            entries.Clear();
            changed?.Invoke();
        }

        public IEnumerator<IManAccess> GetEnumerator() => entries.Select(e => new IManAccess(e.Name, e.Right)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class IManSecurity
    {
        private readonly SecurityRec rec;
        private readonly Action changed;

        internal IManSecurity(Store store, SecurityRec rec, Action changed)
        {
            this.rec = rec;
            this.changed = changed;
            UserACLs = new IManAccessList(rec.Users, n => store.FindUser(n)?.Name, changed);
            GroupACLs = new IManAccessList(rec.Groups, n => store.FindGroup(n)?.Name, changed);
        }

        public imSecurityType DefaultVisibility
        {
            get { return rec.Visibility; }
            set
            {
                rec.Visibility = value;
                changed?.Invoke();
            }
        }

        public IManAccessList UserACLs { get; }
        public IManAccessList GroupACLs { get; }
    }

    public class IManFolder
    {
        internal readonly FolderRec Rec;

        internal IManFolder(IManDatabase database, FolderRec rec)
        {
            Database = database;
            Rec = rec;
        }

        internal static IManFolder Wrap(IManDatabase database, FolderRec rec)
            => rec.Workspace ? new IManWorkspace(database, rec) : new IManFolder(database, rec);

        // Profile values of folders and workspaces are kept as additional properties named "iMan___<(int)id>".
        internal static string PropertyValue(FolderRec rec, imProfileAttributeID id)
            => rec.Props.Where(p => Store.Same(p.Name, "iMan___" + (int)id)).Select(p => p.Value).FirstOrDefault();

        public int FolderID => Rec.Id;

        public string ObjectID => "!database:" + Database.Name + (Rec.Workspace ? ":!workspace:" : ":!folder:") + Rec.Id + ":";

        public string Name => Rec.Name;
        public string Description => Rec.Description;
        public IManUser Owner => Database.UserOrNull(Rec.Owner);
        public IManDatabase Database { get; }

        public IManFolder Parent
        {
            get
            {
                FolderRec parent = Rec.Workspace || Rec.Parent == 0 ? null : Database.FindFolder(Rec.Parent);
                return parent == null ? null : Wrap(Database, parent);
            }
        }

        public IManWorkspace Workspace
        {
            get
            {
                FolderRec current = Rec;
                while (current != null && !current.Workspace)
                {
                    current = current.Parent == 0 ? null : Database.FindFolder(current.Parent);
                }
                return current == null ? null : new IManWorkspace(Database, current);
            }
        }

        public IEnumerable<IManFolder> SubFolders
            => Database.Rec.Folders.Where(f => f.Parent == Rec.Id && !f.Workspace).Select(f => Wrap(Database, f)).ToList();

        public IEnumerable<IManDocument> Documents
            => Rec.Filed.Select(n => Database.LatestRec(n)).Where(d => d != null).Select(d => new IManDocument(Database, d)).ToList();

        public IManAdditionalProperties AdditionalProperties => new IManAdditionalProperties(Rec.Props, Database.Store.Save);

        public IManSecurity Security => new IManSecurity(Database.Store, Rec.Security, Database.Store.Save);

        public IManFolder AddSubFolder(string name, string description)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A folder name is required", nameof(name));
            }
            FolderRec rec = new FolderRec
            {
                Id = Database.Rec.NextFolderId++,
                Parent = Rec.Id,
                Name = name,
                Description = description,
                Owner = Database.Session.UserID,
                Props = Store.Clone(Rec.Props),
                Security = Store.Clone(Rec.Security)
            };
            Database.Rec.Folders.Add(rec);
            // The new folder is saved to the stub's own Store through Store.Save, not to a server
            // as in the real library.
            Database.Store.Save();
            return new IManFolder(Database, rec);
        }

        public void AddDocument(IManDocument document)
        {
            if (document == null || document.Number == 0)
            {
                throw new InvalidOperationException("Only a checked-in document can be filed in a folder");
            }
            if (!Rec.Filed.Contains(document.Number))
            {
                Rec.Filed.Add(document.Number);
                Database.Store.Save();
            }
        }
    }

    public class IManWorkspace : IManFolder
    {
        internal IManWorkspace(IManDatabase database, FolderRec rec)
            : base(database, rec)
        {
        }

        public int WorkspaceID => FolderID;

        public IManProfile Profile => new IManProfile(Rec);
    }

    public class IManProfile
    {
        private readonly FolderRec rec;

        internal IManProfile(FolderRec rec)
        {
            this.rec = rec;
        }

        public object GetAttributeValueByID(imProfileAttributeID id) => IManFolder.PropertyValue(rec, id);
    }

    public class IManFolders : IEnumerable<IManFolder>
    {
        private readonly List<IManFolder> items;

        internal IManFolders(List<IManFolder> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public IManFolder ItemByIndex(int index) => index >= 0 && index < items.Count ? items[index] : null;

        public IEnumerator<IManFolder> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
