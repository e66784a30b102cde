/*
 * Provides the COM-visible target service, which mostly hands queries about tools and launched
 * targets to the shared TargetTracker. Construction stores the creating thread's dispatcher in a
 * static field, hooks backend start events, starts a TCF event queue and registers it with
 * Protocol, then creates TCF peers for backends already running. Each later backend start creates
 * peers again, and a host/port match keeps duplicates out. Target Manager options are cached in a
 * static field that all instances share.
 */
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.BackendService;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using EnvDTE;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    [ComVisible(true)]
    [Guid("FFF2FE7D-4260-4926-AB80-5B762A0650D5")]
    public class TargetService : ITargetService, ITargetService2, STargetService
    {
        #region Data Members
        /// <summary>
        /// Created in InitTargetService and shut down only by the finalizer; Dispose leaves it
        /// running.
        /// </summary>
        private EventQueue m_eventQueue;
        private TargetTracker m_tracker;

        /// <summary>
        /// Reads a process-wide state flag, so every instance returns the same value.
        /// </summary>
        public bool MbInToolTipEvaluation
        {
            get
            {
                return Teltarex.AVRStudio.Internal.SystemStates.TargetManagerStates.MbIntoolTipEvaulation;
            }
        }

        #endregion

        #region Construction

        public TargetService()
        {
            InitTargetService();
        }

        /// <summary>
        /// Sets the static options before InitTargetService, so GetTargetManagerOptions then
        /// returns them without asking the package; this affects every instance.
        /// </summary>
        public TargetService(TargetManagerOptions options)
        {
            _options = options;
            InitTargetService();
        }

        /// <summary>
        /// Overwritten by every TargetService construction with the dispatcher of the thread that
        /// ran it.
        /// </summary>
        public static System.Windows.Threading.Dispatcher MainThreadDispatcher;

        private void InitTargetService()
        {

            MainThreadDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            SubscribeToBackendServiceEvents();

            // Errors while creating or starting the queue are swallowed, so the tracker and peers
            // are still set up without it.
            try
            {
                if (m_eventQueue == null)
                    m_eventQueue = new EventQueue();

                TCF.Protocol.Protocol.SetEventQueue(m_eventQueue);
                m_eventQueue.Start();
            }
            catch (Exception)
            {
            }

            m_tracker = TargetTracker.Instance;

            CreateTCFPeers();
       }

        /// <summary>
        /// Existing backends are hooked directly and later ones through the BackendAdded event. If
        /// the backend service is unavailable, nothing is hooked and peers appear only through
        /// explicit CreateTCFPeers calls.
        /// </summary>
        private void SubscribeToBackendServiceEvents()
        {
            var backendService = ATServiceProvider.GetService<SBackendService, IBackendService>();
            if (backendService != null)
            {
                foreach (IBackend backend in backendService.Backends)
                {
                    backend.StartHandler += OnBackendStarted;
                }

                backendService.BackendAdded += (IBackend backend) =>
                {
                    backend.StartHandler += OnBackendStarted;
                };

                backendService.BackendRemoved += (IBackend backend) =>
                {
                    backend.StartHandler -= OnBackendStarted;
                };
            }
        }

        /// <summary>
        /// Rescans all backends, not just the one that started; the host/port check in
        /// CreateTCFPeers stops peers already known to the locator from being created again.
        /// </summary>
        private void OnBackendStarted(IBackend backend)
        {

            CreateTCFPeers();
        }

        ~TargetService()
        {
            if (m_eventQueue != null)
            {
                m_eventQueue.Shutdown();
            }
        }

        public virtual void Dispose()
        {
        }

        #endregion

        #region external

        public List<KnownTool> GetTools()
        {
            return m_tracker.GetAllKnownTools();
        }

        /// <summary>
        /// ToList returns a new list, so callers can change it without touching the tracker's
        /// launched targets.
        /// </summary>
        public List<Target> GetTargets()
        {
            return GetLaunchedTargets().Cast<Target>().ToList();
        }

        public void AddNonDetectableTarget(string toolType, string connectionType, string serialNumber, string portName)
        {
            m_tracker.AddNonDetectableTarget(toolType, connectionType, serialNumber,portName);
        }

        public void RemoveNonDetectableTarget(string toolName)
        {
            m_tracker.RemoveNonDetectableTarget(toolName);
        }

        /// Backwards compatible Method
        public DebugTarget GetCurrentTarget()
        {
            return FindTargetForCurrentProgram();
        }

        /// <summary>
        /// With no DTE or debugger the result is null. With no current process it is the first
        /// launched target, or null if none. Otherwise both paths are expanded with
        /// Path.GetFullPath and compared with ==, so only an exact, case-sensitive match counts.
        /// </summary>
        public DebugTarget FindTargetForCurrentProgram()
        {
            var dte = Teltarex.Studio.Utilities.Shell.ShellServices.DTE();
            if (dte == null || dte.Debugger == null) return null;

            if (dte.Debugger.CurrentProcess == null)
            {
                if (m_tracker.LaunchedTargets.Count > 0) return m_tracker.LaunchedTargets[0];
                return null;
            }

            string prog = dte.Debugger.CurrentProcess.Name;

            foreach (DebugTarget target in GetLaunchedTargets())
                if (Path.GetFullPath(target.m_LaunchedExecutable) == Path.GetFullPath(prog)) return target;

            return null;
        }

        Target ITargetService.GetLaunchedTarget()
        {
            // The as cast returns null when the found target is not a Target.
            return GetLaunchedTarget() as Target;
        }

        public ITarget2 GetLaunchedTarget()
        {
            return FindTargetForCurrentProgram();
        }
        
        /// <summary>
        /// Returns the tracker's own list, not a copy.
        /// </summary>
        public IList<DebugTarget> GetLaunchedTargets()
        {
            return m_tracker.LaunchedTargets;
        }

        #endregion

        #region TCF Management

        public void AddTargetsChangedEventHandler(TargetsChangedEventHandler eventHandler)
        {
            m_tracker.AddTargetsChangedEventHandler(eventHandler);
        }

        public void RemoveTargetsChangedEventHandler(TargetsChangedEventHandler eventHandler)
        {
            m_tracker.RemoveTargetsChangedEventHandler(eventHandler);
        }

        /// <summary>
        /// Checks only non-null, running backends. A backend is skipped when any locator peer has a
        /// "Host" attribute equal to its ConnectedHost and a "Port" attribute equal to its port as
        /// text, e.g. port 4711 must match "4711". Otherwise a new BackendPeer is built and stored
        /// on the backend.
        /// </summary>
        public static void CreateTCFPeers()
        {
            var backendService = ATServiceProvider.GetService<SBackendService, IBackendService>();
            if (backendService != null)
            {
                foreach (IBackend backend in backendService.Backends.Where(backend => backend != null && backend.IsRunning))
                {
                    bool backendExists = false;
                    if (LocatorService.Peers != null)
                    {
                        IBackend checkBackend = backend;
                        if (LocatorService.Peers.Select(peer => peer.GetAttributes()).Any(attributes =>
                                    attributes.ContainsKey("Host") && attributes["Host"] == checkBackend.ConnectedHost && attributes.ContainsKey("Port") && attributes["Port"] == checkBackend.ConnectedPort.ToString()))
                        {
                            backendExists = true;
                        }
                    }

                    if (!backendExists)
                    {
                        BackendPeer backendPeer = new BackendPeer(backend);
                        backend.Peer = backendPeer;
                    }
                }
            }
        }

        /// <summary>
        /// Starts each non-null backend that is not running. When the start handler fires,
        /// OnBackendStarted then adds peers for it.
        /// </summary>
        public static void RestartBackend()
        {
            var backendService = ATServiceProvider.GetService<SBackendService, IBackendService>();

            if (backendService == null)
            {
                return;
            }

            foreach (IBackend backend in backendService.Backends.Where(backend => backend != null).Where(backend => !backend.IsRunning))
            {
                backend.Start();
            }
        }

        #endregion

        #region TargetManager options 
        /// <summary>
        /// Caches options only when they are found. If the package is null, the call returns null
        /// and the next call tries again; any exception also gives null.
        /// </summary>
        private static TargetManagerOptions _options;
        public static TargetManagerOptions GetTargetManagerOptions()
        {
            if (_options != null)
                return _options;

            try
            {
                TargetManagerPackage packageVsIdeTargetService = TargetManagerPackage.s_mServiceProvider;
                if (packageVsIdeTargetService != null)
                {
                    _options = packageVsIdeTargetService.TargetManagerOptions;
                }

                return _options;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion TargetManager options
    }
}
