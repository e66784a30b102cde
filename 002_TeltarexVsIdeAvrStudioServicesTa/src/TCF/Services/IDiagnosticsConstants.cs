using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	//************************************************************************
	//*
	//* Diagnostics Service.
	//*
	//* Diagnostics service provides certain verification such as loop back tests, etc.
	//*
	//************************************************************************
	/// <summary>
	/// Structures, names and constants.
	/// </summary>
	public abstract class IDiagnosticsConstants {
		/// <summary>
		/// The service name.
		/// </summary>
		public const String NAME = "Diagnostics";
	}
}
