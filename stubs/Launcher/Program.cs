// Stand-in for Android starting the app: the device folder is prepared, the main looper runs on
// this thread, MainActivity is created with its start intent (a VIEW intent with the link given as
// the argument, else MAIN) and the console is the screen until `quit` or end of input.
using DeviceHost;

namespace WebSigner.Launcher
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            AndroidHost.Run(() => new WebSigner.Droid.MainActivity(), args.Length > 0 ? args[0] : null, System.Console.In, System.Console.Out);
        }
    }
}
