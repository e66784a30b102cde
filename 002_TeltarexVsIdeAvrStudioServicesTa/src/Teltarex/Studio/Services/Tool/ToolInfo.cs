/*
 * Holds a tool description set entirely from constructor arguments: the connection, type, name and
 * detectability are kept as passed, and HasProps returns the flag given. The tool lists no
 * debugging or programming interfaces and no property groups.
 */
using System.Collections.Generic;

namespace Teltarex.Studio.Services.Tool
{
	/// <summary>
	/// A tool description made in code, for a tool that no description file gives.
	/// </summary>
	public class ToolInfo : IToolInfo
	{
		private readonly bool _hasProps;

		public ToolInfo(IToolConnection toolConnection, string type, string name, string description, string iconPath,
			int sortOrder, bool detectable, bool hasProps, bool canProgram, bool canDebug)
		{
			ToolConnection = toolConnection;
			Type = type;
			Name = name;
			Detectable = detectable;
			_hasProps = hasProps;
		}

		public string Name { get; private set; }

		public string Type { get; private set; }

		public bool Detectable { get; private set; }

		public IToolConnection ToolConnection { get; private set; }

		/// <summary>
		/// Each call returns a new empty array, so enumerating finds nothing; the two properties
		/// below do the same.
		/// </summary>
		public IEnumerable<IProgDbgInterface> DebuggingInterfaces
		{
			get { return new IProgDbgInterface[0]; }
		}

		public IEnumerable<IProgDbgInterface> ProgrammingInterfaces
		{
			get { return new IProgDbgInterface[0]; }
		}

		public IEnumerable<IToolInfoPropertyGroup> ToolInfoProperties
		{
			get { return new IToolInfoPropertyGroup[0]; }
		}

		public bool HasProps()
		{
			return _hasProps;
		}
	}
}
