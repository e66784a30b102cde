/*
 * Writes logged samples to a text file as raw characters, one char per byte of each value, so the
 * char stream follows a big-endian binary layout rather than readable numbers. FileLogger opens
 * the StreamWriter, and SetType binds the one Log method that matches the endpoint type, which
 * log() then calls for every batch of packets. Multi-byte values are split most significant byte
 * first, and X is always written before Y. Only LogStringNumeric adds separators. Chars from
 * U+0080 to U+00FF are stored through the StreamWriter's encoding, which is UTF-8 by default for
 * the constructor FileLogger uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DataVisualizerLib.Endpoints;

namespace DataVisualizerLib.Views.Logging
{
	/// <summary>
	/// Each override casts packet.Data to the exact boxed type its endpoint delivers, so a packet
	/// holding any other type makes the cast throw InvalidCastException.
	/// </summary>
	public class AsciiFileLogger : FileLogger
	{
		/// <summary>
		/// SetType runs after base(filename), so the file is open before any write method is bound.
		/// </summary>
		public AsciiFileLogger ( EndpointType type, string name, string filename )
			: base ( filename )
		{
			SetType ( type );
		}

		public override void Log8 ( List< Packet > packet )
		{
			// The signed byte is written as its one byte. For example, -1 becomes U+00FF.
			foreach ( Packet packet1 in packet ) file.Write ( ( char ) ( Byte ) ( SByte ) packet1.Data );
		}

		/// <summary>
		/// Byte values 0 to 255 map straight to chars U+0000 to U+00FF.
		/// </summary>
		public override void Logu8 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet ) file.Write ( ( char ) ( Byte ) packet1.Data );
		}

		public override void Log16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				// High part first. The Int16 is sign-extended to 32 bits before the shift, and the
				// (Byte) cast keeps the low 8 bits of the result.
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) ( Int16 ) packet1.Data >> 8 ) );
				// The low part is only the low byte of the value.
				file.Write ( ( char ) ( Byte ) ( Int16 ) packet1.Data );
			}
		}

		public override void Logu16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				// UInt16 >> 8 is at most 255, so the high part needs no (Byte) cast; 0x1234 is
				// written as U+0012, then U+0034.
				file.Write ( ( char ) ( ( UInt16 ) packet1.Data >> 8 ) );
				file.Write ( ( char ) ( Byte ) ( UInt16 ) packet1.Data );
			}
		}

		public override void Log32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				// Four chars are written per sample, from the top byte down. Each shifted value
				// keeps all lower bits, and the (Byte) cast keeps only the low 8 bits.
				file.Write ( ( char ) ( ( UInt32 ) ( Int32 ) packet1.Data >> 24 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) ( Int32 ) packet1.Data >> 16 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) ( Int32 ) packet1.Data >> 8 ) );
				file.Write ( ( char ) ( Byte ) ( Int32 ) packet1.Data );
			}
		}

		public override void Logu32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				// An unsigned shift by 24 leaves only the top byte, so it needs no mask;
				// 0x01020304 becomes U+0001, U+0002, U+0003, U+0004.
				file.Write ( ( char ) ( ( UInt32 ) packet1.Data >> 24 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) packet1.Data >> 16 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) packet1.Data >> 8 ) );
				file.Write ( ( char ) ( Byte ) ( UInt32 ) packet1.Data );
			}
		}

		public override void LogDouble ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				// The double is first truncated to a whole UInt32 and then split as in Logu32, so
				// 258.7 becomes 258, written as U+0000, U+0000, U+0001, U+0002.
				file.Write ( ( char ) ( ( UInt32 ) ( Double ) packet1.Data >> 24 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) ( Double ) packet1.Data >> 16 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) ( Double ) packet1.Data >> 8 ) );
				file.Write ( ( char ) ( Byte ) ( UInt32 ) ( Double ) packet1.Data );
			}
		}

		public override void LogBool ( List< Packet > packet )
		{
			// Each sample becomes the single char 1 or 0 with nothing between samples, so true,
			// false, true is written as 101.
			foreach ( Packet packet1 in packet ) file.Write ( ( Boolean ) packet1.Data ? "1" : "0" );
		}

		public override void LogString ( List< Packet > packet )
		{
			// The text is written as given, with no separator or terminator between samples.
			foreach ( Packet packet1 in packet ) file.Write ( ( String ) packet1.Data );
		}

		public override void LogStringNumeric ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				// The numeric part, Item1, is written first, then the text label, followed by
				// CRLF.
				var tuple = ( Tuple< object, String > ) packet1.Data;
				file.Write ( Convert.ToString ( tuple.Item1, CultureInfo.InvariantCulture ) );
				file.Write ( ", " );
				file.Write ( tuple.Item2 );
				file.Write ( "\r\n" );
			}
		}

		public override void LogXY8 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< SByte, SByte > ) packet1.Data;
				// X is written before Y. Each item becomes one char, its one byte.
				file.Write ( ( char ) ( Byte ) tuple.Item1 );
				file.Write ( ( char ) ( Byte ) tuple.Item2 );
			}
		}

		public override void LogXYu8 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< Byte, Byte > ) packet1.Data;
				// Each byte maps directly to a char from U+0000 to U+00FF.
				file.Write ( ( char ) tuple.Item1 );
				file.Write ( ( char ) tuple.Item2 );
			}
		}

		public override void LogXY16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< Int16, Int16 > ) packet1.Data;
				// The (Byte) cast limits each part to one byte, as in Log16, so every char here
				// is in the range 0 to 255.
				file.Write ( ( char ) ( Byte ) ( tuple.Item1 >> 8 ) );
				file.Write ( ( char ) (Byte) tuple.Item1 );
				file.Write ( ( char ) ( Byte ) ( tuple.Item2 >> 8 ) );
				file.Write ( ( char ) (Byte) tuple.Item2 );
			}
		}

		public override void LogXYu16 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< UInt16, UInt16 > ) packet1.Data;
				// UInt16 >> 8 is computed as an int in the range 0 to 255, so X = 0x0102 gives
				// U+0001, then U+0002.
				file.Write ( ( char ) ( Byte ) ( tuple.Item1 >> 8 ) );
				file.Write ( ( char ) (Byte) tuple.Item1 );
				file.Write ( ( char ) ( Byte ) ( tuple.Item2 >> 8 ) );
				file.Write ( ( char ) (Byte) tuple.Item2 );
			}
		}

		public override void LogXY32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< Int32, Int32 > ) packet1.Data;
				// Int32 >> 24 shifts in sign bits, and (Byte) keeps the low 8 bits, so X = -2
				// gives U+00FF, U+00FF, U+00FF, U+00FE.
				file.Write ( ( char ) ( Byte ) ( tuple.Item1 >> 24 ) );
				file.Write ( ( char ) ( Byte ) ( tuple.Item1 >> 16 ) );
				file.Write ( ( char ) ( Byte ) ( tuple.Item1 >> 8 ) );
				file.Write ( ( char ) (Byte) tuple.Item1 );
				file.Write ( ( char ) ( Byte ) ( tuple.Item2 >> 24 ) );
				file.Write ( ( char ) ( Byte ) ( tuple.Item2 >> 16 ) );
				file.Write ( ( char ) ( Byte ) ( tuple.Item2 >> 8 ) );
				file.Write ( ( char ) (Byte) tuple.Item2 );
			}
		}

		public override void LogXYu32 ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< UInt32, UInt32 > ) packet1.Data;
				// Eight chars per point: four for X, then four for Y, with the top byte first.
				file.Write ( ( char ) ( Byte ) ( tuple.Item1 >> 24 ) );
				file.Write ( ( char ) ( Byte ) ( tuple.Item1 >> 16 ) );
				file.Write ( ( char ) ( Byte ) ( tuple.Item1 >> 8 ) );
				file.Write ( ( char ) (Byte) tuple.Item1 );
				file.Write ( ( char ) ( Byte ) ( tuple.Item2 >> 24 ) );
				file.Write ( ( char ) ( Byte ) ( tuple.Item2 >> 16 ) );
				file.Write ( ( char ) ( Byte ) ( tuple.Item2 >> 8 ) );
				file.Write ( ( char ) (Byte) tuple.Item2 );
			}
		}

		public override void LogXYDouble ( List< Packet > packet )
		{
			foreach ( Packet packet1 in packet )
			{
				var tuple = ( Tuple< Double, Double > ) packet1.Data;
				// The (UInt32) cast truncates each coordinate to a whole number before it is
				// split, so 1.9 becomes 1 and gives U+0000, U+0000, U+0000, U+0001.
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) tuple.Item1 >> 24 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) tuple.Item1 >> 16 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) tuple.Item1 >> 8 ) );
				file.Write ( ( char ) (Byte) (UInt32) tuple.Item1 );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) tuple.Item2 >> 24 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) tuple.Item2 >> 16 ) );
				file.Write ( ( char ) ( Byte ) ( ( UInt32 ) tuple.Item2 >> 8 ) );
				file.Write ( ( char ) (Byte) (UInt32) tuple.Item2 );
			}
		}
	}
}
