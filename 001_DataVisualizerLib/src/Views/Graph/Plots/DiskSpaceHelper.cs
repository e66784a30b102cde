using System;
using System.IO;
using System.Windows.Threading;

namespace DataVisualizerLib.Views.Graph.Plots
{
    /// <summary>
    /// Helper class for checking for how much hard disk storage should be reserved for the buffers.
    /// </summary>
    internal static class DiskSpaceHelper
    {
        /// <summary>
        /// Signature of a delegate that can free up space by deleting oldest data from buffer1 and recalculate decimation data as needed.
        /// </summary>
        /// <param name="used">Disk space used by the buffers, in bytes.</param>
        public delegate void MakeSpacePleaseDelegate(long used);

        private static MakeSpacePleaseDelegate _makeSpacePlease;

        private static bool _initialized;
        private static long _freeSpaceAtStart;
        private static DispatcherTimer _diskSpaceCheckTimer;

        
        static string driveName;
        public static void Initialize()
        {
            if (_initialized) return;

            // Keeps only the part before the first backslash plus a backslash, so a temp path of
            // C:\Users\x\Temp\ becomes C:\, matching DriveInfo.Name.
            driveName = Path.GetTempPath().Split('\\')[0] + "\\";
            _diskSpaceCheckTimer = new DispatcherTimer();
            _diskSpaceCheckTimer.Tick += DiskSpaceCheck;
            _diskSpaceCheckTimer.Interval = new TimeSpan(0, 0, 0, 10, 0);
            _diskSpaceCheckTimer.Start();
            // Taken once at start; later checks report growth relative to this value.
            _freeSpaceAtStart = GetTotalFreeSpace();
            // The limit is 2 GiB (2147483648 bytes); the 2L keeps the product in long.
            if (_freeSpaceAtStart < 2L * 1024 * 1024 * 1024)
            {
                Panic.Trigger("Insufficient disk space (<2.5GB) for buffers. Recommended minimum is 5GB.");
            }

            _initialized = true;
        }

        private static long GetTotalFreeSpace()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.TotalFreeSpace;
                }
            }

            // -1 when the drive is not found or not ready, which the check below treats as below
            // both limits.
            return -1;
        }

        public static void DiskSpaceCheck(object sender, EventArgs e)
        {
            long freeSpaceNow = GetTotalFreeSpace();
            // 1 * 1024 * 1024 * 1024 is 1073741824, which still fits in int; doubling it would
            // not, which is why the next limit uses 2L.
            if (freeSpaceNow < 1 * 1024 * 1024 * 1024)
            {
                Panic.Trigger("Disk is full.");
            }
            else if (freeSpaceNow < 2L * 1024 * 1024 * 1024)
            {
                // Passes the drop in free space since start, e.g. 5 GiB at start and 1.5 GiB now
                // gives 3.5 GiB. Every registered space maker is called on each 10 s tick while
                // free space stays between 1 and 2 GiB.
                if (_makeSpacePlease != null) _makeSpacePlease(_freeSpaceAtStart - freeSpaceNow);
            }
        }

        public static void RegisterSpaceMaker(MakeSpacePleaseDelegate spaceMaker)
        {
            // Multicast: each PlotData adds itself, so one check can trim several plots.
            _makeSpacePlease += spaceMaker;
        }

        public static void UnregisterSpaceMaker(MakeSpacePleaseDelegate spaceMaker)
        {
            _makeSpacePlease -= spaceMaker;
        }
    }
}
