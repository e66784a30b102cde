/*
 * Acts as the client side of the remote "Diagnostics" service. Each command method builds a
 * private Command subclass from the channel, this proxy as the service, a wire command name and an
 * argument array, and returns that command's token. When the reply arrives, the subclass's Done
 * override unpacks the reply arguments and calls the matching method on the caller's done object.
 * For replies whose first slot is an error report, Done turns args[0] into an exception with
 * ToError and reads the payload from the later slots only when no channel error was passed in.
 * ToStringArray and ToSymbol convert decoded reply values, and the list and symbol commands keep a
 * reference to this proxy to reach them.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote {
    public class DiagnosticsProxy : IDiagnostics {
        /// <summary>
        /// The channel is set once by the constructor and handed to every command object this proxy
        /// creates.
        /// </summary>
        IChannel channel;

        public DiagnosticsProxy(IChannel channel) {
            this.channel = channel;
        }

        #region IService

        public string GetName() {
            return "Diagnostics";
        }

        #endregion
        #region IDiagnostics
        /// <summary>
        /// Read-only view over the property dictionary of a getSymbol reply. GetSectionName and
        /// GetValue index and cast directly, so a missing key throws KeyNotFoundException. The flag
        /// getters instead return false when their key is absent.
        /// </summary>
        private class Symbol : ISymbol {
            private System.Collections.Generic.Dictionary<string , object> props;

            public Symbol(System.Collections.Generic.Dictionary<string , object> props) {
                this.props = props;
            }

            public string GetSectionName() {
                return (string)props["Section"];
            }

            public double GetValue() {
                // This unboxes straight to double, so a value boxed as another type, for example
                // an int 5, throws InvalidCastException instead of converting.
                return (double)props["Value"];
            }

            public bool IsAbs() {
                if (!props.ContainsKey("Abs")) {
                    return false;
                }
                // Calling Equals(true) on the unboxed bool gives the same result as the stored
                // flag itself.
                return ((bool)props["Abs"]).Equals(true);
            }

            public bool IsCommon() {
                if (!props.ContainsKey("Storage")) {
                    return false;
                }
                string szStorage = (string)props["Storage"];
                // All four storage checks compare the same "Storage" string with an exact,
                // case-sensitive value, so at most one of them is true. A value such as "local" or
                // "WEAK" makes all four false.
                return szStorage.Equals("COMMON");
            }

            public bool IsGlobal() {
                if (!props.ContainsKey("Storage")) {
                    return false;
                }
                string szStorage = (string)props["Storage"];
                return szStorage.Equals("GLOBAL");
            }

            public bool IsLocal() {
                if (!props.ContainsKey("Storage")) {
                    return false;
                }
                string szStorage = (string)props["Storage"];
                return szStorage.Equals("LOCAL");
            }

            public bool IsUndef() {
                if (!props.ContainsKey("Storage")) {
                    return false;
                }
                string szStorage = (string)props["Storage"];
                return szStorage.Equals("UNDEF");
            }
        }

        public IToken Echo(string s, DoneEcho done) {
            // The string is sent as the only argument, and the reply's first value is passed back
            // through DoneEcho.
            return (new EchoCommand(channel, this, "echo", new object[] { s } , done)).token;
        }

        private class EchoCommand : Command {
            DoneEcho done;

            public EchoCommand(IChannel channel, IService service, string command, object[] args,
                DoneEcho done) : base(channel, service, command, args) {
                this.done = done;
            }

            public override void Done(Exception error, object[] args) {
                // On a channel error, s stays null and the callback still runs, so DoneEcho must
                // accept a non-null error together with a null string.
                string s = null;
                if (error == null) {
                    s = (string)args[0];
                }
                done.DoneEcho(token, error, s);
            }
        }

        public IToken EchoFP(double n, DoneEchoFP done) {
            return (new EchoFPCommand(channel, this, "echoFP", new object[] { n } , done)).token;
        }

        private class EchoFPCommand : Command {
            DoneEchoFP done;

            public EchoFPCommand(IChannel channel, IService service, string command, object[] args,
                DoneEchoFP done) : base(channel, service, command, args) {
                this.done = done;
            }

            public override void Done(Exception error, object[] args) {
                // On error, the callback receives 0, so a caller cannot tell a failed echo of 0
                // from a successful one without checking the error.
                double n = 0;
                if (error == null) {
                    n = (double)args[0];
                }
                done.DoneEchoFP(token, error, n);
            }
        }

        public IToken GetTestList(DoneGetTestList done) {
            // A null argument array sends the command with no arguments. The proxy is passed along
            // so Done can call ToStringArray.
            return (new GetTestListCommand(channel, this, "getTestList", null ,
                done , this)).token;
        }

        private class GetTestListCommand : Command {
            DoneGetTestList done;
            DiagnosticsProxy dp;

            public GetTestListCommand(IChannel channel, IService service, string command, object[] args,
                DoneGetTestList done, DiagnosticsProxy dp) : base(channel, service, command, args) {
                this.done = done;
                this.dp = dp;
            }

            public override void Done(Exception error, object[] args) {
                string[] arr = null;
                if (error == null) {
                    // Reply layout: slot 0 holds the error report and slot 1 holds the test names.
                    // The names are still converted when ToError returns an error, so the callback
                    // can receive both an error and an array.
                    error = ToError(args[0]);
                    arr = dp.ToStringArray(args[1]);
                }
                done.DoneGetTestList(token, error, arr);
            }
        }



        public IToken RunTest(string s, DoneRunTest done) {
            return (new RunTestCommand(channel, this, "runTest", new object[] { s } , done)).token;
        }

        private class RunTestCommand : Command {
            DoneRunTest done;

            public RunTestCommand(IChannel channel, IService service, string command, object[] args,
                DoneRunTest done) : base(channel, service, command, args) {
                this.done = done;
            }

            public override void Done(Exception error, object[] args) {
                string s = null;
                if (error == null) {
                    error = ToError(args[0]);
                    // Slot 1 must hold a string. A null there gives a null result, and any other
                    // type throws InvalidCastException.
                    s = (string)args[1];
                }
                done.DoneRunTest(token, error, s);
            }
        }

        public IToken CancelTest(string s, DoneCancelTest done) {
            // The cancel reply carries only the error slot, so the callback gets the token and an
            // error or null.
            return (new CancelTestCommand(channel, this, "cancelTest", new object[] { s } , done)).token;
        }

        private class CancelTestCommand : Command {
            DoneCancelTest done;

            public CancelTestCommand(IChannel channel, IService service, string command, object[] args,
                DoneCancelTest done) : base(channel, service, command, args) {
                this.done = done;
            }

            public override void Done(Exception error, object[] args) {
                if (error == null) {
                    error = ToError(args[0]);
                }
                done.DoneCancelTest(token, error);
            }
        }

        public IToken GetSymbol(string context_id, string symbol_name, DoneGetSymbol done) {
            // The context id and symbol name are sent in that order as two positional arguments.
            return (new GetSymbolCommand(channel, this, "getSymbol", new object[] { context_id, symbol_name } ,
                done , this)).token;
        }

        private class GetSymbolCommand : Command {
            DoneGetSymbol done;
            DiagnosticsProxy dp;


            public GetSymbolCommand(IChannel channel, IService service, string command, object[] args,
                DoneGetSymbol done, DiagnosticsProxy dp) : base(channel, service, command, args) {
                this.done = done;
                this.dp = dp;
            }

            public override void Done(Exception error, object[] args) {
                ISymbol sym = null;
                if (error == null) {
                    error = ToError(args[0]);
                    // A null in slot 1 yields a null symbol through ToSymbol, even when ToError
                    // reported no error.
                    sym = dp.ToSymbol(args[1]);
                }
                done.DoneGetSymbol(token, error, sym);
            }
        }

        public IToken CreateTestStreams(int inp_buf_size , int out_buf_size, DoneCreateTestStreams done) {
            // The input buffer size is sent first and the output buffer size second, both as ints.
            return (new CreateTestStreamsCommand(channel, this, "createTestStreams", new object[] { inp_buf_size , out_buf_size } , done)).token;
        }

        private class CreateTestStreamsCommand : Command {
            DoneCreateTestStreams done;

            public CreateTestStreamsCommand(IChannel channel, IService service, string command, object[] args,
                DoneCreateTestStreams done) : base(channel, service, command, args) {
                this.done = done;
            }

            public override void Done(Exception error, object[] args) {
                string id = null;
                string cmd = null;
                if (error == null) {
                    // Reply layout: error report at slot 0, stream id at slot 1, and command
                    // string at slot 2. Both strings stay null only when a channel error was
                    // passed in.
                    error = ToError(args[0]);
                    id = (string)args[1];
                    cmd = (string)args[2];
                }
                done.DoneCreateTestStreams(token, error, id, cmd);
            }
        }

        public IToken DisposeTestStream(string id, DoneDisposeTestStream done) {
            // The reply carries only an error slot, which ToError converts for the callback.
            return (new DisposeTestStreamCommand(channel, this, "disposeTestStream", new object[] { id } , done)).token;
        }

        private class DisposeTestStreamCommand : Command {
            DoneDisposeTestStream done;

            public DisposeTestStreamCommand(IChannel channel, IService service, string command, object[] args,
                DoneDisposeTestStream done) : base(channel, service, command, args) {
                this.done = done;
            }

            public override void Done(Exception error, object[] args) {
                if (error == null) {
                    error = ToError(args[0]);
                }
                done.DoneDisposeTestStream(token, error);
            }
        }

        public IToken Not_implemented_command(DoneNotImplementedCommand done) {
            // The wire name contains spaces. Done ignores any reply arguments and forwards only
            // the error it receives.
            return (new Not_implemented_commandCommand(channel, this, "not implemented command", null ,
                done)).token;
        }

        private class Not_implemented_commandCommand : Command {
            DoneNotImplementedCommand done;

            public Not_implemented_commandCommand(IChannel channel, IService service, string command, object[] args,
                DoneNotImplementedCommand done) : base(channel, service, command, args) {
                this.done = done;
            }

            public override void Done(Exception error, object[] args) {
                done.DoneNotImplementedCommand(token, error);
            }
        }

        /// <summary>
        /// Expects a Collection&lt;string&gt;, and any other non-null type throws
        /// InvalidCastException. The elements are copied in order through an ArrayList into a typed
        /// array. For example, a collection of "a" and "b" becomes a two-element string[], an empty
        /// collection gives an empty array, and null gives null.
        /// </summary>
        public String[] ToStringArray(object o) {
            if (o == null)
                return null;
            Collection<string> c = (Collection<string>)o;
            ArrayList al = new ArrayList();
            foreach (string s in c)
                al.Add(s);
            return (string[])al.ToArray(typeof(String));
        }

        /// <summary>
        /// The dictionary reference is wrapped without copying, because Symbol stores what it is
        /// given. Any later change to that dictionary shows up in the symbol's getters.
        /// </summary>
        public TCF.Services.Diagnostics.ISymbol ToSymbol(Object o) {
            if (o == null)
                return null;

            TCF.Services.Diagnostics.ISymbol s = new Symbol((System.Collections.Generic.Dictionary<string , object>)o);
            return s;
        }
        #endregion
    }
}
