// Stand-in for Microsoft.VisualStudio.ExtensionManager.IVsExtensionManager of the Visual Studio
// extension manager assembly (not served by any package): only the member the target service calls.
using System.Collections.Generic;

namespace Microsoft.VisualStudio.ExtensionManager
{
    /// <summary>
    /// The IDE's installed extensions.
    /// </summary>
    public interface IVsExtensionManager
    {
        /// <summary>
        /// The full paths of the content of the given type that the enabled extensions declare.
        /// </summary>
        IEnumerable<string> GetEnabledExtensionContentLocations(string contentTypeName);
    }
}
