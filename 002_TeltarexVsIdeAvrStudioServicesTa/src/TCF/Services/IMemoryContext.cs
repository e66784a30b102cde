/*
 * Memory context interface in the Services namespace, separate from the Memory.IMemoryContext type
 * that IMemory returns; IRegistersContext.GetMemoryContext returns this one. Besides id,
 * endianness, address size, bounds and access types, it offers set, get and fill operations. These
 * take a long address, a List of char buffer or pattern, a mode, an IProgressCallback and an
 * IMemoryError.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
    public interface IMemoryContext
    {
        String getId();
        String getParentId();
        IProcessContext getProcess();
        bool isMemoryBigEndian();
        int getMemoryAddressSize();
        String getMemoryName();
        ulong getMemoryStartBound();
        ulong getMemoryEndBound();
        List<String> getMemoryAccessTypes();
		Dictionary<String, Object> getMemoryProperties();
        void setMemory(long addr, int word_size, List<char> buf, int offs, int size, int mode, IProgressCallback progress, IMemoryError error);
        void getMemory(long addr, int word_size, List<char> buf, int offs, int size, int mode, IProgressCallback progress, IMemoryError error);
        void fillMemory(long addr, int word_size, List<char> pattern, int size, int mode, IProgressCallback progress, IMemoryError error);
    }
}
