namespace DataVisualizerLib.Endpoints {
    using DataVisualizerLib.UI;

    public class Coupler {
        /// <summary>
        /// Order matters: any earlier source (the same one too) loses the sink first, then the
        /// source records it and the sink points at it. A null on either side does nothing.
        /// </summary>
        public static void Couple(SourceUI source, SinkUI sink) {
            if (source == null || sink == null) {
                return;
            }

            if (sink.IsConnected) {
                sink.GetSource().RemoveSink(sink);
            }

            source.AddSink(sink);
            sink.Connect(source);
        }

        /// <summary>
        /// The sink is left with no source.
        /// </summary>
        public static void Decouple(SourceUI source, SinkUI sink) {
            if (source == null || sink == null) {
                return;
            }

            source.RemoveSink(sink);
            sink.Connect(null);
        }
    }
}
