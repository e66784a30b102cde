/*
 * Keeps a client-side cache of module contexts keyed by context ID and fills it by sending
 * module-service commands through a command handler. That handler is either passed in or built
 * over a TCF channel. Add and GetContext(id) send a command and turn the returned property
 * dictionary into a cached ModuleContext. GetChildren clears the cache and refills it by calling
 * GetContext for each child ID the server lists, and GetContext(path, mode) searches the cache and
 * refreshes it through GetChildren("") on a miss. Errors come back through the out status rather
 * than as exceptions, apart from null constructor arguments and whatever the command handler or a
 * context itself throws.
 */
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class ModuleProxy : IModuleProxy, IService
    {
        #region Private members

        /// <summary>
        /// Shared status that every public method except Remove starts from; a failing step
        /// overwrites the out status with its own error.
        /// </summary>
        private static readonly IStatus s_okStatus = new Status(20100, StatusResponse.Success,
            "Operation successful.");

        /// <summary>
        /// Cache of contexts by their context ID. Only CreateAndCacheContextObject adds to it;
        /// GetChildren empties it and Remove drops single entries.
        /// </summary>
        private IDictionary<string, IModuleContext> m_moduleContexts = new Dictionary<string, IModuleContext>();
        private IServiceCommandHandler m_commandHandler = null;
        #endregion Private members

        #region Construction

        public ModuleProxy(IServiceCommandHandler commandHandler)
        {
            if (commandHandler == null)
            {
                IStatus status = new Status(20100, StatusSeverity.Error,
                    "Internal error: null passed as command handler to module proxy.");
                throw new CoreException(status);
            }

            m_commandHandler = commandHandler;
        }

        public ModuleProxy(IChannel tcfChannel)
        {
            if (tcfChannel == null)
            {
                IStatus status = new Status(20100, StatusSeverity.Error,
                    "Internal error: null passed as channel to module proxy.");
                throw new CoreException(status);
            }

            // The handler is created with GetName(), so its commands go out under the module
            // service's name.
            m_commandHandler = new ServiceCommandHandler(GetName(), tcfChannel);
        }

        #endregion Construction

        #region Member functions

        public string GetName()
        {
            return ModuleServiceConstants.ServiceName;
        }

        public IModuleContext GetContext(string contextId, out IStatus status)
        {
            status = s_okStatus;
            IModuleContext moduleContext = null;
            // A cache hit returns without any traffic and keeps the OK status; a miss asks the
            // server for the context's properties and caches the result.
            if (m_moduleContexts.ContainsKey(contextId))
                moduleContext = m_moduleContexts[contextId];
            else
            {
                IList<object> paramsList = new List<object>();
                paramsList.Add(contextId);
            
                IDictionary<string, object> contextProperties = new Dictionary<string, object>();
                bool success = m_commandHandler.SendCommand<IDictionary<string, object>>(
                    ModuleServiceConstants.Commands.GetContext, paramsList,
                    ref contextProperties, out status);

                if (success)
                    moduleContext = CreateAndCacheContextObject(contextProperties, out status);
            }

            return moduleContext;
        }

        public IModuleContext GetContext(string path, ModuleServiceConstants.ModuleMode mode, out IStatus status)
        {
            status = s_okStatus;

            // First try to get the module that has already been added.
            IModuleContext moduleContext = GetCachedContext(path, mode);
            // Lookups by path and mode work only over cached contexts, so a miss rebuilds the
            // whole cache from the server's list of all modules.
            if (moduleContext == null)
            {
                // Retrieve all the modules to get the module from the server.
                GetChildren("", out status);
            }

            // This also runs on a hit and repeats the same search. After a refresh it can still
            // give null with an OK status if the server has no matching module.
            if (status.IsOk())
                moduleContext = GetCachedContext(path, mode);

            return moduleContext;
        }

        public IList<IModuleContext> GetChildren(string contextId, out IStatus status)
        {
            IList<IModuleContext> moduleContexts = null;
            IList<object> paramsList = new List<object>();
            paramsList.Add(contextId);

            IList<object> childrenPaths = null;
            bool success = m_commandHandler.SendCommand<IList<object>>(
                ModuleServiceConstants.Commands.GetChildren, paramsList,
                ref childrenPaths, out status);

            // If the command fails, the cache stays as it was and null is returned with the
            // command's status.
            if (success)
            {
                // Clear module context cache.
                m_moduleContexts.Clear();

                // Because the cache was just cleared, GetContext misses for every child and
                // fetches it again. When every fetch succeeds, the cache afterwards holds what the
                // server listed. A null or empty list leaves the cache empty and returns an empty
                // list.
                if (childrenPaths != null && childrenPaths.Count > 0)
                {
                    // Retrieve each child module.
                    foreach (object pathObject in childrenPaths)
                    {
                        if (pathObject is string)
                        {
                            string id = pathObject as string;
                            GetContext(id, out status);
                        }
                        else
                            status = new Status(20100, StatusSeverity.Error,
                                "Unexpected object type '" + pathObject.GetType() +
                                "' received as response to 'getChildren' command.");

                        // The first failure stops the loop. The method then returns null, while
                        // the contexts fetched so far stay cached.
                        if (!status.IsOk())
                            break;
                    }
                }
            }

            if (status.IsOk())
                moduleContexts = new List<IModuleContext>(m_moduleContexts.Values);

            return moduleContexts;
        }

        public IModuleContext Add(string filePath, ModuleServiceConstants.ModuleMode mode, out IStatus status,
            IDictionary<string, object> progProps = null)
        {
            IModuleContext moduleContext = null;
            IList<object> paramsList = new List<object>();
            paramsList.Add(filePath);
            // The mode travels as its integer value. The optional program properties are appended
            // as a third parameter only when given.
            paramsList.Add((int) mode);
            if (progProps != null)
                paramsList.Add(progProps);

            IDictionary<string, object> contextProperties = new Dictionary<string, object>();
            
            bool success = m_commandHandler.SendCommand<IDictionary<string, object>>(
                ModuleServiceConstants.Commands.Add, paramsList, ref contextProperties, out status);

            if (success)
                moduleContext = CreateAndCacheContextObject(contextProperties, out status);

            return moduleContext;
        }

        public bool Remove(string contextId, out IStatus status)
        {
            // The cache entry is dropped before the command is sent, so it is gone even if the
            // server rejects the removal.
            if (m_moduleContexts.ContainsKey(contextId))
                m_moduleContexts.Remove(contextId);

            IList<object> paramsList = new List<object>();
            paramsList.Add(contextId);

            bool success = m_commandHandler.SendCommand(
                ModuleServiceConstants.Commands.Remove, paramsList,
                out status);

            return success;
        }

        #endregion Member functions

        #region Private member methods

        private IModuleContext CreateAndCacheContextObject(
            IDictionary<string, object> contextProperties,
            out IStatus status)
        {
            status = s_okStatus;
            IModuleContext moduleContext;
            try
            {
                // A CoreException while building or caching the context gives null and that
                // exception's status, and nothing is added to the cache.
                moduleContext = new ModuleContext(m_commandHandler, contextProperties);
                m_moduleContexts.Add(moduleContext.GetContextId(), moduleContext);
            }
            catch (CoreException coreException)
            {
                moduleContext = null;
                status = coreException.Status;
            }

            return moduleContext;
        }

        private IModuleContext GetCachedContext(string path, ModuleServiceConstants.ModuleMode mode)
        {
            IModuleContext moduleContext = null;
            var etr = m_moduleContexts.Values.GetEnumerator();
            // Returns the first cached context that reports a match for path and mode, in the
            // dictionary's enumeration order, or null if none matches.
            while (moduleContext == null && etr.MoveNext())
            {
                var context = etr.Current;
                if (context.IsContextForModule(path, mode))
                    moduleContext = context;
            }

            return moduleContext;
        }

        #endregion Private member methods
    }

}
