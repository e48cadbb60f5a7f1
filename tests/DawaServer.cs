using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace AdrDawa.Tests
{
    /// <summary>
    /// Starts the stand-in server from stubs/dawa on a free port and points the library's
    /// requests at it through the default proxy; ends the server after the tests.
    /// </summary>
    public class DawaServer : IDisposable
    {
        private readonly Process server;
        public readonly IWebProxy Proxy;

        public DawaServer()
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dawa", "server.py");
            server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line = server.StandardOutput.ReadLine();
            Proxy = new WebProxy("http://127.0.0.1:" + line.Substring(line.LastIndexOf(' ') + 1));
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
        }
    }
}
