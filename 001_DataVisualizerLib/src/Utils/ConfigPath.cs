/*
 * Keeps a list of configuration search directories backed by a registry value stored under a fixed
 * module name and a caller-given key. The constructor reads the stored semicolon-separated string,
 * publishes it unchanged as ConfigPathString and keeps only entries that name existing directories
 * in ConfigPathList. SetConfigPath and UpdateConfigPath change the list and then write the whole
 * list back, so the registry and ConfigPathString follow the list after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
namespace DataVisualizerLib.Utils
{
    public class ConfigPath : INotifyPropertyChanged
    {
        private const string _registryModuleName = "DataVisualizer";
        private string _registryKeyName;
        private List <string> _configPathList;
        private string _configPathString;

        /// <summary>
        /// Returns the live list, so edits made through it reach the registry only when
        /// SetConfigPath or UpdateConfigPath runs next.
        /// </summary>
        public List<string> ConfigPathList {
            get { return _configPathList; }
        }

        public string ConfigPathString
        {
            get { return _configPathString; }
            // Raises PropertyChanged so bound views refresh after each registry read or write.
            private set
            {
                _configPathString = value;
                OnPropertyChanged("ConfigPathString");
            }
        }

        /// Raised when a property on this object has a new value.
        public event PropertyChangedEventHandler PropertyChanged;

        /// Raises this object's PropertyChanged event.
        /// <param name="propertyName">The property that has a new value.</param>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;
                Debug.Fail(msg);
            }
        }

        public void SetConfigPath(string path)
        {
            // Replaces every earlier entry, including those loaded from the registry, with this
            // single path.
            _configPathList = new List<string>() { path };
            UpdateSearchPathInRegistry(new List<string> { path });

        }

        public void UpdateConfigPath(string path)
        {
            // Appends without checking for duplicates or for the directory existing.
            _configPathList.Add(path);
            UpdateSearchPathInRegistry(_configPathList);
        }

        public ConfigPath(string RegistryKeyName)
        {
            _registryKeyName = RegistryKeyName;
            _configPathList = new List<string>() ;
            GetSearchPathFromRegistry();
        }

        private void GetSearchPathFromRegistry()
        {
            string sPath = DataVisualizerLib.RegistrySettings.GetRegistrySetting(_registryModuleName, _registryKeyName, ".; configurations;");
            ConfigPathString = sPath;
            string[] pathStrings = sPath.Split(';');

            // For "C:\cfg\; missing; " the parts are "C:\cfg\", " missing" and " "; after
            // trimming, only parts naming existing directories are kept.
            foreach (string s in pathStrings)
            {
                string path = s.Trim();
                if (System.IO.Directory.Exists(path))
                {
                    // The backslash is trimmed after the existence check, so "C:\cfg\" is stored
                    // as "C:\cfg".
                    path = path.TrimEnd('\\');
                    _configPathList.Add(path);
                }
            }
        }

        private void UpdateSearchPathInRegistry(List<string> searchPath)
        {
            string regString = "";

            // Each entry is followed by "; ", so ["C:\cfg", "D:\x"] becomes "C:\cfg; D:\x; "; the
            // trailing empty part fails Directory.Exists when read back.
            foreach (string s in searchPath)
            {
                regString += s;
                regString += "; ";
            }

            DataVisualizerLib.RegistrySettings.SetRegistrySetting(_registryModuleName, _registryKeyName, regString);
            ConfigPathString = regString;
         }
    }
}
