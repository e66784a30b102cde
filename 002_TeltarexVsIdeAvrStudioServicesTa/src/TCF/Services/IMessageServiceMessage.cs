/*
 * One message handed to IMessageServiceListener.MessageReceived: an error code, user and developer
 * texts, a component name, a Severity, a ulong timestamp and two boolean checks.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Util;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
    public interface IMessageServiceMessage
    {
				DebuggerErrorCode getErrorCode();
                string getUserMessage();
                String getDeveloperUserMessage();
                string getComponent();
                Severity getSeverity();
                bool isOK();
				bool matchesSeverity();
                ulong getTimeStamp();
    }
}
