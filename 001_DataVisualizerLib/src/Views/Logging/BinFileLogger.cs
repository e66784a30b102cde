/*
 * Writes logged samples as raw bytes through a BinaryWriter on the stream FileLogger opened, with
 * no text formatting. SetType in the constructor binds the method for the endpoint type, and log()
 * sends each packet batch to it. Integers are written most significant byte first, so the file is
 * big-endian whatever the machine's byte order. Every double is truncated to Int32 before it is
 * written. Strings are written char by char through the writer's encoding and each ends with a
 * zero byte. The string-numeric form puts a four-byte number before its text.
 */
using System;
using System.Collections.Generic;
using DataVisualizerLib.Endpoints;
using System.IO;

namespace DataVisualizerLib.Views.Logging
{
	public class BinFileLogger : FileLogger
	{
		/// <summary>
		/// This field hides the inherited StreamWriter field of the same name. Inside this class,
		/// file is this BinaryWriter and base.file is the StreamWriter. No method here writes
		/// through base.file.
		/// </summary>
		protected BinaryWriter file;

		public BinFileLogger ( EndpointType type, string name, string filename )
			: base ( filename )
		{
			// Writes to the stream the base constructor opened, so FileLogger.Close() closes it.
			file = new BinaryWriter ( base.file.BaseStream );
			SetType ( type );
		}

		public override void Logu8 ( List< Packet > packet )
		{
			// Walking the list with its enumerator has the same effect as the foreach loops in the
			// other methods. One byte is written per sample.
			using ( List< Packet >.Enumerator enumerator = packet.GetEnumerator() )
			{
				while ( enumerator.MoveNext() ) {
					var current = enumerator.Current;
					this.file.Write((Byte)current.Data);
				}
			}
		}

		public override void Log8 ( List< Packet > packet )
		{
			using ( List< Packet >.Enumerator enumerator = packet.GetEnumerator() )
			{
				while ( enumerator.MoveNext() ) {
					var current = enumerator.Current;
					// The signed value's bits are reinterpreted as a byte, so -1 is written as
					// 0xFF and -128 as 0x80.
					this.file.Write((Byte) (SByte)current.Data);
				}
			}
		}

		public override void Logu16 ( List< Packet > packet )
		{
			using ( List< Packet >.Enumerator enumerator = packet.GetEnumerator() )
			{
				while ( enumerator.MoveNext() ) {
					var current = enumerator.Current;
					var num = (UInt16) current.Data;
					// High byte first, so 0x1234 is written as 0x12, then 0x34.
					file.Write((Byte) ( num >> 8 ));
					file.Write((Byte) (UInt16) num);
				}
			}
		}

		public override void Log16 ( List< Packet > packet )
		{
			using ( List< Packet >.Enumerator enumerator = packet.GetEnumerator() )
			{
				while ( enumerator.MoveNext() ) {
					var current = enumerator.Current;
					var num = (Int16) current.Data;
					// Int16 >> 8 works on a sign-extended int, and (Byte) keeps the low 8 bits, so
					// -2 is written as 0xFF, 0xFE.
					file.Write((Byte) ( num >> 8 ));
					file.Write((Byte) (Int16) num);
				}
			}
		}

		public override void Logu32 ( List< Packet > packet )
		{
			using ( List< Packet >.Enumerator enumerator = packet.GetEnumerator() )
			{
				while ( enumerator.MoveNext() ) {
					var current = enumerator.Current;
					var num = (UInt32) current.Data;
					// Four bytes, most significant first, so 0x01020304 is written as 01 02 03 04.
					file.Write((Byte) ( num >> 24 ));
					file.Write((Byte) ( num >> 16 ));
					file.Write((Byte) ( num >> 8 ));
					file.Write((Byte) (UInt32) num);
				}
			}
		}

		public override void Log32 ( List< Packet > packet )
		{
			using ( List< Packet >.Enumerator enumerator = packet.GetEnumerator() )
			{
				while ( enumerator.MoveNext() ) {
					var current = enumerator.Current;
					var num = (Int32) current.Data;
					// The arithmetic shift keeps the sign, so -1 is written as FF FF FF FF.
					file.Write((Byte) ( num >> 24 ));
					file.Write((Byte) ( num >> 16 ));
					file.Write((Byte) ( num >> 8 ));
					file.Write((Byte) (Int32) num);
				}
			}
		}

		public override void LogDouble ( List< Packet > packet )
		{
			using ( List< Packet >.Enumerator enumerator = packet.GetEnumerator() )
			{
				while ( enumerator.MoveNext() ) {
					var current = enumerator.Current;
					// The cast truncates toward zero, so 3.9 is written as 00 00 00 03 and -1.5 as
					// FF FF FF FF.
					var num = (Int32) (Double) current.Data;
					file.Write((Byte) ( num >> 24 ));
					file.Write((Byte) ( num >> 16 ));
					file.Write((Byte) ( num >> 8 ));
					file.Write((Byte) (Int32) num);
				}
			}
		}

		public override void LogBool ( List< Packet > packet )
		{
			using ( List< Packet >.Enumerator enumerator = packet.GetEnumerator() )
			{
				while ( enumerator.MoveNext() ) {
					var current = enumerator.Current;
					var flag = (Boolean) current.Data;
					// One byte per sample, 1 for true and 0 for false.
					file.Write((Byte) ( flag ? 1 : 0 ));
				}
			}
		}

		public override void LogString ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				// Strings are written as chars rather than as a length-prefixed string. The zero
				// byte at the end marks where each one stops.
				var obj = (String) packet1.Data;
				var chars = obj.ToCharArray();
				var length = chars.Length;
				for ( var index = 0; index < length; ++index )
				{
					var c = chars[ index ];
					// A high surrogate that has a following char is written together with that
					// char as one array, and ++index skips the partner, so the encoder gets the
					// whole pair at once. A high surrogate in the last position goes to the
					// single-char branch.
					if ( Char.IsHighSurrogate(c) && index + 1 < length )
						file.Write(new[] { c, chars[ ++index ] });
					else
						file.Write(c);
				}
				file.Write((Byte) 0);
			}
		}

		public override void LogStringNumeric ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var obj = (Tuple< Object, String >) packet1.Data;
				// The number always takes four bytes, most significant first, and 8-bit and 16-bit
				// types are padded with leading zero bytes. The text follows, ended by a zero
				// byte. If Item1 is none of these seven types, only the text and its terminator
				// are written.
				if (obj.Item1 is Byte)
				{
					file.Write((Byte) 0);
					file.Write((Byte) 0);
					file.Write((Byte) 0);
					file.Write((Byte) obj.Item1);
				}
				else if (obj.Item1 is SByte)
				{
					file.Write((Byte) 0);
					file.Write((Byte) 0);
					file.Write((Byte) 0);
					// The signed byte is not sign-extended into the padding, so -1 is written as
					// 00 00 00 FF.
					file.Write((Byte) (SByte) obj.Item1);
				}
				else if (obj.Item1 is UInt16)
				{
					file.Write((Byte) 0);
					file.Write((Byte) 0);
					file.Write((Byte) ( (UInt16) obj.Item1 >> 8 ));
					file.Write((Byte) (UInt16) obj.Item1);
				}
				else if (obj.Item1 is Int16)
				{
					file.Write((Byte) 0);
					file.Write((Byte) 0);
					// The high byte comes from a sign-extended shift, but the padding stays zero,
					// so -2 is written as 00 00 FF FE.
					file.Write((Byte) ( (Int16) obj.Item1 >> 8 ));
					file.Write((Byte) (Int16) obj.Item1);
				}
				else if (obj.Item1 is UInt32)
				{
					file.Write((Byte) ( (UInt32) obj.Item1 >> 24 ));
					file.Write((Byte) ( (UInt32) obj.Item1 >> 16 ));
					file.Write((Byte) ( (UInt32) obj.Item1 >> 8 ));
					file.Write((Byte) (UInt32) obj.Item1);
				}
				else if (obj.Item1 is Int32)
				{
					file.Write((Byte) ( (Int32) obj.Item1 >> 24 ));
					file.Write((Byte) ( (Int32) obj.Item1 >> 16 ));
					file.Write((Byte) ( (Int32) obj.Item1 >> 8 ));
					file.Write((Byte) (Int32) obj.Item1);
				}
				else if (obj.Item1 is Double)
				{
					// The double is truncated to Int32 first, so 258.9 is written as 00 00 01 02.
					file.Write((Byte) ( (Int32) (Double) obj.Item1 >> 24 ));
					file.Write((Byte) ( (Int32) (Double) obj.Item1 >> 16 ));
					file.Write((Byte) ( (Int32) (Double) obj.Item1 >> 8 ));
					file.Write((Byte) (Int32) (Double) obj.Item1);
				}
				// The text uses the same surrogate-pair handling as LogString.
				var chars = obj.Item2.ToCharArray();
				var length = chars.Length;
				for ( var index = 0; index < length; ++index )
				{
					var c = chars[ index ];
					if ( Char.IsHighSurrogate(c) && index + 1 < length )
						file.Write(new[] { c, chars[ ++index ] });
					else
						file.Write(c);
				}
				file.Write((Byte) 0);
			}
		}

		public override void LogXY8 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< SByte, SByte > ) packet1.Data;
				// The X byte comes before the Y byte, and each signed value keeps its bits, so
				// (-1, 2) is written as FF 02.
				file.Write((Byte) tuple.Item1);
				file.Write((Byte) tuple.Item2);
			}
		}

		public override void LogXYu8 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< Byte, Byte > ) packet1.Data;
				file.Write( tuple.Item1 );
				file.Write( tuple.Item2 );
			}
		}

		public override void LogXY16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< Int16, Int16 > ) packet1.Data;
				Int16 x = tuple.Item1;
				Int16 y = tuple.Item2;
				// Four bytes per point, X before Y, each with its high byte first.
				file.Write((Byte) ( x >> 8 ));
				file.Write((Byte) x);
				file.Write((Byte) ( y >> 8 ));
				file.Write((Byte) y);
			}
		}

		public override void LogXYu16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< UInt16, UInt16 > ) packet1.Data;
				UInt16 x = tuple.Item1;
				UInt16 y = tuple.Item2;
				file.Write((Byte) ( x >> 8 ));
				file.Write((Byte) x);
				file.Write((Byte) ( y >> 8 ));
				file.Write((Byte) y);
			}
		}

		public override void LogXY32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< Int32, Int32 > ) packet1.Data;
				Int32 x = tuple.Item1;
				Int32 y = tuple.Item2;
				// Eight bytes per point, so X = 1, Y = -1 gives 00 00 00 01 FF FF FF FF.
				file.Write((Byte) ( x >> 24 ));
				file.Write((Byte) ( x >> 16 ));
				file.Write((Byte) ( x >> 8 ));
				file.Write((Byte) x);
				file.Write((Byte) ( y >> 24 ));
				file.Write((Byte) ( y >> 16 ));
				file.Write((Byte) ( y >> 8 ));
				file.Write((Byte) y);
			}
		}

		public override void LogXYu32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< UInt32, UInt32 > ) packet1.Data;
				UInt32 x = tuple.Item1;
				UInt32 y = tuple.Item2;
				file.Write((Byte) ( x >> 24 ));
				file.Write((Byte) ( x >> 16 ));
				file.Write((Byte) ( x >> 8 ));
				file.Write((Byte) x);
				file.Write((Byte) ( y >> 24 ));
				file.Write((Byte) ( y >> 16 ));
				file.Write((Byte) ( y >> 8 ));
				file.Write((Byte) y);
			}
		}

		public override void LogXYDouble ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< Double, Double > ) packet1.Data;
				// Both coordinates are truncated to Int32 before they are split, as in LogDouble.
				var x = (Int32) tuple.Item1;
				var y = (Int32) tuple.Item2;
				file.Write((Byte) ( x >> 24 ));
				file.Write((Byte) ( x >> 16 ));
				file.Write((Byte) ( x >> 8 ));
				file.Write((Byte) x);
				file.Write((Byte) ( y >> 24 ));
				file.Write((Byte) ( y >> 16 ));
				file.Write((Byte) ( y >> 8 ));
				file.Write((Byte) y);
			}
		}
	}
}
