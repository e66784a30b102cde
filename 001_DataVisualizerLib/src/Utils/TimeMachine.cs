/*
 * Process-wide static state shared by the views: a lazily started clock, a global auto-scroll
 * flag, and two multicast callback lists that copy one window's visible range or cursor pair to
 * every registered window. SetWindows and SetCursors store their values first and forward them
 * only while synchronization is on; cursors also need auto-scroll to be off. The static delegates
 * keep a reference to each registered target until it is removed with the matching Remove method.
 */
using System;

namespace DataVisualizerLib.Utils
{
    static internal class TimeMachine
    {
        static private DateTime _start;
        static private bool _started = false;

        static public DateTime GetStart()
        {
            return _start;
        }
        static public bool Started()
        {
            return _started;
        }
        /// <summary>
        /// Only acts while running: it resets the start and stops the clock, so the next GetNow
        /// restarts from zero.
        /// </summary>
        static public void ResetAndStop()
        {
            if (_started == true)
            {
                _start = DateTime.Now;
                _started = false;
            }
        }
        /// <summary>
        /// The first call after start-up or a reset fixes the start to now and returns zero; a call
        /// 2.5 s later returns 00:00:02.5.
        /// </summary>
        static public TimeSpan GetNow()
        {
            if (_started == false)
            {
                _start = DateTime.Now;
                _started = true;
            }

            return DateTime.Now - _start;
        }

        //Define global Autoscroll variable
        static private bool _windowSynchronization = false;
        static private bool _globalAutoScroll = true;
        static public void SetGlobalAutoScroll(bool enabled)
        {
            _globalAutoScroll = enabled;
        }
        static public bool GetGlobalAutoScroll()
        {
            return _globalAutoScroll;
        }

        //Code for synchronizing the windows size and cursor positions
        static public void SetWindowSynchronization(bool enabled)
        {
            _windowSynchronization = enabled;
            // Turning synchronization on replays the last stored range to every window at once;
            // the sender is a fresh object, so it is none of the registered windows.
            SyncWindows(new Object());
        }
        static public bool GetWindowSynchronization()
        {
            return _windowSynchronization;
        }
        public delegate void WindowSizeSetterDelegate(object sender, double min, double max);
        static private WindowSizeSetterDelegate _windowSetter;

        static public void AddWindowSetter(WindowSizeSetterDelegate setter)
        {
            _windowSetter += setter;
        }
        static public void RemoveWindowSetter(WindowSizeSetterDelegate setter)
        {
            _windowSetter -= setter;
        }

        static private double _windowMin, _windowMax;
        static public void SetWindows(object sender, double min, double max)
        {
            _windowMin = min;
            _windowMax = max;
            // The range is stored even while synchronization is off, which is what lets a later
            // enable replay it.
            SyncWindows(sender);
        }
        static void SyncWindows(object sender)
        {
            if (_windowSynchronization)
            {
                _windowSetter?.Invoke(sender, _windowMin, _windowMax);
            }
        }
        public delegate void CursorPositionSetterDelegate(object sender, double c1, double c2);
        static private CursorPositionSetterDelegate _cursorSetter;

        static public void AddCursorSetter(CursorPositionSetterDelegate setter)
        {
            _cursorSetter += setter;
        }
        static public void RemoveCursorSetter(CursorPositionSetterDelegate setter)
        {
            _cursorSetter -= setter;
        }

        static double _c1, _c2;
        static public void SetCursors(object sender, double c1, double c2)
        {
            _c1 = c1;
            _c2 = c2;
            SyncCursors(sender);
        }

        static void SyncCursors(object sender)
        {
            // With auto-scroll on, SetCursors only stores the positions, and enabling
            // synchronization later does not replay them because it syncs only the window range.
            if (_windowSynchronization && !_globalAutoScroll)
            {
                _cursorSetter?.Invoke(sender, _c1, _c2);
            }
        }

    }
}
