/*
 * Locates a folder holding a set of configuration files that share one base name and differ only
 * by extension, then opens a StreamReader for each file. The constructor widens the ConfigPath
 * folder list with each folder's direct subfolders and takes the first folder where every file
 * exists. If none matches and queryForPath is set, a folder dialog repeats until the user picks a
 * matching folder or cancels. A chosen folder is added to the shared ConfigPath and saved in the
 * registry, so later searches find it. Callers check FoundConfigFiles, then fetch readers or paths
 * by extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using FolderSelect;

namespace DataVisualizerLib.Utils
{
    public class ConfigFiles
    {
        //const variables
        const string RegistryModuleName = "DataVisualizer";
        const string RegistryPreviousFolder = "ConfigPathPreviousFolder";
        //private variables
        private Dictionary<string, StreamReader> _readers;
        private string _name;
        private readonly string _pathToConfigFiles;
        private readonly bool _configFilesFound;
        private ConfigPath _configSearchPath;

        public ConfigFiles(string name, string[] extensions, ConfigPath configSearchPath, bool queryForPath = false)
        {
            _name = name;
            _configSearchPath = configSearchPath;
            //Build new searchpath that includes one more level of children. Note: At the moment this function is only storing the next level 
            //of children (grandchildren are also valid but not included)
            List<string> newSearchPath = new List<string>();
            // Copied so ConfigPathList itself is not altered; the expansion then puts each
            // folder's direct subfolders after it, so [A, B] becomes [A, A\x, A\y, B].
            newSearchPath.AddRange(_configSearchPath.ConfigPathList);
            newSearchPath = GetSearchPathWithImmediateChildren(newSearchPath);
            //Find configurationfiles by serching search path list
            foreach (var searchFolder in newSearchPath)
            {
                // The first match wins, so list order decides between folders that both hold the
                // files.
                if (PathHasAllFiles(searchFolder, name, extensions))
                {
                    _configFilesFound = true;
                    _pathToConfigFiles = searchFolder;
                    break;
                }
            }

            //If the configfiles weren't found Ask the user for a new searchpath if querryForPath is true
            if (!_configFilesFound & queryForPath)
            {
                // Null means the user cancelled; any other result is already known to hold every
                // file.
                string path = BrowseForSearchPath(name, extensions);
                if (path != null)
                {
                    _configFilesFound = true;
                    _pathToConfigFiles = path;
                }
            }
            //Create  streamreaders if configfiles were found.
            _readers = new Dictionary<string, StreamReader>(); //Alloc memory for dictionary
            if (_configFilesFound)
            {
                try
                {
                    foreach (string e in extensions)
                    {
                        // Builds folder\name.ext, so folder C:\cfg, name dv and extension xml give
                        // C:\cfg\dv.xml; any exception while opening marks the files as not found.
                        _readers[e] = new StreamReader(_pathToConfigFiles + "\\" + name + "." + e);
                    }
                }
                catch (Exception)
                {
                    _configFilesFound = false;
                }
            }
        }



        public bool FoundConfigFiles()
        {
            return _configFilesFound;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an extension the constructor did not open, which covers
        /// every extension when no files were found.
        /// </summary>
        public StreamReader GetStreamReader(string extension)
        {
            return _readers[extension];
        }
        public string GetFullConfigFilePath(string extension)
        {
            if (_readers[extension] != null)
            {
                // The path is rebuilt from the stored folder and name rather than taken from the
                // reader.
                return _pathToConfigFiles + "\\" + _name + "." + extension;
            }
            else
            {
                throw new Exception("Extension not valid.");
            }
        }

        private string BrowseForSearchPath(string name, string[] extensions)
        {
            bool cancel = false;
            // A folder that lacks some file just reopens the dialog; only a matching folder or a
            // cancel ends the loop.
            while (!cancel)
            {
                FolderSelectDialog folderDlg = new FolderSelectDialog();
                // The dialog starts at the last chosen folder, the same registry value that
                // ConfigPath reads when it is built.
                folderDlg.InitialDirectory = DataVisualizerLib.RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistryPreviousFolder, "c:\\");
                folderDlg.Title = "Couldn't find configurationfiles. Please browse to folder containing the configuration. Identifier: " + name;
                if (folderDlg.ShowDialog(IntPtr.Zero))
                {
                    string path = folderDlg.FileName;
                    // Any non-empty choice is saved, even one that lacks files, so the next dialog
                    // opens where the user last looked.
                    if (path != "")
                    {
                        DataVisualizerLib.RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryPreviousFolder, path);
                    }

                    if (PathHasAllFiles(path, name, extensions))
                    {
                        _configSearchPath.UpdateConfigPath(path);
                        return path;
                    }
                }
                else
                {
                    cancel = true;
                }
            }
            return null;
        }

        /// <summary>
        /// True only if name.ext exists in path for every extension, so an empty extensions array
        /// gives true.
        /// </summary>
        private bool PathHasAllFiles(string path, string name, string[] extensions)
        {
            bool returnValue = true;
            foreach (string e in extensions)
            {
                if (!File.Exists(path + "\\" + name + "." + e))
                {
                    returnValue = false;
                }
            }
            return returnValue;
        }

        private List<string> GetSearchPathWithImmediateChildren(List<string> searchPathList)
        {
            List<string> returnList = new List<string>();
            foreach (string searchPath in searchPathList)
            {
                returnList.Add(searchPath);
                // A folder that can't be listed keeps its own entry but adds no children.
                try
                {
                    string[] searchPathChildren = Directory.GetDirectories(searchPath);
                    foreach (string child in searchPathChildren)
                    {
                        returnList.Add(child);
                    }
                }
                catch (Exception)
                {
                }

            }
            return returnList;
        }

    }

    public static class StringUtils
    {
        /// <summary>
        /// Extension method that gives one byte per char, keeping only the low 8 bits of each
        /// UTF-16 unit, so 'A' (65) gives 65 and 'Ā' (256) gives 0.
        /// </summary>
        public static byte[] GetBytes(this string str)
        {
            byte[] bytes = new byte[str.Length];
            for (int i = 0; i < str.Length; i++)
            {
                bytes[i] = (byte)str[i];
            }
            return bytes;
        }
    }
}
