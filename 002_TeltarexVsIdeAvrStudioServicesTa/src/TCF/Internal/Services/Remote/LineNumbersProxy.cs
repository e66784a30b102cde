/*
 * Client-side stub for the remote "LineNumbers" service. It maps an address range to source
 * locations, maps a file, line and column to addresses, and fetches object-file information. Each
 * method sends a named command with its arguments over the channel and parses each dictionary in
 * the reply list into a typed object. A null reply list gives an empty list rather than null, and
 * each command's status stays inside the method.
 */
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class LineNumbersProxy : ILineNumbers, IService
    {
       AbstractChannel _channel;
       /// <summary>
       /// Leaves the channel unset, and every command method uses the channel directly.
       /// </summary>
       public LineNumbersProxy() { _channel = null; }

        public LineNumbersProxy(AbstractChannel channel)
        {
            this._channel = channel;
        }

        public virtual string GetName()
        {
            return "LineNumbers";
        }

        public virtual void MapAddressToSourceCode(String process, ulong saddr,ulong eaddr, out List<CodeLocation> ar)
        {
            IStatus status;
            // The start and end addresses are sent as given, and the reply list is parsed into
            // CodeLocation entries.
            List<object> listOfLocations =  _channel.DoCommand<List<object>>(this, "mapToSource", new object[] { process, saddr, eaddr}, out status);

            List<CodeLocation> result = new List<CodeLocation>();
            if (listOfLocations != null)
                ParseResult(listOfLocations, result);
            ar = result;
        }


        public virtual void MapSourceCodeToAddresses(String process,String file,int line,int col, out List<CodeLocation> ar)
        {
            IStatus status;
            List<object> listOfLocations = _channel.DoCommand<List<object>>(this, "mapFromSource", new object[] { process, file, line, col}, out status);

            List<CodeLocation> result = new List<CodeLocation>();
            if (listOfLocations != null)
                ParseResult(listOfLocations, result);
            ar = result;
        }


        /// <summary>
        /// The two ParseResult overloads are chosen by the result list's element type. Each reply
        /// element must be a dictionary, because the foreach cast throws otherwise.
        /// </summary>
        private static void ParseResult(List<object> listOfLocations, List<CodeLocation> result)
        {
            foreach (Dictionary<String,Object> location in listOfLocations)
            {
                result.Add(AbstractChannel.ParseResult<CodeLocation>(location));
               
            }
        }   

        public virtual void GetObjectFileInfo(String objectFile, out List<ObjectFileInfo> lstObjFileInfo)
        {
            IStatus status;
            // Same reply handling as the mapping methods, but each entry is parsed as
            // ObjectFileInfo.
            List<object> listOfLocations = _channel.DoCommand<List<object>>(this, "getObjectFileInfo", new object[] { objectFile}, out status);
            List<ObjectFileInfo> result = new List<ObjectFileInfo>();
            if (listOfLocations != null)
                ParseResult(listOfLocations, result);
            lstObjFileInfo = result;
        }

        private static void ParseResult(List<object> listOfLocations, List<ObjectFileInfo> result)
        {
            foreach (Dictionary<String, Object> location in listOfLocations)
            {
                result.Add(AbstractChannel.ParseResult<ObjectFileInfo>(location));

            }
        }
    }
}
