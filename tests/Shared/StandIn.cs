// Starts the portal stand-in (stubs/PortalStandIn, built with the solution) on a free port of this
// machine, with the client and update folders that a test fixture made, and stops it on Dispose.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TestSupport
{
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Computed once, when the class is first used; the stub build and certificate paths are
        /// all built from it.
        /// </summary>
        public static readonly string Repo = FindRepo();
        private readonly Process _process;

        public StandIn(string clientDir = null, string updateDir = null, string updateVersion = null, int paceMs = 0)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string stubs = Path.Combine(Repo, "stubs");
            // Picks whichever of the Debug and Release builds was written most recently; First
            // throws if neither build exists.
            string dll = new[] { "Debug", "Release" }
                .Select(c => Path.Combine(stubs, "PortalStandIn", "bin", c, "net10.0", "PortalStandIn.dll"))
                .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();
            string args = "\"" + dll + "\" --port " + Port + " --pace-ms " + paceMs
                + " --cert \"" + Path.Combine(stubs, "cert", "localhost.pem") + "\" --key \"" + Path.Combine(stubs, "cert", "localhost.key") + "\"";
            if (clientDir != null) args += " --client \"" + clientDir + "\"";
            // updateVersion is passed only together with updateDir.
            if (updateDir != null) args += " --update \"" + updateDir + "\" --update-version " + updateVersion;
            _process = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false });
            // Probes the port every 100 ms. Attempts 0 to 299 swallow the refusal, so after about
            // 30 seconds the 301st failure escapes as a SocketException. The first successful
            // connect returns from the constructor.
            for (int attempt = 0; ; attempt++)
            {
                try { using (var client = new TcpClient("localhost", Port)) return; }
                catch (SocketException) when (attempt < 300) { Thread.Sleep(100); }
            }
        }

        public int Port { get; }
        public string Base => "https://localhost:" + Port;

        /// <summary>The folders this test run makes; Dispose removes them.</summary>
        private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "sybemex-tests", Guid.NewGuid().ToString("N"));

        /// <summary>A new empty folder under the system's temporary folder.</summary>
        public static string TempDir()
        {
            string path = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Walks up from the test binary's folder, one parent at a time, until it reaches a folder
        /// that holds SybeMex.sln.
        /// </summary>
        private static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SybeMex.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            // TempRoot is static, so disposing any instance deletes every folder TempDir made in
            // this process, including folders made for other fixtures.
            try { Directory.Delete(TempRoot, true); } catch (IOException) { }
        }
    }
}
