/*
 * Holds the ordered list of folders searched for configuration files: the executable's folder
 * first when known, then the folder last recorded in the registry. UpdateConfigPath appends a
 * newly chosen folder and records it as the last one, so it is searched during this run and loaded
 * again the next time a ConfigPath is built.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace DataVisualizerLib.Utils
{
    public class ConfigPath
    {
        #region Const Variables
        const string RegistryModuleName = "DataVisualizer";
        const string RegistryPreviousFolder = "ConfigPathPreviousFolder";
        #endregion
        private List<string> configSearchPathList;

        public ConfigPath()
        {
            configSearchPathList = new List<string>();
            String executableBasePath = Utilities.GetExecutableBasePath();
            if (executableBasePath != null)
            {
                configSearchPathList.Add(executableBasePath);
            }
            String registryPath = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistryPreviousFolder, "");
            if (registryPath != null)
            {
                configSearchPathList.Add(registryPath);
            }
        }

        public List<string> ConfigPathList
        {
            get { return configSearchPathList; }
        }

        /// <summary>
        /// Appends without checking for duplicates, and writes the same registry value that
        /// ConfigFiles uses for its dialog.
        /// </summary>
        public void UpdateConfigPath(string path)
        {
            configSearchPathList.Add(path);
            RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryPreviousFolder, path);
        }
    }
}
