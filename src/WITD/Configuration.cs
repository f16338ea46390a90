/*
 * Writes and reads single string values in the appSettings section of the executable's
 * configuration file, under a key the caller chooses.
 */
using System.Collections.Generic;
using System.Configuration;

namespace WITD
{
    class Configuration
    {
        public static void  SaveToConfig(string backUpFolderKey, string backUpFolder)
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            
            //Clear any old
            config.AppSettings.Settings.Remove(backUpFolderKey);
            
            //Add new
            KeyValueConfigurationElement element = new KeyValueConfigurationElement(backUpFolderKey, backUpFolder);
            config.AppSettings.Settings.Add(element);
            
            //Save
            config.Save(ConfigurationSaveMode.Modified);
            // Drops the cached section so later ConfigurationManager.AppSettings reads, such as
            // the one in GetSavedBackupFolder, see the value just saved.
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static string GetSavedBackupFolder(string key)
        {
            // A missing key yields an empty string rather than null.
            if (System.Configuration.ConfigurationManager.AppSettings.GetValues(key) != null)
            {
                return System.Configuration.ConfigurationManager.AppSettings.Get(key);
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
