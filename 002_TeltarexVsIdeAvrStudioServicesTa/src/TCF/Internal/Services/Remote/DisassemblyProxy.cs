/*
 * Turns disassembly replies from a remote "Disassembly" service into arrays of AvrDisassemblyData,
 * and those into the debugger's DisassemblyData records. The proxy sends either a raw buffer or a
 * context and address range, and parseResult converts each reply dictionary, carrying the file
 * name forward from earlier entries and adjusting line and column values.
 * GetMicrosoftDisassemblyFields takes one entry plus the file of the entry before it, which
 * decides whether the document-change flag is set.
 */
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    using TCF.Protocol;
    using TCF.Services;
    using Microsoft.VisualStudio.Debugger.Interop;
    using Teltarex.Studio.Services;

    /// <summary>
    /// One disassembled instruction as the remote service reports it; parseResult fills it from a
    /// reply dictionary and normalizes its position fields.
    /// </summary>
    public class AvrDisassemblyData
    {
        public ulong Address;
        public String Bytes;
        public String OpCode;
        public String Operands;
        public String Symbol;
        public int SLine;
        public int SCol;
        public int ELine;
        public int ECol;
        public String File;
        public int HLOfs;
        public int Cycles;
        public String Description;

        public DisassemblyData GetMicrosoftDisassemblyFields(string prevFile, string architecture)
        {
            TEXT_POSITION begPosition;
            begPosition.dwColumn = (uint)this.SCol;
            begPosition.dwLine = (uint)this.SLine;
            TEXT_POSITION endPosition;
            endPosition.dwColumn = (uint)this.ECol;
            endPosition.dwLine = (uint)this.ELine;
            // For architectures whose name starts with "avr8", in any letter case, the displayed
            // address is halved, so 0x200 shows as "00000100"; uCodeLocationId keeps the unhalved
            // value.
            ulong address = (architecture.ToLower().StartsWith("avr8")? this.Address / 2 : this.Address);

            DisassemblyData rv = new DisassemblyData
            {
                bstrAddress = address.ToString("X8"),
                bstrAddressOffset = address.ToString("X8"),
                bstrCodeBytes = this.Bytes ?? "",
                bstrDocumentUrl = this.File ?? "",
                bstrOpcode = this.OpCode ?? "??",
                bstrOperands = this.Operands + "\t\t" + this.Description,
                bstrSymbol = this.Symbol ?? "",
                dwByteOffset = (uint)this.HLOfs,
                dwFields = enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESSOFFSET |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPCODE |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_SYMBOL |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODELOCATIONID |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_BYTEOFFSET |
                        enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS |
                        (enum_DISASSEMBLY_STREAM_FIELDS)0x10000,
                dwFlags = 0,
                posBeg = begPosition,
                posEnd = endPosition,
                uCodeLocationId = this.Address,
            };

            // With a file, a document change is flagged when prevFile is null or a different name,
            // and source is flagged only when HLOfs is 0. Without a file, a change is flagged
            // unless prevFile is the empty string.
            if (!string.IsNullOrEmpty(this.File))
            {
                rv.bstrDocumentUrl = this.File;

                if (prevFile == null || this.File.CompareTo(prevFile) != 0)
                    rv.dwFlags |= enum_DISASSEMBLY_FLAGS.DF_DOCUMENTCHANGE;
                else
                    rv.dwFlags = 0;

                if (this.HLOfs == 0)
                    rv.dwFlags |= enum_DISASSEMBLY_FLAGS.DF_HASSOURCE;
            }
            else
            {
                if (prevFile != "")
                    rv.dwFlags |= enum_DISASSEMBLY_FLAGS.DF_DOCUMENTCHANGE;
            }

            return rv;
        }
    }

    public class DisassemblyProxy : IDisassemblyService, IService
    {
        IChannel _channel;

        public DisassemblyProxy(IChannel channel)
        {
            _channel = channel;
        }

        string IService.GetName()
        {
            return "Disassembly";
        }

        /// <summary>
        /// The reply status is not checked and exceptions are not caught here; a null reply gives
        /// an empty array.
        /// </summary>
        public AvrDisassemblyData[] DisassembleBuffer(string arch, List<char> data2Disassemble)
        {
            IStatus ignoredStatus = null;
            return parseResult(((AbstractChannel)_channel).DoCommand<List<Object>>(this, "disassembleBuffer", new Object[] { arch, data2Disassemble }, out ignoredStatus));
        }

        /// <summary>
        /// Any exception from the command or from parsing becomes an empty array; the status itself
        /// is not checked.
        /// </summary>
        public AvrDisassemblyData[] Disassemble(String processContext, bool readFromMem, ulong address, int length)
        {
            try
            {
                IStatus ignoredStatus = null;
                return parseResult(((AbstractChannel)_channel).DoCommand<List<Object>>(this, "disassemble", new Object[] { processContext, readFromMem, address, length }, out ignoredStatus));
            }
            catch (Exception)
            {
                return new AvrDisassemblyData[] { };
            }
        }

        /// <summary>
        /// Returns an empty array for a null reply. Each element must be a Dictionary&lt;String,
        /// Object&gt;, or the foreach cast throws InvalidCastException.
        /// </summary>
        private AvrDisassemblyData[] parseResult(List<object> arrayDisData)
        {
            AvrDisassemblyData[] rv = new AvrDisassemblyData[arrayDisData != null ? arrayDisData.Count : 0];

            if (arrayDisData == null)
                return rv;

            int i = 0;
            // Starts empty so leading entries without a file get "" and take the no-source path
            // below.
            string prevFile = "";

            foreach (Dictionary<String, Object> o in arrayDisData)
            {
                rv[i] = AbstractChannel.ParseResult<AvrDisassemblyData>(o);

                // A null File inherits the last file seen, so entries after a source line stay
                // with that file until a new name arrives.
                if (rv[i].File == null)
                    rv[i].File = prevFile;
                else
                    prevFile = rv[i].File;

                
                // Entries with no source get zero positions and HLOfs 2, which keeps DF_HASSOURCE
                // off in GetMicrosoftDisassemblyFields.
                if (rv[i].File == "")
                {                    
                    rv[i].SLine = rv[i].ELine = rv[i].SCol = rv[i].ECol = 0;
                    rv[i].HLOfs = 2;
                }
                else
                {
                    rv[i].SLine -= 1;
                    rv[i].ELine -= 1;
                    if (rv[i].SCol < 0)
                        rv[i].SCol = 0;
                    if (rv[i].ECol < 0)
                        rv[i].ECol = 0x80;
                }

                // Keeps the end column past the start: SCol 5 with ECol 5 becomes ECol 85, and a
                // no-source entry ends up spanning 0 to 80.
                if (rv[i].ECol <= rv[i].SCol)
                    rv[i].ECol = rv[i].SCol + 80;

                ++i;
            }
            return rv;
        }
    }
}
