using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace Theatre.Tests
{
    /// <summary>
    /// The web service's replacement (stubs/ScriptService, built with the tests) run on a free
    /// loopback port with a fresh store folder, for one test. Started outside Fresh.Run; a body
    /// inside reads it back with Current (through the environment, as lambdas capture nothing).
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        const string Variable = "THEATRE_SERVICE";
        Process process;

        public int Port { get; private set; }
        public string Store { get; private set; }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port + "/ML_Service.svc/"; }
        }

        /// <summary>
        /// The AppSettings.txt line that points the app at this service, for AppRun.Start.
        /// </summary>
        public string Setting
        {
            get { return "LocalServiceUrl:" + BaseUrl; }
        }

        public static ServiceRun Start()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            ServiceRun run = new ServiceRun { Port = ((IPEndPoint)free.LocalEndpoint).Port };
            free.Stop();
            run.Store = Path.Combine(Path.GetTempPath(), "theatre-tests", "service-" + Guid.NewGuid().ToString("N"));
            string dll = typeof(ServiceRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ScriptService").Value;
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (string arg in new[] { Path.GetFullPath(dll), run.Store, "--urls", "http://127.0.0.1:" + run.Port })
                start.ArgumentList.Add(arg);
            ManualResetEventSlim listening = new ManualResetEventSlim();
            run.process = Process.Start(start);
            run.process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("ScriptService listening"))
                    listening.Set();
            };
            run.process.BeginOutputReadLine();
            if (!listening.Wait(TimeSpan.FromSeconds(30)))
            {
                run.Dispose();
                throw new TimeoutException("ScriptService did not start");
            }
            Environment.SetEnvironmentVariable(Variable, run.Port + "|" + run.Store);
            return run;
        }

        /// <summary>
        /// The service the test started (seen from inside a Fresh.Run body).
        /// </summary>
        public static ServiceRun Current
        {
            get
            {
                string[] parts = Environment.GetEnvironmentVariable(Variable).Split('|');
                return new ServiceRun { Port = int.Parse(parts[0]), Store = parts[1] };
            }
        }

        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
            Environment.SetEnvironmentVariable(Variable, null);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
