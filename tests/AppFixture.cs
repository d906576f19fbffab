/*
 * Sets up the shared environment for every test class in the "app" collection. It launches
 * stubs/server.py with python3 on a free loopback port, exports the server's address as
 * SYC_SERVER, and waits until the port accepts connections. The helpers work together: Reset wipes
 * the data folders, Parse and Config read JSON replies and config.json, Api and AccountToken call
 * the server directly, and WaitFor polls while pumping window messages. Dispose kills the server
 * process when the collection finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ElleNia.Tests
{
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// Starts the website stand-in (stubs/server.py) on a free port and points SYC_SERVER at it
    /// before MainForm is first touched. The tests run with HOME set to a temporary folder.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public readonly string Server;
        public readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public readonly string DataDir;
        private readonly Process _server;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public AppFixture()
        {
            // Reset deletes folders under LocalApplicationData recursively, so the fixture refuses
            // to run unless that folder lies under the temp path.
            if (!LocalAppData.StartsWith(Path.GetTempPath())) throw new InvalidOperationException("Run the tests with HOME set to a temporary folder, as README.md does.");
            DataDir = Path.Combine(LocalAppData, "ETS2-Box");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "server.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Binding to port 0 lets the OS pick a free port, and the listener is stopped at once
            // so the server can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "server.py") + "\" " + port);
            psi.UseShellExecute = false;
            // Both streams are redirected and read asynchronously so the server's output never
            // fills a pipe and blocks it.
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            _server = Process.Start(psi);
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            Server = "http://127.0.0.1:" + port;
            // StartTests later checks that a fresh config.json records this same address as its
            // server.
            Environment.SetEnvironmentVariable("SYC_SERVER", Server);
            // Each attempt opens and closes a TCP connection, and any exception counts as not
            // ready. After 10 seconds the fixture fails.
            Assert.True(WaitFor(delegate { try { using (new TcpClient("127.0.0.1", port)) return true; } catch { return false; } }, 10000), "website stand-in did not start");
        }

        public void Dispose()
        {
            // Errors from Kill, such as the server having already exited, are ignored.
            try { _server.Kill(); } catch { }
        }

        /// <summary>Removes the data folders, so each test starts as on a fresh machine.</summary>
        public void Reset()
        {
            // Both the current data folder and the older ElleNia folder are removed, so the
            // migration test decides whether old settings exist.
            foreach (string dir in new[] { DataDir, Path.Combine(LocalAppData, "ElleNia") })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        public Dictionary<string, object> Parse(string json)
        {
            return _json.Deserialize<Dictionary<string, object>>(json);
        }

        public Dictionary<string, object> Config()
        {
            return Parse(File.ReadAllText(Path.Combine(DataDir, "config.json"), Encoding.UTF8));
        }

        /// <summary>Calls the website stand-in directly, as the website's own pages would.</summary>
        public int Api(string method, string path, string body, string bearer, out Dictionary<string, object> reply)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + path);
            req.Method = method;
            // A null bearer sends no Authorization header, which is how AccountToken logs in.
            if (bearer != null) req.Headers["Authorization"] = "Bearer " + bearer;
            if (body != null)
                using (Stream s = req.GetRequestStream()) { byte[] b = Encoding.UTF8.GetBytes(body); s.Write(b, 0, b.Length); }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                reply = Parse(r.ReadToEnd());
                return (int)resp.StatusCode;
            }
        }

        public string AccountToken()
        {
            Dictionary<string, object> reply;
            Assert.Equal(200, Api("POST", "/api/account/login", "{\"email\":\"driver@example.com\",\"password\":\"truck123\"}", null, out reply));
            // Each call logs in again and returns the token field of the reply, so a test can hold
            // a token that it later logs out.
            return (string)reply["token"];
        }

        /// <summary>Pumps the window's messages until the condition holds or the time is up.</summary>
        public static bool WaitFor(Func<bool> condition, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The condition is tested before each pause, so an already true condition returns at
            // once. With ms at 10000, the loop gives up at the first check after 10 seconds.
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                // DoEvents runs queued window messages, so work posted back to the form's thread
                // can finish while the test thread waits.
                Application.DoEvents();
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
