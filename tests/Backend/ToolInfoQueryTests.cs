/*
 * Checks through reflection that the internal connection-to-tool query works among several tool
 * descriptions of one type. It should pick the one whose USB vendor and product ids match the
 * connection's properties, and give null when none match. A small in-memory service stands in for
 * the tool list. Its type lookup returns every described tool of the asked type, so the ids alone
 * must decide.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Teltarex.Studio.Services.Tool;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Xunit;

namespace Tests.Backend
{
    /// <summary>
    /// How an attached tool's connection finds its tool description when its type alone does not
    /// tell (ToolInfoServiceQueries, as TargetTracker uses it).
    /// </summary>
    public class ToolInfoQueryTests
    {
        private class Tools : IToolInfoService
        {
            public readonly IToolInfo[] All;

            public Tools(params IToolInfo[] tools)
            {
                All = tools;
            }

            public IEnumerable<IToolInfo> GetTools() { return All; }
            public IEnumerable<IToolInfo> GetNonDetectableTools() { return new IToolInfo[0]; }
            /// <summary>
            /// Filters by type only, and both tools built below share the type "type", so this
            /// lookup hands back both.
            /// </summary>
            public IEnumerable<IToolInfo> GetToolInfo(string toolType) { return All.Where(t => t.Type == toolType); }
            public IToolInfo GetToolInfoFromNameAndSerial(string toolType, string toolName, string serialNumber) { return null; }
        }

        private static IToolInfo Usb(string name, long vendorId)
        {
            // The product id is given here as the string "0x2140", while the connection built in
            // Find carries it as the number 0x2140L.
            return new ToolInfo(new UsbToolConnection(new[] { "0x2140" }, vendorId), "type", name, "", null, 0, true, true, true, true);
        }

        private static IToolInfo Find(IToolInfoService service, long vendorId)
        {
            var connection = new Connection
            {
                ToolType = "type",
                ConnectionProperties = new Dictionary<string, object> { { "UsbProductId", 0x2140L }, { "UsbVendorId", vendorId } }
            };
            MethodInfo query = typeof(Connection).Assembly
                .GetType("Teltarex.VsIde.AvrStudio.Services.TargetService.ToolInfoServiceQueries")
                .GetMethod("GetToolInfoFromConnection");
            return (IToolInfo)query.Invoke(null, new object[] { service, connection });
        }

        [Fact]
        public void ToolsOfOneTypeAreToldApartByVendorAndProductId()
        {
            var tools = new Tools(Usb("Teltarex", 0x3EB), Usb("Other vendor", 0x1234));

            Assert.Equal("Other vendor", Find(tools, 0x1234).Name);
            Assert.Equal("Teltarex", Find(tools, 0x3EB).Name);
            // 0x5555 matches neither vendor, so the query gives null rather than the first tool of
            // the type.
            Assert.Null(Find(tools, 0x5555));
        }
    }
}
