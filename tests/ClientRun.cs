using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using Xunit;

namespace prireLio.Tests
{
    // Runs a copy of the built program's folder as a user does: the portal stand-in on 127.0.0.1 serving PortalDir,
    // then mono prireLio.exe on the test's X display, ExternalInterface requests written to its standard input.
    public sealed class ClientRun : IDisposable
    {
        private static readonly string cstrBin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string cstrRoot = Path.Combine(Path.GetTempPath(), "prireLio-" + Guid.NewGuid().ToString("N"));
        public readonly string AppDir;
        public readonly string PortalDir;
        public readonly BlockingCollection<string> ClientLines = new BlockingCollection<string>();
        public readonly BlockingCollection<string> PortalLines = new BlockingCollection<string>();
        private Process cpPortal;
        private Process cpClient;

        public ClientRun()
        {
            AppDir = Path.Combine(cstrRoot, "app");
            PortalDir = Path.Combine(cstrRoot, "portal");
            Directory.CreateDirectory(PortalDir);
            // AppDir does not exist yet, so cp creates it as a copy of the build folder. Each run
            // gets its own database and launcher.
            Run("cp", "-a", cstrBin, AppDir);
        }

        public void Start(bool blPortalUp = true, Action afterPortal = null)
        {
            // Port 0 lets the system pick a free port. The listener is stopped so the portal can
            // bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int iPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            if (blPortalUp)
            {
                cpPortal = Launch("\"" + Path.Combine(cstrBin, "Portal.exe") + "\" " + iPort + " \"" + PortalDir + "\"", PortalLines, iPort);
                // This waits until the portal accepts connections before anything reaches it.
                WaitLine(PortalLines, "listening");
            }
            // This runs after the portal has read the update file's size and MD5, so a change made
            // here makes the served file differ from them.
            if (afterPortal != null)
            {
                afterPortal();
            }
            cpClient = Launch("prireLio.exe", ClientLines, iPort);
        }

        private Process Launch(string strArgs, BlockingCollection<string> lines, int iPort)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", strArgs);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = AppDir;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            // UTF-8 output keeps Chinese text intact, and MONO_IOMAP lets the client's backslash
            // and mixed-case paths resolve. http_proxy sends every HTTP request, whatever its
            // host, to the portal.
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + iPort;
            Process p = new Process { StartInfo = psi };
            p.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            return p;
        }

        public void Send(string strName, params string[] args)
        {
            // One request per line. Arguments are XML-escaped so markup passes as a string, and
            // getArgArray unescapes it.
            string strRequest = "<invoke name=\"" + strName + "\" returntype=\"xml\"><arguments>"
                + string.Concat(args.Select(a => "<string>" + SecurityElement.Escape(a) + "</string>")) + "</arguments></invoke>\n";
            byte[] bytes = Encoding.UTF8.GetBytes(strRequest);
            // Raw UTF-8 bytes are written so StandardInput's own encoding does not apply.
            cpClient.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            cpClient.StandardInput.BaseStream.Flush();
        }

        public static string Next(BlockingCollection<string> lines)
        {
            string strLine;
            // Each line is waited for at most 30 seconds.
            Assert.True(lines.TryTake(out strLine, 30000), "no line came");
            return strLine;
        }

        public static string WaitLine(BlockingCollection<string> lines, string strStart)
        {
            string strLine;
            // Lines that do not start with strStart are dropped. A wait of 30 seconds with no line
            // fails the test.
            while ((strLine = Next(lines)).StartsWith(strStart) == false)
            {
            }
            return strLine;
        }

        public static string Run(string strFile, params string[] args)
        {
            // Each argument is wrapped in double quotes, so spaces stay within one argument.
            ProcessStartInfo psi = new ProcessStartInfo(strFile, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string strOut = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return strOut;
            }
        }

        public static string Shell(string strCommand)
        {
            return Run("sh", "-c", strCommand);
        }

        // Answers the message box with this title by its default button (Return), once it shows.
        public void AnswerDialog(string strTitle)
        {
            // This matches on a substring of any visible window's title.
            Func<bool> shown = () => Shell("for w in $(xdotool search --onlyvisible --name .); do xdotool getwindowname $w; done").Contains(strTitle);
            Until(shown, "dialog shown");
            Run("xdotool", "key", "Return");
            Until(() => shown() == false, "dialog closed");
        }

        public static void Until(Func<bool> done, string strWhat)
        {
            // The condition is polled every 100 ms, 300 times, so the test fails after about 30
            // seconds.
            for (int i = 0; done() == false; i++)
            {
                Assert.True(i < 300, "never: " + strWhat);
                System.Threading.Thread.Sleep(100);
            }
        }

        public bool Exited()
        {
            return cpClient.WaitForExit(30000);
        }

        public void Dispose()
        {
            // Each process is killed and awaited so its files are released before the folder is
            // deleted.
            foreach (Process p in new[] { cpClient, cpPortal })
            {
                if (p != null && p.HasExited == false)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            Directory.Delete(cstrRoot, true);
        }
    }
}
