/*
 * Base for the file loggers: it opens the output file, declares one abstract write method per
 * endpoint data type, and sends each batch of packets to the method chosen for the endpoint.
 * SetType stores the matching method in _logCall and log() invokes it, so SetType must run before
 * the first log() call. The subclasses call it at the end of their constructors. LogNewLine and
 * LogTimeStamp are hooks that do nothing unless overridden, and Close ends the writer and its
 * stream.
 */
using System;
using System.Collections.Generic;
using DataVisualizerLib.Endpoints;
using System.IO;

namespace DataVisualizerLib.Views.Logging
{
    public abstract class FileLogger
    {
        /// <summary>
        /// Opened in the constructor. Subclasses write to it, except BinFileLogger, which writes
        /// to its stream through its own writer.
        /// </summary>
        protected StreamWriter file;

        /// <summary>
        /// There are seventeen abstract methods, matching the seventeen cases in SetType and
        /// IsSupportedType.
        /// </summary>
        public abstract void Log8(List<Packet> packet);
        public abstract void Logu8(List<Packet> packet);
        public abstract void Log16(List<Packet> packet);
        public abstract void Logu16(List<Packet> packet);
        public abstract void Log32(List<Packet> packet);
        public abstract void Logu32(List<Packet> packet);
        public abstract void LogDouble(List<Packet> packet);
        public abstract void LogBool(List<Packet> packet);
        public abstract void LogString(List<Packet> packet);
        public abstract void LogStringNumeric(List<Packet> packet);
        public abstract void LogXY8(List<Packet> packet);
        public abstract void LogXYu8(List<Packet> packet);
        public abstract void LogXY16(List<Packet> packet);
        public abstract void LogXYu16(List<Packet> packet);
        public abstract void LogXY32(List<Packet> packet);
        public abstract void LogXYu32(List<Packet> packet);
        public abstract void LogXYDouble(List<Packet> packet);

        /// <summary>
        /// CsvFileLogger reads this to choose timestamps counted in seconds from the TimeSpan
        /// instead of clock-based ones.
        /// </summary>
        public bool TimeIsChecked { get; set; }
        
        protected delegate void LogDelegate(List<Packet> packet);

        /// <summary>
        /// Holds the method bound by SetType. It stays null until SetType matches a type.
        /// </summary>
        protected LogDelegate _logCall { get; set; }

        /// <summary>
        /// The file is opened with append set to false, so an existing file is overwritten. The
        /// StreamWriter constructor throws if the file cannot be opened.
        /// </summary>
        protected FileLogger(string filename)
        {
            this.file = new StreamWriter(filename, false);
        }

        public void log(List<Packet> packet)
        {
            // If _logCall is still null, Invoke throws NullReferenceException.
            _logCall.Invoke(packet);
        }

        public void Close()
        {
            // Closing the StreamWriter flushes its buffered text and closes the underlying stream,
            // which BinFileLogger's BinaryWriter also writes to.
            if (this.file != null) this.file.Close();
        }

        public virtual void LogNewLine() {}
        public virtual void LogTimeStamp(TimeSpan time) {}

        /// <summary>
        /// Returns true for exactly the types SetType can bind. Any other value, including one cast
        /// from an undefined number, gives false.
        /// </summary>
        public static bool IsSupportedType ( EndpointType type )
        {
            var flag = false;
            switch ( type )
            {
                case EndpointType.Int8:
                    flag = true;
                    break;
                case EndpointType.UInt8:
                    flag = true;
                    break;
                case EndpointType.Int16:
                    flag = true;
                    break;
                case EndpointType.UInt16:
                    flag = true;
                    break;
                case EndpointType.Int32:
                    flag = true;
                    break;
                case EndpointType.UInt32:
                    flag = true;
                    break;
                case EndpointType.Double:
                    flag = true;
                    break;
                case EndpointType.Boolean:
                    flag = true;
                    break;
                case EndpointType.String:
                    flag = true;
                    break;
                case EndpointType.StringNumeric:
                    flag = true;
                    break;
                case EndpointType.XY8:
                    flag = true;
                    break;
                case EndpointType.XYu8:
                    flag = true;
                    break;
                case EndpointType.XY16:
                    flag = true;
                    break;
                case EndpointType.XYu16:
                    flag = true;
                    break;
                case EndpointType.XY32:
                    flag = true;
                    break;
                case EndpointType.XYu32:
                    flag = true;
                    break;
                case EndpointType.XYDouble:
                    flag = true;
                    break;
            }
            return flag;
        }

        /// <summary>
        /// A virtual method group binds to the most derived override, so the subclass's Log method
        /// is the one called. A type with no case leaves _logCall unchanged.
        /// </summary>
        public void SetType(EndpointType type)
        {
            switch(type)
            {
                case EndpointType.Int8:
                    _logCall = Log8;
                    break;
                case EndpointType.UInt8:
                    _logCall = Logu8;
                    break;
                case EndpointType.Int16:
                    _logCall = Log16;
                    break;
                case EndpointType.UInt16:
                    _logCall = Logu16;
                    break;
                case EndpointType.Int32:
                    _logCall = Log32;
                    break;
                case EndpointType.UInt32:
                    _logCall = Logu32;
                    break;
                case EndpointType.Double:
                    _logCall = LogDouble;
                    break;
                case EndpointType.Boolean:
                    _logCall = LogBool;
                    break;
                case EndpointType.String:
                    _logCall = LogString;
                    break;
                case EndpointType.StringNumeric:
                    _logCall = LogStringNumeric;
                    break;
                case EndpointType.XY8:
                    _logCall = LogXY8;
                    break;
                case EndpointType.XYu8:
                    _logCall = LogXYu8;
                    break;
                case EndpointType.XY16:
                    _logCall = LogXY16;
                    break;
                case EndpointType.XYu16:
                    _logCall = LogXYu16;
                    break;
                case EndpointType.XY32:
                    _logCall = LogXY32;
                    break;
                case EndpointType.XYu32:
                    _logCall = LogXYu32;
                    break;
                case EndpointType.XYDouble:
                    _logCall = LogXYDouble;
                    break;
            }
        }

    }
}
