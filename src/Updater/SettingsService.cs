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

        public static Settings Get()
        {
            Logger.Log.Info("Loading settings");
            var settings = new Settings();

            if (!File.Exists("settings.json"))
            {
                var jsonString = JsonConvert.SerializeObject(settings, Formatting.Indented);
                using var prod = new StreamWriter(Path.Combine("settings.json"));
                prod.WriteLine(jsonString);
            }
            else
            {
                using var r = new StreamReader("settings.json");
                var jsonString = r.ReadToEnd();
                settings = JsonConvert.DeserializeObject<Settings>(jsonString);
            }

            return settings;
        }

        private static readonly object _lock = new();
    }
}
