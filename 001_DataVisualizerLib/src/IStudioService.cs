/*
 * Describes the host debugger service: help lookup, run, halt, stop and stepping of the target,
 * debug sessions, several samplers, and mapping code addresses to source locations. The samplers
 * come in start and stop pairs.
 */
using System.Windows;

namespace DataVisualizerLib
{
    /// <summary>
    /// Returns a bool, which HasHelp can report on once a handler is registered.
    /// </summary>
    public delegate bool LaunchHelp();
    public delegate void OnHalt();
    public delegate void OnRun();
    public delegate void OnStop();

    public interface IStudioService
    {
        void RegisterHelp(LaunchHelp helpMe);
        bool HasHelp();
        void F1Query(string query);

        void Reset();

        bool IsLaunched();

        /// <summary>
        /// Registers a callback for when the target stops and returns an int result.
        /// </summary>
        int RegisterOnStopCallback(OnStop onStop);
        int RegisterOnRunCallback(OnRun onRun);


        int Run();

        int Halt();

        int Stop();

        int SingleStep();

        bool IsHalted();



        // Sessions
        int StartSession();

        int StopSession();





        // General Sampler
        int StartDataSampler(uint address, uint length, out uint handler);
        /// <summary>
        /// Takes the handle that StartDataSampler returned through its out parameter.
        /// </summary>
        int StopDataSampler(uint handler);

        // PCSampler
        bool HasPCSampleCapability();
        /// <summary>
        /// Burst is passed straight to the sampler; its meaning is set by the implementation.
        /// </summary>
        int StartPCSampler(int Burst);
        int StopPCSampler();

        // SPSampler
        bool HasSPSampleCapability();
        int StartSPSampler();
        int StopSPSampler();


        // Sleep Monitoring
        int StartSleepMonitorSampler();
        int StopSleepMonitorSampler();


        // OCD Sampler
        int StartOcdMessageSampler();
        int StopOcdMessageSampler();

        // OCD Print Sampler
        int StartOcdMessagePrintSampler();
        int StopOcdMessagePrintSampler();

        /// <summary>
        /// Maps an address to a file, a function and a range of line numbers, all returned through
        /// out parameters.
        /// </summary>
        int ResolveCodeLocation(uint Address, out string FileName, out string FunctionName, out int LineNumberStart,out int LineNumberEnd);
        int HighlightCodeLocation(uint Address);
        int JumpToCodeLocation(uint Address);
    }
}
