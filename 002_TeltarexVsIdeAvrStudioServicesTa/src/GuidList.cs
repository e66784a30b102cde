/*
 * Holds the GUID strings that tie the target service, the Target Manager package, its command set,
 * its tool window persistence and its options page to their registrations, plus one parsed Guid
 * for the command set.
 */
using System;
using System.Runtime.InteropServices;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    internal static class GuidList
    {
        public const string guidTargetService = "FFF2FE7D-4260-4926-AB80-5B762A0650D5";

        public const string guidTargetManagerPkgString = "862171d0-4dac-4e71-9205-7714a7992e1f";
        public const string guidTargetManagerCmdSetString = "d7a8c75c-1d6e-4ad9-88f7-68c8ec97d99e";

        // Guid for the persistence of Target Manager tool window
        public const string guidToolWindowPersistanceString = "6c2af63b-fea3-466d-9e8e-0af87fb2e2a2";

        //options
        public const string guidTargetManagerOptions = "D9CD7FA4-6798-4697-BF89-CDBFD9EA974E";

        /// <summary>
        /// Parsed once from the string constant above, so the command-set string and Guid always
        /// agree.
        /// </summary>
        public static readonly Guid guidTargetManagerCmdSet = new Guid(guidTargetManagerCmdSetString);
    };
}
