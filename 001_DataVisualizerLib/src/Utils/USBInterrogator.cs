/*
 * Lists the USB hubs that WMI reports through the Win32_USBHub class as simple records of device
 * ID, Plug and Play device ID and description. The query runs once per call, and the result
 * collection is read after the searcher is disposed and is then disposed itself.
 */
using System.Collections.Generic;
using System.Management;

namespace DataVisualizerLib.Utils
{
    public class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
        }
        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }

    public class USBDeviceInterogator
    {
        public static List<USBDeviceInfo> GetUSBDevices()
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            ManagementObjectCollection collection;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"Select * From Win32_USBHub"))
            {
                collection = searcher.Get();
            }

            foreach (var device in collection)
            {
                // Each property is cast to string, so a missing value is stored as null in the
                // record.
                devices.Add(new USBDeviceInfo(
                (string)device.GetPropertyValue("DeviceID"),
                (string)device.GetPropertyValue("PNPDeviceID"),
                (string)device.GetPropertyValue("Description"))
                );
            }
            collection.Dispose();
            return devices;
        }
    }
}
