// Stand-in for Xamarin.Android's Mono.Android, which can't be had on this machine: only what the
// app's files use, so that they build and run on plain .NET, and the Android host's part: Main
// starts the launcher activity with the intent built from its arguments.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.OS;

namespace Android.Util
{
    /// <summary>Writes one logcat-style line per call to standard output.</summary>
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write("D", tag, msg);
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        static int Write(string level, string tag, string msg)
        {
            var line = level + "/" + tag + ": " + msg;
            Console.WriteLine(line);
            return line.Length;
        }
    }
}

namespace Android.App
{
    public class Activity
    {
        public Intent Intent { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        internal void Create() => OnCreate(null);
    }

    /// <summary>Stands for the activity's manifest entry.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    /// <summary>
    /// Plays the Android host: builds the launching intent from name=value arguments, creates the
    /// launcher activity and runs its OnCreate on a main thread with a message loop.
    /// </summary>
    public static class Host
    {
        public static int Main(string[] args)
        {
            var intent = new Intent();
            foreach (var arg in args)
            {
                var pair = arg.Split('=', 2);
                intent.PutExtra(pair[0], pair.ElementAtOrDefault(1));
            }
            var launcher = typeof(Host).Assembly.GetTypes()
                .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var activity = (Activity)Activator.CreateInstance(launcher);
            activity.Intent = intent;

            Exception failure = null;
            var main = new Thread(() =>
            {
                try
                {
                    new Looper().Run(activity.Create);
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            main.Start();
            main.Join();
            if (failure != null)
            {
                Console.Error.WriteLine(failure.GetBaseException().Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// The main thread's message loop: runs posted continuations in order and ends when no
        /// started async work (such as an async void OnCreate) is left.
        /// </summary>
        sealed class Looper : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
            int pending;

            public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

            public override void OperationStarted() => Interlocked.Increment(ref pending);

            public override void OperationCompleted()
            {
                if (Interlocked.Decrement(ref pending) == 0)
                {
                    queue.CompleteAdding();
                }
            }

            public void Run(Action start)
            {
                SetSynchronizationContext(this);
                OperationStarted();
                try
                {
                    start();
                }
                finally
                {
                    OperationCompleted();
                }
                foreach (var (callback, state) in queue.GetConsumingEnumerable())
                {
                    callback(state);
                }
            }
        }
    }
}

namespace Android.Content
{
    public class Intent
    {
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.GetValueOrDefault(name);
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Graphics { }
namespace Android.Runtime { }
namespace Android.Views { }
namespace Android.Widget { }
namespace Android.Support.V4.App { }
