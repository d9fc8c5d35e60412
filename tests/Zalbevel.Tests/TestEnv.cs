/*
 * Gives the tests their own settings folder: a new temporary one is created and set as
 * XDG_CONFIG_HOME when the test assembly loads, before any test runs.
 */
using System;
using System.IO;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here so the compiler accepts [ModuleInitializer] when the target framework does not
    /// define this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)] sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Zalbevel.Tests
{
    static class TestEnv
    {
        /// <summary>The settings folder for this run: a fresh temporary one, never the user's.</summary>
        public static readonly string Config = Path.Combine(Path.GetTempPath(), "zalbevel-tests-" + Guid.NewGuid().ToString("N"));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        }
    }
}
