/*
 * Maps between source positions and target addresses by forwarding each query to the line-number
 * proxy of the Target given at construction, always passing that target's process context id. Each
 * overload ends in one of two proxy calls, and the proxy's CodeLocation results come back as a
 * list of ICodeLocation.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    using System.Collections.Generic;
    using System.Linq;
    using Teltarex.Studio.Services;
    using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

    public class DebugLineInfo : IDebugLineInfo
    {
        private readonly Target mTarget;

        public DebugLineInfo(Target target)
        {
            this.mTarget = target;
        }

        public IList<Studio.Services.ICodeLocation> From(string file, ulong line)
        {
            // Column 0 is passed when the caller knows only the line.
            return this.From(file, line, 0);
        }

        public IList<Studio.Services.ICodeLocation> From(string file, ulong line, ulong column)
        {
            List<CodeLocation> il; //list of codelocations
            // Line and column are narrowed from ulong to int to fit the proxy signature, and the
            // out list is converted on the next line without a null check.
            this.mTarget.LineNumbersProxy.MapSourceCodeToAddresses(this.mTarget.ProcessesContextid, file, (int)line, (int)column, out il);
            var list = il.ToList<Studio.Services.ICodeLocation>(); //convert to ICodeLocations so IDebugInfo can return as interface
            return list;
        }

        public IList<Studio.Services.ICodeLocation> From(ulong startAddress, ulong endAddress)
        {
            List<CodeLocation> il;
            this.mTarget.LineNumbersProxy.MapAddressToSourceCode(this.mTarget.ProcessesContextid, startAddress,endAddress, out il);
            var list = il.ToList<Studio.Services.ICodeLocation>(); //convert to ICodeLocations so IDebugInfo can return as interface
            return list;
        }

        public IList<Studio.Services.ICodeLocation> From(ulong address)
        {
            // A single address is looked up as a one-address range; for example, From(0x100) asks
            // the proxy for 0x100 through 0x100.
            return this.From(address, address);
        }
    }
}
