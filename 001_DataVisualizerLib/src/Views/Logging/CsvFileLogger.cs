/*
 * Writes logged samples as comma-separated text, after a header row written by the constructor. In
 * multi-line mode each sample becomes its own row of timestamp and value or values. In single-line
 * mode each value is appended with a trailing comma and no timestamp, and the row's timestamp and
 * line break come from LogTimeStamp and LogNewLine. MakeTimestamp picks one of three time formats
 * from TimeIsChecked and ReadableTime. Numbers are formatted with InvariantCulture, either through
 * Write and WriteTuple or directly in LogDouble.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Utils;

namespace DataVisualizerLib.Views.Logging
{
	public class CsvFileLogger: FileLogger
	{
	    /// <summary>
	    /// When TimeIsChecked is false, this selects a time-of-day timestamp instead of seconds
	    /// since the Unix epoch.
	    /// </summary>
	    private Boolean ReadableTime;
	    
		/// <summary>
		/// True writes one row per sample. False appends values to the current row.
		/// </summary>
		private Boolean MultiLine = true;

		public CsvFileLogger ( EndpointType type, string name, string filename, bool multiLine = true, bool readableTime = false )
			: base ( filename )
		{
			// For name "temp" the header is Time,temp for single-value types, Time,temp-X,temp-Y
			// for XY types and Time,temp-Number,temp-Text for StringNumeric. The header is the
			// same in both modes.
			var b = "Time," + name;
		    SetType ( type );
			MultiLine = multiLine;
		    ReadableTime = readableTime;
			switch ( type )
			{
				case EndpointType.XY8:
					b = b + "-X," + name + "-Y";
					break;
				case EndpointType.XYu8:
					b = b + "-X," + name + "-Y";
					break;
				case EndpointType.XY16:
					b = b + "-X," + name + "-Y";
					break;
				case EndpointType.XYu16:
					b = b + "-X," + name + "-Y";
					break;
				case EndpointType.XY32:
					b = b + "-X," + name + "-Y";
					break;
				case EndpointType.XYu32:
					b = b + "-X," + name + "-Y";
					break;
				case EndpointType.XYDouble:
					b = b + "-X," + name + "-Y";
					break;
				case EndpointType.StringNumeric:
					b = b + "-Number," + name + "-Text";
					break;
			}
			file.WriteLine ( b );
		}

	    private String MakeTimestamp(TimeSpan time)
	    {
	        // TimeIsChecked gives seconds counted from the TimeSpan's zero, at 10,000,000 ticks
	        // per second, so 15,000,000 ticks gives 1.5.
	        if (TimeIsChecked)
	            return (time.Ticks/10000000.0).ToString(CultureInfo.InvariantCulture);

            // Otherwise the offset is added to the start time from TimeMachine.GetStart() to get
            // an absolute time.
            DateTime start = TimeMachine.GetStart();
            DateTime dateTime = start.Add(time);
            // TimeSpan.ToString uses the constant format, such as 13:05:42.5000000, and shows
            // fraction digits only when they are nonzero.
            if (ReadableTime)
                return dateTime.TimeOfDay.ToString();
            // ToUniversalTime treats a Local or Unspecified kind as local time and leaves a Utc
            // kind unchanged.
            DateTime universalTime = dateTime.ToUniversalTime();
            
            
            // Unix time in seconds, with milliseconds and finer parts kept as the fraction.
            return ((universalTime.Subtract ( new DateTime ( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc ) ).TotalMilliseconds / 1000.0)).ToString(CultureInfo.InvariantCulture);
        }

		public override void LogNewLine ()
		{
			// In single-line mode this ends the row that LogTimeStamp and the value calls built.
			// The base version does nothing.
			file.WriteLine ();
		}

		public override void LogTimeStamp ( TimeSpan time )
		{
			// Starts a single-line row, and the trailing comma separates the time from the first
			// value.
			file.Write(MakeTimestamp ( time ) + ",");
		}

		public override void Log8 ( List< Packet > packet )
		{
			foreach (Packet packet1 in packet)
			{
				var data = (SByte) packet1.Data;
				// With TimeIsChecked, -5 at 2.0 s is written as 2,-5 plus a line break in
				// multi-line mode and as -5, in single-line mode.
				Write(packet1.TimeStamp, data);
			}
		}

		public override void Logu8 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var data = (Byte) packet1.Data;
				Write(packet1.TimeStamp, data);
			}
		}

		public override void Log16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var data = (Int16) packet1.Data;
				Write(packet1.TimeStamp, data);
			}
		}

		public override void Logu16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var data = (UInt16) packet1.Data;
				Write(packet1.TimeStamp, data);
			}
		}

		public override void Log32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var data = (Int32) packet1.Data;
				Write(packet1.TimeStamp, data);
			}
		}

		public override void Logu32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var data = (UInt32) packet1.Data;
				Write(packet1.TimeStamp, data);
			}
		}

		public override void LogDouble ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var data = (Double) packet1.Data;
				if ( MultiLine )
				{
					// Doubles are formatted here with InvariantCulture, so a culture that uses a
					// decimal comma cannot split one value into two fields. The other types go
					// through Write, which formats the same way.
					this.file.WriteLine(MakeTimestamp(packet1.TimeStamp) + "," + data.ToString(CultureInfo.InvariantCulture));
				}
				else
				{
					this.file.Write(data.ToString(CultureInfo.InvariantCulture) + ",");
				}
			}
		}

		public override void LogBool ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				// Booleans are logged as 1 or 0 rather than True or False.
				var data = (Boolean) packet1.Data ? 1 : 0;
				Write(packet1.TimeStamp, data);
			}
		}

		public override void LogString ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var data = (String) packet1.Data;
				Write(packet1.TimeStamp, data);
			}
		}

		public override void LogStringNumeric ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var data = (Tuple< Object, String >) packet1.Data;
				// Item1 is unboxed by its exact type to build a typed tuple for WriteTuple. If
				// Item1 is of any other type, nothing is written for that packet.
				if (data.Item1 is Byte)
				    WriteTuple(packet1.TimeStamp, Tuple.Create((Byte)data.Item1, data.Item2));
				else if (data.Item1 is SByte)
                    WriteTuple(packet1.TimeStamp, Tuple.Create((SByte)data.Item1, data.Item2));
				else if (data.Item1 is UInt16)
                    WriteTuple(packet1.TimeStamp, Tuple.Create((UInt16)data.Item1, data.Item2));
				else if (data.Item1 is Int16)
                    WriteTuple(packet1.TimeStamp, Tuple.Create((Int16)data.Item1, data.Item2));
				else if (data.Item1 is UInt32)
                    WriteTuple(packet1.TimeStamp, Tuple.Create((UInt32)data.Item1, data.Item2));
				else if (data.Item1 is Int32)
                    WriteTuple(packet1.TimeStamp, Tuple.Create((Int32)data.Item1, data.Item2));
				else if (data.Item1 is Double)
                    WriteTuple(packet1.TimeStamp, Tuple.Create((Double)data.Item1, data.Item2));
			}
		}

		public override void LogXY8 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = (Tuple<SByte, SByte>)packet1.Data;
				WriteTuple(packet1.TimeStamp, tuple);
			}
		}

		public override void LogXYu8 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = (Tuple<Byte, Byte>)packet1.Data;
				WriteTuple(packet1.TimeStamp, tuple);
			}
		}

		public override void LogXY16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = (Tuple<Int16, Int16>)packet1.Data;
				WriteTuple(packet1.TimeStamp, tuple);
			}
		}

		public override void LogXYu16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = (Tuple<UInt16, UInt16>)packet1.Data;
				WriteTuple(packet1.TimeStamp, tuple);
			}
		}

		public override void LogXY32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = (Tuple<Int32, Int32>)packet1.Data;
				WriteTuple(packet1.TimeStamp, tuple);
			}
		}

		public override void LogXYu32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = (Tuple<UInt32, UInt32>)packet1.Data;
				WriteTuple(packet1.TimeStamp, tuple);
			}
		}

		public override void LogXYDouble ( List< Packet > packet )
		{
			foreach ( var packet1 in packet )
			{
				var data = (Tuple< Double, Double >) packet1.Data;
			    this.WriteTuple(packet1.TimeStamp, data);
			}
		}


        /// <summary>
        /// Formats the value with InvariantCulture, so a decimal comma cannot split it into two
        /// fields.
        /// </summary>
        private void Write<T>(TimeSpan timespan, T data)
        {
			if (MultiLine)
			{
				file.WriteLine(MakeTimestamp(timespan) + "," + Convert.ToString(data, CultureInfo.InvariantCulture));
			}
			else
			{
				file.Write(Convert.ToString(data, CultureInfo.InvariantCulture) + ",");
			}
        }

        /// <summary>
        /// Works in the same two modes as Write, but with two fields. With TimeIsChecked, (3, 4) at
        /// 2.0 s gives 2,3,4 in multi-line mode and 3,4, in single-line mode.
        /// </summary>
        private void WriteTuple<T1, T2>(TimeSpan timespan, Tuple<T1, T2> data)
        {
			if (MultiLine)
			{
				file.WriteLine(MakeTimestamp(timespan) + "," + Convert.ToString(data.Item1, CultureInfo.InvariantCulture) + "," + Convert.ToString(data.Item2, CultureInfo.InvariantCulture));
			}
			else
			{
				file.Write(Convert.ToString(data.Item1, CultureInfo.InvariantCulture) + "," + Convert.ToString(data.Item2, CultureInfo.InvariantCulture) + ",");
			}
        }
    }
}
