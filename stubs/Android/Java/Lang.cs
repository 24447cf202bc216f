// Stand-in of the Java base types that Xamarin's Android classes rest on.
using System;

namespace Java.Lang {
    public class Object : IDisposable {
        public virtual void Dispose() {
        }
    }

    public interface IRunnable {
        void Run();
    }
}

namespace Android.Runtime {
    public static class Extensions {
        /** Casts a service or view handed back by the system to the interface asked for. */
        public static T JavaCast<T>(this object instance) where T : class {
            return (T)instance;
        }
    }
}
