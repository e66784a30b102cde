/*
 * Wraps one KnownTool with reference-counted connect and disconnect calls and reads EDBG
 * properties by sending raw commands through the tool context. Every property read pairs Connect
 * with Disconnect, so reads nested inside OnConnect's own Connect share one link instead of
 * dropping it. OnConnect fills the cached device name, interface bits and external-target flags
 * that GetSingleDevice, SupportsInterface and the properties expose, and onToolDetached clears the
 * external-target flags. connectionMutex serialises changes to the connection count and to the
 * tool's connection.
 */
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.BackendService;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Utils;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    [ComVisible(true)]
    public class ToolSDK
    {
        public delegate object CallBack(object param);
        readonly KnownTool tool;
        private Mutex connectionMutex;

        private string device = "";
        private byte[] interfaces = null;
        private bool _isExternalProgrammingInterfaceExistsinBoard = false;

        /// <summary>
        /// Keyed by idx * 256 + param, e.g. idx 8, param 0 gives 2048; only entries with idx below
        /// 10 are stored.
        /// </summary>
        private Dictionary<int, byte[]> binProperties = new Dictionary<int, byte[]>();
        private Dictionary<int, string> stringProperties = new Dictionary<int, string>();
        /// <summary>
        /// Number of Connect calls not yet matched by a Disconnect; the tool is disconnected only
        /// when it falls back to zero.
        /// </summary>
        private int nConnects = 0;

        public ToolSDK(KnownTool t)
        {
            tool = t;
            connectionMutex = new Mutex();
        }
    
        /// <summary>
        /// True only when the "DapProduct" connection property contains both "CMSIS-DAP" and
        /// "EDBG"; a null anywhere in the chain gives false.
        /// </summary>
        public bool IsEdbg()
        {
            string product = (string)tool?.ToolConnection?.ConnectionProperties?.GetValueOrDefault("DapProduct");
            return product?.Contains("CMSIS-DAP") == true && product?.Contains("EDBG") == true;
        }

        public string GetName()
        {
            return tool.Name;
        }

        // The boolean flag and family detail is obtained by a ServiceToolMessage if CMSIS-DAP is used on the target device (we assume ext target is connected to edbg)
        // If debug window is opened before target is connected to edbg, we deliberately force to read property.
        public bool IsExternalTargetConnectedToEdbg { get; private set; }

        public string ExternalTargetFamilyNameEDBG { get; private set; }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        public bool Connect()
        {
            IStatus stat;
            return ConnectWithStatus(out stat);
        }

        /// <summary>
        /// If the tool is already connected, only the count goes up. A failed connect returns false
        /// and leaves the count unchanged.
        /// </summary>
        public bool ConnectWithStatus(out IStatus stat)
        {
            stat = KnownTool.OkStatus;
            if (!tool.IsConnected)
            {
                lock (connectionMutex)
                {
                    bool success = tool.ConnectToTool(out stat);
                    if (!success) return false;
                }
            }
            lock (connectionMutex)
            {
                nConnects++;
            }
            return true;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        public bool Disconnect()
        {
            IStatus stat;
            return DisconnectWithStatus(out stat);
        }

        /// <summary>
        /// Returns false without touching the count if the tool is not connected. Otherwise it
        /// returns true while other connections remain, and reports the disconnect status only when
        /// the last one is released.
        /// </summary>
        public bool DisconnectWithStatus(out IStatus stat)
        {
            stat = KnownTool.OkStatus;
            if (!tool.IsConnected) return false;

            lock (connectionMutex)
            {
                if (--nConnects != 0) return true;
                tool.DisconnectFromTool(out stat);
            } 
            return stat.IsOk();
        }

        /// <summary>
        /// Holding the lock for the whole call stops connects and disconnects from interleaving. A
        /// connected tool is disconnected around the callback and reconnected after it, and
        /// nConnects is left as it was.
        /// </summary>
        public object RunCallbackWithToolDisconnected(CallBack callback, object param = null)
        {
            object result;
            lock (connectionMutex)
            {
                bool connected = tool.IsConnected;
                IStatus stat;
                if (connected) tool.DisconnectFromTool(out stat);
                result = callback(param);
                if (connected) tool.ConnectToTool(out stat);
            }
            return result;

        }

        /// <summary>
        /// Needs a status that is OK, at least three response bytes, and first two bytes equal to
        /// the first two bytes of the command; anything else reads as not connected.
        /// </summary>
        private  bool CheckIfExternalTargetConnected()
        {
            IStatus message = null;
            byte[] cmd = { 0x88, 0x00, 0x01, 0x01 };
            // For now Host sends command to check boardmode pin 
            // ,at later stage, firmware will set this flag always (even before starting any try communication with target side).
            // so that it can send this status by ALWAYS PARSING the servicemessage status so that Teltarex Studio can store the status data in Tool Sdk.
            byte[] returnVal = tool.ToolContext.SendCmd(cmd, out message);
            bool validContext = message.IsOk() && returnVal != null && returnVal.Length >= 3;

            if ( validContext)
            {
                // Some error chk  for success code
                if (returnVal[0] == 0x88 && returnVal[1] == 0x00)
                {
                    return returnVal[2] != 0; // MB2.2 : State on Boardmode pin,1 - External Target is Connected to EDBG.
                }
            }
            return false;
        }

        /// <summary>
        /// The tag in response byte 5 sets how many bytes after byte 6 are copied. Tag 0x10 copies
        /// up to the first zero byte; tags 0 and 3 copy 1 byte, 1 copies 2 and 2 copies 4; 0x20
        /// copies the rest, e.g. a 10-byte response gives 10 - 5 - 1 = 4 bytes. Any other tag gives
        /// an empty array. Exceptions are reported to the status service, and Disconnect runs in
        /// every case after Connect succeeded.
        /// </summary>
        public byte[] GetEdbgProperty(int idx, int param = 0)
        {
            byte[] result = null;

            int key = idx * 256 + param;
            if (binProperties.ContainsKey(key))
            {
                return binProperties[key];
            }

            if (!IsEdbg()|| !Connect()) return null;

            try
            {
                IStatus message;
                byte[] cmd = { 0x83, 0x01, (byte)idx, (byte)param };

                byte[] returnVal = tool.ToolContext.SendCmd(cmd, out message);
                if (returnVal != null && returnVal.Length > 5)
                {
                    int size = 0;
                    if (returnVal[5] == 0x10)
                        for (int p = 6; p < returnVal.Length; p++)
                        {
                            if (returnVal[p] == 0) break;
                            size++;
                        }
                    else if (returnVal[5] == 0) size = 1;
                    else if (returnVal[5] == 1) size = 2;
                    else if (returnVal[5] == 2) size = 4;
                    else if (returnVal[5] == 3) size = 1;
                    else if (returnVal[5] == 0x20) size = returnVal.Length - 5 - 1;

                    result = new byte[size];
                    for (int i = 6; i < 6 + size; i++)
                        result[i - 6] = returnVal[i];
                }
                // Only a non-null result is cached, and only for idx below 10.
                if (idx < 10 && result != null)
                    binProperties[key] = result;
            }
            catch (Exception ex)
            {
                ATServiceProvider.StatusService.ReportStatus(new Status(20000, StatusSeverity.Error, "Error getting parameter " + ex.Message));
            }
            Disconnect();
            return result;
        }

        public KitModeProperties GetKitModeProperties()
        {
            // Passes a delegate instead of the tool itself, so the properties read this wrapper's
            // tool when they need it.
            return new KitModeProperties(this, () => tool);
        }

        /// <summary>
        /// Makes up to four attempts and stops once both the device name and the interface bytes
        /// have been read; between attempts it waits 500 ms. The outer Connect keeps the link open
        /// across the nested property reads. Ids 8 and 4 are cached once read, but ids 19 and 20
        /// are sent again on every attempt. The finally block releases the outer connection even
        /// when break leaves the loop.
        /// </summary>
        public void OnConnect()
        {
            if (!IsEdbg()) return;
            for (int i = 0; i < 4; i++)
            {
                if (Connect())
                {
                    try
                    {
                        interfaces = GetEdbgProperty(8, 0);
                        device = GetEdbgStringProperty(4, 0) as string;
                        // MB2.2: validate all necessary infomation to check if ext programming interface is connected to edbg.
                        byte[] bytResponse = GetEdbgProperty(19, 0);
                        // The external interface counts as present only when the first byte of
                        // property 19 is 0x01.
                        _isExternalProgrammingInterfaceExistsinBoard = (bytResponse != null && bytResponse.Length > 0 && (bytResponse[0] == 0x01))? true: false;
                        
                        IsExternalTargetConnectedToEdbg = _isExternalProgrammingInterfaceExistsinBoard && CheckIfExternalTargetConnected();
                        ExternalTargetFamilyNameEDBG = IsExternalTargetConnectedToEdbg? GetEdbgStringProperty(20, 0): string.Empty;
                        if (device != null && interfaces != null) break;
                        System.Threading.Thread.Sleep(500);
                    }
                    catch (Exception ex)
                    {
                        Trace.Write("Error reading tool config : " + ex.Message);
                    }
                    finally
                    {
                        Disconnect();
                    }

                }
            }
        }
        /// <summary>
        /// Clears only the external-target flags; the device name and interface bytes stay cached.
        /// </summary>
        public void onToolDetached()
        {
            if (IsEdbg())
            {
                  IsExternalTargetConnectedToEdbg = false;
                  ExternalTargetFamilyNameEDBG    = string.Empty;
            }
        }
        /// <summary>
        /// Succeeds only for EDBG tools with a non-empty device name read by OnConnect.
        /// </summary>
        public bool GetSingleDevice(out string s)
        {
            s = null;
            if (!IsEdbg()) return false;
            if (string.IsNullOrEmpty(device)) return false;
            s = device;
            return true;
        }

        /// <summary>
        /// Lenient by default: it answers true for tools that are not EDBG, when no interface bytes
        /// were read, for unknown interface names and when fewer than two bytes exist. Otherwise
        /// the bytes form one mask, byte 2 * 65536 + byte 0 * 256 + byte 1, which is tested against
        /// the bit for the name. For example {0x01, 0x00, 0x02} gives 0x20100, so SWD (0x100) and
        /// TPI (0x20000) pass and ISP (0x4000) fails.
        /// </summary>
        public bool SupportsInterface(string s)
        {
            if (!IsEdbg()) return true;
            if (interfaces == null) return true;

            int dbgreq = 0;

            switch (s)
            {
                case "SWD":
                    dbgreq = 0x100;
                    break;
                case "JTAG":
                    dbgreq = 0x600;
                    break;
                case "DW":
                    dbgreq = 0x1000;
                    break;
                case "aWire":
                    dbgreq = 0x800;
                    break;
                case "dW":
                    dbgreq = 0x1000;
                    break;
                case "PDI":
                    dbgreq = 0x2000;
                    break;
                case "ISP":
                    dbgreq = 0x4000;
                    break;
                case "UPDI":
                    dbgreq = 0x10000;
                    break;
                case "TPI":
                    dbgreq = 0x20000;
                    break;
            }
            // "DW" and "dW" share bit 0x1000.
            if (dbgreq == 0 || interfaces.GetLength(0) < 2) return true;

            int dbgso = interfaces.GetLength(0) > 2 ? interfaces[2] * 256 * 256 : 0;

            return ((dbgso + ((int)interfaces[0] * 256) + interfaces[1]) & dbgreq) != 0;
        }



        /// <summary>
        /// Uses the same command, cache key and idx-below-10 rule as GetEdbgProperty but returns
        /// text. Tag 0x10 gives characters up to a zero byte; tags 0, 1 and 2 give 1, 2 or 4 bytes
        /// as upper-case hex pairs, e.g. 0x12, 0x34 gives "1234"; tag 3 gives "True" or "False".
        /// Any other tag, including 0x20, gives "", which is still cached.
        /// </summary>
        public string GetEdbgStringProperty(int idx, int param = 0)
        {
            int key = idx * 256 + param;
            if (stringProperties.ContainsKey(key))
            {
                return stringProperties[key];
            }

            if (!IsEdbg() || !Connect()) return null;


            string result = null;

            try
            {
                IStatus message;
                byte[] cmd = { 0x83, 0x01, (byte)idx, (byte)param };

                byte[] returnVal = tool.ToolContext.SendCmd(cmd, out message);

                const int lenIndex = 5;

                if (returnVal != null && returnVal.Length > lenIndex)
                {
                    result = "";
                    if (returnVal[lenIndex] == 0x10)
                    {
                        for (int p = lenIndex + 1; p < returnVal.Length; p++)
                        {
                            if (returnVal[p] == 0) break;
                            result += (char)returnVal[p];
                        }
                    }
                    else if (returnVal[lenIndex] == 0) result = returnVal[lenIndex + 1].ToString("X2");
                    else if (returnVal[lenIndex] == 1)
                        result = returnVal[lenIndex + 1].ToString("X2") +
                            returnVal[lenIndex + 2].ToString("X2");
                    else if (returnVal[lenIndex] == 2)
                        result = returnVal[lenIndex + 1].ToString("X2") +
                            returnVal[lenIndex + 2].ToString("X2") +
                            returnVal[lenIndex + 3].ToString("X2") +
                            returnVal[lenIndex + 4].ToString("X2");
                    else if (returnVal[lenIndex] == 3) result = returnVal[lenIndex + 1] != 0 ? "True" : "False";

                }
                // An empty string from an unknown tag is non-null, so it is cached too.
                if (idx < 10 && result != null)
                    stringProperties[key] = result;
            }
            catch (Exception e)
            {
                ATServiceProvider.StatusService.ReportStatus(new Status(20000, StatusSeverity.Error, "Error getting parameter " + e.Message));
            }
            Disconnect();

            return result;
        }
    }
}
