// Stand-in for Mono.Android's Intent, ComponentName, ActivityFlags, PackageManager, Permission, Uri and
// IParcelable. Started intents are resolved against what this machine has (device.json "HasEmailApp")
// and described for the device's log of started activities.
using System;
using System.Collections.Generic;
using DeviceHost;

namespace Android.Content
{
    public partial class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraStream = "android.intent.extra.STREAM";

        readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string DataString => Data?.ToString();
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, string value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, string[] value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, Android.OS.IParcelable value) { _extras[name] = value; return this; }
        public string GetStringExtra(string name) => _extras.TryGetValue(name, out var v) ? v as string : null;

        /// <summary>The activity that would handle the intent: every kind has one on this machine, except a
        /// mail (message/rfc822) when device.json "HasEmailApp" is "false".</summary>
        public ComponentName ResolveActivity(Android.Content.PM.PackageManager pm)
        {
            // The pm argument is not consulted, and the returned component carries the action
            // string as its class name rather than naming an installed activity.
            if (Type == "message/rfc822" && DeviceFolder.Setting("HasEmailApp", "true") == "false") return null;
            return new ComponentName("device", Action);
        }

        /// <summary>The line logged when the intent is started.</summary>
        internal string Describe()
        {
            if (Action == ActionSend)
            {
                var line = "mailto:" + string.Join(",", _extras.TryGetValue(ExtraEmail, out var to) ? (string[])to : new string[0])
                    + " subject=" + GetStringExtra(ExtraSubject);
                if (_extras.TryGetValue(ExtraStream, out var s) && s is Android.Net.Uri stream)
                    line += " attachment=" + (stream.LocalPath ?? stream.ToString());
                var text = GetStringExtra(ExtraText);
                if (text != null) line += " text=" + text.Replace("\r", "").Replace("\n", "\\n");
                return line;
            }
            if (Action != null && Action.StartsWith("android.settings.", StringComparison.Ordinal)) return Action + " " + DataString;
            return DataString ?? Action;
        }

        /// <summary>
        /// Every field is printed, even when it is null; Android's Intent.toString lists only the
        /// fields that are set.
        /// </summary>
        public override string ToString() => $"Intent {{ act={Action} dat={DataString} typ={Type} }}";
    }

    public sealed class ComponentName
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public string PackageName { get; }
        public string ClassName { get; }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewTask = 0x10000000,
    }
}

namespace Android.Content.PM
{
    public class PackageManager
    {
        internal static readonly PackageManager Instance = new PackageManager();
        PackageManager() { }
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}

namespace Android.OS
{
    public interface IParcelable { }
}

namespace Android.Net
{
    public partial class Uri : Android.OS.IParcelable
    {
        readonly string _text;
        protected Uri(string text) { _text = text; }

        /// <summary>The local file behind a file:// or FileProvider content:// uri, for the log.</summary>
        internal string LocalPath { get; set; }

        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath) { LocalPath = file.AbsolutePath };
        public override string ToString() => _text;
    }
}
