/*
 * Loads the settings from settings.json in the current working directory. On the first run it
 * writes the defaults to that file and returns them.
 */
using Newtonsoft.Json;


namespace Updater
{
    public class SettingsService
    {
        private static SettingsService? _instance;

        public static SettingsService Instance
        {
            get
            {
                if (_instance != null) return _instance;
                // Double-checked locking: only the first caller creates the instance, and later
                // reads skip the lock.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new SettingsService();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Each call reads the file again and returns a new Settings object.
        /// </summary>
        public static Settings Get()
        {
            Logger.Log.Info("Loading settings");
            var settings = new Settings();

            if (!File.Exists("settings.json"))
            {
                var jsonString = JsonConvert.SerializeObject(settings, Formatting.Indented);
                using var writer = new StreamWriter("settings.json");
                writer.WriteLine(jsonString);
            }
            else
            {
                using var reader = new StreamReader("settings.json");
                var jsonString = reader.ReadToEnd();
                // Properties that are missing from the JSON keep their defaults from the Settings
                // constructor. A file that holds only the JSON literal null gives back null.
                settings = JsonConvert.DeserializeObject<Settings>(jsonString);
            }

            return settings;
        }

        private static readonly object _lock = new();
    }
}
