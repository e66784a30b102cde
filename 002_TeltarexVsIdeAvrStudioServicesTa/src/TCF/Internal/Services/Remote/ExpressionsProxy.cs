/*
 * Client-side stub for the remote "Expressions" service on a TCF channel. Each command method
 * packs its arguments into an object array, sends a named command ("create", "evaluate",
 * "compute", "getChildrenRange" and so on) over the channel, and parses the reply's dictionaries
 * into ExpressionInfo, ValueInfo or SymbolInfo objects. Dispose requests can be queued with
 * QueueDispose and sent later as one batch by Flush, with the shared list guarded by a lock.
 * Evaluate and Compute wait for the reply, decode the base64 value bytes and convert big-endian
 * values so the static GetExpressionValueAsString can read them with BitConverter and format them
 * by radix and format string. Caller listeners are wrapped in an event adapter registered on the
 * channel under the service name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Utils;
using Teltarex.VsIde.AvrStudio.Utils.ByteOperations;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class ExpressionsProxy : IExpressions, IService
    {
        public interface IRExpressionsListener
        {
            void ValueChanged(Object o);
        }

        /// <summary>
        /// Channel that every command and every event registration goes through; set once by the
        /// constructor.
        /// </summary>
        AbstractChannel channel;

        /// <summary>
        /// Expression IDs waiting for Flush to dispose them; the list itself is the lock object
        /// shared by QueueDispose and Flush.
        /// </summary>
        List<string> disposeList=new List<string>();

        /// <summary>
        /// Maps each caller's listener to the adapter registered on the channel, so RemoveListener
        /// can unregister that same adapter instance.
        /// </summary>
        Dictionary<IExpressionsListener, IEventListener> listeners = new Dictionary<IExpressionsListener, IEventListener>();

        public ExpressionsProxy(AbstractChannel channel)
        {
            this.channel = channel;
        }

        /// <summary>
        /// The lock is held while the dispose commands are sent, so IDs queued at the same time
        /// wait until the batch has been sent and cleared. An empty queue sends nothing.
        /// </summary>
        public void Flush()
        {
            lock (disposeList)
            {
                foreach(var id in disposeList)
                    Dispose(id);
                disposeList.Clear();
            }
        }

        /// <summary>
        /// Service name used for event registration and in the compute failure message.
        /// </summary>
        public String GetName() { return "Expressions"; }

        /// <summary>
        /// parentContextId - Parent expression ID. NULL is used to specify top level context.
        /// </summary>
        /// <param name="parentContextId"></param>
        /// <param name="language"></param>
        /// <param name="expression"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public String Create(String parentContextId, String language, String expression,  out IStatus status)
        {
            // The reply is read as the new expression's ID; status receives the channel's outcome
            // for the caller to inspect.
            return channel.DoCommand<string>(this, "create", new object[] { parentContextId, language, expression}, out status);
        }

        /// <summary>
        /// Null or empty IDs are dropped here, so Flush never sends a dispose for them.
        /// </summary>
        public void QueueDispose(String id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            lock (disposeList)
            {
                disposeList.Add(id);
            }
        }

        /// <summary>
        /// Sends the dispose command at once; the returned status is not inspected here.
        /// </summary>
        public void Dispose(String id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            IStatus status;
            channel.DoCommand<object>(this, "dispose", new object[] { id }, out status);

        }

        /// <summary>
        /// Expects a three-element reply: element 1 is the value as a base64 string and element 2
        /// is a dictionary of value properties. Returns null when no reply arrives and throws
        /// IOException for any other reply length.
        /// </summary>
        public ValueInfo Evaluate(String id)
        {
            GenericSyncroneusCommand synCMD = new GenericSyncroneusCommand(channel, this, new object[] { id }, "evaluate");

            if (synCMD.WaitForReplyOrTimeout() != CommandState.RECEIVED_REPLY)
            {
                // A timeout has no error report; the command has reported it already.
                if (synCMD.ErrorReport != null)
                    ATServiceProvider.StatusService.ReportStatus(synCMD.ErrorReport.ToStatusObject());
                return null;
            }
            object[] result = synCMD.Reply;
            if (result.GetLength(0) != 3)
                throw new IOException("ExpressionProxy: bad reply.");

            // The properties are parsed first, and then Value is overwritten with the decoded
            // bytes.
            var vi = AbstractChannel.ParseResult<ValueInfo>((Dictionary<String, Object>)result[2]);
            vi.Value = Convert.FromBase64String(result[1].ToString());
            // Empty values are left as they are. After conversion the flag is cleared, so the
            // bytes are not converted a second time.
            if (vi.BigEndian && vi.Value.Length>0)
            {
                vi.Value = ByteEndianess.LittleEndian(vi.Value, vi.BigEndian);
                vi.BigEndian = false;
            }
            return vi;
        }

        /// <summary>
        /// Creates and evaluates an expression in a single command; the result of the evaluation
        /// is returned in the command reply.
        /// </summary>
        /// <returns></returns>
        public bool Compute(String parentContextId, String language, String expression, out ExpressionInfo exprInfo, out ValueInfo valueInfo, out SymbolInfo valueType, out IStatus status)
        {
            GenericSyncroneusCommand synCMD = new GenericSyncroneusCommand(channel, this, new object[] { parentContextId, language, expression }, "compute");

            // Every out value starts as null, so each early return leaves them defined.
            valueInfo = null;
            valueType = null;
            exprInfo = null;
            status = null;

            // With no reply, the error report gives the status; without one (a timeout) the
            // command's state does.
            if (synCMD.WaitForReplyOrTimeout() != CommandState.RECEIVED_REPLY)
            {
                if (synCMD.ErrorReport != null)
                {
                    status = synCMD.ErrorReport.ToStatusObject();
                    return false;
                }
                else
                {
                    status = new Status(20100, StatusSeverity.Error, "TCF command: " + GetName() + ":compute failed: " + synCMD.State);
                    return false;
                }
            }
            object[] result = synCMD.Reply;
            // A five-element reply has base64 bytes at 1 and expression, value and type
            // dictionaries at 2 to 4. A two-element reply has only an expression dictionary at 1.
            // Element 0 is not read, and any other length becomes a failure status built from the
            // error report.
            if (result.GetLength(0) != 5 && result.GetLength(0) != 2)
            {
                status = synCMD.ErrorReport.ToStatusObject();
                return false;
            }
            // Two-element form: the value and type are built from the expression info (its text
            // Val, its child count as Length and its type name), so no byte value is decoded. A
            // parse failure here returns false with status left null.
            if (result.GetLength(0) == 2)
            {
                try
                {
                    exprInfo = AbstractChannel.ParseResult<ExpressionInfo>((Dictionary<String, Object>)result[1]);
                    valueInfo = new ValueInfo();
                    valueInfo.Val = exprInfo.Val;
                    valueType = new SymbolInfo();
                    valueType.Length = exprInfo.Numchildren;
                    valueType.Name = exprInfo.Type;
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            try
            {
                // Five-element form. A failure in any parse or in the base64 decode becomes a
                // status that carries the exception message.
                exprInfo = AbstractChannel.ParseResult<ExpressionInfo>((Dictionary<String, Object>)result[2]);
                valueInfo = AbstractChannel.ParseResult<ValueInfo>((Dictionary<String, Object>)result[3]);
                valueInfo.Value = Convert.FromBase64String(result[1].ToString());

                valueType = AbstractChannel.ParseResult<SymbolInfo>((Dictionary<String, Object>)result[4]);
                if (valueInfo.BigEndian && valueInfo.Value.Length > 0)
                {
                    valueInfo.Value = ByteEndianess.LittleEndian(valueInfo.Value, valueInfo.BigEndian);
                    valueInfo.BigEndian = false;
                }
            }
            catch (Exception ex)
            {
                status = new Status(20100, StatusSeverity.Error, "Failed to parse Expressions::Compute reply: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// NOTE: The member expressions are NOT read and sent in the reply. The front end must ask for
        /// the properties of the child if it is interested.
        /// </summary>
        /// <param name="contextId"></param>
        /// <returns></returns>
        public List<String> GetChildren(String contextId)
        {
            // The status is ignored; the list is returned exactly as the channel produced it.
            IStatus status;
            List<string> list = channel.DoStringListCommand(this, "getChildren", new object[] { contextId }, out status);
            return list;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <remarks>Used for getting MULTIPLE ExpressionInfos!!!</remarks>
        /// <param name="contextId"></param>
        /// <param name="start"></param>
        /// <param name="size"></param>
        public List<ExpressionInfo> GetChildrenRange(String contextId, int start, int size)
        {
            IStatus status;
            List<ExpressionInfo> returnList = new List<ExpressionInfo>();

            // Each element of the reply list must be a dictionary, because the foreach casts it.
            // The elements are parsed into ExpressionInfo in reply order.
            List<object> listOfLocations = channel.DoCommand<List<object>>(this, "getChildrenRange", new object[] { contextId, start, size }, out status);
            foreach (Dictionary<String, Object> location in listOfLocations)
            {
                returnList.Add(AbstractChannel.ParseResult<ExpressionInfo>(location));
            }
            return returnList;
        }
        

        private static void ParseGetChildrenRangeResult(List<object> listOfLocations, List<CodeLocation> result)
        {
            foreach (Dictionary<String, Object> location in listOfLocations)
            {
                result.Add(AbstractChannel.ParseResult<CodeLocation>(location));

            }
        }

        public ExpressionInfo GetContext(String contextId)
        {
            IStatus status;
            // The reply dictionary is parsed directly, and the status is not checked.
            return AbstractChannel.ParseResult<ExpressionInfo>(channel.DoCommand<Dictionary<String, Object>>(this, "getContext", new object[] { contextId }, out status));
        }


        /// <summary>
        /// Supplies the text shown on the 's' format path ("display variable as string").
        /// </summary>
        public delegate string StringProcurorDelegate();

        /// <summary>
        /// Turns an evaluated value into display text. GDB-style expressions are read from the text
        /// Val and all others from the raw bytes. bCanAssign is overwritten for GDB expressions and
        /// cleared when the format width differs from the value size. typeOverride is set only on
        /// the string path. Returns null when valueInfo is null, or when the type is not numeric
        /// and there is no symbolInfo.
        /// </summary>
        public static string GetExpressionValueAsString(Target target, StringProcurorDelegate stringReader, ExpressionInfo expressionInfo, SymbolInfo symbolInfo, ValueInfo valueInfo, uint radix, ref bool bCanAssign, ref string typeOverride)
        {
            bool forceSigned = false;
            bool forceUnsigned = false;

            if (valueInfo == null)
                return null;

            // A missing expression or a missing format string both mean "no format".
            String f = (expressionInfo != null) ? expressionInfo.FormatString : "";
            TypeClass typeClass = (symbolInfo == null) ? TypeClass.unknown : (TypeClass) symbolInfo.TypeClass;

            if (f == null)
                f = "";

            // Pointers, functions and arrays are shown as unsigned hexadecimal.
            if (typeClass == TypeClass.pointer || typeClass == TypeClass.function
                || typeClass == TypeClass.array)
            {
                typeClass = TypeClass.cardinal;
                radix = 16;
            }

            // A format is one letter, optionally followed by one digit, such as "x2" or "d". Any
            // other string does not change the radix. For example, "x2" selects radix 16 and
            // forces unsigned.
            if (f.Length == 1 ||
                   f.Length == 2 && System.Char.IsDigit(f[1]))
            {
                if (f[0] == 'b') { radix = 2; forceUnsigned = true;  }
                if (f[0] == 'u') { radix = 10; forceUnsigned = true;  }
                if (f[0] == 'd' || f[0] == 'i') { radix = 10; forceSigned = true; }
                if (f[0] == 'x' || f[0] == 'X') { radix = 16; forceUnsigned = true;  }
                if (f[0] == 'o') { radix = 8; forceUnsigned = true;  }
            }

            // Integers are signed unless the format forces unsigned, and cardinals are signed only
            // under 'd' or 'i'. For example, an integer shown with "x" is treated as unsigned.
            bool signed = (typeClass == TypeClass.integer && !forceUnsigned)
                    || (typeClass == TypeClass.cardinal && forceSigned);

            ulong unsignedV = 0;
            long signedV = 0;
            int i;

            if (expressionInfo != null && expressionInfo.IsGdb())
            {
                bCanAssign = expressionInfo.CanAssign;
                // On this path i is the expression's reported size, not a byte count from Value.
                i = expressionInfo.Size;
                if (i == 1) // GDB appends the character to the value of chars
                {
                    // For example, a text value "65 'A'" becomes "65".
                    int ix = valueInfo.Val.IndexOf(' ');
                    if (ix > 0)
                        valueInfo.Val = valueInfo.Val.Substring(0, ix);
                }
                // If the text does not parse with the chosen signedness (for example "-5" when
                // unsigned), the raw text is returned without formatting.
                if ((!signed && ulong.TryParse(valueInfo.Val, out unsignedV))
                    || (signed && long.TryParse(valueInfo.Val, out signedV)))
                {
                    typeClass = signed ? TypeClass.integer : TypeClass.cardinal;
                }
                else
                {
                    return valueInfo.Val;
                }
            } else {

                byte[] bArray = valueInfo.Value;
                // Only lengths 1, 2, 4 and 8 are decoded. Any other length leaves both values at
                // 0, and the width switch below decides what is shown.
                i = bArray.GetLength(0);
                switch (bArray.Length)
                {
                    case 1:
                        // The cast to sbyte sign-extends, so byte 0xFF gives -1.
                        if (signed)
                            signedV = (sbyte)bArray[0];
                        else
                            unsignedV = bArray[0];
                        break;
                    case 2:
                        if (signed)
                            signedV = BitConverter.ToInt16(bArray, 0);
                        else
                            unsignedV = BitConverter.ToUInt16(bArray, 0);
                        break;
                    case 4:
                        if (signed)
                            signedV = BitConverter.ToInt32(bArray, 0);
                        else
                            unsignedV = BitConverter.ToUInt32(bArray, 0);
                        break;
                    case 8:
                        if (signed)
                            signedV = BitConverter.ToInt64(bArray, 0);
                        else
                            unsignedV = BitConverter.ToUInt64(bArray, 0);
                        break;
                    default:
                        unsignedV = 0;
                        signedV = 0;
                        break;
                }
            }
            if (typeClass == TypeClass.cardinal
                   || typeClass == TypeClass.integer
                   || typeClass == TypeClass.real
                   || typeClass == TypeClass.enumeration)
            {
                // Integers and cardinals are reclassified by the final signed decision. Real and
                // enumeration types keep their class.
                if (typeClass != TypeClass.real && typeClass != TypeClass.enumeration)
                {
                    if (!signed)
                        typeClass = TypeClass.cardinal;
                    else
                        typeClass = TypeClass.integer;

                }
                bool bCharPointer = false;
                // Display width in bytes, starting at the value size. It affects only padding and
                // bCanAssign; the conversion below still switches on i.
                int nFormatByteSize = i;
                {
                    if (f.Length == 1 || f.Length == 2 && char.IsDigit(f[1]))
                    {
                        // The digit checks come before the letter checks, so "s1" sets width 1 and
                        // does not take the string path. For a length-one format, Substring(1) is
                        // empty and only the letters apply.
                        if (f.Substring(1) == "1")
                            nFormatByteSize = 1;
                        else if (f.Substring(1) == "2")
                            nFormatByteSize = 2;
                        else if (f[0] == 's')
                        {
                            if (stringReader != null)
                              bCharPointer = true;
                        }
                        else if (f.Substring(1) == "4" || f[0] == 'l')
                            nFormatByteSize = 4;
                        else if (f.Substring(1) == "8")
                            nFormatByteSize = 8;
                    }
                    // A zero-length value is treated as 4 bytes wide for both the padding and the
                    // conversion.
                    if (nFormatByteSize == 0)
                        nFormatByteSize = i = 4;

                    if (nFormatByteSize != i)
                        bCanAssign = false;
 
                    if (f != "" && typeClass == TypeClass.enumeration)
                        typeClass = TypeClass.integer; // formatted enumerations are shown as integers

                    if (typeClass == TypeClass.cardinal || typeClass == TypeClass.integer)
                    {
                        String val = "";
                        if (bCharPointer)
                        {
                            val = stringReader();
                        }
                        else
                        {
                          // Sizes 3 and 8 use the 64-bit values. Convert.ToString has no ulong
                          // overload that takes a base, so unsigned values in any non-decimal
                          // radix come out as uppercase hex, and radix becomes 16. For example,
                          // binary on an 8-byte unsigned value is shown as 0x....
                          switch (i)
                          {
                              case 3:
                              case 8:
                                  if (signed)
                                  {
                                      val = Convert.ToString(signedV, (int) radix);
                                  }
                                  else
                                  {
                                      if (radix == 10)
                                          val = Convert.ToString(unsignedV);
                                      else
                                      {
                                          radix = 16;
                                          val = string.Format("{0:X}", unsignedV);
                                      }
                                  }
                                  break;

                              case 4:
                                  if (signed)
                                  {
                                      // Masking and the cast to int make negative values come out
                                      // as two's complement in non-decimal bases. For example, -1
                                      // in radix 16 gives "ffffffff".
                                      signedV &= 0xffffFFFF;
                                      val = Convert.ToString((int) signedV, (int) radix);
                                  }
                                  else
                                  {
                                      unsignedV &= 0xffffFFFF;
                                      // The detour through uint and long keeps a value above
                                      // int.MaxValue positive.
                                      val = Convert.ToString((long) (uint) unsignedV, (int) radix); 
                                  }
                                  break;

                              case 2:
                                  if (signed)
                                  {
                                      signedV &= 0xffff;
                                      // Casting to Int16 picks the 16-bit overload, so -1 in radix
                                      // 16 gives "ffff".
                                      val = Convert.ToString((Int16) signedV, (int) radix);
                                  }
                                  else
                                  {
                                      unsignedV &= 0xffff;
                                      val = Convert.ToString((int) (UInt16) unsignedV, (int) radix);
                                  }
                                  break;

                              case 1:
                                  // Signed bytes outside hex get a minus sign. For example, 0xF6
                                  // is 246, and 256 - 246 gives "-10" in decimal or "-1010" in
                                  // binary. A signed byte in hex shows its raw digits.
                                  byte byteV = (byte) (signed ? (signedV & 0xff) : (long) (unsignedV & 0xff));
                                  if (signed && radix != 16)
                                  {
                                      var sbyteV = (int) byteV;
                                      if (sbyteV > 127)
                                          val = "-" + Convert.ToString(256 - sbyteV, (int) radix);
                                      else
                                          val = Convert.ToString(sbyteV, (int) radix);
                                  }
                                  else
                                  {
                                      val = Convert.ToString(byteV, (int) radix);
                                  }
                                  // A 'c' anywhere in the format appends the character. For
                                  // example, 0x41 becomes "65 'A'".
                                  if (f.Contains("c"))
                                  {
                                      try {
                                          val = val + " '" + Convert.ToChar(byteV) +"'";
                                      } catch (Exception) { }
                                  }
                                  break;

                              default:
                                  // Any other size, such as 5 bytes, returns this message instead
                                  // of a value.
                                  return string.Format("Illegal target width: {0} bytes", i);
                          }
                        }
                        if (bCharPointer) // visual impression for "display variable as string"
                        {
                            typeOverride = "char*";
                            return val;
                        }
                        // Padding follows nFormatByteSize. For example, 0x1f as 2 bytes gives
                        // "0x001f", 5 as 1 byte in binary gives "0b00000101", and in octal
                        // (8n+2)/3 digits are used, so 1 byte has 3 digits and 4 bytes have 11.
                        if (radix == 16)
                            return "0x" + val.PadLeft(2 * nFormatByteSize, '0');
                        if (radix == 2)
                            return "0b" + val.PadLeft(8*nFormatByteSize, '0');
                        if (radix == 8)
                            return "0" + val.PadLeft((8 * nFormatByteSize + 2) / 3, '0');

                        return val;
                    }
                    else if (typeClass == TypeClass.real)
                    {
                        // A size of 4 is read as float and every other size as double; f is passed
                        // as the .NET numeric format string.
                        byte[] bArray = valueInfo.Value;
                        if (i == 4)
                            return BitConverter.ToSingle(bArray, 0).ToString(f);
                        else 
                            return BitConverter.ToDouble(bArray, 0).ToString(f);
                    }
                    else if (typeClass == TypeClass.enumeration)
                    {
                        byte[] bArray = valueInfo.Value;
                        // The value is read from 4 or 2 bytes, or from 1 byte with sign extension.
                        // A value that matches no enumerator keeps the "(not in enum)" suffix.
                        int value = (i == 4) ? BitConverter.ToInt32(bArray, 0) :
                            (i == 2 ? BitConverter.ToInt16(bArray, 0) :
                                (bArray[0] > 127 ? -(256 - bArray[0]) : bArray[0]));
                        var val = value.ToString(f) + "(not in enum)";
                        if (target != null)
                        {
                            // Each child symbol of the value's type is fetched, and its Offset is
                            // compared byte by byte, low byte first, with the value. For example,
                            // bytes {2, 0} match an enumerator whose Offset is 2.
                            IList<String> vSymbols = target.SymbolsProxy.GetChildren(valueInfo.Type);
                            foreach (var vSymbol in vSymbols)
                            {
                                SymbolInfo vsi = target.SymbolsProxy.GetContext(vSymbol);
                                int num = 0;
                                for (num = 0; num < i; ++num)
                                {
                                    // Compare each byte of the value with the enumerator's value.
                                    if (bArray[num] != (( ((int)(vsi.Offset)) >> (8 *num)) & 0xff))
                                    {
                                        break;
                                    }
                                }
                                if (num == i)
                                {
                                    val = vsi.Name;
                                    break;
                                }
                            }
                        }
                        return val;
                    }

                }
            }
            else
            {
                // Non-numeric types show the symbol name in braces, for example "{name}".
                if (symbolInfo != null)
                    return "{" + symbolInfo.Name + "}";
            }
            return null;
        }
        public bool Assign(String id, String val)
        {
            IStatus status;
            // The reply status is not inspected, and the method always returns true.
            channel.DoCommand<object>(this, "assign", new object[] { id, val}, out status);
            return true;
        }

        public void AddListener(IExpressionsListener listener)
        {
            // The channel registration happens before Dictionary.Add, which throws if the same
            // listener is added a second time.
            IEventListener _listener = new ExpressionProxyListener(channel, this, listener);
            channel.AddEventListener(GetName(), _listener);
            listeners.Add(listener, _listener);
        }

        public void RemoveListener(IExpressionsListener listener)
        {
            // A listener that was never added is ignored.
            if (listeners.ContainsKey(listener))
            {
                IEventListener _listener = listeners[listener];
                channel.RemoveEventListener(GetName(), _listener);
                listeners.Remove(listener);
            }
        }

        /// <summary>
        /// Adapter that turns raw channel events into calls on one caller listener.
        /// </summary>
        private class ExpressionProxyListener : IEventListener
        {
            IChannel channel;
            IExpressionsListener listener;
            ExpressionsProxy proxy;
            public ExpressionProxyListener(IChannel channel, ExpressionsProxy proxy, IExpressionsListener listener)
            {
                this.channel = channel;
                this.listener = listener;
                this.proxy = proxy;
            }
            public void Event(String name, byte[] data)
            {
                try
                {
                    // The data is a JSON sequence. For "valueChanged", the first element is passed
                    // on as a string, or as null when it is not a string. Any other name or parse
                    // error is caught and reported through the status service instead of being
                    // thrown.
                    Object[] args = JSON.ParseSequence(data);
                    if (name == "valueChanged")
                        listener.valueChanged(args[0] as String);
                    else
                        throw new IOException("RunControl service: unknown event: " + name);
                }
                catch (Exception x)
                {
                    ATServiceProvider.StatusService.ReportStatus(new Status(20100, StatusSeverity.Error, "failed to parse event", x));
                }

            }
        }

    }
}
