using System.Diagnostics;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Debug.Tests
{
    /// <summary>
    /// Base interface for tests.
    /// </summary>
    public interface ITCFTest
    {
        /// <summary>
        /// Start test execution
        /// </summary>
        void Start();
    }
}
