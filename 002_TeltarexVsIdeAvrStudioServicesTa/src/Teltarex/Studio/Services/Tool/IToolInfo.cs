using System.Collections.Generic;

namespace Teltarex.Studio.Services.Tool
{
	/// <summary>
	/// The description of a kind of tool.
	/// </summary>
	public interface IToolInfo
	{
		string Name { get; }

		/// <summary>
		/// The type id, such as "com.teltarex.avrdbg.tool.edbg".
		/// </summary>
		string Type { get; }

		/// <summary>
		/// Whether the tool can be found on its connection (USB) or must be added by hand.
		/// </summary>
		bool Detectable { get; }

		/// <summary>
		/// How the tool is connected, such as a <see cref="UsbToolConnection"/>; may be null.
		/// </summary>
		IToolConnection ToolConnection { get; }

		IEnumerable<IProgDbgInterface> DebuggingInterfaces { get; }

		IEnumerable<IProgDbgInterface> ProgrammingInterfaces { get; }

		IEnumerable<IToolInfoPropertyGroup> ToolInfoProperties { get; }

		/// <summary>
		/// Whether the tool has interface properties (interfaces and clocks) to set.
		/// </summary>
		bool HasProps();
	}

	/// <summary>
	/// A named group of properties of a tool, such as its "Features".
	/// </summary>
	public interface IToolInfoPropertyGroup
	{
		string Description { get; }

		IEnumerable<IToolInfoProperty> Properties { get; }
	}

	public interface IToolInfoProperty
	{
		string Name { get; }
	}
}
