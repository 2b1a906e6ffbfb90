// Stand-in for iManage Work's COM library and server (not the real iManage product), written for this project.
// Documents: profile values, content, versions, check-out and check-in.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using IManage.Internal;

namespace IManage
{
    public enum imCheckOutOptions
    {
        IM_HARDCOPY_BOTH = 0,
        IM_HARDCOPY_NONE = 1
    }

    public enum imProfileAttributeID
    {
        imProfileDocNum = 1, imProfileVersion = 2, imProfileName = 3, imProfileDescription = 4, imProfileAuthor = 5,
        imProfileOperator = 6, imProfileClass = 7, imProfileSubClass = 8, imProfileComment = 9, imProfileLocation = 10,
        imProfileExtension = 11,
        imPAttrCustom1 = 25, imPAttrCustom2 = 26, imPAttrCustom3 = 27, imPAttrCustom4 = 28, imPAttrCustom5 = 29,
        imPAttrCustom6 = 30, imPAttrCustom7 = 31, imPAttrCustom8 = 32, imPAttrCustom9 = 33, imPAttrCustom10 = 34,
        imPAttrCustom11 = 35, imPAttrCustom12 = 36, imPAttrCustom13 = 37, imPAttrCustom14 = 38, imPAttrCustom15 = 39,
        imPAttrCustom16 = 40, imPAttrCustom17 = 41, imPAttrCustom18 = 42, imPAttrCustom19 = 43, imPAttrCustom20 = 44,
        imPAttrCustom21 = 45, imPAttrCustom22 = 46, imPAttrCustom23 = 47, imPAttrCustom24 = 48, imPAttrCustom25 = 49,
        imPAttrCustom26 = 50, imPAttrCustom27 = 51, imPAttrCustom28 = 52, imPAttrCustom29 = 53, imPAttrCustom30 = 54,
        imPAttrCustom1Description = 101, imPAttrCustom2Description = 102, imPAttrCustom3Description = 103, imPAttrCustom4Description = 104,
        imPAttrCustom5Description = 105, imPAttrCustom6Description = 106, imPAttrCustom7Description = 107, imPAttrCustom8Description = 108,
        imPAttrCustom9Description = 109, imPAttrCustom10Description = 110, imPAttrCustom11Description = 111, imPAttrCustom12Description = 112,
        imPAttrCustom13Description = 113, imPAttrCustom14Description = 114, imPAttrCustom15Description = 115, imPAttrCustom16Description = 116,
        imPAttrCustom17Description = 117, imPAttrCustom18Description = 118, imPAttrCustom19Description = 119, imPAttrCustom20Description = 120,
        imPAttrCustom21Description = 121, imPAttrCustom22Description = 122, imPAttrCustom23Description = 123, imPAttrCustom24Description = 124,
        imPAttrCustom25Description = 125, imPAttrCustom26Description = 126, imPAttrCustom27Description = 127, imPAttrCustom28Description = 128,
        imPAttrCustom29Description = 129, imPAttrCustom30Description = 130
    }

    public class IManDocument
    {
        internal readonly DocRec Rec;
        private string newVersionPath;

        internal IManDocument(IManDatabase database, DocRec rec)
        {
            Database = database;
            Rec = rec;
        }

        public int Number => Rec.Number;
        public int Version => Rec.Version;
        public string ObjectID => "!database:" + Database.Name + ":!document:" + Number + "," + Version + ":";
        public IManDatabase Database { get; }
        public string Name => Store.Text(Stored(imProfileAttributeID.imProfileName)) ?? Description;
        public string Description => Store.Text(Stored(imProfileAttributeID.imProfileDescription));
        public string Extension => Rec.Extension;
        public IManUser Author => Database.UserOrNull(Store.Text(Stored(imProfileAttributeID.imProfileAuthor)));
        public IManUser Operator => Database.UserOrNull(Store.Text(Stored(imProfileAttributeID.imProfileOperator)));

        public IManDocumentClass Class
        {
            get
            {
                ClassRec rec = Database.FindClass(ClassName, null);
                return rec == null ? null : new IManDocumentClass(Database, rec);
            }
        }

        public IManDocumentClass SubClass
        {
            get
            {
                string name = Store.Text(Stored(imProfileAttributeID.imProfileSubClass));
                ClassRec rec = ClassName == null ? null : Database.FindClass(name, ClassName);
                return rec == null ? null : new IManDocumentClass(Database, rec);
            }
        }

        public bool DeclaredAsRecord
        {
            get { return Rec.DeclaredAsRecord; }
            set { Rec.DeclaredAsRecord = value; }
        }

        public object GetAttributeValueByID(imProfileAttributeID id)
        {
            switch (id)
            {
                case imProfileAttributeID.imProfileDocNum: return Number;
                case imProfileAttributeID.imProfileVersion: return Version;
                case imProfileAttributeID.imProfileName: return Name;
                case imProfileAttributeID.imProfileExtension: return Extension;
            }
            if ((int)id >= 101 && (int)id <= 130)
            {
                int n = IManDatabase.CustomNumber(id);
                string value = Store.Text(Stored((imProfileAttributeID)(24 + n)));
                CustomRec rec = value == null ? null : Database.FindCustom(n, value);
                return rec == null ? null : rec.Description;
            }
            return Stored(id);
        }

        public void SetAttributeValueByID(imProfileAttributeID id, object value)
        {
            string text = Store.Text(value);
            switch (id)
            {
                case imProfileAttributeID.imProfileDocNum:
                case imProfileAttributeID.imProfileVersion:
                    throw new ArgumentException(id + " is assigned by the server and cannot be set", nameof(id));
                case imProfileAttributeID.imProfileExtension:
                    Rec.Extension = text == null ? null : text.TrimStart('.');
                    return;
                case imProfileAttributeID.imProfileAuthor:
                case imProfileAttributeID.imProfileOperator:
                    UserRec user = string.IsNullOrEmpty(text) ? null : Database.Store.FindUser(text);
                    if (user == null && !string.IsNullOrEmpty(text))
                    {
                        throw new ArgumentException("Unknown user: " + text, nameof(value));
                    }
                    Put(id, user?.Name);
                    return;
                case imProfileAttributeID.imProfileClass:
                    ClassRec cls = string.IsNullOrEmpty(text) ? null : Database.FindClass(text, null);
                    if (cls == null && !string.IsNullOrEmpty(text))
                    {
                        throw new ArgumentException("Unknown class: " + text, nameof(value));
                    }
                    Put(id, cls?.Name);
                    if (SubClass == null)
                    {
                        Put(imProfileAttributeID.imProfileSubClass, null);
                    }
                    return;
                case imProfileAttributeID.imProfileSubClass:
                    ClassRec sub = string.IsNullOrEmpty(text) || ClassName == null ? null : Database.FindClass(text, ClassName);
                    if (sub == null && !string.IsNullOrEmpty(text))
                    {
                        throw new ArgumentException("Unknown subclass " + text + " of class " + ClassName, nameof(value));
                    }
                    Put(id, sub?.Name);
                    return;
            }
            if ((int)id >= 101 && (int)id <= 130)
            {
                throw new ArgumentException(id + " is the description of a custom attribute value and cannot be set", nameof(id));
            }
            Put(id, value);
        }

        public IManAdditionalProperties AdditionalProperties => new IManAdditionalProperties(Rec.Props, null);

        public IManFolders Folders
            => new IManFolders(Database.Rec.Folders.Where(f => Number != 0 && f.Filed.Contains(Number)).Select(f => IManFolder.Wrap(Database, f)).ToList());

        public IManSecurity Security => new IManSecurity(Database.Store, Rec.Security, null);

        public IManDocument LatestVersion => Number == 0 ? this : new IManDocument(Database, Database.LatestRec(Number));

        public bool CheckedOut => Rec.CheckedOutBy != null;
        public string CheckoutPath => Rec.CheckoutPath;

        public void CheckOut(string path, imCheckOutOptions options, DateTime due, string comment)
        {
            RequireSaved();
            if (CheckedOut && !Store.Same(Rec.CheckedOutBy, Database.Session.UserID))
            {
                throw new InvalidOperationException("Document " + Number + "." + Version + " is checked out by " + Rec.CheckedOutBy);
            }
            // Content is copied from the stub's own Store by Store.ContentPath, whereas the real
            // library gets document content from the server.
            WriteContent(path);
            Rec.CheckedOutBy = Database.Session.UserID ?? "";
            Rec.CheckoutPath = path;
            Rec.CheckoutComment = comment;
            Database.Store.Save();
        }

        public void UnlockContent()
        {
            RequireSaved();
            ClearCheckout(Rec);
            Database.Store.Save();
        }

        public void GetCopy(string path)
        {
            RequireSaved();
            WriteContent(path);
        }

        public void CheckIn(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No file to check in", path);
            }
            if (Number == 0)
            {
                int number = Database.Rec.NextDocNumber;
                // The document number comes from a counter in the stub's own Store, and the
                // content is copied into that Store; in the real library the server assigns the
                // number and keeps the content.
                File.Copy(path, Database.Store.ContentPath(number, 1), true);
                Database.Rec.NextDocNumber = number + 1;
                Rec.Number = number;
                Rec.Version = 1;
                if (Stored(imProfileAttributeID.imProfileAuthor) == null)
                {
                    Put(imProfileAttributeID.imProfileAuthor, Database.Session.UserID);
                }
                if (Stored(imProfileAttributeID.imProfileOperator) == null)
                {
                    Put(imProfileAttributeID.imProfileOperator, Database.Session.UserID);
                }
                Database.Rec.Documents.Add(Rec);
            }
            else
            {
                File.Copy(path, Database.Store.ContentPath(Number, Version), true);
                ClearCheckout(Rec);
            }
            Rec.Extension = Path.GetExtension(path).TrimStart('.');
            Database.Store.Save();
        }

        public IManDocument AddNewVersion(string path)
        {
            RequireSaved();
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No file for the new version", path);
            }
            DocRec rec = Store.Clone(Rec);
            rec.Version = Database.LatestRec(Number).Version + 1;
            rec.Extension = Path.GetExtension(path).TrimStart('.');
            ClearCheckout(rec);
            return new IManDocument(Database, rec) { newVersionPath = path };
        }

        // A new version, with its content, is stored on Update, so a failed profile leaves nothing behind.
        public void Update()
        {
            RequireSaved();
            if (newVersionPath != null)
            {
                File.Copy(newVersionPath, Database.Store.ContentPath(Number, Version), true);
                Database.Rec.Documents.Add(Rec);
                newVersionPath = null;
            }
            Database.Store.Save();
        }

        // Plumbing: typed profile values kept as ValueRec records.

        private string ClassName => Store.Text(Stored(imProfileAttributeID.imProfileClass));

        private void RequireSaved()
        {
            if (Number == 0)
            {
                throw new InvalidOperationException("The document has not been checked in yet");
            }
        }

        private static void ClearCheckout(DocRec rec)
        {
            rec.CheckedOutBy = null;
            rec.CheckoutPath = null;
            rec.CheckoutComment = null;
        }

        private void WriteContent(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.Copy(Database.Store.ContentPath(Number, Version), path, true);
        }

        private object Stored(imProfileAttributeID id)
        {
            ValueRec rec = Rec.Values.FirstOrDefault(v => v.Id == id);
            if (rec == null)
            {
                return null;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (rec.Type)
            {
                case "bool": return bool.Parse(rec.Text);
                case "int": return int.Parse(rec.Text, inv);
                case "decimal": return decimal.Parse(rec.Text, inv);
                case "date": return DateTime.Parse(rec.Text, inv, DateTimeStyles.RoundtripKind);
                default: return rec.Text ?? "";
            }
        }

        private void Put(imProfileAttributeID id, object value)
        {
            Rec.Values.RemoveAll(v => v.Id == id);
            if (value == null)
            {
                return;
            }
            ValueRec rec = new ValueRec { Id = id, Text = Store.Text(value) };
            if (value is bool)
            {
                rec.Type = "bool";
            }
            else if (value is int || value is short || value is byte)
            {
                rec.Type = "int";
            }
            else if (value is long || value is float || value is double || value is decimal)
            {
                rec.Type = "decimal";
                rec.Text = Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
            else if (value is DateTime)
            {
                rec.Type = "date";
                rec.Text = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            Rec.Values.Add(rec);
        }
    }
}
