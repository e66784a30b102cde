/*
 * A lazily created single instance that starts watching WMI for Win32_DeviceChangeEvent as soon as
 * it is constructed. It raises DeviceChangedEvent, with no details, for each change. Stop ends the
 * watching, but Instance keeps returning the same stopped object.
 */
using System.Management;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    internal class WmiDeviceListener
    {
        private readonly WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");
        private readonly ManagementEventWatcher watcher;

        private WmiDeviceListener()
        {
            watcher = new ManagementEventWatcher(query);
            watcher.EventArrived += (sender, args) => DeviceChangedEvent?.Invoke();
            watcher.Start();
        }

        public void Stop()
        {
            watcher.Stop();
        }

        public delegate void DeviceChangedEventDelegate();

        public event DeviceChangedEventDelegate DeviceChangedEvent;

        private static WmiDeviceListener instance;

        public static WmiDeviceListener Instance => instance ?? (instance = new WmiDeviceListener());
    }
}
