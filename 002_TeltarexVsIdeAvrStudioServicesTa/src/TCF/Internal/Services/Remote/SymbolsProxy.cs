/*
 * Forwards getContext and getChildren commands for the Symbols service over the channel. A
 * context's property map becomes a SymbolInfo through ParseResult, and a child list becomes
 * strings through DoStringListCommand.
 */
using System.Collections.Generic;

using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class SymbolsProxy : ISymbols
    {
        private AbstractChannel channel;

        public SymbolsProxy(AbstractChannel channel)
        {
            this.channel = channel;
        }

        #region IService Members

        public string GetName()
        {
            return "Symbols";
        }
        #endregion
        #region ISymbols Members

        public SymbolInfo GetContext(string id)
        {
            IStatus status;
            // The status from DoCommand is not examined, so the caller gets only ParseResult's
            // output.
            return AbstractChannel.ParseResult<SymbolInfo>(channel.DoCommand<Dictionary<string, object>>(this, "getContext", new object[] { id }, out status));
        }

        public List<string> GetChildren(string contextId)
        {
            IStatus status;
            // The status is ignored here too; the list comes straight from DoStringListCommand.
            return channel.DoStringListCommand(this, "getChildren", new object[] { contextId }, out status);
        }

        #endregion
    }
}
