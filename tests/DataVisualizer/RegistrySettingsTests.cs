/*
 * Writes a setting of each type and an MRU list under a test module's registry key for the current
 * user, reads each back, and removes the key afterwards.
 */
using DataVisualizerLib;
using Microsoft.Win32;
using Xunit;

namespace Tests.DataVisualizer
{
    public class RegistrySettingsTests
    {
        [Fact]
        public void SettingsOfEveryTypeReadBackAfterTheRootIsCreated()
        {
            const string module = "DataVisualizerTests";
            // A list of up to three names, with b added last.
            var mru = new MruList(3);
            mru.AddToList("a.ds");
            mru.AddToList("b.ds");
            try
            {
                Assert.True(RegistrySettings.SetRegistrySetting(module, "Bool", true));
                Assert.True(RegistrySettings.SetRegistrySetting(module, "Int", 42));
                Assert.True(RegistrySettings.SetRegistrySetting(module, "Double", 0.1));
                Assert.True(RegistrySettings.SetRegistrySetting(module, "String", "COM3"));
                Assert.True(RegistrySettings.SetRegistryMruList(module, "Mru", mru));

                // Each read passes a default unlike the stored value, so a read that fell back to
                // its default fails the assertion.
                Assert.True(RegistrySettings.GetRegistrySetting(module, "Bool", false));
                Assert.Equal(42, RegistrySettings.GetRegistrySetting(module, "Int", 0));
                Assert.Equal(0.1, RegistrySettings.GetRegistrySetting(module, "Double", 0d));
                Assert.Equal("COM3", RegistrySettings.GetRegistrySetting(module, "String", ""));
                // The newest entry comes back first.
                Assert.Equal(new[] { "b.ds", "a.ds" }, RegistrySettings.GetRegistryMruList(module, "Mru", 3));
            }
            finally
            {
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Teltarex\" + module, false);
                    // The parent key is deleted only when it is left empty, so other settings kept
                    // there survive.
                    using (var root = Registry.CurrentUser.OpenSubKey(@"Software\Teltarex"))
                    {
                        if (root != null && root.SubKeyCount == 0 && root.ValueCount == 0)
                            Registry.CurrentUser.DeleteSubKey(@"Software\Teltarex", false);
                    }
                }
                catch (System.IO.IOException) { } // Mono writes its registry files lazily
            }
        }
    }
}
