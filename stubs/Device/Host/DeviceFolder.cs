// Stand-in for the phone's storage: the device folder (WEBSIGNER_DEVICE_DIR, default .device)
// holds the app's files, shared preferences, keystore, installed credentials, the device settings
// (device.json) and the log of started intents.
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace DeviceHost
{
    public static class DeviceFolder
    {
        public const string PackageName = "com.example.websigner";

        static string _root;

        public static string Root
        {
            get
            {
                if (_root == null) Use(Environment.GetEnvironmentVariable("WEBSIGNER_DEVICE_DIR") ?? ".device");
                return _root;
            }
        }

        /// <summary>Points the device at a folder and makes it the app's Personal folder.</summary>
        public static void Use(string root)
        {
            _root = Path.GetFullPath(root);
            foreach (var dir in new[] { Files, SharedPrefs, Credentials }) Directory.CreateDirectory(dir);
            // .NET reads SpecialFolder.Personal from XDG_DOCUMENTS_DIR on Linux.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Files);
        }

        public static string Files => Path.Combine(Root, "files");
        public static string SharedPrefs => Path.Combine(Root, "shared_prefs");
        public static string Credentials => Path.Combine(Root, "credentials");
        public static string Keystore => Path.Combine(Root, "keystore.json");
        public static string External => Path.Combine(Root, "external");
        public static string IntentLog => Path.Combine(Root, "intents.log");
        public static string SettingsFile => Path.Combine(Root, "device.json");

        /// <summary>A value of device.json, read fresh each time so a change applies at once.</summary>
        public static string Setting(string key, string defaultValue = null)
        {
            if (!File.Exists(SettingsFile)) return defaultValue;
            var node = JsonNode.Parse(File.ReadAllText(SettingsFile))?[key];
            return node == null ? defaultValue : node.ToString();
        }

        public static void SetSetting(string key, string value)
        {
            var obj = File.Exists(SettingsFile) ? JsonNode.Parse(File.ReadAllText(SettingsFile)).AsObject() : new JsonObject();
            obj[key] = value;
            File.WriteAllText(SettingsFile, obj.ToJsonString());
        }

        /// <summary>Records an activity that the app started (browser, mail, settings, store).</summary>
        public static void LogIntent(string line)
        {
            File.AppendAllText(IntentLog, line + Environment.NewLine);
            ConsoleScreen.Print("opened: " + line);
        }
    }
}
