using System.Reflection;
using Teltarex.Studio.Services;
using Xunit;

namespace Tests.TargetService
{
    public class ResourcesTests
    {
        [Fact]
        public void ResourcesReadTheirTextsFromTheEmbeddedResx()
        {
            // Resources is internal: its property is read as the package's code reads it.
            var resources = typeof(Status).Assembly.GetType("Teltarex.VsIde.AvrStudio.Services.TargetService.Resources", true);
            var title = resources.GetProperty("ToolWindowTitle", BindingFlags.Static | BindingFlags.NonPublic);

            Assert.Equal("Target Selection", title.GetValue(null));
        }
    }
}
