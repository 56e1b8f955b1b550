// Stand-in for the phone's screen and touch input: the console. Lines read from the input go to
// the oldest open question (a dialog, the camera, a picker) or, when none is open, to the screen's
// command handler. End of input answers every open question with null (Cancel).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceHost
{
    public static class ConsoleScreen
    {
        static readonly object Lock = new object();
        static readonly Queue<TaskCompletionSource<string>> Questions = new Queue<TaskCompletionSource<string>>();

        public static TextWriter Out { get; set; } = Console.Out;

        /// <summary>Handles a line that no question takes (a screen command), on the main loop.</summary>
        public static Action<string> CommandHandler { get; set; }

        public static bool InputEnded { get; private set; }
        public static event Action Ended;

        public static void Print(string text)
        {
            lock (Lock) Out.WriteLine(text);
            Interlocked.Increment(ref _shown);
        }

        /// <summary>Shows a question and returns the next line typed, or null at end of input.</summary>
        public static Task<string> AskAsync(string question)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Lock)
            {
                Out.WriteLine("? " + question);
                Interlocked.Increment(ref _shown);
                if (InputEnded) tcs.SetResult(null);
                else Questions.Enqueue(tcs);
            }
            return tcs.Task;
        }

        public static bool HasOpenQuestion { get { lock (Lock) return Questions.Count > 0; } }

        /// <summary>Takes one line of input.</summary>
        public static void Feed(string line)
        {
            TaskCompletionSource<string> question = null;
            lock (Lock)
            {
                if (Questions.Count > 0) question = Questions.Dequeue();
            }
            if (question != null) question.SetResult(line);
            else CommandHandler?.Invoke(line);
        }

        /// <summary>A new start of the device: no question is open and input is not ended.</summary>
        public static void Reset() => CancelQuestions(false);

        public static void EndInput()
        {
            CancelQuestions(true);
            Ended?.Invoke();
        }

        /// <summary>Answers every open question with null (Cancel).</summary>
        static void CancelQuestions(bool inputEnded)
        {
            List<TaskCompletionSource<string>> open;
            lock (Lock)
            {
                InputEnded = inputEnded;
                open = new List<TaskCompletionSource<string>>(Questions);
                Questions.Clear();
            }
            foreach (var q in open) q.TrySetResult(null);
        }

        static long _shown; // lines shown so far

        /// <summary>
        /// Waits, as a person would, for the answer to a line before typing the next one: until
        /// a question is open, or the screen has shown something and then stayed still for a
        /// moment (at most a few seconds).
        /// </summary>
        static void Settle(MainLoop loop)
        {
            var before = Interlocked.Read(ref _shown);
            var last = before;
            var until = DateTime.UtcNow.AddSeconds(3);
            for (var still = 0; still < 3 && !HasOpenQuestion && loop.IsRunning && DateTime.UtcNow < until;)
            {
                Thread.Sleep(100);
                var now = Interlocked.Read(ref _shown);
                still = now != before && now == last && loop.Pending == 0 ? still + 1 : 0;
                last = now;
            }
        }

        /// <summary>Reads the input on a thread of its own and hands each line to the main loop.</summary>
        public static void StartInput(TextReader reader, MainLoop loop)
        {
            lock (Lock) InputEnded = false;
            new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var l = line;
                    var fed = new ManualResetEventSlim();
                    loop.Post(() => { try { Feed(l); } finally { fed.Set(); } });
                    fed.Wait();
                    Settle(loop);
                }
                loop.Post(EndInput);
            }) { IsBackground = true, Name = "console-input" }.Start();
        }
    }
}
