/*
 * Message service that returns contexts by id and lists child ids. Its listener hears about added,
 * changed and removed IMessageContext objects and received IMessageServiceMessage items. Note that
 * GetContext is typed IDeviceContext.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
    public interface IMessageService : IService
    {
        IDeviceContext GetContext(String id);
        List<String> GetChildren(String id);
    }
    
    public interface IMessageServiceListener 
    {
        void ContextAdded(List<IMessageContext> contexts);
        void ContextChanged(List<IMessageContext> contexts);
        void ContextRemoved(List<String> contextIds);
        void MessageReceived(IMessageServiceMessage message);
    }
}
