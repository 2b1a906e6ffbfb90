/*
 * Defines option sets for the WorkSite connector: how a saved document is stored, what a lookup
 * searches, what kind of object is browsed, how a parent location is picked, and which profile or
 * workspace field a search matches.
 */
namespace PriraTor.Connectors.WorkSite
{
	internal enum SaveAsOption
	{
		NewDocument = 0,
		ReplaceOriginal = 1,
		NewVersion = 2
	}
}
namespace PriraTor.Connectors.WorkSite
{
	internal enum SearchModes
	{
		CustomAttribute = 0,
		DocumentClasses = 1,
		DocumentSubClasses = 2,
		Users = 3
	}
}
namespace PriraTor.Connectors.WorkSite.Library
{
	internal enum BrowseObjectType
	{
		Folder = 0,
		File = 1,
		Workspace = 2
	}
	internal enum ParentSelectionMode
	{
		None = 0,
		DocumentReplaceVersion = 1,
		DocumentNewVersion = 2,
		FolderByID = 3,
		PrivateSearchFolder = 4,
		PublicSearchFolder = 5,
		WorkspaceByName = 6,
		WorkspaceByDescription = 7,
		WorkspaceByCustomProperty = 8
	}
	internal enum ProfileSearchFields
	{
		Name = 0,
		Description = 1,
		DocumentNumber = 2,
		ObjectId = 3,
		CustomProperty1 = 4,
		CustomProperty2 = 5,
		ParentName = 6
	}
	internal enum WorkspaceSearchFields
	{
		Name = 0,
		Description = 1,
		CustomProp = 2
	}
}
