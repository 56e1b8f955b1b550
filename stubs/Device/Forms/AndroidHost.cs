// Stand-in for Android's part of starting an app: it prepares the device folder, runs the main
// looper, creates the launcher activity with its start intent (MAIN, or VIEW with a link) and
// calls its OnCreate; the console then acts as the screen.
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content;

namespace DeviceHost
{
    public static class AndroidHost
    {
        /// <summary>Runs the app on the calling thread until quit or end of input (the Launcher).</summary>
        public static void Run(Func<Android.App.Activity> create, string link, TextReader input, TextWriter output, string deviceDir = null)
        {
            Prepare(output, deviceDir);
            var loop = new MainLoop();
            ConsoleScreen.Ended += QuitWhenDone;
            try
            {
                loop.Run(() =>
                {
                    try { Launch(create, link); }
                    catch (Exception e) { ConsoleScreen.Print("the app stopped: " + e); loop.Quit(); return; }
                    ConsoleScreen.StartInput(input, loop);
                });
            }
            finally { ConsoleScreen.Ended -= QuitWhenDone; }
            // End of input: stop once the work already queued is done and the screen is printed.
            void QuitWhenDone()
            {
                Action once = null;
                once = () => { loop.Idle -= once; loop.Quit(); };
                loop.Idle += once;
            }
        }

        /// <summary>Starts the app on a main-loop thread of its own and returns that loop (tests).</summary>
        public static MainLoop Start(Func<Android.App.Activity> create, string link, TextReader input, TextWriter output, string deviceDir = null)
        {
            Prepare(output, deviceDir);
            var loop = MainLoop.StartThread();
            loop.InvokeAsync(() => { Launch(create, link); return Task.CompletedTask; }).GetAwaiter().GetResult();
            if (input != null) ConsoleScreen.StartInput(input, loop);
            return loop;
        }

        static void Prepare(TextWriter output, string deviceDir)
        {
            ConsoleScreen.Reset();
            // A new process starts in the system's language, whatever an app set before.
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = null;
            if (deviceDir != null) DeviceFolder.Use(deviceDir);
            else DeviceFolder.Use(DeviceFolder.Root);
            if (output != null) ConsoleScreen.Out = output;
        }

        static void Launch(Func<Android.App.Activity> create, string link)
        {
            var activity = create();
            activity.Intent = link == null ? new Intent("android.intent.action.MAIN") : new Intent(Intent.ActionView, Android.Net.Uri.Parse(link));
            activity.PerformCreate(null);
        }
    }
}
