// Stand-in of the Android API: the log writes to standard error.
using System;

namespace Android.Util {
    public static class Log {
        public static int Verbose(string tag, string msg) {
            return Write("V", tag, msg);
        }

        public static int Debug(string tag, string msg) {
            return Write("D", tag, msg);
        }

        public static int Info(string tag, string msg) {
            return Write("I", tag, msg);
        }

        private static int Write(string level, string tag, string msg) {
            Console.Error.WriteLine(level + "/" + tag + ": " + msg);
            // This stub always returns 0, where Android's Log returns the number of bytes written.
            return 0;
        }
    }
}
