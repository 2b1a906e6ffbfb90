/*
 * Lists how an action can end: success, cancellation, or error.
 */
namespace PriraTor.Connectors.WorkSite.Library
{
	internal enum ActionResults
	{
		Success = 0,
		Cancelled = 1,
		Error = 2
	}
}
