using System;
using System.Collections.Generic;
using System.IO;

namespace CyvoNex
{
    /// <summary>
    /// Values kept per port in the settings file beside the program, so that they survive a restart.
    /// Each line of the file is: port name, property, value, separated by tabs.
    /// </summary>
    public static class AppUtilities
    {
        private static readonly String SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyvoNex.settings");

        private static readonly Object SettingsLock = new Object();

        /// <returns>the value persisted for the port, null when there is none</returns>
        public static String GetPersistedValue(String portName, AdapterProperty property)
        {
            String value;
            lock (SettingsLock)
            {
                ReadSettings().TryGetValue(Key(portName, property), out value);
            }
            return value;
        }

        /// <summary>
        /// Persists the value for the port; a null value removes it.
        /// </summary>
        public static void SetPersistedValue(String portName, AdapterProperty property, String value)
        {
            lock (SettingsLock)
            {
                Dictionary<String, String> settings = ReadSettings();
                if (value == null)
                {
                    settings.Remove(Key(portName, property));
                }
                else
                {
                    settings[Key(portName, property)] = value;
                }

                List<String> lines = new List<String>();
                foreach (KeyValuePair<String, String> setting in settings)
                {
                    lines.Add(setting.Key + "\t" + setting.Value);
                }
                File.WriteAllLines(SettingsFile, lines);
            }
        }

        private static String Key(String portName, AdapterProperty property)
        {
            return portName + "\t" + property.ToString();
        }

        private static Dictionary<String, String> ReadSettings()
        {
            Dictionary<String, String> settings = new Dictionary<String, String>();
            if (File.Exists(SettingsFile))
            {
                foreach (String line in File.ReadAllLines(SettingsFile))
                {
                    int lastTab = line.LastIndexOf('\t');
                    if (lastTab > 0)
                    {
                        settings[line.Substring(0, lastTab)] = line.Substring(lastTab + 1);
                    }
                }
            }
            return settings;
        }
    }
}
