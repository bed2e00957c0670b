using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodexMeter.Tests
{
    // Each test gets fresh HOME, XDG_DATA_HOME (Mono's LocalApplicationData), CODEX_HOME and CLAUDE_CONFIG_DIR.
    internal sealed class TestEnvironment : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps roots apart even when an earlier Dispose could not
        /// delete its folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "codexmeter-test-" + Guid.NewGuid().ToString("N"));

        public TestEnvironment()
        {
            // Under Mono, pipe and socket reads wait for pool threads; keep enough of them so none is starved.
            ThreadPool.SetMinThreads(64, 64);
            Directory.CreateDirectory(Root);
            // These variables are process-wide, which is why the assembly-level setting above runs
            // tests one at a time.
            foreach (string name in new[] { "HOME", "XDG_DATA_HOME", "CODEX_HOME", "CLAUDE_CONFIG_DIR" })
            {
                string folder = Path.Combine(Root, name.ToLowerInvariant());
                Directory.CreateDirectory(folder);
                Environment.SetEnvironmentVariable(name, folder);
            }
        }

        /// <summary>
        /// Read back from the environment each time, so they reflect what the latest instance set.
        /// </summary>
        public string Home { get { return Environment.GetEnvironmentVariable("HOME"); } }
        public string CodexHome { get { return Environment.GetEnvironmentVariable("CODEX_HOME"); } }
        public string ClaudeHome { get { return Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR"); } }
        public string DataFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexMeter"); } }

        // The repo's stubs/ folder (stand-ins for Windows and Codex CLI commands), found above the test's output folder.
        public static string StubsFolder
        {
            get
            {
                // Walks up from the output folder; reaching the filesystem root without finding
                // stubs/cmd.exe throws.
                for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "stubs", "cmd.exe"))) return Path.Combine(dir.FullName, "stubs");
                throw new DirectoryNotFoundException("stubs/");
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port; it is released at once so the caller can bind
            // it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Cleanup errors are ignored so a file still held open does not fail a test that
            // passed.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
