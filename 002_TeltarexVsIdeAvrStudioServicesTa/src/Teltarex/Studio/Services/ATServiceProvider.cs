using System;
using Teltarex.Studio.Services.Device;
using Teltarex.Studio.Services.Tool;

namespace Teltarex.Studio.Services
{
	/// <summary>
	/// Hands out the IDE's services. It keeps none itself: each is asked for, at each call, from
	/// the service provider that the host hands in (in the IDE the package); without one, every
	/// service is null.
	/// </summary>
	public sealed class ATServiceProvider
	{
		private static readonly ATServiceProvider s_instance = new ATServiceProvider();

		private ATServiceProvider()
		{
		}

		/// <summary>
		/// The object handed to scripts, which reach the services through it.
		/// </summary>
		public static ATServiceProvider Instance
		{
			get { return s_instance; }
		}

		/// <summary>
		/// The host's service provider, set by the host before the services are used.
		/// </summary>
		public static IServiceProvider ServiceProvider { get; set; }

		/// <summary>
		/// Gets the service registered under <typeparamref name="S"/> as <typeparamref name="I"/>,
		/// or null when there is none.
		/// </summary>
		public static I GetService<S, I>() where I : class
		{
			IServiceProvider provider = ServiceProvider;
			return provider == null ? null : provider.GetService(typeof(S)) as I;
		}

		public static IStatusService StatusService
		{
			get { return GetService<IStatusService, IStatusService>(); }
		}

		public static IDialogService DialogService
		{
			get { return GetService<IDialogService, IDialogService>(); }
		}

		public static IPackService PackService
		{
			get { return GetService<IPackService, IPackService>(); }
		}

		public static IDeviceInfoService DeviceService
		{
			get { return GetService<IDeviceInfoService, IDeviceInfoService>(); }
		}

		public static IEventsService EventsService
		{
			get { return GetService<IEventsService, IEventsService>(); }
		}

		public static IDataBreakpointService DataBreakpointService
		{
			get { return GetService<IDataBreakpointService, IDataBreakpointService>(); }
		}

		public static IToolInfoService ToolService
		{
			get { return GetService<IToolInfoService, IToolInfoService>(); }
		}

		public static IStudioInfoService StudioInfoService
		{
			get { return GetService<IStudioInfoService, IStudioInfoService>(); }
		}
	}
}
