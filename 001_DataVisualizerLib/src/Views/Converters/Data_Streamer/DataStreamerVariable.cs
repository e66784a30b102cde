/*
 * Rebuilds typed values from a byte stream that arrives one byte at a time, and broadcasts each
 * finished value through a SourceUI. The constructor sets how many bytes make one value. SendData
 * buffers bytes until that count is reached, decodes them as a little-endian scalar or a
 * Width-by-Depth grid, and then empties the buffer. InitConverter can compile a user formula at
 * runtime. Once it succeeds, each decoded value goes through that formula and is cast to
 * DisplayType before broadcast.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views.Converters.Data_Streamer
{
	public class DataStreamerVariable
	{
		public readonly EndpointType Type;
		public readonly int Row;
		public readonly int Column;
		public readonly string Name;
		public readonly SourceUI SourceUi;		
		public readonly Label Label;
		public readonly int Width;
		public readonly int Depth;
		public readonly int ByteSize;
		/// <summary>
		/// Starts equal to Type and changes only when InitConverter compiles a formula, so it
		/// reflects the type of the value actually broadcast.
		/// </summary>
		public EndpointType DisplayType { get; private set; }
		/// <summary>
		/// Holds the bytes of the value being assembled. SendData empties it each time ByteSize
		/// bytes have arrived.
		/// </summary>
		private readonly List<byte> _workList;
		/// <summary>
		/// Stays null until InitConverter compiles a formula successfully, and SendData uses null
		/// to mean no conversion.
		/// </summary>
		private MethodInfo Evaluate;
		
		public DataStreamerVariable(EndpointType type, int column, int row, string name, SourceUI sourceUi, Label label, int width, int depth)
		{
			Type = type;
			Row = row;
			Column = column;
			Name = name;
			SourceUi = sourceUi;
			Label = label;
			Width = width;
			Depth = depth;
			Evaluate = null;
			DisplayType = type;
			// Grid sizes are the element size times Width times Depth. For example, Gridu16 with
			// Width 3 and Depth 2 needs 2*3*2 = 12 bytes. A type not listed here leaves ByteSize
			// at 0.
			switch (type)
			{
				case EndpointType.UInt8:
					ByteSize = 1;
					break;
				case EndpointType.Int8:
					ByteSize = 1;
					break;
				case EndpointType.UInt16:
					ByteSize = 2;
					break;
				case EndpointType.Int16:
					ByteSize = 2;
					break;
				case EndpointType.UInt32:
					ByteSize = 4;
					break;
				case EndpointType.Int32:
					ByteSize = 4;
					break;
				case EndpointType.Float:
					ByteSize = 4;
					break;
				case EndpointType.Double:
					ByteSize = 8;
					break;
				case EndpointType.Gridu8:
					ByteSize = Width*Depth;
					break;
				case EndpointType.Grid8:
					ByteSize = Width*Depth;
					break;
				case EndpointType.Gridu16:
					ByteSize = 2 * Width * Depth;
					break;
				case EndpointType.Grid16:
					ByteSize = 2 * Width * Depth;
					break;
				case EndpointType.Gridu32:
					ByteSize = 4 * Width * Depth;
					break;
				case EndpointType.Grid32:
					ByteSize = 4 * Width * Depth;
					break;
				case EndpointType.GridFloat:
					ByteSize = 4 * Width * Depth;
					break;
				case EndpointType.GridDouble:
					ByteSize = 8 * Width * Depth;
					break;
			}
			_workList = new List<byte>();
		}
		/// <summary>
		/// Returns true only for the byte that completes a value, after that value has been decoded
		/// and broadcast. Every earlier byte just gets buffered and returns false.
		/// </summary>
		public bool SendData(byte data, TimeSpan timestamp)
		{
			_workList.Add(data);
			if(_workList.Count == ByteSize)
			{
				var send = new List<Packet>();
				switch(Type)
				{
					case EndpointType.UInt8:
						send.Add(new Packet(timestamp,data));
						break;
					case EndpointType.Int8:
						send.Add(new Packet(timestamp, (sbyte) data));
						break;
					case EndpointType.UInt16:
						// Bytes are little-endian, so the first byte received is the least
						// significant. For example, 0x34 then 0x12 gives 0x1234 = 4660.
						send.Add(new Packet(timestamp ,  (ushort) (_workList[0] + (_workList[1] << 8))));
						break;
					case EndpointType.Int16:
						send.Add(new Packet(timestamp ,  (short) (_workList[0] + (_workList[1] << 8))));
						break;
					case EndpointType.UInt32:
						send.Add(new Packet(timestamp ,  (UInt32) (_workList[0] + ( (UInt32) _workList[1] << 8) + ((UInt32) _workList[2] << 16) + ((UInt32) _workList[3] << 24))));
						break;
					case EndpointType.Int32:
						// The shifts are done in int, so a top byte of 0x80 or more lands in the
						// sign bit. For example, FF FF FF FF decodes to -1.
						send.Add(new Packet(timestamp ,  (Int32) (_workList[0] + (_workList[1] << 8) + (_workList[2] << 16) + (_workList[3] << 24))));
						break;
					case EndpointType.Float:
						// The bytes are copied in the order received. BitConverter reads them in
						// the machine's byte order, which matches the stream on little-endian
						// hosts.
						var array = new byte[] {0, 0, 0, _workList[3]};
						array[2] = _workList[2];
						array[1] = _workList[1];
						array[0] = _workList[0];
						var fdata = BitConverter.ToSingle(array, 0);						
						send.Add(new Packet(timestamp ,fdata));
						break;
					case EndpointType.Double:
						var barray = new byte[] {0, 0, 0, 0, 0, 0, 0, 0};
						barray[7] = _workList[7];
						barray[6] = _workList[6];
						barray[5] = _workList[5];
						barray[4] = _workList[4];
						barray[3] = _workList[3];
						barray[2] = _workList[2];
						barray[1] = _workList[1];
						barray[0] = _workList[0];
						var bdata = BitConverter.ToDouble(barray, 0);						
						send.Add(new Packet(timestamp ,bdata));
						break;					
					case EndpointType.Gridu8:
						var unGridData = new byte[Width, Depth];
						// The stream is row by row: i steps through Depth and j through Width, and
						// element i*Width+j is stored at [j, i]. With Width 3, stream element 5
						// gives i=1, j=2 and goes to [2, 1].
						for(var i = 0; i < Depth; i++)
						{
							for (var j = 0; j < Width; j++)
							{
								unGridData[j, i] = _workList[i*Width+j];
							}							
						}
						send.Add(new Packet(timestamp, unGridData));
						break;
					case EndpointType.Grid8:
						var gridData = new sbyte[Width, Depth];
						for (var i = 0; i < Depth; i++)
						{
							for(var j = 0; j < Width; j++)
							{
								gridData[j, i] = (sbyte) _workList[i*Width+j];
							}
						}
						send.Add(new Packet(timestamp , gridData));
						break;
					case EndpointType.Gridu16:
						var unGridData16 = new ushort[Width, Depth];
						for (var i = 0; i < Depth; i++)
						{
							for (var j = 0; j < Width; j++)
							{
								// Each element takes 2 bytes, so element k starts at byte 2k, low
								// byte first.
								unGridData16[j, i] = (ushort) (_workList[2*(i*Width+j)] + (_workList[2*(i*Width+j)+1] << 8));
							}
						}
						send.Add(new Packet(timestamp, unGridData16));
						break;
					case EndpointType.Grid16:
						var gridData16 = new short[Width, Depth];
						for (var i = 0; i < Depth; i++)
						{
							for (var j = 0; j < Width; j++)
							{
								gridData16[j, i] = (short) (_workList[2*(i*Width+j)] + (_workList[2*(i*Width+j)+1] << 8));
							}
						}
						send.Add(new Packet(timestamp, gridData16));
						break;
					case EndpointType.Gridu32:
						var unGridData32 = new uint[Width, Depth];
						for (var i = 0; i < Depth; i++)
						{
							for (var j = 0; j < Width; j++)
							{
								unGridData32[j, i] = (UInt32) (_workList[4*(i*Width+j)] + ((UInt32) _workList[4*(i*Width+j)+1] << 8) + ((UInt32) _workList[4*(i*Width+j)+2] << 16) + ((UInt32) _workList[4*(i*Width+j)+3] << 24));
							}
						}
						send.Add(new Packet(timestamp, unGridData32));
						break;
					case EndpointType.Grid32:
						var gridData32 = new Int32[Width, Depth];
						for (var i = 0; i < Depth; i++)
						{
							for (var j = 0; j < Width; j++)
							{
								gridData32[j, i] = (Int32) (_workList[4*(i*Width+j)] + (_workList[4*(i*Width+j)+1] << 8) + (_workList[4*(i*Width+j)+2] << 16) + (_workList[4*(i*Width+j)+3] << 24));
							}
						}
						send.Add(new Packet(timestamp, gridData32));
						break;
					case EndpointType.GridFloat:
						var gridDatafl = new float[Width, Depth];
						for (var i = 0; i < Depth; i++)
						{
							for (var j = 0; j < Width; j++)
							{
								// Element k takes bytes 4k to 4k+3, which are passed to
								// BitConverter in the order received.
								var arrayfl = new byte[] {0, 0, 0, _workList[4 * (i * Width + j) + 3]};
								arrayfl[2] = _workList[4 * (i * Width + j) + 2];
								arrayfl[1] = _workList[4 * (i * Width + j) + 1];
								arrayfl[0] = _workList[4 * (i * Width + j)];
								var value = BitConverter.ToSingle(arrayfl, 0);								
								gridDatafl[j, i] = value;
							}
						}
						send.Add(new Packet(timestamp, gridDatafl));
						break;
					case EndpointType.GridDouble:
						var gridDatadb = new double[Width, Depth];
						for (var i = 0; i < Depth; i++)
						{
							for (var j = 0; j < Width; j++)
							{
								var arraydb = new byte[8];
								arraydb[7] = _workList[8 * (i * Width + j) + 7];
								arraydb[6] = _workList[8 * (i * Width + j) + 6];
								arraydb[5] = _workList[8 * (i * Width + j) + 5];
								arraydb[4] = _workList[8 * (i * Width + j) + 4];
								arraydb[3] = _workList[8 * (i * Width + j) + 3];
								arraydb[2] = _workList[8 * (i * Width + j) + 2];
								arraydb[1] = _workList[8 * (i * Width + j) + 1];
								arraydb[0] = _workList[8 * (i * Width + j)];
								var value = BitConverter.ToDouble(arraydb, 0);								
								gridDatadb[j, i] = value;
							}
						}
						send.Add(new Packet(timestamp, gridDatadb));
						break;
				}
				// The buffer is cleared before conversion and broadcast, so the next byte always
				// starts a new value.
				_workList.Clear();
				if(Evaluate != null)
				{
					// Only the single packet built above exists, so send[0] is the whole batch.
					send[0].Data = GetConverted(send[0].Data);
				}
				SourceUi.Broadcast(send);
				return true;
			}
			return false;
		}
		/// <summary>
		/// The formula is pasted in as the body of a return statement. It must be a C# expression
		/// in the parameter named variable that yields something convertible to double, such as
		/// "variable * 0.5". converter_type is a short code understood by GetEndpointType.
		/// </summary>
		public void InitConverter(string converter_type, string formula)
		{
			var typeToEval = Type.GetDataType();
			var codeToCompile = "public static class Converter" +
				"{" +
					"    public static double Evaluate(" + typeToEval + " variable)" +
					"    {" +
						"        return " + formula + ";" +
					"    }" +
				"}";
			// The source is compiled into an in-memory library, and the resulting type is then
			// found by its name, Converter.
			var prov = System.CodeDom.Compiler.CodeDomProvider.CreateProvider("C#");
			var compilerParams = new System.CodeDom.Compiler.CompilerParameters
			{
				GenerateInMemory = true,
				GenerateExecutable = false
			};
			var result = prov.CompileAssemblyFromSource (compilerParams, codeToCompile);
			// On compile errors, every error text is shown in one message box. Evaluate and
			// DisplayType keep their previous values, so any earlier converter stays in effect.
			if (result.Errors.Count > 0) {
				var sendmessage = "Error with " + Name + " formula";
				foreach(System.CodeDom.Compiler.CompilerError error in result.Errors)
				{
					sendmessage = sendmessage + '\n' + error.ErrorText;
				}
				MessageBox.Show(sendmessage, "Formula error");
				return;
			}
			var compiled = result.CompiledAssembly.GetType("Converter");
			Evaluate = compiled.GetMethod("Evaluate");
			// DisplayType is updated only after Evaluate is set, so GetConverted always casts to
			// the type chosen with the current formula.
			DisplayType = GetEndpointType(converter_type);
		}
		private Object GetConverted(Object variable)
		{
			var parameters = new object[] {variable};
			// Evaluate is static, so it is invoked with a null target. The boxed decoded value
			// must match the parameter type written into the generated source.
			var result = Evaluate.Invoke(null, parameters);
			// Convert rounds the double result to the nearest integer for integer types and throws
			// OverflowException if it falls outside the range. Float and Double both come back as
			// double, and any other DisplayType falls back to byte.
			switch(DisplayType)
			{
				case EndpointType.UInt8:
					return Convert.ToByte(result);
				case EndpointType.Int8:
					return Convert.ToSByte(result);
				case EndpointType.UInt16:
					return Convert.ToUInt16(result);
				case EndpointType.Int16:
					return Convert.ToInt16(result);
				case EndpointType.UInt32:
					return Convert.ToUInt32(result);
				case EndpointType.Int32:
					return Convert.ToInt32(result);
				case EndpointType.Float:
				case EndpointType.Double:
					return Convert.ToDouble(result);
			}
			return Convert.ToByte(result);
		}
		/// <summary>
		/// The codes are the user-facing names for display types. A leading minus selects the
		/// signed variant; for example, "-D" gives Int16. "F" and "DF" both map to Double, and an
		/// unknown code falls back to UInt8.
		/// </summary>
		public static EndpointType GetEndpointType(string enpointType)
		{
			switch(enpointType)
			{
				case "B":
					return EndpointType.UInt8;
				case "-B":
					return EndpointType.Int8;
				case "D":
					return EndpointType.UInt16;
				case "-D":
					return EndpointType.Int16;
				case "W":
					return EndpointType.UInt32;
				case "-W":
					return EndpointType.Int32;
				case "F":
				case "DF":
					return EndpointType.Double;
			}
			return EndpointType.UInt8;
		}
	}
}
