// Stand-in for the IDE host's service provider that ATServiceProvider asks for each service
// (status, dialogs, tool and device descriptions, packs, backends); also the pack service and the
// backend service, which knows one backend: the TcfBackend stand-in at 127.0.0.1 and its port.
using System;
using System.Collections.Generic;
using System.IO;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Device;
using Teltarex.Studio.Services.Tool;
using Teltarex.VsIde.AvrStudio.Services.BackendService;

namespace StudioStandIn
{
	public class StudioServiceProvider : IServiceProvider
	{
		public readonly StatusService Status = new StatusService();
		public readonly DialogService Dialogs = new DialogService();
		public readonly BackendService Backends;
		private readonly Dictionary<Type, object> _services;

		public StudioServiceProvider(int backendPort)
		{
			Backends = new BackendService(new Backend("127.0.0.1", backendPort));
			_services = new Dictionary<Type, object> {
				{ typeof(IStatusService), Status }, { typeof(IDialogService), Dialogs },
				{ typeof(IToolInfoService), new ToolInfoService() }, { typeof(IDeviceInfoService), new DeviceInfoService() },
				{ typeof(IPackService), new PackService() }, { typeof(SBackendService), Backends } };
		}

		public object GetService(Type serviceType)
		{
			object service;
			return _services.TryGetValue(serviceType, out service) ? service : null;
		}
	}

	/// <summary>Packs live in a "packs" folder beside the stand-in, one folder a device; none sets prerequisites.</summary>
	public class PackService : IPackService, IDeviceManager
	{
		public IDeviceManager DeviceManager
		{
			get { return this; }
		}

		public string GetPackPath(string deviceName)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packs", deviceName);
		}

		public IPrerequisiteManager GetPrerequisiteManager(string deviceName)
		{
			return null;
		}
	}

	public class BackendService : IBackendService
	{
		private readonly List<IBackend> _backends;

		public BackendService(params IBackend[] backends)
		{
			_backends = new List<IBackend>(backends);
		}

		public IEnumerable<IBackend> Backends
		{
			get { return _backends; }
		}

		public event BackendEventHandler BackendAdded;

		public event BackendEventHandler BackendRemoved;

		/// <summary>No timeouts set: the target service uses its defaults.</summary>
		public IBackendServiceOptions BackendServiceOptions
		{
			get { return null; }
		}
	}

	/// <summary>A backend the host has already started; Start and ShutDown only change its state and raise the events.</summary>
	public class Backend : IBackend, IBackendOptions
	{
		public Backend(string host, int port)
		{
			ConnectedHost = host;
			ConnectedPort = port;
			IsRunning = true;
		}

		public string ConnectedHost { get; private set; }

		public int ConnectedPort { get; private set; }

		public bool IsRunning { get; private set; }

		public IBackendOptions Options
		{
			get { return this; }
		}

		public bool IsLocalBackend
		{
			get { return true; }
		}

		public object Peer { get; set; }

		public event BackendEventHandler StartHandler;

		public event BackendEventHandler ShutDownHandler;

		public void Start()
		{
			IsRunning = true;
			if (StartHandler != null)
				StartHandler(this);
		}

		public void ShutDown()
		{
			IsRunning = false;
			if (ShutDownHandler != null)
				ShutDownHandler(this);
		}
	}
}
