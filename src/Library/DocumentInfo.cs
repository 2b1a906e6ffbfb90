/*
 * Holds a read-only snapshot of a document's database name, number and version; Parse turns a null
 * document into null instead of throwing.
 */
namespace PriraTor.Connectors.WorkSite.Library
{
    internal class DocumentInfo
    {
        private DocumentInfo(IManage.IManDocument document)
        {
            this.Database = document.Database.Name;
            this.Number = document.Number;
            this.Version = document.Version;
        }

        public static DocumentInfo Parse(IManage.IManDocument document) => document == null ? null : new DocumentInfo(document);

        public string Database { get; }

        public int Number { get; }

        public int Version { get; }
    }
}
