using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DeviceHost;
using WebSigner;
using WebSigner.Droid;
using WebSigner.Screen;
using WebSigner.Settings;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebSigner.Tests
{
    /// <summary>
    /// Starts the app as the Launcher does (MainActivity on the device's main loop) in a device
    /// folder of its own, and drives it through the console screen.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        public MainLoop Loop { get; private set; }
        public string DeviceDir { get; }
        /// <summary>All the console showed, written by the app's threads and read by the test's.</summary>
        public StringWriter Output { get; } = new SharedWriter();

        sealed class SharedWriter : StringWriter
        {
            public override void Write(char value) { lock (this) base.Write(value); }
            public override void Write(char[] buffer, int index, int count) { lock (this) base.Write(buffer, index, count); }
            public override void Write(string value) { lock (this) base.Write(value); }
            public override string ToString() { lock (this) return base.ToString(); }
        }

        public AppHost(string deviceDir = null)
        {
            DeviceDir = deviceDir ?? Path.Combine(Path.GetTempPath(), "websigner-test-" + Guid.NewGuid().ToString("N"));
        }

        public static AppHost Start(string link = null, string deviceDir = null) => new AppHost(deviceDir).Launch(link);

        /// <summary>A new start of the app process on the same device.</summary>
        public AppHost Launch(string link = null)
        {
            // The last app's late callbacks (a closed connection, say) still land on its stopped
            // loop, not on this one.
            Thread.Sleep(250);
            // A new process starts with the app's singletons (AppData, the menu, shared pages) empty.
            foreach (var type in typeof(App).Assembly.GetTypes())
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    if (type.IsClass && field.FieldType == type && !field.IsInitOnly && !field.IsLiteral) field.SetValue(null, null);
            Loop = AndroidHost.Start(() => new MainActivity(), link, null, Output, DeviceDir);
            if (Loop.Invoke(() => App.MasterDetailPage.Detail.Navigation.ModalStack.FirstOrDefault() is NewsPage).Result)
            {
                // What's new, shown at the first start.
                Tap(WebSignerResources.LocalizationResources.BtnOK);
                WaitUntil(() => App.MasterDetailPage.Detail.Navigation.ModalStack.Count == 0);
            }
            return this;
        }

        public string Screen => ConsoleRenderer.Render();

        public Page Detail => OnLoop(() => ((NavigationPage)App.MasterDetailPage.Detail).CurrentPage);

        T OnLoop<T>(Func<T> func) => Thread.CurrentThread == Loop.Thread ? func() : Loop.Invoke(func).Result;

        public void Run(string command) => ConsoleRenderer.Run(command);

        /// <summary>Types a line: the answer to the open question, else a screen command.</summary>
        public void Type(string line) => Loop.Post(() => ConsoleScreen.Feed(line));

        /// <summary>Waits until the condition holds on the main loop.</summary>
        public void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!OnLoop(condition))
            {
                if (DateTime.UtcNow > end) Assert.Fail("timed out; screen:\n" + Screen + "\noutput:\n" + Output);
                Thread.Sleep(50);
            }
        }

        public void WaitForScreen(string text, int timeoutMs = 10000) =>
            WaitUntil(() => ConsoleRenderer.Render().Contains(text), timeoutMs);

        public void WaitForOutput(string text, int timeoutMs = 10000) =>
            WaitUntil(() => Output.ToString().Contains(text), timeoutMs);

        /// <summary>The number of the screen item whose line holds the text.</summary>
        public string Item(string text)
        {
            var line = Screen.Split('\n').First(l => l.StartsWith("[") && l.Contains(text));
            return line.Substring(1, line.IndexOf(']') - 1);
        }

        /// <summary>Taps the item with the text once it is on the screen and enabled.</summary>
        public void Tap(string text)
        {
            WaitUntil(() => ConsoleRenderer.Render().Split('\n').Any(l => l.StartsWith("[") && l.Contains(text) && !l.EndsWith("(disabled)")));
            Run(Item(text));
        }

        /// <summary>Opens the side menu and taps the entry; the menu closes.</summary>
        public void OpenFromMenu(string entry)
        {
            Run("menu");
            Tap(entry);
            WaitUntil(() => !App.MasterDetailPage.IsPresented);
        }

        /// <summary>Waits for the next question on the console (a dialog, a picker) and answers it.</summary>
        public void Answer(string line)
        {
            WaitUntil(() => ConsoleScreen.HasOpenQuestion);
            Type(line);
            WaitUntil(() => true);
        }

        public ISettings Settings => AppData.GetInstance().Settings;

        public void Dispose()
        {
            Loop.Quit();
        }
    }
}
