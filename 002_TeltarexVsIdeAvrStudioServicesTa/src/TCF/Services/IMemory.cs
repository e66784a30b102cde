/*
 * Memory service that hands out Memory.IMemoryContext objects by id and lists child ids. It reads
 * and writes bytes of a context at an address, given a word size, a byte count and a mode, and
 * tells IMemoryListener objects about changes. Both read overloads also return failing ranges as a
 * MemoryError array; only the second read and the write report an IStatus.
 */
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
    public interface IMemory : IService
    {
        Memory.IMemoryContext GetContext(String contextId);
        List<String> GetChildren(String contextId);
		byte[] GetMemory(String contextId, ulong address, int wordSize, int byteCount, int mode, out MemoryError[] errRanges);
		byte[] GetMemory(String contextId, ulong address, int wordSize, int byteCount, int mode, out MemoryError[] errRanges, out Teltarex.Studio.Services.IStatus status);
        List<String> SetMemory(String contextId, ulong address, int wordSize, int byteCount, int mode, byte[] byteArray, out Teltarex.Studio.Services.IStatus status);
        void AddListener(IMemoryListener listener);
        void RemoveListener(IMemoryListener listener);
    }
}
