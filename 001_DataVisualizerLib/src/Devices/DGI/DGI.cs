/*
 * Wraps calls into DgiLib in static methods that each take one shared lock around the call, so no
 * two threads are inside DgiLib through this class at the same time. Each wrapper forwards its
 * arguments unchanged and hands back the native status or value. The one exception is is_mbed_kit,
 * which turns the integer result into a bool. The lock is static rather than per handle, so calls
 * for different devices also wait on each other. A slow read or poll holds up every other wrapper
 * until it returns. DgiDevice is the consumer: connect writes a handle, and that handle is passed
 * to the later calls for that device.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DataVisualizerLib.Devices.DGI
{
    /// <summary>
    /// Being static gives the process a single serialization point; callers need no instance and
    /// all share the same lock.
    /// </summary>
    static class DGI
    {
        /// <summary>
        /// Single monitor taken by every wrapper below. A new wrapper that skips it can run
        /// concurrently with the others and break the one-call-at-a-time guarantee.
        /// </summary>
        private static readonly object _dgiLock = new object();

        /// <summary>
        /// DgiDevice calls this with true, sleeps, then calls it with false. The lock is released
        /// between those two calls, so other wrappers can run while the target is held in reset.
        /// </summary>
        public static int target_reset(UInt32 hndl, bool holdReset)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.target_reset(hndl, holdReset);
            }
            return result;
        }
  
        /// <summary>
        /// hndl is passed by ref, so the value DgiLib writes lands in the caller's variable while
        /// the lock is still held.
        /// </summary>
        public static void Initialize(ref UInt32 hndl)
        {
            lock (_dgiLock)
            {
                DgiLib.Initialize(ref hndl);
            }
        }

        public static void UnInitialize(UInt32 hndl)
        {
            lock (_dgiLock)
            {
                DgiLib.UnInitialize(hndl);
            }
        }

        /// <summary>
        /// Only the registration call itself is locked. A callback invoked after this returns runs
        /// without _dgiLock. The MarshalAs attribute has no marshalling effect on an ordinary
        /// managed method; conversion is decided by how DgiLib declares the parameter.
        /// </summary>
        public static void RegisterForDeviceStatusChangeNotifications(UInt32 hndl, [MarshalAs(UnmanagedType.FunctionPtr)] DgiLib.DeviceStatusChangedCallBack deviceStatusChangedCallBack)
        {
            lock (_dgiLock)
            {
                DgiLib.RegisterForDeviceStatusChangeNotifications(hndl, deviceStatusChangedCallBack);
            }
        }

        /// <summary>
        /// Same shape and same lock as the registration wrapper above, taking the same delegate
        /// type.
        /// </summary>
        public static void UnRegisterForDeviceStatusChangeNotifications(UInt32 hndl, [MarshalAs(UnmanagedType.FunctionPtr)] DgiLib.DeviceStatusChangedCallBack deviceStatusChangedCallBack)
        {
            lock (_dgiLock)
            {
                DgiLib.UnRegisterForDeviceStatusChangeNotifications(hndl, deviceStatusChangedCallBack);
            }
        }

        /// <summary>
        /// Being locked, enumeration cannot interleave with get_device_count, get_device_serial or
        /// get_device_name from another thread. Another thread can still run discover between a
        /// caller's separate calls, so a count read earlier may not match a later index lookup.
        /// </summary>
        public static void discover()
        {
            lock (_dgiLock)
            {
                DgiLib.discover();
            }
        }

        /// <summary>
        /// Only a native result of exactly 1 maps to true. A result of 0, 2 or a negative code all
        /// give false, so a failure also reads as false. DgiDevice passes the serial after
        /// StringUtils.GetBytes.
        /// </summary>
        public static bool is_mbed_kit(byte[] serial_number)
        {
            bool result;
            lock (_dgiLock)
            {
                result = DgiLib.is_mbed_kit(serial_number) == 1;
            }
            return result;
        }

        /// <summary>
        /// The device is addressed by serial bytes, not by a handle, so this can be used before
        /// connect. DgiDevice passes its Mode enum cast to int.
        /// </summary>
        public static int set_mode(byte[] sn, int nmbed)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.set_mode(sn, nmbed);
            }
            return result;
        }

        /// <summary>
        /// Pairs with the index-based lookups below: indexes given to get_device_serial and
        /// get_device_name are positions in the list this count describes.
        /// </summary>
        public static int get_device_count()
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_device_count();
            }
            return result;
        }

        /// <summary>
        /// The status is returned, and the serial text comes back through the StringBuilder rather
        /// than as the return value.
        /// </summary>
        public static int get_device_serial(int index, StringBuilder sn)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_device_serial(index, sn);
            }
            return result;
        }

        /// <summary>
        /// Same index and StringBuilder pattern as get_device_serial, but for the device name.
        /// </summary>
        public static int get_device_name(int index, StringBuilder name)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_device_name(index, name);
            }
            return result;
        }

        /// <summary>
        /// DgiDevice.IsConnected reads 0 as still connected and any other value as not.
        /// </summary>
        public static int connection_status(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.connection_status(hndl);
            }
            return result;
        }

        /// <summary>
        /// DgiDevice treats a nonzero return as failure. On success the handle written into hndl is
        /// the one it passes to every later call for that device.
        /// </summary>
        public static int connect(byte[] sn, ref UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.connect(sn, ref hndl);
            }
            return result;
        }

        /// <summary>
        /// DgiDevice wraps this in a try/catch and ignores any exception, so its own cleanup
        /// continues even if this throws.
        /// </summary>
        public static int disconnect(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.disconnect(hndl);
            }
            return result;
        }

        /// <summary>
        /// DgiDevice calls this in StartPolling, possibly while target reset is asserted, and calls
        /// stop_session in EndPolling after marking its subscriptions not running.
        /// </summary>
        public static int start_session(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.start_session(hndl);
            }
            return result;
        }

        public static int stop_session(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.stop_session(hndl);
            }
            return result;
        }

        /// <summary>
        /// interfaceId is one of the ids reported by interface_list. The generic interface_*
        /// wrappers take that id explicitly, whereas the per-interface wrappers further down are
        /// selected by name.
        /// </summary>
        public static int interface_enable(UInt32 hndl, int interfaceId, bool timestamp)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.interface_enable(hndl, interfaceId, timestamp);
            }
            return result;
        }

        public static int interface_disable(UInt32 hndl, int interfaceId)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.interface_disable(hndl, interfaceId);
            }
            return result;
        }

        /// <summary>
        /// The output goes into caller-owned arrays. length and ovfEntryCount are ref, so DgiLib's
        /// values for them are visible to the caller after the call returns.
        /// </summary>
        public static int interface_read_data(UInt32 hndl, int interfaceId,[MarshalAs(UnmanagedType.LPArray)] byte[] buffer,[MarshalAs(UnmanagedType.LPArray)] UInt64[] timestamps, ref int length,[MarshalAs(UnmanagedType.LPArray)] UInt32[] ovfIndex,[MarshalAs(UnmanagedType.LPArray)] UInt32[] ovfLength, ref UInt32 ovfEntryCount)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.interface_read_data(hndl, interfaceId, buffer, timestamps, ref length, ovfIndex, ovfLength, ref ovfEntryCount);
            }
            return result;
        }

        /// <summary>
        /// configId and configValue are parallel arrays: entry i of configId pairs with entry i of
        /// configValue, and configCnt says how many pairs to use.
        /// </summary>
        public static int interface_set_configuration(UInt32 hndl, int interfaceId, [MarshalAs(UnmanagedType.LPArray)] Int32[] configId, [MarshalAs(UnmanagedType.LPArray)] Int32[] configValue, int configCnt)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.interface_set_configuration(hndl, interfaceId, configId, configValue, configCnt);
            }
            return result;
        }

        /// <summary>
        /// DgiDevice passes two 200-element arrays with configCount at 0, then reads configCount
        /// back as the number of id/value pairs filled and scans that many.
        /// </summary>
        public static int interface_get_configuration(UInt32 hndl, int interfaceId, [MarshalAs(UnmanagedType.LPArray)] Int32[] configId, [MarshalAs(UnmanagedType.LPArray)] Int32[] configValue, ref int configCnt)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.interface_get_configuration(hndl, interfaceId, configId, configValue, ref configCnt);
            }
            return result;
        }

        /// <summary>
        /// The result comes back through the ref Int64, not the return value, which is the status.
        /// </summary>
        public static int get_timestamp_base(UInt32 hndl, ref Int64 timestamp)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_timestamp_base(hndl, ref timestamp);
            }
            return result;
        }

        /// <summary>
        /// Takes an existing DGI connection handle and writes a separate handle by ref. The other
        /// auxiliary_power_* wrappers take a handle named handle rather than hndl.
        /// </summary>
        public static int auxiliary_power_initialize(ref UInt32 handle, UInt32 dgi_hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_initialize(ref handle, dgi_hndl);
            }
            return result;
        }

        public static int auxiliary_power_uninitialize(UInt32 handle)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_uninitialize(handle);
            }
            return result;
        }

        /// <summary>
        /// Returns the native int directly with no mapping; callers interpret the status codes
        /// themselves.
        /// </summary>
        public static int auxiliary_power_get_status(UInt32 handle)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_get_status(handle);
            }
            return result;
        }

        /// <summary>
        /// type is forwarded unchanged; this wrapper does no range check on it.
        /// </summary>
        public static int auxiliary_power_trigger_calibration(UInt32 handle, Int32 type)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_trigger_calibration(handle, type);
            }
            return result;
        }

        public static int auxiliary_power_get_circuit_type(UInt32 handle, ref UInt32 circuit)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_get_circuit_type(handle, ref circuit);
            }
            return result;
        }

        /// <summary>
        /// Fills the caller's byte array, whose size this wrapper does not check.
        /// </summary>
        public static int auxiliary_power_get_calibration(UInt32 handle, [MarshalAs(UnmanagedType.LPArray)] byte[] value)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_get_calibration(handle, value);
            }
            return result;
        }

        /// <summary>
        /// Returns DgiLib's bool directly, unlike is_mbed_kit, which maps an int.
        /// </summary>
        public static bool auxiliary_power_calibration_is_valid(UInt32 handle)
        {
            bool result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_calibration_is_valid(handle);
            }
            return result;
        }

        /// <summary>
        /// buffer, timestamp and length are plain 32-bit integers here, not arrays, so only the
        /// numbers cross the call.
        /// </summary>
        public static int auxiliary_power_register_buffer_pointers(UInt32 handle, Int32 buffer, Int32 timestamp, Int32 length, Int32 max_length, Int32 channel, Int32 type)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_register_buffer_pointers(handle, buffer, timestamp, length, max_length, channel, type);
            }
            return result;
        }

        public static int auxiliary_power_unregister_buffer_pointers(UInt32 handle, Int32 channel, Int32 type)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_unregister_buffer_pointers(handle, channel, type);
            }
            return result;
        }

        /// <summary>
        /// Fills caller-owned float and double arrays. max_length is passed separately from the
        /// arrays, and length comes back by ref.
        /// </summary>
        public static int auxiliary_power_copy_data(UInt32 handle, [MarshalAs(UnmanagedType.LPArray)] float[] buffer, [MarshalAs(UnmanagedType.LPArray)] Double[] timestamp, ref UInt32 length, Int32 max_length, Int32 channel, Int32 type)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_copy_data(handle, buffer, timestamp, ref length, max_length, channel, type);
            }
            return result;
        }

        public static int auxiliary_power_start(UInt32 handle, Int32 mode, Int32 parameter)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_start(handle, mode, parameter);
            }
            return result;
        }

        public static int auxiliary_power_stop(UInt32 handle)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_stop(handle);
            }
            return result;
        }

        /// <summary>
        /// Despite its name, this holds _dgiLock only for the duration of the call. _dgiLock is not
        /// kept between this call and auxiliary_power_free_data.
        /// </summary>
        public static int auxiliary_power_lock_data_for_reading(UInt32 handle)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_lock_data_for_reading(handle);
            }
            return result;
        }

        public static int auxiliary_power_free_data(UInt32 handle)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.auxiliary_power_free_data(handle);
            }
            return result;
        }

        /// <summary>
        /// length is ref, the same in/out shape the poll_* wrappers below use for their buffers.
        /// </summary>
        public static int poll_timestamp(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_timestamp(hndl, buffer, ref length);
            }
            return result;
        }

        /// <summary>
        /// The enable_* wrappers take the connection handle plus settings specific to that
        /// interface. Each has a matching disable_* that takes only the handle.
        /// </summary>
        public static int enable_power(UInt32 hndl, int bufferSize)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.enable_power(hndl, bufferSize);
            }
            return result;
        }

        public static int disable_power(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.disable_power(hndl);
            }
            return result;
        }

        /// <summary>
        /// Besides the data bytes, this reports overflow positions through ovfIndex and ovfLength,
        /// with counts and a health word through the ref parameters, all in caller storage.
        /// </summary>
        public static int poll_power(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length, [MarshalAs(UnmanagedType.LPArray)] UInt32[] ovfIndex, [MarshalAs(UnmanagedType.LPArray)] UInt32[] ovfLength, ref UInt32 ovfEntryCount, ref UInt32 health)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_power(hndl, buffer, ref length, ovfIndex, ovfLength, ref ovfEntryCount, ref health);
            }
            return result;
        }

        /// <summary>
        /// A variant that returns a parallel UInt64 timestamps array instead of overflow outputs.
        /// The poll_time_* wrappers below share this buffer, timestamps and length shape.
        /// </summary>
        public static int poll_power_sync(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] UInt64[] timestamps, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_power_sync(hndl, buffer, timestamps, ref length);
            }
            return result;
        }

        public static int get_power_calibration(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_power_calibration(hndl, buffer, ref length);
            }
            return result;
        }

        /// <summary>
        /// charLength and mode are single bytes, and forcesync and timestamp are forwarded as
        /// bools.
        /// </summary>
        public static int enable_spi(UInt32 hndl, int bufferSize, byte charLength, byte mode, bool forcesync, bool timestamp)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.enable_spi(hndl, bufferSize, charLength, mode, forcesync, timestamp);
            }
            return result;
        }

        public static int disable_spi(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.disable_spi(hndl);
            }
            return result;
        }

        public static int poll_spi(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length, [MarshalAs(UnmanagedType.LPArray)] UInt32[] ovfIndex, [MarshalAs(UnmanagedType.LPArray)] UInt32[] ovfLength, ref UInt32 ovfEntryCount, ref UInt32 health)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_spi(hndl, buffer, ref length, ovfIndex, ovfLength, ref ovfEntryCount, ref health);
            }
            return result;
        }

        public static int poll_time_spi(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] UInt64[] timestamps, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_time_spi(hndl, buffer, timestamps, ref length);
            }
            return result;
        }

        /// <summary>
        /// The send_* wrappers take the bytes to write in buffer, with length by ref.
        /// </summary>
        public static int send_spi(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.send_spi(hndl, buffer, ref length);
            }
            return result;
        }

        /// <summary>
        /// Takes only baud and mode, a subset of enable_usart's settings. A C# char is 16 bits; how
        /// it reaches native code depends on DgiLib's declaration.
        /// </summary>
        public static int reconfigure_usart(UInt32 hndl, UInt32 baud, char mode)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.reconfigure_usart(hndl, baud, mode);
            }
            return result;
        }

        /// <summary>
        /// charLength, parity, stopBits and mode are all passed as char.
        /// </summary>
        public static int enable_usart(UInt32 hndl, int bufferSize, UInt32 baud, Char charLength, Char parity, Char stopBits, Char mode, bool timestamp)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.enable_usart(hndl, bufferSize, baud, charLength, parity, stopBits, mode, timestamp);
            }
            return result;
        }

        public static int disable_usart(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.disable_usart(hndl);
            }
            return result;
        }

        public static int poll_usart(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_usart(hndl, buffer, ref length);
            }
            return result;
        }

        public static int poll_time_usart(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] UInt64[] timestamps, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_time_usart(hndl, buffer, timestamps, ref length);
            }
            return result;
        }

        public static int send_usart(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.send_usart(hndl, buffer, ref length);
            }
            return result;
        }

        /// <summary>
        /// address is a single byte, forwarded along with the speed and buffer size.
        /// </summary>
        public static int enable_twi(UInt32 hndl, int bufferSize, UInt32 speed, byte address, bool timestamp)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.enable_twi(hndl, bufferSize, speed, address, timestamp);
            }
            return result;
        }

        public static int disable_twi(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.disable_twi(hndl);
            }
            return result;
        }

        public static int poll_twi(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_twi(hndl, buffer, ref length);
            }
            return result;
        }

        public static int poll_time_twi(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] UInt64[] timestamps, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_time_twi(hndl, buffer, timestamps, ref length);
            }
            return result;
        }

        public static int send_twi(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.send_twi(hndl, buffer, ref length);
            }
            return result;
        }

        /// <summary>
        /// DgiDevice reads this map before constructing its GPIO subscription and hands the byte to
        /// that subscription.
        /// </summary>
        public static int get_gpio_map(UInt32 hndl, ref byte gpio_map)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_gpio_map(hndl, ref gpio_map);
            }
            return result;
        }

        /// <summary>
        /// Takes input and output bytes in place of the buffer size the other enable_* wrappers
        /// receive.
        /// </summary>
        public static int enable_gpio(UInt32 hndl, byte input, byte output)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.enable_gpio(hndl, input, output);
            }
            return result;
        }

        public static int disable_gpio(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.disable_gpio(hndl);
            }
            return result;
        }

        public static int poll_time_gpio(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] UInt64[] timestamps, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.poll_time_gpio(hndl, buffer, timestamps, ref length);
            }
            return result;
        }

        public static int set_gpio(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.set_gpio(hndl, buffer, ref length);
            }
            return result;
        }

        public static int enable_debug(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.enable_debug(hndl);
            }
            return result;
        }

        public static int disable_debug(UInt32 hndl)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.disable_debug(hndl);
            }
            return result;
        }

        public static int poll_time_debug(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] UInt64[] timestamps, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result =  DgiLib.poll_time_debug(hndl, buffer, timestamps, ref length);
            }
            return result;
        }

        /// <summary>
        /// Same buffer and ref length shape as the poll wrappers, but with no timestamps.
        /// </summary>
        public static int get_debug_addresses(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_debug_addresses(hndl, buffer, ref length);
            }
            return result;
        }

        /// <summary>
        /// Returns a single UInt32 through the ref parameter. interface_list below returns the ids
        /// one byte each.
        /// </summary>
        public static int get_interfaces(UInt32 hndl, ref UInt32 interfaces)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_interfaces(hndl, ref interfaces);
            }
            return result;
        }

        /// <summary>
        /// count is a byte, so at most 255 ids can be reported, and the caller's array must hold at
        /// least count entries. DgiDevice passes a 128-byte array with count starting at 0.
        /// </summary>
        public static int interface_list(UInt32 hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] interfaces, ref byte count)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.interface_list(hndl, interfaces, ref count);
            }
            return result;
        }

        public static int get_coprocessors(UInt32 hndl, ref UInt32 coprocessors)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_coprocessors(hndl, ref coprocessors);
            }
            return result;
        }

        /// <summary>
        /// DgiDevice preloads major as 1 and minor as 0 and ignores the status. If the call writes
        /// nothing, it sees version 1.0.
        /// </summary>
        public static int get_fw_version(UInt32 hndl, ref byte major, ref byte minor)
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_fw_version(hndl, ref major, ref minor);
            }
            return result;
        }

        /// <summary>
        /// This and the next two wrappers take no handle, so their values are not tied to any
        /// connected device.
        /// </summary>
        public static int get_major_version()
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_major_version();
            }
            return result;
        }

        public static int get_minor_version()
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_minor_version();
            }
            return result;
        }

        public static int get_build_number()
        {
            int result;
            lock (_dgiLock)
            {
                result = DgiLib.get_build_number();
            }
            return result;
        }
    }
}
