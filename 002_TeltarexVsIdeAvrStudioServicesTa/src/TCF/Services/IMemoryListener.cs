/*
 * Receives the string id of a memory context that is reported as changed.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
    public interface IMemoryListener
    {
        void OnMemoryChanged(String contextId);
    }
}
