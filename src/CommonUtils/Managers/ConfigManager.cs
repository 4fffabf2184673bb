/*
 * Reads and writes appSettings entries in the running program's own config file. Each call reopens
 * the file through a file map, so a value saved by Set is visible to the next Read. One lock
 * serialises every read and every save.
 */
using System;
using System.Configuration;

namespace CommonUtils.Managers
{
    /// <summary>
    /// 读写程序配置文件的appSettings
    /// </summary>
    public static class ConfigManager
    {
        static Configuration Open() => ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);

        //读写来自多个线程，保存时文件不完整
        static readonly object locker = new object();

        public static string Read(string key)
        {
            // A missing key yields null.
            lock (locker)
                return Open().AppSettings.Settings[key]?.Value;
        }

        public static void Set(string key, string value)
        {
            lock (locker)
            {
                var config = Open();
                if (config.AppSettings.Settings[key] == null)
                    config.AppSettings.Settings.Add(key, value);
                else
                    config.AppSettings.Settings[key].Value = value;
                // Set adds the key when it is absent, so a new key never fails; Modified saves
                // only the changed settings.
                config.Save(ConfigurationSaveMode.Modified);
            }
        }
    }
}
