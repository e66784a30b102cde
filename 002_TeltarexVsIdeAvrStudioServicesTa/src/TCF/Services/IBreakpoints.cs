/*
 * Breakpoint service contract. IBreakpointData describes one breakpoint by its id list, enabled
 * flag, source file, function, line, column, address and a free property dictionary, and
 * IBreakpoints manages a set of them. Set, Add and Change take breakpoints as IBreakpointData.
 * Enable, Disable, Remove, GetProperties and GetError address breakpoints by string id. Every
 * operation comes in two overloads: one returns only its result, and the other also gives an
 * IStatus through an out parameter.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
		public interface IBreakpointData
		{
				/// <summary>
				/// Returns a list rather than a single string, so one breakpoint record can carry
				/// more than one id.
				/// </summary>
				List<String> GetID();
				bool IsEnabled();
				String GetFile();
				String GetFunction();
				int GetLine();
				int GetColumn();
				Dictionary<String, Object> GetProperties();
				ulong GetAddress();
		}

		public interface IBreakpoints : IService
		{
				// brkService interface
				bool Set(List<IBreakpointData> breakpoints);
				bool Add(IBreakpointData breakpointData);
				bool Change(IBreakpointData breakpointData);
				bool Enable(List<String> breakpointIds);
				bool Disable(List<String> breakpointIds);
				bool Remove(List<String> breakpointIds);
				List<String> GetIds();
				IBreakpointData GetProperties(String breakpointId);
				String GetError(String breakpointId);

				// overloaded for extension
				bool Set(List<IBreakpointData> breakpoints, out Teltarex.Studio.Services.IStatus status);
				bool Add(IBreakpointData breakpointData, out Teltarex.Studio.Services.IStatus status);
				bool Change(IBreakpointData breakpointData, out Teltarex.Studio.Services.IStatus status);
				bool Enable(List<String> breakpointIds, out Teltarex.Studio.Services.IStatus status);
				bool Disable(List<String> breakpointIds, out Teltarex.Studio.Services.IStatus status);
				bool Remove(List<String> breakpointIds, out Teltarex.Studio.Services.IStatus status);
				List<String> GetIds(out Teltarex.Studio.Services.IStatus status);
				IBreakpointData GetProperties(String breakpointId, out Teltarex.Studio.Services.IStatus status);
				String GetError(String breakpointId, out Teltarex.Studio.Services.IStatus status);
		}
}
