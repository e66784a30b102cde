using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Symbol record taken from the agent's symbol data.
	/// </summary>
	public class SymbolInfo {
		public String ID;
		public String Name;
		public int Class;
		public int TypeClass;
		public String TypeID;
		public String BaseTypeID;
		public String IndexTypeID;
		public int Size;
		public int Length;
		public int Offset;
		public UInt64 Address;
		public bool MultiLocation;

		/// <summary>
		/// Helper in the case where the node is to determine if it has children to be displayed in the tree structure.
		/// </summary>
		/// <returns>Accordingly to GDB specification, we return whether the length is non-zero here.</returns>
		public bool HasGdbChildren() {
			// A non-zero Length means the node has children, so a negative Length also counts.
			return Length != 0;
		}

		/// <summary>
		/// Helper in the case where the node is to determine the number of children to be displayed in the tree structure.
		/// </summary>
		/// <returns>Accordingly to GDB specification, we return the length here.</returns>
		public int GdbChildCount() {
			// The child count is Length unchanged, and it is not clamped at zero.
			return Length;
		}
	}
}
