/*
 * Handle to one module. It is identified by a context id, can be matched against a path and a
 * ModuleMode, and compares through IEquatable. It reports its binary content as a list of
 * dictionaries. It writes, reads or verifies against a memory context id at an offset and size,
 * each reporting through an out IStatus.
 */
using System.Collections.Generic;

using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
    public interface IModuleContext : System.IEquatable<IModuleContext>
    {
        string GetContextId();
        bool IsContextForModule(string path, ModuleServiceConstants.ModuleMode mode);

        IList<IDictionary<string, object>> GetBinaryContentInfo(out IStatus status);

        bool WriteToMemory(string memoryContextId, ulong targetMemoryOffset, uint writeSize, ModuleServiceConstants.WriteMode writeMode, out IStatus status);
        bool ReadFromMemory(string memoryContextId, ulong sourceMemoryOffset, uint readSize, out IStatus status);
        IList<IDictionary<string, object>> VerifyMemory(string memoryContextId, ulong sourceMemoryOffset, uint readSize, out IStatus status);
    }
}
