/*
 * Describes one stack frame by its IDs, frame, return and instruction pointers and source
 * position, with its arguments built from property dictionaries and formatted for display.
 */
using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	public class StackTraceInfo {
		public String ID;
		public String ParentID;
		public String ProcessID;
		public String Name;
		public UInt64 FP;
		public UInt64 RP;
		public UInt64 IP;
		public int ArgsCnt;
		public UInt64 ArgsAddr;
		public String ArgsString;

		public String Func;
		public String File;
		public int Line;

		public List<Argument> Args;

		public class Argument {
			public String Name;
			public String Type;
			public String Value;
			public UInt64 Order;

			public Argument(Dictionary<String, Object> b) {
				Object o;
				// An absent key leaves o null, so the `as String` casts give null rather than
				// throwing.
				b.TryGetValue("Name", out o);
				Name = o as String;

				b.TryGetValue("Type", out o);
				Type = o as String;

				b.TryGetValue("Value", out o);
				Value = o as String;

				b.TryGetValue("Order", out o);
				// Convert.ToUInt64 turns a missing key (null) into 0.
				Order = Convert.ToUInt64(o);
			}

			public String GetFormattedString(bool name, bool value, bool type)
			{
				String txt = String.Empty;
				if (type) txt += Type + " ";
				if (name) txt += Name + " ";
				// For example, with all three flags set, Type int, Name x and Value 5 give "int x
				// = 5" after trimming; the inner double space stays.
				if (name && value) txt += " = ";
				if (value) txt += Value;
				return txt.Trim();
			}
		}
	}
}
