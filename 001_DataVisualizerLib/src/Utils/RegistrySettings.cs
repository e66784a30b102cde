/*
 * Stores named string settings per module in the current user's registry hive. When a value is
 * missing, reading it writes the default back, so the first read of a setting also creates it.
 */
using Microsoft.Win32;
using System;

namespace DataVisualizerLib.Utils
{
    /// <summary>
    /// Reads and writes string values under HKCU\Software\CALVILIO\&lt;module&gt;; the key is
    /// created on demand.
    /// </summary>
    public class RegistrySettings
    {
        static public void SetRegistrySetting(string module, string tag, string defaultValue)
        {
            RegistryKey reg;
            reg = Registry.CurrentUser.CreateSubKey(@"Software\CALVILIO\" + module);
            reg.SetValue(tag, defaultValue);
        }// end SetRegistrySetting

        static public string GetRegistrySetting(string module, string tag, string defaultValue)
        {
            RegistryKey reg;
            // CreateSubKey opens the key or creates it, so a read never fails because the key is
            // missing.
            reg = Registry.CurrentUser.CreateSubKey(@"Software\CALVILIO\" + module);
            Object o = reg.GetValue(tag);
            if (o == null)
            {
                SetRegistrySetting(module, tag, defaultValue);
                return defaultValue;
            }
            else
            {
                // A stored value that is not a string throws InvalidCastException here.
                return (string)o;
            }

        }// end GetRegistrySetting
    }
}
