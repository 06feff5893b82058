using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Syrivan.Smart.Services;

namespace Syrivan.Tests
{
    /// <summary>
    /// The cloud stand-in in its own process on a free 127.0.0.1 port, serving a temporary copy of its data folder;
    /// the app's cloud services point at it until it is disposed.
    /// </summary>
    public sealed class CloudServerProcess : IDisposable
    {
        private Process process;

        public string DataPath { get; private set; }

        public static async Task<CloudServerProcess> StartAsync()
        {
            var tests = Path.Combine("tests", "Syrivan.Tests");
            var project = Path.Combine("stubs", "Syrivan.Cloud.Server");
            var output = AppContext.BaseDirectory;
            // Each server gets its own fresh temporary copy of the data, so writes from one test
            // never reach the checked-in folder or another run.
            var server = new CloudServerProcess { DataPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) };
            // The repository root is the output path cut at the last "tests/Syrivan.Tests". If the
            // output path lacks that segment, LastIndexOf gives -1 and Substring throws.
            var data = Path.Combine(output.Substring(0, output.LastIndexOf(tests)), project, "data");
            foreach (var file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(server.DataPath, Path.GetRelativePath(data, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Port 0 makes the OS pick a free loopback port. The listener is stopped at once so
            // the server process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // This assumes the server's build output mirrors the test output path, with the
            // project folder swapped.
            var dll = Path.Combine(output.Replace(tests, project), "Syrivan.Cloud.Server.dll");
            server.process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--port", port.ToString(), "--data", server.DataPath }, RedirectStandardOutput = true });
            // Reading the redirected output keeps the child process from stalling on a full pipe.
            server.process.BeginOutputReadLine();
            CloudServer.BaseAddress = "http://127.0.0.1:" + port;
            using (var client = new HttpClient())
            {
                // Polls every 100 ms. Any HTTP response, even a 404, counts as ready. The 201st
                // connection failure (after about 20 s) is not caught and propagates.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        await client.GetAsync(CloudServer.BaseAddress + "/v1/exports/none");
                        return server;
                    }
                    catch (HttpRequestException) when (attempt < 200)
                    {
                        await Task.Delay(100);
                    }
                }
            }
        }

        public void Dispose()
        {
            // The process is killed and waited for before its data folder is deleted, so no file
            // is still held open.
            CloudServer.BaseAddress = null;
            process.Kill();
            process.WaitForExit();
            Directory.Delete(DataPath, true);
        }
    }
}
