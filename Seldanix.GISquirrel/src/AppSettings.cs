/*
 * Keeps tool settings as key/value `add` elements in an XML config file, reached through one
 * shared instance. The first Instance call fixes the file for the life of the process. For
 * SharedFile or PrivateFile the path is built under the common or per-user application data
 * folder, and the application folder is created if needed. The string overload uses the given path
 * as it stands. Either way the constructor writes a starter file with empty LicenceKey and
 * LicenseeName entries if none exists. GetSetting and SaveSetting reload the file from disk on
 * every call, and SaveSetting writes it straight back, so nothing is cached between calls.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;

namespace Seldanix.GISquirrel
{
    /// <summary>Class for managing tool settings</summary>
    internal class AppSettings
    {
        /// <summary>
        /// Created by whichever Instance overload runs first; after that both overloads return it
        /// and ignore their argument.
        /// </summary>
        private static AppSettings _appSettingsInstance;

        #region Constructor
        private string _configFileName;
        private Config _configFileType;

        /// <summary>
        /// InitializeConfigFile must run first because it sets _configFileName, which the existence
        /// check and the starter write depend on.
        /// </summary>
        private AppSettings(Config ConfigFileType)
        {
            _configFileType = ConfigFileType;

            InitializeConfigFile();
            CheckConfigFileExists();
        }

        /// <summary>
        /// The path is taken as given and its folder is not created here, so CheckConfigFileExists
        /// needs that folder to exist already.
        /// </summary>
        private AppSettings(string ConfigFile)
        {
            _configFileType = Config.UserDefined;
            _configFileName = ConfigFile;

            CheckConfigFileExists();
        }

        #endregion

        /// <summary>
        /// On the first call the chosen type decides the file; a later call with a different type
        /// still returns the first instance.
        /// </summary>
        internal static AppSettings Instance(Config ConfigFileType)
        {
            if (_appSettingsInstance == null)
                _appSettingsInstance = new AppSettings(ConfigFileType);
            
            return _appSettingsInstance;
        }

        /// <summary>
        /// Like the Config overload, the path only matters if no instance exists yet.
        /// </summary>
        internal static AppSettings Instance(string ConfigFile)
        {
            if (_appSettingsInstance == null)
                _appSettingsInstance = new AppSettings(ConfigFile);
            
            return _appSettingsInstance;
        }

        /// <summary>
        /// Example: for PrivateFile with application data folder X and ApplicationName N, the
        /// result is X\N\N.config, and X\N is created first.
        /// </summary>
        private void InitializeConfigFile()
        {
            StringBuilder strConfigFile = new StringBuilder();

            switch (_configFileType)
            {
                case Config.SharedFile:
                    {
                        strConfigFile.Append(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                        break;
                    }
                case Config.PrivateFile:
                    {
                        strConfigFile.Append(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                        break;
                    }
            }

            strConfigFile.Append(@"\");
            strConfigFile.Append(Properties.Resources.ApplicationName);

            // The folder is created before the file name is appended, so CheckConfigFileExists can
            // then create the file inside it.
            if (!(Directory.Exists(strConfigFile.ToString())))
                Directory.CreateDirectory(strConfigFile.ToString());

            strConfigFile.Append(@"\");
            strConfigFile.Append(Properties.Resources.ApplicationName);
            strConfigFile.Append(".config");

            _configFileName = strConfigFile.ToString();
        }

        private void CheckConfigFileExists()
        {
            // An existing file is left untouched, even if it lacks the starter entries.
            if (!File.Exists(_configFileName))
            {
                StreamWriter configFile = new StreamWriter(File.Open(_configFileName, FileMode.Create));

                configFile.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                configFile.WriteLine("<configuration>");
                configFile.WriteLine("  <appSettings>");
                configFile.WriteLine("  <add key=\"LicenceKey\" value=\"\" />");
                configFile.WriteLine("  <add key=\"LicenseeName\" value=\"\" />");
                configFile.WriteLine("  </appSettings>");
                configFile.WriteLine("</configuration>");

                configFile.Close();
            }
        }

        /// <summary>
        /// Returns the value attribute of the first `add` element whose key matches, or null when
        /// there is no such element.
        /// </summary>
        internal string GetSetting(string key)
        {
            XmlDocument xmlCfgFile = new XmlDocument();
            // With no resolver, loading does not fetch any external resources the file refers to.
            xmlCfgFile.XmlResolver = null;
            XmlNode node = null;

            xmlCfgFile.Load(_configFileName);

            node = xmlCfgFile.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key=\"" + key + "\"]");

            if (node != null)
                return node.Attributes.GetNamedItem("value").Value;

            return null;
        }

        /// <summary>
        /// Writes only when the value changed, using ordinal string equality, so an unchanged value
        /// costs no file rewrite.
        /// </summary>
        internal void SaveSetting(string key, string value, string originalValue)
        {
            if (value != originalValue)
                SaveSetting(key, value);
        }

        /// <summary>
        /// Updates the value of an existing key, or else appends a new `add` element. If the
        /// appSettings element is missing, it is created under the configuration root first. The
        /// whole document is then saved back over the file.
        /// </summary>
        internal void SaveSetting(string key, string value)
        {
            XmlDocument xmlCfgFile = new XmlDocument();
            xmlCfgFile.XmlResolver = null;
            XmlElement keyElement = null;

            xmlCfgFile.Load(_configFileName);

            keyElement = (XmlElement)xmlCfgFile.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key=\"" + key + "\"]");
            
            if (keyElement != null)
                keyElement.Attributes.GetNamedItem("value").Value = value;
            
            else
            {
                keyElement = xmlCfgFile.CreateElement("add");
                keyElement.SetAttribute("key", key);
                keyElement.SetAttribute("value", value);

                XmlNode node = xmlCfgFile.DocumentElement.SelectSingleNode("/configuration/appSettings");
                
                if (node != null)
                    node.AppendChild(keyElement);
                
                else
                {
                    // If the root is not `configuration`, the lookup yields null and the append
                    // fails. That failure is rethrown as a generic exception with the original as
                    // its inner exception.
                    try
                    {
                        node = xmlCfgFile.DocumentElement.SelectSingleNode("/configuration");
                        node.AppendChild(xmlCfgFile.CreateElement("appSettings"));
                        node = xmlCfgFile.DocumentElement.SelectSingleNode("/configuration/appSettings");
                        node.AppendChild(keyElement);
                    }
                    
                    catch (Exception ex)
                    {
                        throw new Exception("Could not set value", ex);
                    }
                }
            }
            xmlCfgFile.Save(_configFileName);
        }

        /// <summary>
        /// UserDefined is set by the path constructor; SharedFile and PrivateFile choose the common
        /// or per-user application data folder.
        /// </summary>
        internal enum Config
        {
            SharedFile = 0,
            PrivateFile = 1,
            UserDefined = 2
        }
    }
}
