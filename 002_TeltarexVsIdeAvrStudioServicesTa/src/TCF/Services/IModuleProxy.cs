/*
 * Module service. It looks up IModuleContext objects by id or by path and mode, lists children,
 * adds a module from a path with an optional progProps dictionary that defaults to null, and
 * removes a module by id. Every call reports through an out IStatus.
 */
using System.Collections.Generic;

using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
    public interface IModuleProxy : IService
    {
        IModuleContext GetContext(string contextId, out IStatus status);
        IModuleContext GetContext(string path, ModuleServiceConstants.ModuleMode mode, out IStatus status);

        IList<IModuleContext> GetChildren(string contextId, out IStatus status);

        IModuleContext Add(string modulePath, ModuleServiceConstants.ModuleMode mode, out IStatus status, IDictionary<string, object> progProps = null);
        bool Remove(string contextId, out IStatus status);
    }
}
