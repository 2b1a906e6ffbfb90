// Stand-in for the host platform's connector SDK (PriraTor.Connectors.Sdk), written for this project
// because the real SDK is not available. Only the parts the WorkSite connector uses are present.

namespace PriraTor.Connectors.Sdk.Common.Diagnostics
{
    /// <summary>Gives this namespace a type, as connector files import it.</summary>
    internal static class DiagnosticsInfo
    {
        public const string Name = "Diagnostics";
    }
}
