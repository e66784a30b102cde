/*
 * One register's description and value access. It covers identity and owning process, size, read,
 * write and volatility flags, endianness and bit layout, named values, memory address and memory
 * context, role and search. Get returns raw bytes, while Set takes a ulong and returns a bool.
 */
using System;
using System.Collections.Generic;
using ByteBuffer = System.IO.MemoryStream;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IRegistersContext 
	{
		String GetId();
		String GetProcessId();
		String GetName();
		Dictionary<String, Object> GetProperties();
		bool SetProperties(Dictionary<String,String> properties);
		String GetDescription();
		int GetSize();
		bool IsReadable();
		bool IsReadOnce();
		bool IsWriteable();
		bool IsWriteOnce();
		bool HasSideEffects();
		bool IsVolatile();
		bool IsFloat();
		bool IsBigEndian();
		bool IsLeftToRight();
		int GetFirstBitNumber();
		List<int> GetBitNumbers();
		List<INamedValue> GetNamedValues();		
		long GetMemoryAddress();
		IMemoryContext GetMemoryContext();
		List<String> CanSearch();
		String GetRole();		
		byte[] Get();
        bool Set(ulong value);
		List<List<String>> Search(Dictionary<String, Object> filter);
	}
}
