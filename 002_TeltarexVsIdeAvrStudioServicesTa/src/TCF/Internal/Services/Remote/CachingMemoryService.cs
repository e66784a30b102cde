/*
 * Wraps another memory service and keeps successful reads, so repeating a read with the same
 * context, address, word size, byte count and mode returns the stored bytes and error ranges
 * without a round trip to the target. Contexts, children, the name and listeners pass straight
 * through to the wrapped service. A write or an explicit Flush empties the whole cache for every
 * context, and one lock on the instance guards both dictionaries.
 */
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    using TCF.Protocol;
    using TCF.Services;
    using IMemoryContext = TCF.Services.Memory.IMemoryContext;

    /// <summary>
    /// Memory service wrapper that caches memory reads.
    /// </summary>
    public class CachingMemoryService : IMemory
    {
        /// <summary>
        /// The wrapped service that performs every uncached read and every write.
        /// </summary>
        private IMemory service;
        /// <summary>
        /// Clears both dictionaries together under the same lock as lookups, so they always hold
        /// the same keys.
        /// </summary>
        public void Flush()
        {
            lock(this)
            {
                memCache.Clear();
                errCache.Clear();
            }
        }
        /// <summary>
        /// Store memory to avoid a roundtrip.
        /// </summary>
        private Dictionary<string, byte[]> memCache = new Dictionary<string, byte[]>();
        /// <summary>
        /// Error ranges for each cached read, stored under the same key as its bytes in memCache.
        /// </summary>
        private Dictionary<string, global::Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.MemoryError[]> errCache = new Dictionary<string, MemoryError[]>();

        public CachingMemoryService(IMemory service)
        {
            this.service = service;
        }

        public IMemoryContext GetContext(string contextId)
        {
            return service.GetContext(contextId);
        }

        public string GetName()
        {
            return service.GetName();
        }

        public List<string> GetChildren(string contextId)
        {
            return service.GetChildren(contextId);
        }

        public void AddListener(IMemoryListener listener)
        {
            service.AddListener(listener);
        }

        public void RemoveListener(IMemoryListener listener)
        {
            service.RemoveListener(listener);
        }

        public byte[] GetMemory(string contextId, ulong address, int wordSize, int byteCount, int mode, out MemoryError[] errRanges)
        {
            IStatus status;
            return GetMemory(contextId, address, wordSize, byteCount, mode, out errRanges, out status);
        }

        public byte[] GetMemory(string contextId, ulong address, int wordSize, int byteCount, int mode, out MemoryError[] errRanges, out IStatus status)
        {
            // The key joins every parameter with spaces, the address in hex: context "P1", address
            // 0x100, word size 1, 16 bytes and mode 0 give "P1 100 1 16 0".
            string key = contextId + " " + address.ToString("X") + " " + wordSize + " " + byteCount + " " + mode;

            lock (this)
            {
                if (memCache.ContainsKey(key))
                {
                    errRanges = errCache[key];
                    // A hit never reaches the target. Only successful reads are stored, so it
                    // reports success.
                    status = new Status(20100, StatusResponse.Success, "Operation successful.");
                    return memCache[key];
                }
            }
            
            // The target is read outside the lock, so a slow read does not block lookups of other
            // keys; two threads missing on the same key may both read.
            byte[] bytes = service.GetMemory(contextId, address, wordSize, byteCount, mode, out errRanges, out status);

            lock (this)
            {
                // Only a successful read is stored. Re-checked because another thread may have
                // stored this key while the lock was released; the first stored result wins.
                if (status.IsOk() && !memCache.ContainsKey(key))
                {
                    memCache.Add(key, bytes);
                    errCache.Add(key, errRanges);
                }
            }

            return bytes;
        }

        public List<string> SetMemory(string contextId, ulong address, int wordSize, int byteCount, int mode, byte[] byteArray, out IStatus status)
        {
            // Flushing first drops every cached read, for all contexts and addresses, so reads
            // after this write go to the target again.
            Flush();
            return service.SetMemory(contextId, address, wordSize, byteCount, mode, byteArray, out status);
        }
    }
}
