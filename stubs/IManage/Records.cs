// Stand-in for iManage Work's COM library and server (not the real iManage product), written for this project.
// Records of the on-disk store (store.xml and the embedded SampleData.xml share this format).
// They are public only because XmlSerializer processes public types alone; callers must not use them.
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace IManage.Internal
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [XmlRoot("Store")]
    public class StoreData
    {
        [XmlElement("User")] public List<UserRec> Users = new List<UserRec>();
        [XmlElement("Group")] public List<GroupRec> Groups = new List<GroupRec>();
        [XmlElement("Database")] public List<DatabaseRec> Databases = new List<DatabaseRec>();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class UserRec
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Password;
        [XmlAttribute] public string FullName;
        [XmlAttribute] public string DomainName;
        [XmlAttribute, DefaultValue(false)] public bool IsExternal;
        [XmlAttribute] public string Email;
        [XmlAttribute] public string Email2;
        [XmlAttribute] public string Email3;
        [XmlAttribute] public string Email4;
        [XmlAttribute] public string Email5;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GroupRec
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string FullName;
        [XmlAttribute, DefaultValue(false)] public bool IsExternal;
        [XmlElement("Member")] public List<string> Members = new List<string>();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class DatabaseRec
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public int NextDocNumber;
        [XmlAttribute] public int NextFolderId;
        [XmlElement("Class")] public List<ClassRec> Classes = new List<ClassRec>();
        [XmlElement("Custom")] public List<CustomRec> Customs = new List<CustomRec>();
        [XmlElement("Folder")] public List<FolderRec> Folders = new List<FolderRec>();
        [XmlElement("Document")] public List<DocRec> Documents = new List<DocRec>();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class ClassRec
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Description;
        [XmlAttribute] public string Parent;     // null for a class, the class name for a subclass
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class CustomRec
    {
        [XmlAttribute] public int Attr;          // N of imPAttrCustomN
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Description;
        [XmlAttribute] public string Parent;     // name of a value of custom attribute N-1, or null
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class PropRec
    {
        [XmlAttribute] public string Name;
        [XmlText] public string Value;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class AclRec
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public imAccessRight Right;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class SecurityRec
    {
        [XmlAttribute, DefaultValue(imSecurityType.imPublic)] public imSecurityType Visibility;
        [XmlElement("User")] public List<AclRec> Users = new List<AclRec>();
        [XmlElement("Group")] public List<AclRec> Groups = new List<AclRec>();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class FolderRec
    {
        [XmlAttribute] public int Id;
        [XmlAttribute, DefaultValue(false)] public bool Workspace;
        [XmlAttribute, DefaultValue(0)] public int Parent;   // 0 = top level
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Description;
        [XmlAttribute] public string Owner;
        [XmlElement("Property")] public List<PropRec> Props = new List<PropRec>();
        public SecurityRec Security = new SecurityRec();
        [XmlElement("Filed")] public List<int> Filed = new List<int>();   // document numbers
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class ValueRec
    {
        [XmlAttribute] public imProfileAttributeID Id;
        [XmlAttribute, DefaultValue("string")] public string Type = "string";   // string, bool, int, decimal, date
        [XmlText] public string Text;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class DocRec
    {
        [XmlAttribute] public int Number;
        [XmlAttribute] public int Version;
        [XmlAttribute] public string Extension;
        [XmlAttribute, DefaultValue(false)] public bool DeclaredAsRecord;
        [XmlAttribute] public string CheckedOutBy;   // null when not checked out
        [XmlAttribute] public string CheckoutPath;
        [XmlAttribute] public string CheckoutComment;
        [XmlElement("Value")] public List<ValueRec> Values = new List<ValueRec>();
        [XmlElement("Property")] public List<PropRec> Props = new List<PropRec>();
        public SecurityRec Security = new SecurityRec();
    }
}
