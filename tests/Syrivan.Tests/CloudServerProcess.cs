using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Syrivan.Tests
{
    /// <summary>
    /// The built cloud stand-in on a free 127.0.0.1 port, serving a temporary copy of its data folder; killed on dispose.
    /// </summary>
    public sealed class CloudServerProcess : IDisposable
    {
        private readonly Process process;
        private readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public string BaseAddress { get; }

        public CloudServerProcess()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Syrivan.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            var server = Path.Combine(root, "stubs", "Syrivan.Cloud.Server");
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            foreach (var file in Directory.GetFiles(Path.Combine(server, "data"), "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(data, Path.GetRelativePath(Path.Combine(server, "data"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var dll = Path.Combine(server, "bin", configuration, "net10.0", "Syrivan.Cloud.Server.dll");
            process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--port", port.ToString(), "--data", data }, UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            BaseAddress = "http://127.0.0.1:" + port;
            for (var deadline = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited)
                {
                }
            }
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
            Directory.Delete(data, true);
        }
    }
}
