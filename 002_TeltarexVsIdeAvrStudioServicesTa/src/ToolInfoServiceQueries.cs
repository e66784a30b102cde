/*
 * Extension methods that find the tool description for a connection. A tool type that matches
 * exactly one known tool decides at once. Otherwise, a USB product id in the connection properties
 * is matched against USB tools with the given vendor id, using 0x3EB when none is set. Without a
 * product id, the lookup goes by type, name and serial number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Teltarex.Studio.Services.Tool;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using EnvDTE;
namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    internal static class ToolInfoServiceQueries
    {
        public static IToolInfo GetToolInfoFromConnection(this IToolInfoService service, Connection toolconnection)
        {            
            IToolInfo toolinfo = null;
            // The type filter is enumerated twice: once to count the matches and once to take the
            // first.
            if (service.GetToolInfoFromToolType(toolconnection.ToolType).Count() == 1)
            {
                toolinfo = service.GetToolInfoFromToolType(toolconnection.ToolType).First();
            }
            else
            {
                object o;
                if (toolconnection.ConnectionProperties.TryGetValue("UsbProductId", out o))
                {
                    // A product id stored as anything other than long ends the search with null.
                    if (!(o is long)) return null;
                    object o2;
                    if (toolconnection.ConnectionProperties.TryGetValue("UsbVendorId", out o2))
                    {
                        toolinfo = service.GetToolInfoFromUsbVendorAndProducId((long)o, (long)o2).FirstOrDefault();
                    }
                    else
                    {
                        // using the default vendor id if none specified
                        toolinfo = service.GetToolInfoFromUsbVendorAndProducId((long)o, 0x3EB).FirstOrDefault();
                    }
                }
                else
                {
                    toolinfo = service.GetToolInfoFromNameAndSerial(toolconnection.ToolType, toolconnection.ToolName, toolconnection.SerialNumber);
                }
            }
            return toolinfo;
        }

        public static IEnumerable<IToolInfo> GetToolInfoFromToolType(
            this IToolInfoService service, string tooltype)
        {
            // The tool type is matched exactly and case-sensitively.
            return service.GetTools().Where(tool => tool.Type.Equals(tooltype));

        }

        public static IEnumerable<IToolInfo> GetToolInfoFromUsbVendorAndProducId(this IToolInfoService service, long pid, long vid = 0x3EB)
        {
            foreach (var tool in service.GetTools())
            {
                var usbConnection = tool.ToolConnection as UsbToolConnection;
                if (usbConnection == null || usbConnection.VendorId != vid)
                {
                    continue;
                }
                foreach (var productId in usbConnection.ProductId)
                {
                    ushort pidS = 0;
                    // Leading '0' and 'x' characters are stripped before the rest is parsed as
                    // hex. For example, "0x2141" parses to 0x2141 and "0x0042" to 0x42. Ids that
                    // do not fit in 16 bits are skipped.
                    if (ushort.TryParse(productId.TrimStart(new char[]{ '0', 'x'}), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pidS))
                    {
                        if (pidS == pid)
                        {
                            // A tool that lists the same product id twice is yielded twice.
                            yield return tool;
                        }
                    }
                }
            }
        }
    }
}
