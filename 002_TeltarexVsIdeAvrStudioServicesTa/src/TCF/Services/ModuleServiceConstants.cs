using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	/// <summary>
	/// Names, modes and key helpers of the Modules service.
	/// </summary>
	public static class ModuleServiceConstants
	{
		public enum ModuleMode
		{
			/// <summary>
			/// NotSet is 0xFF, outside the numbered range, so it cannot be taken for
			/// ReadAndDetectFormat, which is 0. The members after it continue from 0 as 1, 2 and 3.
			/// </summary>
			NotSet = 0xFF,
			ReadAndDetectFormat = 0,
			WriteToHex,
			WriteToElf,
			WriteToBin
		}

		/// <summary>
		/// ModuleServiceConstants.WriteMode
		/// Mode which to perform memory write/program operation in, i.e. if full verify with error location shall be returned and/or epp04 shall optimized for.
		/// </summary>
		public enum WriteMode
		{
			/// <summary>
			/// ModuleServiceConstants.WriteMode.WriteOnly
			/// Write memory without further verifications.
			/// Use case: Program Arduino bootloader, if errors are tolerable.
			/// </summary>
			WriteOnly = 0,
			/// <summary>
			/// ModuleServiceConstants.WriteMode.WriteAndVerify
			/// /// Writes the memory and performs a verification against the loaded images or buffers. Use if compatible verifications cannot be disabled on a global scope, and you don't want to spent chip time writing and verifying. Default in STUDIO4",
			/// </summary>
			WriteAndVerify,
			/// <summary>
			/// ModuleServiceConstants.WriteMode.NoEraseThenWrite
			/// Self-resolves page wide erase situations - uses an optimized write for EPP04.
			/// </summary>
			NoEraseThenWrite,
			/// <summary>
			/// ModuleServiceConstants.WriteMode.NoEraseThenWriteAndCompare
			/// Write memory, but assumes that the device is erased (does not perform erase). This can save considerable amount of erasing, if a compatible page erase is used on a capable device. In the case of page wide erase situations on devices like e.g. the ATmega2560, erase before write is absolutely necessary. This can be determined using self-resolving "commands". See write modes"
			/// </summary>
			NoEraseThenWriteAndCompare
		}

		/// <summary>
		/// Wire name of the service is "Modules", plural.
		/// </summary>
		public static readonly String ServiceName = "Modules";

		/// <summary>
		/// ModuleServiceConstants.Commands
		/// Exposes the string command constants needed to specify to agents to get the supported Module Service calls
		/// </summary>
		public static class Commands
		{
			/// <summary>
			/// Command names of the Modules service.
			/// </summary>
			public static readonly String GetContext = "getContext";
			public static readonly String GetChildren = "getChildren";
			public static readonly String Add = "add";
			public static readonly String Remove = "remove";
			public static readonly String GetBinaryContentInfo = "getBinaryContentInfo";
			public static readonly String WriteToMemory = "writeToMemory";
			public static readonly String ReadFromMemory = "readFromMemory";
			public static readonly String VerifyMemory = "verifyMemory";
		}

		/// <summary>
		/// ModuleServiceConstants.BinaryContentInfoProperties
		/// Exposes the string property constants that are to be accompanied in binaryContents upon module add and other calls from the tool
		/// </summary>
		public static class BinaryContentInfoProperties
		{
			/// <summary>
			/// The file segment size key is plain "Size", unlike the Native-prefixed name and
			/// offset keys.
			/// </summary>
			public static readonly String FileSegmentName = "NativeSegmentName";
			public static readonly String FileSegmentOffset = "NativeSegmentOffset";
			public static readonly String FileSegmentSize = "Size";
			public static readonly String AddressSpaceName = "AddressSpaceName";
			public static readonly String AddressSpaceOffset = "AddressSpaceOffset";

			/// <summary>
			/// True only when the offset and size keys are present and both values are boxed Int64.
			/// An Int32 or other numeric value fails. The address space name is checked only if
			/// requested.
			/// </summary>
			public static bool IsValidBinaryContent(IDictionary<String, Object> binaryContents, bool checkAddressSpaceName = true)
			{
				return ((!checkAddressSpaceName || binaryContents.ContainsKey(AddressSpaceName))
					&& binaryContents.ContainsKey(AddressSpaceOffset) && binaryContents.ContainsKey(FileSegmentSize)
					&& binaryContents[AddressSpaceOffset] is Int64 && binaryContents[FileSegmentSize] is Int64);
			}
		}

		/// <summary>
		/// ModuleServiceConstants.ContextProperties
		/// String constants of relevant properties.
		/// </summary>
		public static class ContextProperties
		{
			/// <summary>
			/// Keys of module context maps.
			/// </summary>
			public static readonly String ContextId = "ID";
			public static readonly String Path = "Path";
			// optionally add as a property
			public static readonly String Mode = "Mode";
		}

		/// <summary>
		/// ModuleServiceConstants.VerifyErrorLocationFields
		/// Verify error related fields
		/// </summary>
		public class VerifyErrorLocationFields
		{
			/// <summary>
			/// Keys of one verify mismatch entry.
			/// </summary>
			public static readonly String Address = "address" ;
			public static readonly String ExpectedValue = "expected"; // in value
			public static readonly String ActualValue = "actual"; // out value
		}
	}
}
