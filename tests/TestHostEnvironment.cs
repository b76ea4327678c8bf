using System;
using System.Diagnostics;
using System.IO;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("Dyno.Tests.TestHostEnvironment", "Dyno.Tests")]

namespace Dyno.Tests
{
    /// <summary>
    /// Sets this process's environment once, before any test thread starts: setenv while another
    /// thread reads the environment (a process start, say) can crash the process. The registry
    /// (Mono keeps it under MONO_REGISTRY_PATH) and the "notepad" stand-in on PATH, whose editor
    /// is a script that adds a line, serve the programs run in this process.
    /// </summary>
    public class TestHostEnvironment : XunitTestFramework
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "dyno-tests-" + Process.GetCurrentProcess().Id);

        public TestHostEnvironment(IMessageSink sink) : base(sink)
        {
            string registry = Path.Combine(Root, "reg");
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == registry) return;
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "edit.sh"), "echo '* edited' >> \"$1\"\n");
            Environment.SetEnvironmentVariable("EDITOR", "sh " + Path.Combine(Root, "edit.sh"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        }
    }
}
