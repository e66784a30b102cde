/*
 * Service that produces AvrDisassemblyData arrays in one of two ways. It can work from a caller's
 * character buffer for a named architecture, or from a process context at an address and length,
 * with readFromMem as an extra flag.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
    public interface IDisassemblyService : IService
    {
        AvrDisassemblyData[] DisassembleBuffer(string arch, List<Char> buffer);

        AvrDisassemblyData[] Disassemble(string processContext, bool readFromMem, ulong address, int length);
    }
}
