/*
 * Turns a free-form tool or device string into one known interface name, and passes progress
 * reports to a log callback and a percentage callback. InterfaceName matches the string
 * case-insensitively against each ToolDeviceInterfaceName constant in a fixed order.
 * ProgressUpdater implements TCF.Core.IIntermediateResult, keeps the latest description, progress
 * and intermediate result, and forwards each update to the two delegates it was built with.
 */
using System;
using System.Linq;
using T = System.Threading.Tasks;
using Teltarex.Studio.Services.Tool;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    public class InterfaceName
    {
        public string Current { get; private set; }
        public InterfaceName(string s = null)
        {
            if (s != null)
            {
                // The first matching name wins, so the order of these checks decides the result
                // when the input contains more than one name, for example a string with both the
                // JTAG and PDI names gives Jtag.
                if (s.ToLower().Contains(ToolDeviceInterfaceName.Jtag.ToLower())) Current = ToolDeviceInterfaceName.Jtag;
                else if (s.ToLower().Contains(ToolDeviceInterfaceName.Updi.ToLower())) Current = ToolDeviceInterfaceName.Updi;
                else if (s.ToLower().Contains(ToolDeviceInterfaceName.Pdi.ToLower())) Current = ToolDeviceInterfaceName.Pdi;
                else if (s.ToLower().Contains(ToolDeviceInterfaceName.AWire.ToLower())) Current = ToolDeviceInterfaceName.AWire;
                else if (s.ToLower().Contains(ToolDeviceInterfaceName.Isp.ToLower())) Current = ToolDeviceInterfaceName.Isp;
                else if (s.ToLower().Contains(ToolDeviceInterfaceName.Tpi.ToLower())) Current = ToolDeviceInterfaceName.Tpi;
                else if (s.ToLower().Contains(ToolDeviceInterfaceName.Hvsp.ToLower())) Current = ToolDeviceInterfaceName.Hvsp;
                else if (s.ToLower().Contains(ToolDeviceInterfaceName.Hvpp.ToLower())) Current = ToolDeviceInterfaceName.Hvpp;
                else if (s.ToLower().Contains(ToolDeviceInterfaceName.DebugWire.ToLower())) Current = ToolDeviceInterfaceName.DebugWire;
                else if (s.ToLower().Contains(ToolDeviceInterfaceName.Swd.ToLower())) Current = ToolDeviceInterfaceName.Swd;
                else Current = ToolDeviceInterfaceName.None;
            }
            else
            {
                // A null input, or one that matches nothing, gives None.
                Current = ToolDeviceInterfaceName.None;
            }
        }
        public override string ToString()
        {
            return Current;
        }

        public bool IsValidInterface()
        {
            // True only when Current is neither null, empty nor None.
            return ((!string.IsNullOrEmpty(this.Current)) && (!this.Current.Equals(ToolDeviceInterfaceName.None)));
        }
    }

    public class ProgressUpdater : TCF.Core.IIntermediateResult
    {
        readonly TargetCommands.LogMethodDelegate _logmethod;
        readonly TargetCommands.ProgressMethodDelegate _persentMethod;

        public int ProgressComplete { get; private set; }
        public int ProgressTotal { get; private set; }
        public string Description { get; private set; }
        public object[] Result { get; private set; }
        /// <summary>
        /// By default progress starts at 0 of a total of 100, so values passed to setProgress are
        /// treated as percentages.
        /// </summary>
        public ProgressUpdater(TargetCommands.ProgressMethodDelegate persentMethod, TargetCommands.LogMethodDelegate logmethod, int progressComplete = 0, int progressTotal = 100, object[] intermediateResult = null)
        {
            _logmethod = logmethod;
            _persentMethod = persentMethod;
            ProgressComplete = progressComplete;
            ProgressTotal = progressTotal;
            Description = string.Empty;
            Result = intermediateResult;
        }

        public void setProgress(string description, int progress)
        {
            Description = description;
            ProgressComplete = progress;
            // The log delegate runs before the progress delegate, and neither is checked for null.
            _logmethod(description);
            _persentMethod(progress);
        }

        public void setProgress(string description, int progress, int progressTotal)
        {
            ProgressTotal = progressTotal;
            // A total of 0 reports 0; a total of 100 passes progress through as is; any other
            // total is scaled with integer division, for example 30 of 60 gives 50 and 1 of 3
            // gives 33.
            int percentProgress = progressTotal == 0 ? 0 : progress;
            if ((progressTotal != 100) && (progressTotal != 0)) percentProgress = (100 * progress) / progressTotal;
            setProgress(description, percentProgress);
        }

        public void setIntermediateResult(object[] obj)
        {
            Result = obj;
        }

        public void setCompleted()
        {
            // Completing logs an empty description and sets progress back to 0.
            setProgress("", 0);
        }
    }
}
