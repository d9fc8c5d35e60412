using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace Zalbevel.Tests
{
    public class StartupTests
    {
        [Fact]
        public void AnEmbeddedLibraryIsLoadedOnceForEveryCaller()
        {
            EmbeddedLibs.Register();
            // The library's file sits beside the tests, so the runtime never asks; the handler
            // is called the way the runtime calls it, once for each referencing assembly.
            var field = typeof(AppDomain).GetField("AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Instance)
                     ?? typeof(AppDomain).GetField("_AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Instance);
            var resolve = ((ResolveEventHandler)field.GetValue(AppDomain.CurrentDomain)).GetInvocationList()
                .Cast<ResolveEventHandler>().Single(h => h.Method.DeclaringType.DeclaringType == typeof(EmbeddedLibs));
            const string name = "SharpDX.Mathematics, Version=4.0.1.0, Culture=neutral, PublicKeyToken=b4dcf0f35e5521f1";
            var first = resolve(null, new ResolveEventArgs(name, typeof(EmbeddedLibs).Assembly));
            Assert.Equal("SharpDX.Mathematics", first.GetName().Name);
            Assert.Same(first, resolve(null, new ResolveEventArgs(name, first)));
        }
    }
}
