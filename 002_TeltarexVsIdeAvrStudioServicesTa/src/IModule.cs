using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// A module to program, or to launch (but maybe not verify)
    /// </summary>
    public interface IModule
    {
        /// <summary>
        /// Where is the PATH for the module
        /// </summary>
        string Path { get; set; }
        /// <summary>
        /// Know each module's memory type!
        /// </summary>
        string MemoryType { get; set; }
        /// <summary>
        /// To ensure debug symbols are present
        /// </summary>
        bool OnlyDebugSymbols { get; set; }
        /// <summary>
        /// Offset for this module when writing it
        /// </summary>
        ulong WriteOffset { get; set; }
        /// <summary>
        /// Ensure the module properly formatted to send to the MODULE SERVICE
        /// </summary>
        /// <returns>the properties</returns>
        Dictionary<string, object> ToPropertyDict();
    }
}
