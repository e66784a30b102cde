/*
 * Keeps a static list of service providers and uses it to fill a channel's service table: when a
 * channel is created, each provider adds local services, and when it opens, each announced remote
 * name gets a proxy from the first provider that builds one, or else a generic proxy.
 */
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using System;
using IServiceProvider = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol.IServiceProvider;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core
{
	// ServiceManager is a "service provider" registry. A service provider is 
	// responsible for creating instances of services available on a channel.
	public class ServiceManager 
	{
        private class ServiceProvider : IServiceProvider
        {
            private readonly string _packageName = typeof (LocatorProxy).Namespace;

            public IService[] GetLocalService(IChannel channel)
            {
                return new IService[] {new DiagnosticsService(channel)};
            }

            public IService GetServiceProxy(IChannel channel, string serviceName)
            {
                IService proxy = null;
                // For the service name Memory, this looks up the type named by LocatorProxy's
                // namespace plus .MemoryProxy; Type.GetType without an assembly name searches only
                // the calling assembly and mscorlib, and the type needs a constructor that takes
                // the channel.
                var proxyName = _packageName + "." + serviceName + "Proxy";

                var type = Type.GetType(proxyName);

                if (type != null)
                {
                    Protocol.Protocol.Debug("Creating " + serviceName + " proxy for " + channel);
                    proxy = (IService)Activator.CreateInstance(type, channel);
                }

                return proxy;
            }
        }

		private static readonly ICollection<IServiceProvider> Providers = new List<IServiceProvider>();

		/// <summary>
		/// The default provider is registered first, so it is asked before any provider added
		/// later.
		/// </summary>
		static ServiceManager() {
            AddServiceProvider(new ServiceProvider());
		}

		public static void AddServiceProvider(IServiceProvider provider) {
			Providers.Add(provider);
		}

		public static void RemoveServiceProvider(IServiceProvider provider) {
			Providers.Remove(provider);
		}

        public static void OnChannelCreated(IChannel channel, Dictionary<string, IService> services) {
	        // Let service provider know a new channel was created,
	        // call GetLocalService on all service providers:
	        foreach(IServiceProvider p in Providers){
		        IService[] local_services = p.GetLocalService(channel);
		        if (local_services == null) continue;
		        foreach (var service in local_services){
			        // Names already present are skipped, so the earliest provider in the list
			        // keeps a name.
			        if (services.ContainsKey(service.GetName())) continue;
			        services.Add(service.GetName(), service);
		        }
	        }
        }

		// Let service provider know a channel was opened,
		// call GetServiceProxy on all service providers:
        public static void OnChannelOpened(IChannel channel, ICollection<string> serviceNames, Dictionary<String, IService> services) {
            foreach (string name in serviceNames)
            {
				foreach(IServiceProvider p in Providers){
			        // Providers are tried in registration order, and the first non-null proxy
			        // wins; services must not already hold the name, because Dictionary.Add throws
			        // on a duplicate key.
			        IService proxy = p.GetServiceProxy(channel, name);
			        if (proxy == null) continue;
			        services.Add(name,proxy);
			        break;
		        }
		        // A name that no provider recognizes still gets a GenericProxy, so every announced
		        // name ends up in services.
		        if (!services.ContainsKey(name)) {
			        services.Add(name, new GenericProxy(channel, name));
		        }
            }
        }
	}
}
