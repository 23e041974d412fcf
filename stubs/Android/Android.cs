// Stand-in for Xamarin.Android's Mono.Android, which can't be had on this machine: only what the
// app's files use, so that they build and run on plain .NET.
using System;

namespace Android.Util
{
    /// <summary>Writes one logcat-style line per call to standard output.</summary>
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write("D", tag, msg);
        public static int Info(string tag, string msg) => Write("I", tag, msg);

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
    }
}

namespace Android.Content { }
namespace Android.OS { }
namespace Android.Graphics { }
namespace Android.Runtime { }
namespace Android.Views { }
namespace Android.Widget { }
namespace Android.Support.V4.App { }
