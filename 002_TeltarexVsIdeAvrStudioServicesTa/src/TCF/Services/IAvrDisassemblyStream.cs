/*
 * Source of disassembly results that exposes the same kind of data in two forms: the Visual Studio
 * debugger interop DisassemblyData array and the AvrDisassemblyData array. It also offers lookups
 * by int index for cycle duration and instruction description.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IAvrDisassemblyStream
	{
		#region Methods
		DisassemblyData[]       GetMicrosoftDissassemblyData();
		AvrDisassemblyData[]    GetDisassemblyData();
		int			            GetCycleDurationAtlocation(int index);
		String                  GetInstructionDescriptionAtLocation(int index);
		#endregion
	}
}
