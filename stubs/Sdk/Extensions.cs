// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>An empty sequence for null; otherwise the items without the null ones.</summary>
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> source)
        {
            return source == null ? Enumerable.Empty<T>() : source.Where(item => item != null);
        }
    }
}
