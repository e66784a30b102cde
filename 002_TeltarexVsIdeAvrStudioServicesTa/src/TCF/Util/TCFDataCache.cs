using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Util
{
    /**
     * Helper class for data caches.
     */
    public abstract class TCFDataCache<T> : IRunnable
    {
        private Exception error;
        private bool valid;
        private bool posted;
        private T data;
        private HashSet<IRunnable> waiting_list = new HashSet<IRunnable>();

        protected IChannel channel;
        protected IToken command;

        public TCFDataCache(IChannel channel)
        {
            this.channel = channel;
        }

        /**
         * If there is at least one runnable waiting, post to the dispatch thread.
         */
        void Post()
        {
            // At most one dispatch-queue entry per cache; Run clears the flag.
            if (posted)
                return;
            if (waiting_list.Count() == 0)
                return;
            Protocol.Protocol.InvokeLater(this);
            posted = true;
        }

        /**
         * Return true if data is currently valid.
         */
        public bool IsValid()
        {
            return valid;
        }

        /**
         * Return true if data is currently being retrieved.
         */
        public bool IsPending()
        {
            return command != null;
        }

        /**
         * Return error, if any.
         */
        public Exception GetError()
        {
            return error;
        }

        /**
         * Get this cache content.
         * Should be used only after cache is validated.
         */
        public T GetData()
        {
            return data;
        }

        /**
         * Dispatch thread (not command server) entry point.
         */
        public void Run()
        {
            // Cleared first, so callbacks that re-validate can post this cache again.
            posted = false;
            // Snapshot then clear, so callbacks registering through Wait land in the next round,
            // not this loop.
            IRunnable[] arr = waiting_list.ToArray();
            waiting_list.Clear();
            foreach (IRunnable r in arr) {
                if (r is TCFDataCache<T> && ((TCFDataCache<T>)r).posted) {
                    // Already posted: it will run later from the dispatch queue
                    continue;
                }
                r.Run();
            }
        }

        public void Wait(IRunnable cb)
        {
            // Null is ignored, and the set makes repeated registration of one callback a no-op.
            if (cb != null)
                waiting_list.Add(cb);
        }

        public bool Validate()
        {
            // Disconnected caches count as valid, with default data and no error, so waiters are
            // released.
            if (channel.GetState () != IChannelConstants.STATE_OPEN) {
                // Validate with no data
                error = null;
                command = null;
                valid = true;
                data = default(T);
            }
            else {
                // A retrieval is already in flight, and Set will post the waiters.
                if (command != null)
                    return false;
                // False means results arrive later through Set.
                if (!valid && !StartDataRetrieval())
                    return false;
            }
            // Reached only when data is ready.
            Post();
            return true;
        }

        /**
         * To be called by command client (not dispatch thread) after data retrieval is done.
         * It records data or error, and free the 'command' token.
         * @param token - comand handle
         * @param error - command error or null on success
         * @param data - data or null on error
         */
        public void Set(IToken token, Exception error, T data)
        {
            // Replies for a cancelled or replaced token are dropped.
            if (command != token)
                return;
            command = null;
            // Data arriving after a disconnect is discarded, matching the state Validate sets.
            if (channel.GetState() != IChannelConstants.STATE_OPEN)
                data = default(T);
            this.error = error;
            this.data = data;
            valid = true;
            Post();
        }

        /**
         * Set the cache to given data and free the command (if any).
         */
        public void Reset(T data)
        {
            // Cancelling clears the token, so a late Set for it is ignored.
            if (command != null) {
                command.Cancel();
                command = null;
            }
            this.data = data;
            this.error = null;
            valid = true;
            Post();
        }

        /**
         * Invalidate the cache.
         */
        public void Reset()
        {
            // A pending command is kept, unlike in Cancel, so its reply is still accepted by Set.
            error = null;
            valid = false;
            data = default(T);
            Post();
        }

        public void Cancel()
        {
            if (command != null) {
                command.Cancel();
                command = null;
            }
            error = null;
            valid = false;
            data = default(T);
            Post();
        }

        /**
         * Start cache data retrieval.
         * @return true if data is valid and no further action is needed.
         * If data retrieval is done as a set of asynchronous commands, it should
         * return false indicating that cache is not valid and should be populated later.
         */
        protected abstract bool StartDataRetrieval();

        public string ToString()
        {
            var sb = new StringBuilder();
            sb.Append('[');
            if (valid)
                sb.Append("valid,");
            if (posted)
                sb.Append("posted,");
            if (error != null) {
                sb.Append("error,");
            }
            sb.Append("data=");
            sb.Append(data == null ? "null" : data.ToString());
            sb.Append(']');
            return sb.ToString();
        }
    }
}
