using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace melmevan.Tests
{
    /// <summary>The backend stand-in (stubs/backend) on a free loopback port, with the plug-in's settings pointed at it.</summary>
    public sealed class Backend : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly Process _process;

        public Backend()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so
            // that the Python process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            // The script path is quoted so that a folder name with spaces stays one argument;
            // UseShellExecute must be false for the EnvironmentVariables set below to apply.
            var start = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "backend", "backend.py") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["LASERFISH_BACKEND_PORT"] = port.ToString();
            start.EnvironmentVariables["LASERFISH_SUPABASE_KEY"] = "test-key";
            _process = Process.Start(start);
            // Polls up to 100 times, 100 ms apart, about 10 seconds in all; GetStringAsync also
            // fails on a non-success status, so only a success answer ends the wait early, and the
            // constructor carries on even if none ever came.
            for (int i = 0; i < 100; i++)
            {
                try { Client.GetStringAsync(Url + "/payment/jobs").Wait(); break; }
                catch (AggregateException) { Thread.Sleep(100); }
            }
            // PaymentHandler appends "/jobs" to this setting, so the jobs it opens land under
            // Url/payment/jobs, the same list that Jobs reads.
            Environment.SetEnvironmentVariable("LASERFISH_PAYMENT_URL", Url + "/payment");
            Environment.SetEnvironmentVariable("LASERFISH_SUPABASE_URL", Url);
            Environment.SetEnvironmentVariable("LASERFISH_SUPABASE_KEY", "test-key");
        }

        public string Url { get; }

        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "backend", "backend.py"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public JArray Jobs() => JArray.Parse(Client.GetStringAsync(Url + "/payment/jobs").Result);

        public JArray Rows() => JArray.Parse(Client.GetStringAsync(Url + "/rest/v1/drawings").Result);

        /// <summary>The test's own call: marks a job paid.</summary>
        public void MarkPaid(string jobId) => Client.PostAsync(Url + "/payment/jobs/" + jobId + "/paid", new StringContent("")).Result.EnsureSuccessStatusCode();

        public void Dispose()
        {
            // Clearing the settings means code running after this sees them missing;
            // PaymentHandler, for example, then reports that the payment service is not set.
            foreach (var name in new[] { "LASERFISH_PAYMENT_URL", "LASERFISH_SUPABASE_URL", "LASERFISH_SUPABASE_KEY" })
                Environment.SetEnvironmentVariable(name, null);
            // The process is killed only if it is still running; Dispose then releases its handle.
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}
