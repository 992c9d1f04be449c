using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace NorvaNex.Tests
{
    /// <summary>Runs the program and the cabinet-site stand-in as a user would, on this machine only.</summary>
    internal static class Stubs
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Exe = Path.Combine(Bin, "bg.alvario.ru.exe");
        public static readonly string Lib = Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs/lib"));

        static Stubs()
        {
            // the kernel32 stand-in for AttachConsole, inherited by every child process
            Environment.SetEnvironmentVariable("LD_PRELOAD", Path.Combine(Lib, "libkernel32.so"));
            Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", Lib);
        }

        /// <summary>Runs the exe in its own home, with settings pointing at this machine.</summary>
        public static int RunExe(string args, out string output)
        {
            string home = Path.Combine(Path.GetTempPath(), "norvanex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, ".config", "JalreLix"));
            File.WriteAllText(Path.Combine(home, ".config", "JalreLix", "settings.txt"),
                "site=http://127.0.0.1:" + FreePort() + "\r\nnodes=127.0.0.1,127.0.0.2,127.0.0.3\r\n");
            var psi = new ProcessStartInfo(Exe, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // its own home: settings, journal and Mono's registry (the Run key) stay out of the real one
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                try { Directory.Delete(home, true); } catch { }
                return p.ExitCode;
            }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>The cabinet-site stand-in on a free loopback port, serving updates from its own folder.</summary>
    public sealed class CabinetSiteFixture : IDisposable
    {
        public readonly string Site;
        public readonly string Updates = Path.Combine(Path.GetTempPath(), "cabinet-updates-" + Guid.NewGuid().ToString("N"));
        private readonly Process _proc;

        public CabinetSiteFixture()
        {
            Directory.CreateDirectory(Updates);
            int port = Stubs.FreePort();
            Site = "http://127.0.0.1:" + port;
            var psi = new ProcessStartInfo(Path.Combine(Stubs.Bin, "CabinetSite.exe"), port + " \"" + Updates + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = Stubs.Bin;
            _proc = Process.Start(psi);
            string line = _proc.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening")) throw new Exception("cabinet site did not start: " + line);
            // keeps reading so the stand-in never blocks on a full pipe
            new System.Threading.Thread(() => _proc.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { _proc.Kill(); } catch { }
            try { Directory.Delete(Updates, true); } catch { }
        }
    }
}
