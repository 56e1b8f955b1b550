// Stand-in for Mono.Android's ISharedPreferences, ISharedPreferencesEditor and FileCreationMode: one
// preferences object per name, kept in <device>/shared_prefs/<name>.json. Entries keep their Java type
// ({"key": {"type": "int", "value": 5}}); a typed getter over another type throws ClassCastException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using DeviceHost;

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0,
    }

    /// <summary>
    /// Only Edit and these four getters exist here; Android's SharedPreferences also offers
    /// Contains, GetAll, GetFloat and GetStringSet.
    /// </summary>
    public interface ISharedPreferences
    {
        ISharedPreferencesEditor Edit();
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        string GetString(string key, string defValue);
    }

    /// <summary>
    /// Android's editor also has Clear, Commit, PutFloat and PutStringSet; this one does not.
    /// </summary>
    public interface ISharedPreferencesEditor : IDisposable
    {
        void Apply();
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
    }

    internal sealed class SharedPreferencesFile : ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferencesFile> Opened = new Dictionary<string, SharedPreferencesFile>();

        readonly string _path;
        readonly Dictionary<string, (string Type, JsonNode Value)> _map = new Dictionary<string, (string, JsonNode)>();

        SharedPreferencesFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (var entry in JsonNode.Parse(File.ReadAllText(path)).AsObject())
                _map[entry.Key] = ((string)entry.Value["type"], entry.Value["value"]?.DeepClone());
        }

        /// <summary>The one instance for this name in the current device folder.</summary>
        public static SharedPreferencesFile Open(string name)
        {
            var path = Path.Combine(DeviceFolder.SharedPrefs, name + ".json");
            lock (Opened)
            {
                if (!Opened.TryGetValue(path, out var prefs)) Opened[path] = prefs = new SharedPreferencesFile(path);
                return prefs;
            }
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);
        public bool GetBoolean(string key, bool defValue) => Read(key, "boolean", defValue);
        public int GetInt(string key, int defValue) => Read(key, "int", defValue);
        public long GetLong(string key, long defValue) => Read(key, "long", defValue);
        public string GetString(string key, string defValue) => Read(key, "string", defValue);

        T Read<T>(string key, string type, T defValue)
        {
            lock (_map)
            {
                if (!_map.TryGetValue(key, out var e)) return defValue;
                if (e.Type != type) throw new Java.Lang.ClassCastException($"{JavaName(e.Type)} cannot be cast to {JavaName(type)}");
                return e.Value.GetValue<T>();
            }
        }

        static string JavaName(string type) =>
            "java.lang." + (type == "int" ? "Integer" : char.ToUpperInvariant(type[0]) + type.Substring(1));

        /// <summary>Applies an editor's changes (null = remove) in memory, then writes the file.</summary>
        void Commit(Dictionary<string, (string Type, JsonNode Value)?> changes)
        {
            lock (_map)
            {
                foreach (var c in changes)
                {
                    if (c.Value == null) _map.Remove(c.Key);
                    else _map[c.Key] = c.Value.Value;
                }
                var obj = new JsonObject();
                foreach (var e in _map) obj[e.Key] = new JsonObject { ["type"] = e.Value.Type, ["value"] = e.Value.Value?.DeepClone() };
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, obj.ToJsonString());
            }
        }

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferencesFile _prefs;
            readonly Dictionary<string, (string Type, JsonNode Value)?> _changes = new Dictionary<string, (string, JsonNode)?>();

            public Editor(SharedPreferencesFile prefs) { _prefs = prefs; }

            ISharedPreferencesEditor Put(string key, string type, JsonNode value)
            {
                lock (_changes) _changes[key] = (type, value);
                return this;
            }

            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, "boolean", JsonValue.Create(value));
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, "int", JsonValue.Create(value));
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, "long", JsonValue.Create(value));
            public ISharedPreferencesEditor PutString(string key, string value) => value == null ? Remove(key) : Put(key, "string", JsonValue.Create(value));

            public ISharedPreferencesEditor Remove(string key)
            {
                lock (_changes) _changes[key] = null;
                return this;
            }

            public void Apply()
            {
                lock (_changes)
                {
                    // The file is written before Apply returns, whereas Android's apply updates
                    // memory at once and writes to disk in the background.
                    _prefs.Commit(_changes);
                    _changes.Clear();
                }
            }

            public void Dispose() { }
        }
    }
}
