// Stand-in for iManage Work's COM library and server (not the real iManage product), written for this project.
// The "server": one folder per server name holding store.xml and the content files, seeded from SampleData.xml.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using IManage.Internal;

namespace IManage
{
    internal sealed class Store
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(StoreData));

        public readonly string Folder;
        public readonly StoreData Data;

        private Store(string folder, StoreData data)
        {
            Folder = folder;
            Data = data;
        }

        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("IMANAGE_STUB_DIR");
                return string.IsNullOrWhiteSpace(root) ? Path.Combine(Path.GetTempPath(), "imanage-stub") : root;
            }
        }

        public static Store Open(string serverName)
        {
            string name = serverName.Trim().ToLowerInvariant();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            string folder = Path.Combine(Root, name);
            string file = Path.Combine(folder, "store.xml");
            if (!File.Exists(file))
            {
                Seed(folder);
            }
            using (FileStream stream = File.OpenRead(file))
            {
                return new Store(folder, (StoreData)Serializer.Deserialize(stream));
            }
        }

        private static void Seed(string folder)
        {
            StoreData data;
            using (Stream stream = typeof(Store).Assembly.GetManifestResourceStream("IManage.SampleData.xml"))
            {
                data = (StoreData)Serializer.Deserialize(stream);
            }
            Store store = new Store(folder, data);
            Directory.CreateDirectory(Path.Combine(folder, "content"));
            foreach (DatabaseRec db in data.Databases)
            {
                foreach (DocRec doc in db.Documents)
                {
                    string name = doc.Values.Where(v => v.Id == imProfileAttributeID.imProfileDescription).Select(v => v.Text).FirstOrDefault();
                    string text = "Sample content of " + name + (doc.Version > 1 ? " (version " + doc.Version + ")" : "");
                    File.WriteAllText(store.ContentPath(doc.Number, doc.Version), text, new UTF8Encoding(false));
                }
            }
            store.Save();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "content"));
            using (MemoryStream buffer = new MemoryStream())
            {
                Serializer.Serialize(buffer, Data);
                File.WriteAllBytes(Path.Combine(Folder, "store.xml"), buffer.ToArray());
            }
        }

        public string ContentPath(int number, int version) => Path.Combine(Folder, "content", number + "_" + version + ".bin");

        public UserRec FindUser(string name) => Data.Users.FirstOrDefault(u => Same(u.Name, name));

        public GroupRec FindGroup(string name) => Data.Groups.FirstOrDefault(g => Same(g.Name, name));

        public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // Case-insensitive wildcard match: '*' stands for any run of characters; a null/empty pattern matches everything.
        public static bool Matches(string value, string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return true;
            }
            string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(value ?? "", regex, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        public static string Text(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static T Clone<T>(T record)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (MemoryStream buffer = new MemoryStream())
            {
                serializer.Serialize(buffer, record);
                buffer.Position = 0;
                return (T)serializer.Deserialize(buffer);
            }
        }
    }
}
