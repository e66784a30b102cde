/*
 * Contract for a named, typed data producer with a unit and a sample rate, which pushes packet
 * lists to its sinks.
 */
using System.Collections.Generic;

namespace DataVisualizerLib.Endpoints
{
    public interface ISource
    {
        string SourceName { get; set; }
        bool IsConnected { get; }
        EndpointType Type { get; set; }
        string SourceTag { get; set; }
        string SourceUnit { get; set; }
        double SampleRate { get; set; }

        void AddSink(ISink sink);
        void RemoveSink(ISink sink);
        void DecoupleAllSinks();
        /// <summary>
        /// Sends one list of packets to the attached sinks.
        /// </summary>
        void Broadcast(List<Packet> packet);

        List<ISink> GetSinks();
    }
}
