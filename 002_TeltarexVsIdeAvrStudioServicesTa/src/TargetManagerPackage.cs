using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;

using IProfferService = Microsoft.VisualStudio.Shell.Interop.IProfferService;

using Teltarex.VsIde.AvrStudio.Services.TargetService.UI;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell. This package
    /// uses the helper classes defined inside the Managed Package Framework (MPF) to do it: it derives
    /// from the Package class that provides the implementation of the IVsPackage interface and
    /// uses the registration attributes defined in the framework to register itself and its
    /// components with the shell. These attributes tell the pkgdef creation utility what data to put
    /// into .pkgdef file.
    /// </summary>
    /// <remarks>
    /// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\9.0")]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)] // Info on this package for Help/About
    [ProvideLoadKey("Standard", "1.0", "AVR Studio Target Manager", "Teltarex Corporation", 104)]
    [ProvideMenuResource(1000, 1)]
    [ProvideOptionPage(typeof(TargetManagerOptions), "Tools", "Tool settings", 113, 114, true)]
    [ProvideToolWindow(typeof(Teltarex.VsIde.AvrStudio.Services.TargetService.TCFPeersWindow))]
    [ProvideToolWindow(typeof(Teltarex.VsIde.AvrStudio.Services.TargetService.XdkWindow), MultiInstances = true, Style = VsDockStyle.MDI, Transient = true)]
    [ProvideService(typeof(Teltarex.Studio.Services.STargetService))]
    [Guid("862171d0-4dac-4e71-9205-7714a7992e1f")]
    [ComVisible(true)]
    [ProvideAutoLoad("{ADFC4E64-0397-11D1-9F4E-00A0C911004F}")]
    public sealed class TargetManagerPackage : Package
    {
        #region Public useful members
        /// <summary>
        /// Set by the constructor to the one package instance; the static window helpers below use
        /// it, so they must not run before the package is constructed.
        /// </summary>
        public static TargetManagerPackage s_mServiceProvider;

        /// <summary>
        /// Handed from GetOrCreateXdkWindow to the XdkWindow being created, since FindToolWindow
        /// takes no content argument; set just before creation.
        /// </summary>
        public static object xdkWindowContent;
        public static string xdkWindowCaption;

        private EnvDTE.DTEEvents dteEvents;

        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require
        /// any Visual Studio service because at this point the package object is created but
        /// not sited yet inside Visual Studio environment.
        /// </summary>
        public TargetManagerPackage()
        {
            // make sure only one instance of this object is created
            if (s_mServiceProvider != null)
                throw new Exception("Only one package allowed");

            // The instance is published before anything else so that static callers can reach it;
            // a second construction throws instead of replacing it.
            s_mServiceProvider = this;
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering constructor for: {0}", this.ToString()));
        }

        #endregion
        #region Package Members

        /// <summary>
        /// Called once the package is sited: offers the target service, adds the command that
        /// shows the TCF peers window and lets the IDE's service lookups go through this package.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            Teltarex.Studio.Services.ATServiceProvider.ServiceProvider = this;
            ((IServiceContainer)this).AddService(typeof(Teltarex.Studio.Services.STargetService), CreateService, true);
            OleMenuCommandService commands = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commands != null)
                commands.AddCommand(new MenuCommand(ShowTcfPeersWindow, new CommandID(GuidList.guidTargetManagerCmdSet, (int)PkgCmdIDList.targetsView)));
        }

        /// <summary>
        /// Returns a new TargetService only for STargetService and null for any other type.
        /// </summary>
        private object CreateService(IServiceContainer container, Type serviceType)
        {
            if (typeof(Teltarex.Studio.Services.STargetService) == serviceType)
            {
                return new TargetService();
            }
            return null;
        }

        #endregion

        /////////////////////////////////////////////
        #region SERVICE WINDOW MANAGEMENT

        public static ToolWindowPane GetOrCreateXdkWindow(string caption, object content)
        {
            // The instance id comes from the caption's hash, so the same caption always finds the
            // same window. Abs keeps it non-negative, but a hash of int.MinValue makes Abs throw
            // OverflowException.
            ToolWindowPane xdkWindow = s_mServiceProvider.FindToolWindow(typeof(XdkWindow), System.Math.Abs(caption.GetHashCode()), false);
            // When content is null, only an existing window is looked up and nothing is created;
            // the result can then be null.
            if (xdkWindow == null && content != null)
            {
                // The statics must be set before the creating call, because the new window reads
                // them while it is being built.
                xdkWindowCaption = caption;
                xdkWindowContent = content;
                xdkWindow = s_mServiceProvider.FindToolWindow(typeof(XdkWindow), System.Math.Abs(caption.GetHashCode()), true);
            }
            return xdkWindow;
        }

        /// <summary>
        /// This function is the callback used to execute a command when the a menu item is clicked.
        /// </summary>
        private void ShowTcfPeersWindow(object sender, EventArgs e)
        {
            // Getting the target service starts the TCF protocol that the peer list and log viewer use.
            GetService(typeof(Teltarex.Studio.Services.STargetService));
            // Get the instance number 0 of this tool window. This window is single instance so this instance
            // is actually the only one.
            // The last flag is set to true so that if the tool window does not exists it will be created.
            ToolWindowPane window = this.FindToolWindow(typeof(TCFPeersWindow), 0, true);
            // A pane without a frame cannot be shown, so this case is treated the same as a failed
            // creation.
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }

            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }

        #endregion SERVICE WINDOW MANAGEMENT

        #region OPTIONS MANAGEMENT

        public TargetManagerOptions TargetManagerOptions
        {
            get
            {
                // Any failure to get the options page is turned into null, so callers must check
                // for null.
                try
                {
                    TargetManagerOptions options = (TargetManagerOptions)GetDialogPage(typeof(TargetManagerOptions));
                    return options;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
        #endregion
    }
}
