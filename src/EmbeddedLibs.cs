/*
 * Lets the program carry its referenced libraries as embedded resources. Register hooks assembly
 * resolution so that a load that fails by name is served from a resource called "lib.<name>.dll",
 * and each library is loaded at most once. Register has to run before code that needs those
 * libraries is compiled. D2DTry reaches the Direct2D overlay only through non-inlined methods, so
 * a missing or failing library is reported as false rather than crashing the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalbevel
{
    // Resolves referenced assemblies from embedded resources named "lib.<name>.dll".
    internal static class EmbeddedLibs
    {
        // One copy per library: a second load from bytes would be a different assembly with
        // types of the same names that don't cast to each other.
        private static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();

        public static void Register()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new AssemblyName(e.Name).Name + ".dll";
                // The lock makes concurrent resolutions of the same name share one loaded
                // assembly.
                lock (loaded)
                {
                    if (loaded.TryGetValue(name, out var done)) return done;
                    using (var st = typeof(EmbeddedLibs).Assembly.GetManifestResourceStream("lib." + name))
                    {
                        // Returning null tells the runtime this handler has no such library, so
                        // resolution fails normally.
                        if (st == null) return null;
                        var bytes = new byte[st.Length];
                        int pos = 0;
                        // Read may return fewer bytes than asked, so it is repeated until the
                        // buffer is full or the stream ends.
                        while (pos < bytes.Length)
                        {
                            int n = st.Read(bytes, pos, bytes.Length - pos);
                            if (n <= 0) break;
                            pos += n;
                        }
                        return loaded[name] = Assembly.Load(bytes);
                    }
                }
            };
        }
    }

    internal static class D2DTry
    {
        public static bool Available()
        {
            try { return Check(); }
            catch (Exception ex) { App.Log(ex); return false; }
        }

        /// <summary>
        /// Kept out of line so that D2DOverlay and its Direct2D types are resolved only when Check
        /// is compiled. That happens inside Available's try, where a load failure is caught and
        /// logged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Check() { return D2DOverlay.Available(); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static IOverlay Make(MonitorInfo m, int i) { return new D2DOverlay(m, i); }
    }
}
