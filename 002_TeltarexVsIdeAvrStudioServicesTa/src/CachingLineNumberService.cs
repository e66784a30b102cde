/*
 * Wraps another ILineNumbers so that address-to-source lookups are remembered and a repeated query
 * skips the wrapped service, while GetObjectFileInfo and MapSourceCodeToAddresses pass straight
 * through without caching. Results stay stored per address range until Flush empties the store,
 * and every read or write of the store happens under a lock on the instance.
 */
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    public class CachingLineNumberService : LineNumbersProxy
    {
        public CachingLineNumberService(ILineNumbers impl)
        {
            pimpl = impl;
        }

        public override string GetName()
        {
            return "CachedLineNumbers";
        }

        public void Flush()
        {
            lock (this)
            {
                _lineNumberCache.Clear();
            }
        }

        public override void MapAddressToSourceCode(string process_id, ulong saddr, ulong eaddr, out System.Collections.Generic.List<Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.CodeLocation> ar)
        {
            // The key is the start address and the range length in hex. For example, saddr 0x100
            // and eaddr 0x140 give "100:40".
            string key = saddr.ToString("X") + ":" + (eaddr - saddr).ToString("X");
            lock (this)
            {
                if (_lineNumberCache.ContainsKey(key))
                {
                    ar = _lineNumberCache[key];
                    return;
                }
            }
            // The lock is released during the wrapped call. Two threads that miss on the same key
            // both query it, and whichever stores last wins.
            pimpl.MapAddressToSourceCode(process_id, saddr, eaddr, out ar);
            lock (this)
            {
                _lineNumberCache[key] = ar;
            }
        }

        public override void GetObjectFileInfo(string objectFile, out System.Collections.Generic.List<Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.ObjectFileInfo> lstObjFileInfo)
        {
            pimpl.GetObjectFileInfo(objectFile, out lstObjFileInfo);
        }

        public override void MapSourceCodeToAddresses(string process, string file, int line, int col, out System.Collections.Generic.List<Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.CodeLocation> ar)
        {
            pimpl.MapSourceCodeToAddresses(process, file, line, col, out ar);
        }

        private ILineNumbers pimpl;
        private Dictionary<string, List<CodeLocation>> _lineNumberCache = new Dictionary<string, List<CodeLocation>>();
    }

}
