using System;

namespace Teltarex.Studio.Services
{
	/// <summary>
	/// A stretch of code: its addresses and the source lines it was built from.
	/// </summary>
	public interface ICodeLocation
	{
		ulong AddressStart { get; }

		ulong AddressEnd { get; }

		string Directory { get; }

		string FileName { get; }

		string FunctionName { get; }

		int LineStart { get; }

		int LineEnd { get; }

		int ColumnStart { get; }

		int ColumnEnd { get; }

		uint InstructionSetArchitecture { get; }

		LineInformation LineInformation { get; }
	}

	/// <summary>
	/// What the compiler says of a line of code.
	/// </summary>
	[Flags]
	public enum LineInformation
	{
		BeginningOfStatement = 1,
		EntryOrBranchTarget = 2,
		PrologueEnd = 4,
		EpilogueStart = 8
	}
}
