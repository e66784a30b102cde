using System;

namespace DataVisualizerLib.Views.Graph.UI
{
    /// <summary>
    /// Trigger module that buffers samples around a trigger condition.
    /// </summary>
    public class TriggerModule
    {
        private readonly int TriggerPosition;   //Where in the buffer is the trigger?
        private readonly SampleBuffer buffer;   //The buffer. Size 2 * position + 1
        private bool BufferOverflow;            //Did we write too late so data was lost?
        private int PostTriggerCount;           //How many PostTriggerSamples have we gotten?
        private int PostTriggerSize;            //How big should PostTriggerSize be?
        private bool? PreCondition;             //What level is our last sample compared to ours?
        private int PreTriggerSize;             //How big is the PreTriggerSize?
        private int SamplesAlreadyRead;         //How many samples did we read the last time?

        private RunModes m_runMode;             //The current RunMode
        private TriggerModes m_triggerMode;     //The current trigger mode.

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="bufferSize">Size of the internal buffer</param>
        /// <param name="channels">Number of channels to use in the internal buffer</param>
        public TriggerModule(int bufferSize, int channels, TriggerModes triggerMode)
        {
            BufferSize = bufferSize;
            buffer = new SampleBuffer(bufferSize, channels);
            // The trigger sits at the middle of the buffer at most, for example 101 gives 50
            // samples before it.
            TriggerPosition = BufferSize / 2;

            RunMode = RunModes.Stop;
            RunState = RunStates.Stopped;

            TriggerMode = triggerMode;
            TriggerLevel = 0;
        }

        #region Properties
        /// <summary>
        /// Sets the triggermode we should be using.<br /> * <see cref="TriggerModes.PosEdge"/> * <see cref="TriggerModes.NegEdge"/> * <see cref="TriggerModes.Ext"/>
        /// </summary>
        public TriggerModes TriggerMode
        {
            get { return m_triggerMode; }
            set
            {
                if (value != m_triggerMode)
                {
                    m_triggerMode = value;
                    // Changing the edge direction invalidates the earlier arming, so the opposite
                    // side of the level has to be seen again.
                    PreCondition = null;
                }
            }
        }

        /// <summary>
        /// If enabled, tigger on first sample,
        /// else use the trigger-conditions.
        /// </summary>
        public bool TriggerTimeoutMode { get; set; }

        /// <summary>
        /// Where is the trigger on the data we scan?
        /// </summary>
        public double TriggerLevel { get; set; }

        /// <summary>
        /// On which channel should we check for the trigger?
        /// </summary>
        public int TriggerChannel { get; set; }

        /// <summary>
        /// What to do about a trigger:<br /> * <see cref="RunModes.Stop"/> * <see cref="RunModes.Single"/> * <see cref="RunModes.Run"/>
        /// </summary>
        public RunModes RunMode
        {
            get { return m_runMode; }
            set
            {
                if (m_runMode != value)
                {
                    m_runMode = value;
                    // A mode other than Stop restarts the search, but the buffer is not cleared.
                    // Switching to Stop leaves RunState unchanged, and AddSamples ignores input in
                    // that mode.
                    if (m_runMode != RunModes.Stop)
                        RunState = RunStates.PreTrig;
                }
            }
        }

        /// <summary>
        /// The current runstate:<br /> * <see cref="RunStates.Stopped"/> * <see cref="RunStates.PreTrig"/> * <see cref="RunStates.PostTrig"/> * <see cref="RunStates.PostTrigArmed"/>
        /// </summary>
        public RunStates RunState { get; private set; }

        /// <summary>
        /// Indicates if the Trigger has executed since the last call to Stop() or Rearm().
        /// </summary>
        public bool HasTriggered { get; private set; }

        /// <summary>
        /// How big a buffer do we need on the final graph
        /// </summary>
        public int BufferSize { get; private set; }
        #endregion

        /// <summary>
        /// Trigger run modes.
        /// </summary>
        public enum RunModes
        {
            Stop,
            /// <summary>
            /// Single-trigger mode: Stop the module after a trigger.
            /// </summary>
            Single,
            /// <summary>
            /// Normal run-mode, continiously looking for a trigger.
            /// </summary>
            Run
        }

        /// <summary>
        /// Trigger run states.
        /// </summary>
        public enum RunStates
        {
            Stopped,
            /// <summary>
            /// Normal operation, looking for a trigger.
            /// </summary>
            PreTrig,
            /// <summary>
            /// A trigger has been seen, buffering will stop when and if enough samples has arrived.
            /// </summary>
            PostTrig,
            /// <summary>
            /// Waiting for a trigger. When a Trigger is met, it will change to PostTrig.
            /// </summary>
            PostTrigArmed
        }

        /// <summary>
        /// Types of triggers.
        /// </summary>
        public enum TriggerModes
        {
            /// <summary>
            /// Trigger if previous value is lower then the TriggerLevel, than higher or equal to TriggerLevel.
            /// </summary>
            PosEdge,
            /// <summary>
            /// Trigger if previous value is higher then the TriggerLevel, then lower or equal.
            /// </summary>
            NegEdge,
            Ext
        }
        
        /// <summary>
        /// Handle saving of data into the internal buffer when scanning for a trigger.
        /// </summary>
        /// <param name="samples">Data to be saved</param>
        public void AddSamples(double[][] samples)
        {
            // The state is changed once, at the end, so every branch reads the RunState that held
            // when the batch came in.
            RunStates newState = RunState;

            // Samples that arrive while Stopped or in Stop mode are dropped, and the buffer is
            // left as it was.
            if ((RunState != RunStates.Stopped) && (RunMode != RunModes.Stop))
            {
                if ((RunState == RunStates.PreTrig) || (RunState == RunStates.PostTrigArmed))
                {
                    //Scan all samples for a trigger-condition on the active channel.
                    int triggerIndex = ScanForTrigger(samples, TriggerChannel);

                    if (triggerIndex >= 0) //Trigger condition met.
                    {
                        HasTriggered = true;
                        WriteSamplesWithTrigger(samples, triggerIndex);
                        // A single batch can hold the whole post-trigger part, in which case the
                        // module goes straight to Stopped without passing through PostTrig.
                        newState = StopIfPostTrigBufferingComplete(RunStates.PostTrig);
                    }
                    else if (RunState == RunStates.PreTrig)
                        buffer.Write(samples, -1);
                    else if (RunState == RunStates.PostTrigArmed)
                    {
                        WritePostTrigSamples(samples);
                        newState = StopIfPostTrigBufferingComplete(RunStates.PostTrigArmed);
                    }

                }
                else if (RunState == RunStates.PostTrig) //Trigger met. Keep writing data until it returns Stopped.
                {
                    WritePostTrigSamples(samples);
                    newState = StopIfPostTrigBufferingComplete(RunStates.PostTrig);
                }
            }

            //Update state machine.
            RunState = newState;
        }

        /// <summary>
        /// Scans all samples for a trigger condition on the selected channel.
        /// </summary>
        /// <param name="samples">Samples to scan</param>
        /// <param name="activeChannel">Selected channel to scan</param>
        /// <returns>Index of the trigger, or -1 if none was found</returns>
        private int ScanForTrigger(double[][] samples, int activeChannel)
        {
            // In timeout mode the first sample of the batch counts as the trigger whatever its
            // value, and PreCondition is left untouched.
            if (TriggerTimeoutMode)
                return 0;

            // x is the index of the sample inside this batch, so the returned value is relative to
            // the batch passed in, not to the buffer.
            int x = 0;
            foreach (double[] a in samples)
            {
                double nextSample = a[activeChannel];
                // PreCondition latches once it becomes true, so the opposite side of the level
                // only has to be seen once, possibly in an earlier batch. For Ext it is never set
                // from samples here, so only timeout mode can trigger.
                if ((PreCondition != true) && (TriggerMode == TriggerModes.PosEdge))
                    PreCondition = (nextSample < TriggerLevel);
                else if ((PreCondition != true) && (TriggerMode == TriggerModes.NegEdge))
                    PreCondition = (nextSample > TriggerLevel);

                // A sample that arms PreCondition can also trigger on the same pass only if it is
                // equal to the level, because arming needs a strict comparison and triggering
                // accepts equality.
                if ((PreCondition == true) && IsTrigCondition(nextSample))
                    return x;

                x++;
            }
            return -1;
        }

        /// <summary>
        /// Tests if a sample is above (PosEdge) or below (other modes) the triggerlevel.
        /// </summary>
        /// <param name="sample">Sample to test</param>
        /// <returns>True if condition is met</returns>
        private bool IsTrigCondition(double sample)
        {
            if (TriggerMode == TriggerModes.PosEdge)
                return sample >= TriggerLevel;
            return sample <= TriggerLevel;
        }

        /// <summary>
        /// Set up for buffering and writes in the internal buffer.
        /// </summary>
        /// <param name="samples">Data to write</param>
        /// <param name="triggerIndex">Index of the trigger</param>
        private void WriteSamplesWithTrigger(double[][] samples, int triggerIndex)
        {
            int triggerPosInStream = triggerIndex + 1; //Where is the trigger in the samples
            // The pre-trigger part is capped at half the buffer. Example: BufferSize 100, 10
            // samples already buffered, trigger at index 4 gives triggerPosInStream 5 and
            // PreTriggerSize min(15, 50) = 15.
            PreTriggerSize = Math.Min(buffer.Count + triggerPosInStream, TriggerPosition);
            // Whatever the pre-trigger part does not use goes to the post-trigger part, so a short
            // history lengthens the capture after the trigger. In the example above that is 100 -
            // 15 = 85.
            PostTriggerSize = BufferSize - PreTriggerSize;
            // Samples in this batch after the trigger count toward the post-trigger part, but
            // never more than fits in it.
            PostTriggerCount = Math.Min(samples.Length - triggerPosInStream, PostTriggerSize);

            buffer.Write(samples, triggerPosInStream + PostTriggerCount);
            // Subtracting PostTriggerCount gives the count of samples up to and including the
            // trigger sample.
            int length = buffer.Count - PostTriggerCount; //Index of the trigger.
            // Old samples are dropped from the front so that exactly PreTriggerSize samples remain
            // before the post-trigger part.
            buffer.FreeAtStart(length - PreTriggerSize);

            // BufferOverflow records that this batch had more post-trigger samples than fit, and
            // those extra samples were not written.
            if (samples.Length - triggerPosInStream > PostTriggerSize)
                BufferOverflow = true;
        }

        /// <summary>
        /// Writes in the buffer if the buffer is getting PostTriggerSamples.
        /// </summary>
        /// <param name="samples">Data to write</param>
        private void WritePostTrigSamples(double[][] samples)
        {
            // Only the space still free in the post-trigger part is written, and any rest of the
            // batch is discarded.
            int samplesToDo = Math.Min(samples.Length, PostTriggerSize - PostTriggerCount);
            buffer.Write(samples, samplesToDo);
            PostTriggerCount += samplesToDo;
            if (samplesToDo < samples.Length)
                BufferOverflow = true;
        }

        /// <summary>
        /// Sets the state to <see cref="RunStates.Stopped"/> if the buffering of PostTriggerSamples is complete, the current state otherwise.
        /// </summary>
        /// <param name="currentState"></param>
        /// <returns></returns>
        private RunStates StopIfPostTrigBufferingComplete(RunStates currentState)
        {
            // This is the point where a capture ends. In both Single and Run modes the state
            // becomes Stopped, and only ReArm or ReArmWhilePostBuffering start looking for a
            // trigger again.
            return PostTriggerCount >= PostTriggerSize ? RunStates.Stopped : currentState;
        }

        /// <summary>
        /// Rearms the trigger module, with a <see cref="RunStates.PreTrig"/> setting.
        /// </summary>
        public void ReArm()
        {
            HasTriggered = false;
            RunState = RunStates.PreTrig;
            // The arming has to be cleared together with the buffer, or the first new batch could
            // trigger without first crossing the level.
            PreCondition = null;
            buffer.Clear();
        }

        /// <summary>
        /// Rearms the trigger module, with a <see cref="RunStates.PostTrigArmed"/> setting.
        /// </summary>
        public void ReArmWhilePostBuffering()
        {
            HasTriggered = false;
            // Buffer contents and post-trigger counters are kept, so a new trigger found while
            // still buffering restarts the capture with the samples already held.
            RunState = RunStates.PostTrigArmed;
            PreCondition = null;
        }

        /// <summary>
        /// Puts the module in RunState "Stopped"
        /// </summary>
        public void Stop()
        {
            HasTriggered = false;
            RunState = RunStates.Stopped;
        }

        /// <summary>
        /// Get how many data that is available at the moment.
        /// </summary>
        /// <returns>The length</returns>
        public int GetLength()
        {
            return buffer.Count;
        }

        /// <summary>
        /// Get the content of the buffer.
        /// </summary>
        /// <returns>The content of the buffer</returns>
        public double[][] GetBuffer()
        {
            return buffer.GetBuffer();
        }

        /// <summary>
        /// Read all data from the first read, and reset the iterator.
        /// </summary>
        /// <returns>The content of the buffer</returns>
        public double[][] GetFirstBuffer()
        {
            // This marks everything now in the buffer as read, so GetNextBuffer returns only
            // samples added afterwards.
            SamplesAlreadyRead = buffer.Count;
            return buffer.GetBuffer();
        }

        /// <summary>
        /// Read all data from the last read-index.
        /// </summary>
        /// <returns>The content of the buffer</returns>
        public double[][] GetNextBuffer()
        {
            double[][] res = buffer.GetBuffer(SamplesAlreadyRead, int.MaxValue);
            SamplesAlreadyRead += res.Length;
            return res;
        }

        /// <summary>
        /// Set the triggerlevel while trying to minimize artifacts.
        /// </summary>
        /// <param name="level">Triggerlevel to set</param>
        public void SetTriggerLevel(double level)
        {
            TriggerLevel = level;
            // Arming gained against the old level does not count for the new one, which avoids a
            // false edge right after the level changes.
            PreCondition = null;
        }

        /// <summary>
        /// Get how far behind the present data the trigger was actually triggered.
        /// </summary>
        /// <param name="samplerate">Samplerate of the graph (Hz)</param>
        /// <returns>Offset, equal to window position</returns>
        public double GetTriggerOffset(double samplerate)
        {
            // Example: PreTriggerSize 500 at 1000 Hz gives 0.5 s.
            return PreTriggerSize / samplerate;
        }

        /// <summary>
        /// Get the index of the trigger.
        /// </summary>
        /// <returns>index of the sample the trigger was on</returns>
        public int GetTriggerIndex()
        {
            return PreTriggerSize;
        }
    }
}
