/*
 * Lists the user kinds that can be chosen: all, internal, or external.
 */
namespace PriraTor.Connectors.WorkSite.Library
{
	internal enum UserTypes
	{
		All = 0,
		Internal = 1,
		External = 2
	}
}
