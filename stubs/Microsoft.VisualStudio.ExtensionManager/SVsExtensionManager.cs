// Stand-in for Microsoft.VisualStudio.ExtensionManager.SVsExtensionManager of the Visual Studio
// extension manager assembly (not served by any package): the key the IDE offers the extension
// manager under.
namespace Microsoft.VisualStudio.ExtensionManager
{
    /// <summary>
    /// The service key of <see cref="IVsExtensionManager"/>.
    /// </summary>
    public interface SVsExtensionManager
    {
    }
}
