using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// Each handler kills the others at its start, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NativeSoftphoneHandler2.Tests
{
    /// <summary>
    /// A process started by a test, with its stdout lines collected.
    /// </summary>
    class Child : IDisposable
    {
        public readonly Process Process;
        private readonly List<string> lines = new List<string>();

        public Child(string fileName, string arguments, string workingDirectory, IDictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory
            };
            foreach (var entry in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[entry.Key] = entry.Value;
            }
            Process = new Process { StartInfo = info };
            Process.OutputDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
            Process.Start();
            Process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (lines) { return string.Join("\n", lines); } }
        }

        public void Send(string line)
        {
            Process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Waits for a stdout line that contains text, and returns it.
        /// </summary>
        public string WaitFor(string text, int seconds = 30)
        {
            for (var deadline = DateTime.Now.AddSeconds(seconds); DateTime.Now < deadline; Thread.Sleep(50))
            {
                lock (lines)
                {
                    string line = lines.FirstOrDefault(l => l.Contains(text));
                    if (line != null) return line;
                }
            }
            throw new TimeoutException("no line with '" + text + "' in:\n" + Output);
        }

        public bool Exited(int seconds = 30)
        {
            return Process.WaitForExit(seconds * 1000);
        }

        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill();
            Process.WaitForExit();
        }
    }

    /// <summary>
    /// A fresh copy of the handler's output folder (the installed layout) in a fresh temporary
    /// folder, which also holds the handler's log: Updates writes ../Info.plist.
    /// </summary>
    class Installed : IDisposable
    {
        private static string Metadata(string key)
        {
            return typeof(Installed).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        public readonly string Root = Path.Combine(Path.GetTempPath(), "ns2test-" + Guid.NewGuid().ToString("N"));
        public readonly string Folder;
        public string Log { get { return Path.Combine(Root, "config", "NativeSoftphone2", "ns2Handler.log"); } }

        /// <summary>
        /// With updated, version.txt holds this version, so the update check downloads nothing.
        /// </summary>
        public Installed(bool updated = true)
        {
            Folder = Path.Combine(Root, "app");
            Directory.CreateDirectory(Root);
            Process.Start("cp", "-a " + Metadata("HandlerDir") + " " + Folder).WaitForExit();
            if (updated) File.WriteAllText(Path.Combine(Folder, "version.txt"), "2.3.0");
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        public Child StartHandler(string argument = "--pipe", params string[] environment)
        {
            var variables = environment.ToDictionary(e => e.Split('=')[0], e => e.Substring(e.IndexOf('=') + 1));
            variables["XDG_CONFIG_HOME"] = Path.Combine(Root, "config");
            return new Child(PathOf("NativeSoftphoneHandler2"), argument, Folder, variables);
        }

        /// <summary>
        /// The softphone host: Debian's baresip copied as NativeSoftphone, started with -f . here.
        /// Returned once it is ready, so that the handler finds it by name.
        /// </summary>
        public Child StartSoftphone()
        {
            if (!File.Exists(PathOf("NativeSoftphone"))) File.Copy("/usr/bin/baresip", PathOf("NativeSoftphone"));
            var softphone = new Child(PathOf("NativeSoftphone"), "-f .", Folder);
            softphone.WaitFor("baresip is ready");
            return softphone;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The Sentry stand-in of stubs/sentry-server; dsn points the handler at it.
        /// </summary>
        public static Child StartSentryServer(out string dsn)
        {
            int port = FreePort();
            var server = new Child("python3", Metadata("SentryServer") + " " + port, Path.GetTempPath());
            server.WaitFor("listening");
            dsn = "http://key@127.0.0.1:" + port + "/1";
            return server;
        }

        /// <summary>
        /// A local file server for the update jobs, serving folder at the returned base URL.
        /// </summary>
        public static Child StartFileServer(string folder, out string url)
        {
            int port = FreePort();
            var server = new Child("python3", "-u -m http.server " + port + " --bind 127.0.0.1 --directory " + folder, folder);
            server.WaitFor("Serving HTTP");
            url = "http://127.0.0.1:" + port + "/";
            return server;
        }

        public void Dispose()
        {
            Process.Start("pkill", "-x NativeSoftphone").WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
