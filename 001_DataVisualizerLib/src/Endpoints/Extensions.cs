/*
 * Maps an EndpointType to the name of a C# numeric type, as a keyword string. Several endpoint
 * types can share one name.
 */
namespace DataVisualizerLib.Endpoints {
    public static class Extensions {
        public static string GetDataType(this EndpointType endpointType) {
            switch (endpointType) {
                case EndpointType.UInt8:
                    return "byte";

                case EndpointType.Int8:
                    return "sbyte";

                case EndpointType.UInt16:
                    return "ushort";

                case EndpointType.Int16:
                    return "short";

                case EndpointType.UInt32:
                    return "uint";

                case EndpointType.Int32:
                    return "int";

                // Both floating-point kinds map to "double", so Float values are named with the
                // wider type.
                case EndpointType.Float:
                case EndpointType.Double:
                    return "double";

                // Any value not listed above falls back to "byte", the same name as UInt8.
                default:
                    return "byte";
            }
        }
    }
}
