/*
 * Declares the managed entry points into one native DGI library, plus a helper that routes
 * outgoing data by interface type. Every import uses the cdecl convention against the same DLL,
 * which the runtime loads on the first call to any import. Most calls take a uint handle that
 * connect, Initialize or auxiliary_power_initialize first write through a ref parameter, and later
 * calls pass that value back. Most imports return an int status, and dgi_send reports its own
 * failure as ReturnCodes.RET_FAILED in that same int space. Data moves through arrays the caller
 * allocates, with counts passed by ref so the native side can update them.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DataVisualizerLib.Devices.DGI
{
    /// <summary>
    /// Has no access modifier, so the class is internal to this assembly; every member is static
    /// and needs no instance.
    /// </summary>
    class DgiLib
    {
        /// <summary>
        /// Every DllImport below names this constant, so changing it moves all imports to another
        /// DLL at once.
        /// </summary>
        private const string DgiLibName = @"dgilib-adv-4.1.141.dll";

        /// <summary>
        /// A delegate passed to native code as a function pointer does not keep itself alive, so
        /// the caller must hold a reference to it until after
        /// UnRegisterForDeviceStatusChangeNotifications. Otherwise the garbage collector can free
        /// it while native code still calls it.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void DeviceStatusChangedCallBack([MarshalAs(UnmanagedType.LPStr)] string boardName, [MarshalAs(UnmanagedType.LPStr)] string boardSerial, bool connected);

        #region  Enums       

        /// <summary>
        /// Each member except NONE is a single distinct bit, so values can be OR'd together; for
        /// example SPI | GPIO is 1 | 16 = 17.
        /// </summary>
        public enum Interfaces
        {
            /// <summary>
            /// Zero has no bit set, so it matches no interface and makes dgi_send fall through to
            /// RET_FAILED.
            /// </summary>
            NONE = 0,
            SPI = (1 << 0),
            TWI = (1 << 1),
            USART = (1 << 2),
            /// <summary>
            /// Value 8 has no case in dgi_send, so sending on USART_SYNC returns RET_FAILED.
            /// </summary>
            USART_SYNC = (1 << 3),
            GPIO = (1 << 4),
        }

        /// <summary>
        /// dgi_send uses RET_FAILED for a type it cannot route; callers can compare the imports'
        /// int results against these members.
        /// </summary>
        public enum ReturnCodes
        {
            RET_OK = 0,
            RET_WAIT = 1,
            RET_FAILED = 2,
            RET_CONNECTION_FAILURE = 16,
        }

        #endregion

        #region Methods


        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int is_mbed_kit([MarshalAs(UnmanagedType.LPArray)] byte[] serial_number);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int set_mode([MarshalAs(UnmanagedType.LPArray)] byte[] sn, int nmbed);

        /// <summary>
        /// A bool parameter with no MarshalAs attribute marshals by default as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int target_reset(uint hndl, bool holdReset);

        /// <summary>
        /// Returns void, so no status is reported from this call.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void discover();

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_device_count();

        /// <summary>
        /// The native side writes into the StringBuilder's buffer, so the caller must give it
        /// enough capacity before the call; the same holds for get_device_name.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_device_serial(int index, StringBuilder sn);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_device_name(int index, StringBuilder name);

        /// <summary>
        /// Writes a single byte back through the ref parameter.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_gpio_map(uint hndl, ref byte gpio_map);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int connection_status(uint hndl);

        /// <summary>
        /// A byte array with no MarshalAs attribute still marshals as a pointer to its first
        /// element. The new handle comes back in hndl, and later handle-based calls take that
        /// value.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int connect(byte[] sn, ref uint hndl);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int disconnect(uint hndl);

        /// <summary>
        /// Major and minor are written back as two separate bytes.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_fw_version(uint hndl, ref byte major, ref byte minor);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int start_session(uint hndl);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int stop_session(uint hndl);

        /// <summary>
        /// interfaceId is a plain int, so a caller can pass an Interfaces value cast to int.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int interface_enable(uint hndl, int interfaceId, bool timestamp);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int interface_disable(uint hndl, int interfaceId);

        /// <summary>
        /// All arrays are allocated by the caller and filled in place. length and ovf_entry_count
        /// are ref, so the native call can read the caller's values and write back new counts.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int interface_read_data(uint hndl, int interfaceId, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer,
        [MarshalAs(UnmanagedType.LPArray)] ulong[] timestamp, ref int length, [MarshalAs(UnmanagedType.LPArray)] uint[] ovf_index,
        [MarshalAs(UnmanagedType.LPArray)] uint[] ovf_length, ref uint ovf_entry_count);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int interface_write_data(uint hndl, int interface_id, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        /// <summary>
        /// configId and configValue are parallel arrays, and configCnt is passed by value to give
        /// their length.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int interface_set_configuration(uint hndl, int interfaceId, [MarshalAs(UnmanagedType.LPArray)] int[] configId,
            [MarshalAs(UnmanagedType.LPArray)] int[] configValue, int configCnt);

        /// <summary>
        /// Unlike set, configCnt is ref here, so the native call can write back how many entries it
        /// filled.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int interface_get_configuration(uint hndl, int interfaceId, [MarshalAs(UnmanagedType.LPArray)] int[] configId, [MarshalAs(UnmanagedType.LPArray)] int[] configValue, ref int configCnt);

        /// <summary>
        /// The base is written back through a 64-bit ref parameter.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_timestamp_base(uint hndl, ref long timestamp);

        /// <summary>
        /// Takes an existing DGI handle and writes a separate handle into the ref parameter. The
        /// auxiliary_power_ calls below take that second handle, not the DGI one.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_initialize(ref uint handle, uint dgi_hndl);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_uninitialize(uint handle);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_get_status(uint handle);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_trigger_calibration(uint handle, int type);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_get_circuit_type(uint handle, ref uint circuit);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_get_calibration(uint handle, [MarshalAs(UnmanagedType.LPArray)] byte[] value);

        /// <summary>
        /// The bool return value marshals by default as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool auxiliary_power_calibration_is_valid(uint handle);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_register_buffer_pointers(uint handle, int buffer, int timestamp, int length, int max_length, int channel, int type);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_unregister_buffer_pointers(uint handle, int channel, int type);

        /// <summary>
        /// Samples come back as floats and timestamps as doubles in caller-owned arrays. length is
        /// a ref uint that the call can update, while max_length is passed by value.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_copy_data(uint handle, [MarshalAs(UnmanagedType.LPArray)] float[] buffer, [MarshalAs(UnmanagedType.LPArray)] double[] timestamp, ref uint length, int max_length, int channel, int type);

        /// <summary>
        /// Passes mode and parameter as plain ints straight to the native call.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_start(uint handle, int mode, int parameter);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_stop(uint handle);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_lock_data_for_reading(uint handle);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int auxiliary_power_free_data(uint handle);

        /// <summary>
        /// length is ref, so one variable carries the buffer size in and the updated count out.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_timestamp(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int enable_power(uint hndl, int bufferSize);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int disable_power(uint hndl);

        /// <summary>
        /// Besides the data and overflow arrays, this call can update health and ovfEntryCount
        /// through their ref parameters.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_power(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length, [MarshalAs(UnmanagedType.LPArray)] uint[] ovfIndex, [MarshalAs(UnmanagedType.LPArray)] uint[] ovfLength, ref uint ovfEntryCount, ref uint health);

        /// <summary>
        /// The buffer and timestamps arrays are both filled in place, and length is ref.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_power_sync(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] ulong[] timestamps, ref int length);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_power_calibration(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        /// <summary>
        /// charLength and mode are bytes, and the two bool flags each marshal as 4-byte BOOLs.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int enable_spi(uint hndl, int bufferSize, byte charLength, byte mode, bool forcesync, bool timestamp);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int disable_spi(uint hndl);

        /// <summary>
        /// Has the same parameter shape as poll_power: a data buffer, overflow index and length
        /// arrays, and ref counts.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_spi(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length, [MarshalAs(UnmanagedType.LPArray)] uint[] ovfIndex, [MarshalAs(UnmanagedType.LPArray)] uint[] ovfLength, ref uint ovfEntryCount, ref uint health);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_time_spi(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] ulong[] timestamps, ref int length);

        /// <summary>
        /// dgi_send forwards to this import for Interfaces.SPI.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int send_spi(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        /// <summary>
        /// DllImport's default character set is ANSI, so a C# char parameter here marshals as a
        /// single byte.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int reconfigure_usart(uint hndl, uint baud, char mode);

        /// <summary>
        /// charLength, parity, stopBits and mode are chars, so each marshals as one byte under the
        /// default ANSI character set.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int enable_usart(uint hndl, int bufferSize, uint baud,
            char charLength, char parity, char stopBits, char mode,
            bool timestamp);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int disable_usart(uint hndl);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_usart(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_time_usart(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] ulong[] timestamps, ref int length);

        /// <summary>
        /// dgi_send forwards to this import for Interfaces.USART.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int send_usart(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        /// <summary>
        /// speed is passed as a uint and address as a single byte.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int enable_twi(uint hndl, int bufferSize, uint speed, byte address, bool timestamp);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int disable_twi(uint hndl);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_twi(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_time_twi(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] ulong[] timestamps, ref int length);

        /// <summary>
        /// dgi_send forwards to this import for Interfaces.TWI.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int send_twi(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        /// <summary>
        /// input and output are each passed as one byte.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int enable_gpio(uint hndl, byte input, byte output);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int disable_gpio(uint hndl);

        /// <summary>
        /// Fills the buffer and timestamps arrays in place; length is ref.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_time_gpio(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] ulong[] timestamps, ref int length);

        /// <summary>
        /// dgi_send forwards to this import for Interfaces.GPIO, even though the name says set
        /// rather than send.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int set_gpio(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int enable_debug(uint hndl);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int disable_debug(uint hndl);

        /// <summary>
        /// Has the same shape as the other poll_time_ calls: a byte buffer, a timestamp array and a
        /// ref length.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int poll_time_debug(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, [MarshalAs(UnmanagedType.LPArray)] ulong[] timestamps, ref int length);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_debug_addresses(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length);

        /// <summary>
        /// Writes a 32-bit value back through the ref parameter.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_interfaces(uint hndl, ref uint interfaces);

        /// <summary>
        /// count is a single ref byte, so the count reported back cannot exceed 255.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int interface_list(uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] interfaces, ref byte count);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_coprocessors(uint hndl, ref uint coprocessors);

        /// <summary>
        /// Returns void, so the only result is the handle written through the ref parameter.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Initialize(ref uint hndl);

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void UnInitialize(uint hndl);

        /// <summary>
        /// Hands the native side a function pointer built from the delegate; see
        /// DeviceStatusChangedCallBack about keeping that delegate alive.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterForDeviceStatusChangeNotifications(uint hndl, [MarshalAs(UnmanagedType.FunctionPtr)] DeviceStatusChangedCallBack deviceStatusChangedCallBack);

        /// <summary>
        /// Takes the handle and a delegate with the same shape as the registration call.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void UnRegisterForDeviceStatusChangeNotifications(uint hndl, [MarshalAs(UnmanagedType.FunctionPtr)] DeviceStatusChangedCallBack deviceStatusChangedCallBack);

        /// <summary>
        /// The version and build numbers come back as plain int return values, not through a status
        /// code.
        /// </summary>
        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_major_version();

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_minor_version();

        [DllImport(DgiLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_build_number();

        #endregion

        #region SendRecieveData

        /// <summary>
        /// Send data from the interface specified
        /// </summary>
        /// <param name="type">Interface type</param>
        /// <param name="hndl">Session handle</param>
        /// <param name="buffer">Input buffer to read data from</param>
        /// <param name="length">Number of elements being read</param>
        /// <returns>return status</returns>
        public static int dgi_send(Interfaces type, uint hndl, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref int length)
        {
            // The switch compares the whole enum value, so a combined flag such as SPI | TWI
            // (value 3) matches no case and ends at RET_FAILED.
            switch (type)
            {
                // Each case returns the native status unchanged and passes length by ref, so the
                // native call's update to it reaches this method's caller.
                case Interfaces.SPI:
                    return DgiLib.send_spi(hndl, buffer, ref length);
                case Interfaces.USART:
                    return DgiLib.send_usart(hndl, buffer, ref length);
                case Interfaces.TWI:
                    return DgiLib.send_twi(hndl, buffer, ref length);
                // GPIO output goes through set_gpio.
                case Interfaces.GPIO:
                    return DgiLib.set_gpio(hndl, buffer, ref length);
            }
            // Reached for NONE, USART_SYNC, any combined flags or any value not declared in
            // Interfaces. No native call is made in these cases, and length is left unchanged.
            return (int)ReturnCodes.RET_FAILED;
        }
        #endregion
    }
}
