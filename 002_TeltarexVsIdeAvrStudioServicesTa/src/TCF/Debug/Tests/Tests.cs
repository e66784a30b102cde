/*
 * Runs TCF Diagnostics tests against a remote peer, one test type at a time. TCFTestSuite opens
 * its channels on the dispatch thread, and when every channel is open it runs the queued
 * TestRunners in order. Each runner creates one test instance per channel and registers it in
 * active_tests. Each test keeps many requests in flight and reports back through Done. When no
 * test is active the next runner starts, and running stops on cancel, on the first recorded error
 * or when the queue is empty. Closing the channels leads to the listener's Done with the collected
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Debug.Tests {

    internal abstract class AbstractTCFTest : ITCFTest
    {
        /// <summary>
        /// The suite this test reports its result to through Done, and asks through IsActive
        /// whether the test is still running.
        /// </summary>
        internal TCFTestSuite _suite;
        /// <summary>
        /// May be null, in which case Start reports a pass without sending any request.
        /// </summary>
        internal IDiagnostics _diagnostics;
        /**
         * Starts test execution.
         * 
         * When test passes calls testSuite.done(this, null).
         * When test fails calls testSuite.done(this, error).
         */
        public abstract void Start();

        protected AbstractTCFTest(TCFTestSuite suite, IDiagnostics diagnostics)
        {
            _suite = suite;
            _diagnostics = diagnostics;
        }
    }

    internal class TestEchoFP : AbstractTCFTest, Services.Diagnostics.DoneEchoFP
    {
        /// <summary>
        /// Counts requests sent, not replies received, and is checked against the 2048 limit.
        /// </summary>
        int _count;
        /// <summary>
        /// The tolerance is absolute, not relative, so for the large values NextDouble mostly
        /// yields, any difference at all fails the comparison.
        /// </summary>
        const double Tolerance = 0.000001;

        /// <summary>
        /// Holds the values sent but not yet answered, oldest first, so replies are matched to
        /// requests in the order they were sent.
        /// </summary>
        readonly LinkedList<double> _msgs = new LinkedList<double>();
        private readonly Random _rnd = new Random();

        public TestEchoFP(
            TCFTestSuite suite,
            IDiagnostics diag ) : base(suite, diag)
        {
        }

        public override void Start() {
            if (_diagnostics == null) {
                _suite.Done(this, null);
                return;
            }

            // Puts 32 requests in flight, and each reply sends one more until the limit is
            // reached.
            for (int i = 0; i < 32; i++) SendMessage();
        }

        /// <summary>
        /// The sign is a coin flip. The scale is MaxValue or MinValue, the most negative double, so
        /// results span nearly the whole finite range.
        /// </summary>
        public double NextDouble(Random rng)
        {
            if (rng.Next(2) > 0)
            {
                return rng.NextDouble()*Double.MaxValue;
            }
            else return rng.NextDouble()*Double.MinValue;
        }

        private void SendMessage()
        {
            double testValue = NextDouble(_rnd);
            string str = XmlConvert.ToString(testValue);
            // This value may lose precision when converting, so we
            // convert the converted value back to add it to the queue
            testValue = XmlConvert.ToDouble(str);

            // Add the value to the local queue so we can check that
            // the value we receive back has the same value we sent
            _msgs.AddLast(testValue);
            // Passes this object as the callback, so the reply arrives in DoneEchoFP.
            _diagnostics.EchoFP(testValue, this);
            _count++;
        }

        public static bool IsApproximatelyEqualTo(double a, double b, double epsilon)
        {
            // Example: a = 1.0000005 and b = 1.0 give a delta of 5e-7, which is below 1e-6, so the
            // result is true.
            double delta = a - b;
            if (Math.Abs(delta) < epsilon)
            {
                return true;
            }
            return false;
        }

        public void DoneEchoFP( IToken token, Exception error, double echo)
        {
            // The entry is dequeued before the IsActive check, so the queue stays in step with
            // replies that arrive after the test has ended.
            double msg = _msgs.First.Value;
            _msgs.RemoveFirst();
            // Once the suite has recorded a result for this test, later replies are ignored.
            if (!_suite.IsActive(this)) return;
            if (error != null)
            {
                _suite.Done(this, error);
            }
            else if (!IsApproximatelyEqualTo(msg, echo, Tolerance))
            {
                _suite.Done(this, new Exception("EchoFP test failed on token " + token +
                                                ": \"" + msg + "\" != \"" + echo + "\""));
            }
            else if (_count < 2048)
            {
                // Sending again keeps 32 requests in flight. After 2048 sends, the last 32 replies
                // only drain the queue, and the reply that leaves it empty reports the pass.
                SendMessage();
            }
            else if (_msgs.Count == 0)
            {
                _suite.Done(this, null);
            }
        }
    }

    internal class TCFTestSuite {
        public interface ITestListener {
            void	Progress(String label, int done, int total);
            void	Done(ICollection<Exception> errors);
        }

        /// <summary>
        /// Compared against IChannel.GetState results.
        /// </summary>
        private const int ChannelStateOpen = 1;
        private const int ChannelStateClosed = 2;
	
        private ITestListener listener;
        private IChannel[] channels;
        /// <summary>
        /// Runners wait here in the order they will run, and each one creates the tests for one
        /// test type.
        /// </summary>
        private LinkedList<IRunnable> pending_tests = new LinkedList<IRunnable>();
        private ICollection<Exception> errors = new List<Exception>();
        /// <summary>
        /// Maps each running test to its channel. Entries leave through Done or when their channel
        /// closes, and an empty map lets the next runner start.
        /// </summary>
        private Dictionary<ITCFTest,IChannel> active_tests = new Dictionary<ITCFTest,IChannel>();

        /// <summary>
        /// The total is twice the number of runners because count_done grows twice per runner: once
        /// in RunNextTest and once in TestRunner.Run.
        /// </summary>
        private int count_total;
        private int count_done;
        /// <summary>
        /// cancel records that a cancel was requested. canceled makes Cancel close the channels
        /// only once and stops Done from recording later errors.
        /// </summary>
        private bool cancel;
        private bool canceled;

        internal class TestRunner : IRunnable {
            private readonly Type _testType;
            private readonly TCFTestSuite _suite;

            internal TestRunner(TCFTestSuite suite, Type testType) {
                _suite = suite;
                _testType = testType;
            }

            public void Run() {
                _suite.listener.Progress("Running " + _testType.Name + "...", ++_suite.count_done, _suite.count_total);
                foreach (IChannel channel in _suite.channels)
                {
                    IService s = channel.GetRemoteService(typeof (IDiagnostics));
                    IDiagnostics diagnostics = (IDiagnostics) s;

                    // Requires the test type to have a (TCFTestSuite, IDiagnostics) constructor. A
                    // missing service becomes null diagnostics, which Start treats as a pass.
                    ITCFTest test = (ITCFTest) Activator.CreateInstance(_testType, _suite, diagnostics);
                    _suite.active_tests.Add(test, channel);
                }
            }
        }

        private class OpenChannelsHelper : IRunnable {
            private IPeer peer;
            private TCFTestSuite suite;

            internal OpenChannelsHelper(IPeer peer, TCFTestSuite suite) {
                this.peer = peer;
                this.suite = suite;
            }

            public void Run() {
                suite.OpenChannels(peer);
            }
        }

        public TCFTestSuite(IPeer peer, ITestListener listener) {
            this.listener = listener;
            this.pending_tests.AddLast(new TestRunner(this, typeof(TestEcho)));
            this.pending_tests.AddLast(new TestRunner(this, typeof(TestEchoFP)));
            // With the two runners above this gives 4.
            this.count_total = this.pending_tests.Count * 2;
            this.channels = new IChannel[NUM_CHANNELS];
            Protocol.Protocol.Debug("Starting test suite for peer " + peer);
            Protocol.Protocol.Debug(count_total + " tests to be executed");
            // Deferred to the dispatch thread, so the constructor returns before any channel is
            // opened.
            Protocol.Protocol.InvokeLater(new OpenChannelsHelper(peer, this));
        }

        private static int NUM_CHANNELS = 1;

        private void OpenChannels(IPeer peer) {
            listener.Progress("Opening communication channels...", count_done, count_total);
            for (int i = 0; i < channels.Length; i++) {
                // Every listener shares the same array, so each one can see the state of all
                // channels.
                IChannel c = channels[i] = peer.OpenChannel(0);
                c.AddChannelListener(new ChannelListener(c, channels, this));
            }
        }

        private class ChannelListener : IChannelListener {
            private IChannel[] channels;
            private IChannel channel;
            private TCFTestSuite suite;

            internal ChannelListener(IChannel channel, IChannel[] channels, TCFTestSuite suite) {
                this.channel = channel;
                this.channels = channels;
                this.suite = suite;
            }

            /// <summary>
            /// Each open event re-checks every slot, so only the event that finds all of them
            /// filled and open starts the tests.
            /// </summary>
            public void OnChannelOpened() {
                for (int i = 0; i < channels.Length; i++) {
                    if (channels[i] == null)
                        return;
                    if (channels[i].GetState() != ChannelStateOpen)
                        return;
                }
                suite.RunNextTest();
            }

            public void CongestionLevel(int level) { }

            public void OnChannelClosed(Exception error) {
                channel.RemoveChannelListener(this);
                // A close without an error is turned into an IOException while tests remain active
                // or pending, unless a cancel was requested.
                if (error == null && (suite.active_tests.Count > 0 || suite.pending_tests.Count > 0) && !suite.cancel)
                    error = new System.IO.IOException("Remote peer closed connection before all tests finished!", error);
                int cnt = 0;
                for (int i = 0; i < channels.Length; i++) {
                    if (channels[i] == channel) {
                        channels[i] = null;
                        if (error != null) suite.errors.Add(error);
                        // Iterates over a copy because removing entries from a Dictionary while
                        // enumerating it throws.
                        foreach (var active_test in new List<KeyValuePair<ITCFTest, IChannel>>(suite.active_tests)) {
                            if (suite.active_tests[active_test.Key] == channel)
                                suite.active_tests.Remove(active_test.Key);
                        }
                    }
                    else if (channels[i] != null) {
                        cnt++;
                    }
                }
                // cnt counts the other slots still holding a channel. When none remain, the
                // listener receives the errors, and this is the only place the listener's Done is
                // called.
                if (cnt == 0) {
                    suite.listener.Done(suite.errors);
                }
                else if (suite.active_tests.Count == 0) {
                    for (int i = 0; i < channels.Length; i++) {
                        IChannel c = channels[i];
                        if (c != null && c.GetState() != ChannelStateClosed) {
                            c.Close();
                        }
                    }
                }
            }
        }

        public void Cancel() {
            cancel = true;
            // Later calls only set cancel again.
            if (canceled) return;
            canceled = true;
            foreach (IChannel c in channels) {
                if (c != null && c.GetState() != ChannelStateClosed) c.Close();
            }
        }

        public bool IsCanceled() {
            return canceled;
        }

        public bool IsActive(ITCFTest test) {
            return active_tests.ContainsKey(test);
        }

        public void Done(ITCFTest test, Exception error) {
            // Errors that arrive after a cancel are not recorded.
            if (error != null && !canceled) errors.Add(error);
            active_tests.Remove(test);
            // Only the last active test to finish advances the suite.
            if (active_tests.Count == 0) {
                RunNextTest();
            }
        }

        private void RunNextTest() {
            // The loop repeats whenever no test stays active, for example when every test's Start
            // calls Done synchronously.
            while (active_tests.Count == 0) {
                // A single recorded error stops the remaining runners. Closing the channels then
                // leads to OnChannelClosed, which reports the errors.
                if (cancel || errors.Count > 0 || pending_tests.Count == 0) {
                    // done
                    foreach (IChannel c in channels) {
                        if (c != null && c.GetState() != ChannelStateClosed) {
                            c.Close();
                        }
                    }
                    return;
                }
                // This is the first of the two count_done increments for this runner.
                listener.Progress(null, ++count_done, count_total);
                IRunnable test = pending_tests.First.Value;
                pending_tests.RemoveFirst();
                test.Run();
                // The keys are copied first because Start may call Done, which removes entries
                // from active_tests.
                ITCFTest[] keys = new ITCFTest[active_tests.Count];
                active_tests.Keys.CopyTo(keys,0);
                foreach (ITCFTest t in keys) {
                    t.Start();
                }
            }
        }
    }

    internal class TestEcho : AbstractTCFTest, Services.Diagnostics.DoneEcho
    {
        readonly LinkedList<String> _msgs = new LinkedList<String>();
        int _count;

        public TestEcho(TCFTestSuite suite, IDiagnostics diagnostics)
            : base(suite, diagnostics)
        {
        }

        public override void Start()
        {
            if (_diagnostics == null)
            {
                _suite.Done(this, null);
                return;
            }
            // Sends an unimplemented command first. Echo traffic begins only after the expected
            // error reply arrives in NotImplementedCommand.
            _diagnostics.Not_implemented_command(new NotImplementedCommand(_suite, this));
        }


        private void SendMessage()
        {
            StringBuilder buf = new StringBuilder();
            // The message is the send count in hex followed by 64 copies of "-N", where N is 5
            // plus the count. For count 0 it is "0-5-5…-5".
            buf.Append(string.Format("{0:X}", _count));
            for (int i = 0; i < 64; i++) {
                buf.Append('-');
                buf.Append(5+_count);
            }
            string msg = buf.ToString();
            lock (_msgs) {
                _msgs.AddLast(msg);
            }
            _diagnostics.Echo(msg, this);
            _count++;
        }

        public void DoneEcho(IToken token, Exception error, string echo)
        {
            string msg;
            lock (_msgs) {
                // The entry is dequeued under the lock before the IsActive check, so the queue
                // stays matched to late replies.
                msg = _msgs.First.Value;
                _msgs.RemoveFirst();
            }
            if (!_suite.IsActive(this)) return;
            if (error != null)
            {
                _suite.Done(this, error);
            }
            else if (msg != echo)
            {
                _suite.Done(this, new Exception("Echo test failed.\r\n" + msg + "\r\n" + echo));
            }
            else if (_count < 1024)
            {
                SendMessage();
            }
            else if (_msgs.Count == 0)
            {
                _suite.Done(this, null);
            }
        }

        private class NotImplementedCommand : Services.Diagnostics.DoneNotImplementedCommand
        {
            /// <summary>
            /// The error code the peer must return for the unimplemented command.
            /// </summary>
            private const int InvalidCommandErrorCode = 25;

            private readonly TCFTestSuite _testSuite;
            private readonly TestEcho _test;

            internal NotImplementedCommand(TCFTestSuite testSuite, TestEcho test)
            {
                _testSuite = testSuite;
                _test = test;
            }

            public void DoneNotImplementedCommand(IToken token, Exception error)
            {
                // A null error, or any error that is not an IErrorReport, fails the test.
                var errorReport = error as IErrorReport;
                if (errorReport == null)
                    _testSuite.Done(_test, new Exception("Invalid response to unimplemented command"));
                else if (errorReport.GetErrorCode() != InvalidCommandErrorCode)
                    _testSuite.Done(_test, new Exception("Invalid error code in response to unimplemented command"));
                else
                {
                    // Start sending echo commands
                    for (int i = 0; i < 32; i++) _test.SendMessage();
                }
            }
        }
    }


}
