// Stand-in for Mono.Android's Java.Lang, Java.IO and Java.Util.Concurrent bindings: the Java exceptions,
// strings, runnables, files and the main-thread executor that the app's Android code names.
using System;

namespace Java.Lang
{
    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception cause) : base(message, cause) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class ClassCastException : RuntimeException
    {
        public ClassCastException(string message) : base(message) { }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public interface ICharSequence
    {
        int Length();
    }

    public sealed class String : ICharSequence
    {
        readonly string _value;
        public String(string value) { _value = value ?? ""; }
        public int Length() => _value.Length;
        public override string ToString() => _value;
    }

    public interface IRunnable
    {
        void Run();
    }

    public sealed class Runnable : IRunnable
    {
        readonly Action _handler;
        public Runnable(Action handler) { _handler = handler; }
        public void Run() => _handler();
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string pathname) { Path = pathname; }
        public string Path { get; }
        /// <summary>
        /// GetFullPath also resolves "." and ".." segments, which Java's getAbsolutePath leaves in
        /// the path.
        /// </summary>
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public string Name => System.IO.Path.GetFileName(Path);
        public override string ToString() => Path;
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutor
    {
        void Execute(Java.Lang.IRunnable command);
    }

    /// <summary>The main thread's executor: runs each command on the device's main loop.</summary>
    internal sealed class MainThreadExecutor : IExecutor
    {
        public static readonly MainThreadExecutor Instance = new MainThreadExecutor();

        public void Execute(Java.Lang.IRunnable command)
        {
            var loop = DeviceHost.MainLoop.Current;
            if (loop == null) command.Run();
            else loop.Post(command.Run);
        }
    }
}
