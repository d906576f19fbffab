/*
 * Hosts an embedded HTML page in a WinForms window and drives a companion agent for the truck game
 * from it. The page gets its picture of the app only through PushState, which passes the JSON from
 * GetStateJson to the page's updateState function. PushState runs every 500 ms, after each page
 * load and after account events. The public methods ending in Json are the page's actions; each
 * returns a small JSON result built by Ok or Err. They share a per-user runtime folder:
 * config.json is read and merged on every change, a PowerShell agent script is launched and
 * reports through status.json, and a stop flag file asks it to end. Account checks and agent
 * shutdown waits run on pool threads and reach the UI again through PushStateAsync.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElleNia
{
    /// <summary>
    /// The window is also the single owner of the agent process, the log buffer and the cached game
    /// paths used by every page action.
    /// </summary>
    public class MainForm : Form
    {
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Window attributes need a real window handle, so they are set here rather than in the
        /// constructor; the override runs after the base has created the handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The return codes are ignored and any exception, for example when the DLL or entry
            // point is unavailable, is swallowed so window creation never fails here.
            try
            {
                int on = 1;
                // Two window attributes are each set to 1, passing the 4-byte size of the int
                // value.
                DwmSetWindowAttribute(Handle, 20, ref on, 4);
                DwmSetWindowAttribute(Handle, 19, ref on, 4);
            }
            catch { }
        }

        private const string AppName = "欧卡虚拟中控盒";
        private const string AppVersion = "1.2.0";
        /// <summary>
        /// Read once when the type is initialised; an environment variable overrides the built-in
        /// address for every request, site link and config write.
        /// </summary>
        private static readonly string ServerUrl = Environment.GetEnvironmentVariable("SYC_SERVER") ?? "https://truckbox.example";

        private readonly string _baseDir;
        private readonly string _agentPath;
        private readonly string _configPath;
        private readonly string _statusPath;
        /// <summary>
        /// Written when a stop is requested and deleted before each start, so a leftover flag
        /// cannot end a freshly started agent.
        /// </summary>
        private readonly string _stopFlag;
        private readonly JavaScriptSerializer _json;
        private readonly StringBuilder _log;
        /// <summary>
        /// Guards only the in-memory log, which is appended from the UI thread, pool threads and
        /// the agent's output-reader threads.
        /// </summary>
        private readonly object _logLock;
        /// <summary>
        /// Guards reads and writes of the _agent reference only; process calls are made outside it.
        /// </summary>
        private readonly object _agentLock;
        private readonly object _startLock;

        private WebBrowser _browser;
        private Process _agent;
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// _stopping and _closing only decide whether the agent's exit message adds a hint to
        /// restart it.
        /// </summary>
        private bool _stopping;
        private bool _closing;
        /// <summary>
        /// Starts true so the page shows the login view until BeginAccountCheck confirms a saved
        /// account token.
        /// </summary>
        private bool _needLogin;
        /// <summary>
        /// Set while an account check is queued on the pool, so a second check is skipped until the
        /// first one's finally block clears it.
        /// </summary>
        private bool _accountChecking;
        private string _accountName;
        private string _accountEmail;
        private string _accountError;
        /// <summary>
        /// Cached game install folder; FindGameRoot re-validates it on each use before trusting it.
        /// </summary>
        private string _gameRoot;
        /// <summary>
        /// _gameCheckAt and _gameRunning cache the process-list result for 1.5 s; MinValue forces a
        /// real check the first time.
        /// </summary>
        private DateTime _gameCheckAt;
        private bool _gameRunning;

        /// <summary>
        /// The paths are computed before EnsureRuntime uses them. Any failure in emulation setup,
        /// runtime extraction, browser build or timer start is reported in a message box, and the
        /// form then closes itself as soon as it loads.
        /// </summary>
        public MainForm()
        {
            _json = new JavaScriptSerializer();
            _log = new StringBuilder();
            _logLock = new object();
            _agentLock = new object();
            _startLock = new object();
            _needLogin = true;
            _accountName = "";
            _accountEmail = "";
            _accountError = "";
            _gameCheckAt = DateTime.MinValue;

            Text = AppName;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Fits the window inside the primary working area with a 30-pixel margin; a 1366x728
            // working area gives 1180x698, and MinimumSize still keeps it at least 820x600.
            Width = Math.Min(1180, wa.Width - 30);
            Height = Math.Min(900, wa.Height - 30);
            MinimumSize = new Size(820, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(7, 17, 20);
            this.Font = new Font("Microsoft YaHei UI", 9f);

            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ETS2-Box");
            _agentPath = Path.Combine(_baseDir, "agent.ps1");
            _configPath = Path.Combine(_baseDir, "config.json");
            _statusPath = Path.Combine(_baseDir, "status.json");
            _stopFlag = Path.Combine(_baseDir, "stop.flag");

            try
            {
                SetBrowserEmulation();
                EnsureRuntime();
                BuildBrowser();
                StartTimer();
                // State is pushed and the saved login is checked only once the window is shown, so
                // the page exists to receive updates and the account request starts after the UI
                // is visible.
                Shown += (s, e) => { AppendLog("[桌面] 窗口信息 " + Width + "x" + Height + " client=" + ClientSize.Width + "x" + ClientSize.Height + " dpi=" + (int)CreateGraphics().DpiX + " bounds=" + Bounds + " screen=" + Screen.FromControl(this).Bounds + " browser=" + (_browser == null ? "null" : _browser.Bounds.ToString())); PushState(); BeginAccountCheck(); };
            }
            catch (Exception ex)
            {
                MessageBox.Show("电脑端初始化失败：\n" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Close is deferred to Load because the form cannot close itself while it is still
                // being constructed.
                Load += (s, e) => Close();
            }

            // Hooked outside the try, so closing stops a running agent even after a failed
            // start-up.
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so PushState may touch the browser
        /// directly. Each tick re-reads config.json and status.json and may query the process list.
        /// </summary>
        private void StartTimer()
        {
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 500;
            _timer.Tick += delegate { PushState(); };
            _timer.Start();
        }
        /// <summary>
        /// The page's DocumentCompleted handler pushes state at once so the first render does not
        /// wait for a timer tick. The HTML comes from an embedded resource, and a missing resource
        /// throws into the constructor's error handler.
        /// </summary>
        private void BuildBrowser()
        {
            _browser = new WebBrowser();
            _browser.Dock = DockStyle.Fill;
            _browser.ScriptErrorsSuppressed = true;
            _browser.IsWebBrowserContextMenuEnabled = false;
            _browser.AllowWebBrowserDrop = false;
            _browser.WebBrowserShortcutsEnabled = false;
            _browser.ObjectForScripting = new Bridge(this);
            _browser.DocumentCompleted += delegate
            {
                try { _browser.Document.Window.ScrollTo(0, 0); } catch { }
                PushState();
            };
            Controls.Add(_browser);

            string html;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SYC.ui.html"))
            {
                if (s == null) throw new Exception("缺少内置界面资源");
                using (StreamReader r = new StreamReader(s, Encoding.UTF8)) html = r.ReadToEnd();
            }
            _browser.DocumentText = html;
        }

        /// <summary>
        /// Writes a per-user DWORD under the browser emulation feature key, named after this
        /// executable's file name. It runs before BuildBrowser so the value is already in place
        /// when the control starts; failures are ignored and the control's default mode is used.
        /// </summary>
        private static void SetBrowserEmulation()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    if (key != null)
                        key.SetValue(Path.GetFileName(Application.ExecutablePath), 11001, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Called at start-up and again before every agent start. Each call rewrites the agent
        /// script, both plugin DLL copies and the readme from embedded resources, so the files on
        /// disk always match this build. config.json is only created when absent.
        /// </summary>
        private void EnsureRuntime()
        {
            Directory.CreateDirectory(_baseDir);
            ExtractResource("SYC.agent.ps1", _agentPath);
            ExtractResource("SYC.plugin64.dll", Path.Combine(_baseDir, "plugin", "win_x64", "plugins", "ets2-telemetry-server.dll"));
            ExtractResource("SYC.plugin32.dll", Path.Combine(_baseDir, "plugin", "win_x86", "plugins", "ets2-telemetry-server.dll"));
            ExtractResource("SYC.README.txt", Path.Combine(_baseDir, "README.txt"));

            // 从旧版数据目录迁移已绑定的 config.json
            if (!File.Exists(_configPath))
            {
                string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElleNia", "config.json");
                if (File.Exists(old))
                {
                    // Copy does not overwrite, and a failure is ignored so migration never blocks
                    // start-up.
                    try { File.Copy(old, _configPath, false); AppendLog("[桌面] 已从旧版目录迁移 config.json"); } catch { }
                }
            }
            // 从程序所在目录迁移 config.json
            if (!File.Exists(_configPath))
            {
                string portable = Path.Combine(Application.StartupPath, "config.json");
                if (File.Exists(portable))
                {
                    try { File.Copy(portable, _configPath, false); }
                    catch { }
                }
            }
            // 首次使用只写入服务器地址，令牌由账号登录后自动下发
            if (!File.Exists(_configPath))
            {
                Dictionary<string, object> cfg = new Dictionary<string, object>();
                cfg["server"] = ServerUrl;
                cfg["token"] = "";
                // Config files are always written as UTF-8 without a byte order mark.
                File.WriteAllText(_configPath, _json.Serialize(cfg), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing target. A missing resource, or a target held open
        /// by another process, throws to the caller.
        /// </summary>
        private static void ExtractResource(string name, string target)
        {
            string dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new Exception("缺少内置资源：" + name);
                using (FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    s.CopyTo(fs);
            }
        }

        /// <summary>
        /// Any read or parse failure gives an empty dictionary, so a corrupt config.json counts as
        /// empty, and the next SaveConfigValues call rewrites it with only the new keys plus
        /// server.
        /// </summary>
        private Dictionary<string, object> ReadConfig()
        {
            try
            {
                if (!File.Exists(_configPath)) return new Dictionary<string, object>();
                Dictionary<string, object> obj = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_configPath, Encoding.UTF8));
                return obj ?? new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Missing or null keys give "", and values are trimmed, so callers can test Length alone.
        /// </summary>
        private string GetConfigString(string key)
        {
            Dictionary<string, object> cfg = ReadConfig();
            return (cfg.ContainsKey(key) && cfg[key] != null) ? Convert.ToString(cfg[key]).Trim() : "";
        }

        /// <summary>
        /// Read-merge-write: keys not in values are kept, given keys are replaced, and server is
        /// forced back to ServerUrl on every save.
        /// </summary>
        private void SaveConfigValues(Dictionary<string, object> values)
        {
            Dictionary<string, object> cfg = ReadConfig();
            foreach (KeyValuePair<string, object> kv in values) cfg[kv.Key] = kv.Value;
            cfg["server"] = ServerUrl;
            File.WriteAllText(_configPath, _json.Serialize(cfg), new UTF8Encoding(false));
        }

        private string GetToken()
        {
            return GetConfigString("token");
        }

        private string GetAccountToken()
        {
            return GetConfigString("accountToken");
        }

        /// <summary>
        /// A device token is considered present when the trimmed config value is non-empty.
        /// </summary>
        private bool HasToken()
        {
            return GetToken().Length > 0;
        }

        /// <summary>
        /// HasExited can throw if the Process object has no running process behind it; that case
        /// counts as not running.
        /// </summary>
        private bool IsRunning()
        {
            lock (_agentLock)
            {
                try { return _agent != null && !_agent.HasExited; }
                catch { return false; }
            }
        }

        /// <summary>
        /// The in-memory log is capped: once it passes 90000 characters it is cut to its last
        /// 70000, so at 90050 the oldest 20050 are removed. Each line also goes to desktop.log with
        /// a timestamp, and file errors are ignored.
        /// </summary>
        private void AppendLog(string line)
        {
            if (line == null) return;
            lock (_logLock) { _log.AppendLine(line); if (_log.Length > 90000) _log.Remove(0, _log.Length - 70000); }
            try { File.AppendAllText(Path.Combine(_baseDir, "desktop.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine, new UTF8Encoding(false)); } catch { }
        }

        public string GetLogText()
        {
            lock (_logLock) { return _log.ToString(); }
        }

        /// <summary>
        /// Rebuilt from scratch on every call by reading config.json and the agent's status.json.
        /// Account name and email fall back to the saved config values while the in-memory fields
        /// are empty.
        /// </summary>
        public string GetStateJson()
        {
            Dictionary<string, object> status = ReadStatus();
            Dictionary<string, object> cfg = ReadConfig();
            string token = cfg.ContainsKey("token") ? Convert.ToString(cfg["token"]).Trim() : "";
            string accountToken = cfg.ContainsKey("accountToken") ? Convert.ToString(cfg["accountToken"]).Trim() : "";
            if (string.IsNullOrEmpty(_accountName) && cfg.ContainsKey("accountName")) _accountName = Convert.ToString(cfg["accountName"]);
            if (string.IsNullOrEmpty(_accountEmail) && cfg.ContainsKey("accountEmail")) _accountEmail = Convert.ToString(cfg["accountEmail"]);
            bool running = IsRunning();

            // With no status file, or an unreadable timestamp, age stays at 9999 seconds, which
            // keeps connected false.
            double age = 9999;
            bool connected = false;
            object telemetry = null;
            string foreground = "";
            string agentVersion = "";
            string error = "";

            if (status != null)
            {
                try
                {
                    string at = status.ContainsKey("at") ? Convert.ToString(status["at"]) : "";
                    DateTimeOffset t;
                    if (DateTimeOffset.TryParse(at, out t)) age = (DateTimeOffset.UtcNow - t).TotalSeconds;
                    // Connected needs the agent's own flag and a status written under 5 s ago; a
                    // status written 3.2 s ago counts, one written 6 s ago does not.
                    connected = status.ContainsKey("connected") && Convert.ToBoolean(status["connected"]) && age < 5;
                    if (status.ContainsKey("telemetry")) telemetry = status["telemetry"];
                    if (status.ContainsKey("foreground")) foreground = Convert.ToString(status["foreground"]);
                    if (status.ContainsKey("version")) agentVersion = Convert.ToString(status["version"]);
                    if (status.ContainsKey("telemetryError")) error = Convert.ToString(status["telemetryError"]);
                }
                catch { }
            }
            // A status file left by a dead agent can still look fresh, so a stopped process always
            // overrides it.
            if (!running) connected = false;

            Dictionary<string, object> state = new Dictionary<string, object>();
            state["appName"] = AppName;
            state["version"] = AppVersion;
            state["running"] = running;
            state["connected"] = connected;
            state["hasToken"] = token.Length > 0;
            state["tokenMasked"] = MaskToken(token);
            state["needLogin"] = _needLogin;
            // loggedIn needs both a saved account token and a check that has not flagged a login
            // as required.
            state["loggedIn"] = accountToken.Length > 0 && !_needLogin;
            state["accountName"] = _accountName;
            state["accountEmail"] = _accountEmail;
            state["accountError"] = _accountError;
            state["accountChecking"] = _accountChecking;
            state["foreground"] = foreground;
            state["telemetry"] = telemetry;
            state["telemetryError"] = error;
            state["agentVersion"] = agentVersion;
            state["gameRunning"] = GameRunning();
            state["pluginInstalled"] = PluginInstalled();
            state["admin"] = IsAdministrator();
            state["runtime"] = _baseDir;
            state["statusAge"] = Math.Round(age, 1);
            return _json.Serialize(state);
        }

        /// <summary>
        /// Null means no status yet or an unreadable file, for example one read while the agent is
        /// rewriting it.
        /// </summary>
        private Dictionary<string, object> ReadStatus()
        {
            try
            {
                if (!File.Exists(_statusPath)) return null;
                return _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_statusPath, Encoding.UTF8));
            }
            catch { return null; }
        }

        /// <summary>
        /// Tokens up to 12 characters show at most their first 4 characters plus four dots, so an
        /// 8-character token shows its first 4; a 3-character token is shown whole before the dots.
        /// Longer tokens keep their first and last 4 characters around eight dots.
        /// </summary>
        private static string MaskToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            if (token.Length <= 12) return token.Substring(0, Math.Min(4, token.Length)) + "••••";
            return token.Substring(0, 4) + "••••••••" + token.Substring(token.Length - 4);
        }

        private bool GameRunning()
        {
            // With the 500 ms timer, the process list is queried on at most about every third
            // tick.
            if ((DateTime.UtcNow - _gameCheckAt).TotalMilliseconds < 1500) return _gameRunning;
            _gameCheckAt = DateTime.UtcNow;
            // Either of the two game process names counts; a failed query counts as not running.
            try { _gameRunning = Process.GetProcessesByName("eurotrucks2").Length > 0 || Process.GetProcessesByName("amtrucks").Length > 0; }
            catch { _gameRunning = false; }
            return _gameRunning;
        }

        /// <summary>
        /// Never prompts, and looks only for the 64-bit plugin copy.
        /// </summary>
        private bool PluginInstalled()
        {
            string root = FindGameRoot(false);
            return root != null && File.Exists(Path.Combine(root, "bin", "win_x64", "plugins", "ets2-telemetry-server.dll"));
        }

        /// <summary>
        /// Uses WMI to find every powershell.exe whose command line mentions this agent script
        /// path, and kills each one. This clears leftovers from earlier runs before a new agent
        /// starts against the same runtime folder. Errors on one process do not stop the loop.
        /// </summary>
        private void KillStaleAgents()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='powershell.exe'"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        try
                        {
                            string cmd = Convert.ToString(mo["CommandLine"]);
                            if (cmd.IndexOf(_agentPath, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            int pid = Convert.ToInt32(mo["ProcessId"]);
                            if (pid == Process.GetCurrentProcess().Id) continue;
                            AppendLog("[桌面] 清理旧代理进程 " + pid);
                            try { Process.GetProcessById(pid).Kill(); } catch { }
                        }
                        catch { }
                        finally { try { mo.Dispose(); } catch { } }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Safe to call from pool threads: it queues PushState onto the UI thread, and does nothing
        /// before the window handle exists.
        /// </summary>
        private void PushStateAsync()
        {
            try
            {
                if (this.IsHandleCreated) this.BeginInvoke((Action)PushState);
            }
            catch { }
        }

        /// <summary>
        /// Returns the response body and sets status to the HTTP code. Error codes such as 401
        /// arrive as a WebException that still carries the response, so their body and code are
        /// returned too. A failure with no response gives "" and status 0; any other exception
        /// gives a small JSON error object and status 0. Requests time out after 12 s.
        /// </summary>
        private string HttpJson(string method, string path, string body, string bearer, out int status)
        {
            status = 0;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServerUrl + path);
                req.Method = method;
                req.Timeout = 12000;
                req.ReadWriteTimeout = 12000;
                req.UserAgent = "ETS2-Box/" + AppVersion;
                req.Accept = "application/json";
                if (!string.IsNullOrEmpty(bearer)) req.Headers["Authorization"] = "Bearer " + bearer;
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = bytes.Length;
                    using (Stream st = req.GetRequestStream()) st.Write(bytes, 0, bytes.Length);
                }
                HttpWebResponse resp;
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException ex)
                {
                    resp = ex.Response as HttpWebResponse;
                    if (resp == null) return "";
                }
                using (resp)
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    status = (int)resp.StatusCode;
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                status = 0;
                // Backslashes are escaped before quotes so the quote escapes are not doubled;
                // ParseObject and JsonError can then read the message back.
                return "{\"error\":\"" + ex.Message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
            }
        }

        /// <summary>
        /// Null on any parse failure, so callers test the result for null instead of catching
        /// exceptions.
        /// </summary>
        private Dictionary<string, object> ParseObject(string raw)
        {
            try { return _json.Deserialize<Dictionary<string, object>>(raw); }
            catch { return null; }
        }

        /// <summary>
        /// Prefers the server's non-empty "error" text, otherwise the caller's fallback message.
        /// </summary>
        private static string JsonError(Dictionary<string, object> obj, string fallback)
        {
            if (obj != null && obj.ContainsKey("error") && obj["error"] != null)
            {
                string msg = Convert.ToString(obj["error"]);
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
            return fallback;
        }

        /// <summary>
        /// Asks the server for this device's token using the account token. It returns "" on
        /// success and an error message otherwise, and callers treat the empty string as success.
        /// The reply must be HTTP 200 with a "token" field; a trimmed token shorter than 8
        /// characters is rejected before it is saved.
        /// </summary>
        private string FetchAndSaveDeviceToken(string accountToken)
        {
            int status;
            string raw = HttpJson("GET", "/api/cab/device/token", null, accountToken, out status);
            Dictionary<string, object> obj = ParseObject(raw);
            if (status != 200 || obj == null || !obj.ContainsKey("token"))
                return JsonError(obj, "获取设备令牌失败（HTTP " + status + "）");
            string token = Convert.ToString(obj["token"]).Trim();
            if (token.Length < 8) return "设备令牌格式不正确";
            Dictionary<string, object> cfg = new Dictionary<string, object>();
            cfg["token"] = token;
            cfg["server"] = ServerUrl;
            SaveConfigValues(cfg);
            return "";
        }

        /// <summary>
        /// Runs on the UI thread. With no saved account token it marks login as needed at once.
        /// Otherwise it marks login as not needed while the check runs, then on a pool thread
        /// checks the account with the server, refreshes the device token, and on success saves the
        /// account details, starts the agent and adds the window key bindings.
        /// </summary>
        private void BeginAccountCheck()
        {
            string accountToken = GetAccountToken();
            _accountName = GetConfigString("accountName");
            _accountEmail = GetConfigString("accountEmail");
            if (accountToken.Length == 0)
            {
                _needLogin = true;
                PushState();
                return;
            }
            // A check already in flight wins, so repeated calls do not send duplicate requests.
            if (_accountChecking) return;
            _accountChecking = true;
            _needLogin = false;
            PushStateAsync();
            ThreadPool.QueueUserWorkItem(delegate
            {
                int st = 0;
                string raw = "";
                try
                {
                    raw = HttpJson("GET", "/api/account/me", null, accountToken, out st);
                    Dictionary<string, object> obj = ParseObject(raw);
                    if (st == 200 && obj != null)
                    {
                        if (obj.ContainsKey("user") && obj["user"] is Dictionary<string, object>)
                        {
                            Dictionary<string, object> user = (Dictionary<string, object>)obj["user"];
                            _accountName = user.ContainsKey("name") ? Convert.ToString(user["name"]) : "";
                            _accountEmail = user.ContainsKey("email") ? Convert.ToString(user["email"]) : "";
                        }
                        string tokenErr = FetchAndSaveDeviceToken(accountToken);
                        if (tokenErr.Length == 0)
                        {
                            Dictionary<string, object> ok = new Dictionary<string, object>();
                            ok["accountToken"] = accountToken;
                            ok["accountName"] = _accountName;
                            ok["accountEmail"] = _accountEmail;
                            SaveConfigValues(ok);
                            _needLogin = false;
                            _accountError = "";
                            AppendLog("[账号] 已确认登录：" + _accountName);
                            // Called from a pool thread; StartAgentJson's own lock keeps this from
                            // racing a start clicked in the page.
                            StartAgentJson();
                            TryBindWindowsQuiet();
                        }
                        else
                        {
                            _needLogin = true;
                            _accountError = tokenErr;
                            AppendLog("[账号] " + tokenErr);
                        }
                    }
                    else
                    {
                        _needLogin = true;
                        // Only a 401 clears the saved account and device tokens; other failures,
                        // such as the server being unreachable, keep them so a later check can
                        // succeed.
                        _accountError = (st == 401) ? "登录已过期，请重新登录" : JsonError(obj, "无法连接网站（HTTP " + st + "）");
                        if (st == 401)
                        {
                            Dictionary<string, object> clr = new Dictionary<string, object>();
                            clr["accountToken"] = "";
                            clr["token"] = "";
                            SaveConfigValues(clr);
                        }
                        AppendLog("[账号] " + _accountError);
                    }
                }
                catch (Exception ex)
                {
                    _needLogin = true;
                    _accountError = "检查登录状态失败：" + ex.Message;
                    AppendLog("[账号] " + _accountError);
                }
                finally
                {
                    // Cleared in finally so one failed check never blocks later ones.
                    _accountChecking = false;
                    PushStateAsync();
                }
            });
        }

        public string AccountLoginJson(string email, string password)
        {
            email = (email ?? "").Trim();
            password = password ?? "";
            if (email.Length < 3 || email.IndexOf('@') < 1) return Err("请输入正确的邮箱");
            if (password.Length < 6) return Err("请输入密码");
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["email"] = email;
                body["password"] = password;
                int status;
                string raw = HttpJson("POST", "/api/account/login", _json.Serialize(body), null, out status);
                Dictionary<string, object> obj = ParseObject(raw);
                if (status != 200 || obj == null || !obj.ContainsKey("token"))
                    return Err(JsonError(obj, "登录失败（HTTP " + status + "）"));
                string accountToken = Convert.ToString(obj["token"]).Trim();
                if (obj.ContainsKey("user") && obj["user"] is Dictionary<string, object>)
                {
                    Dictionary<string, object> user = (Dictionary<string, object>)obj["user"];
                    _accountName = user.ContainsKey("name") ? Convert.ToString(user["name"]) : "";
                    // If the reply's user has no email, the typed address is kept; if there is no
                    // user object at all, the previous name and email stay.
                    _accountEmail = user.ContainsKey("email") ? Convert.ToString(user["email"]) : email;
                }
                string tokenErr = FetchAndSaveDeviceToken(accountToken);
                // A device-token failure returns before the account token is saved, so the login
                // does not persist.
                if (tokenErr.Length > 0) return Err(tokenErr);
                Dictionary<string, object> cfg = new Dictionary<string, object>();
                cfg["accountToken"] = accountToken;
                cfg["accountName"] = _accountName;
                cfg["accountEmail"] = _accountEmail;
                cfg["server"] = ServerUrl;
                SaveConfigValues(cfg);
                _needLogin = false;
                _accountError = "";
                AppendLog("[账号] 登录成功：" + _accountName);
                StartAgentJson();
                TryBindWindowsQuiet();
                PushStateAsync();
                return Ok("登录成功，电脑端已连接");
            }
            catch (Exception ex)
            {
                return Err("登录失败：" + ex.Message);
            }
        }

        /// <summary>
        /// The server logout result is ignored, so local sign-out always completes. The agent is
        /// stopped and the account token, account name, account email and device token are all
        /// blanked in config.
        /// </summary>
        public string AccountLogoutJson()
        {
            try
            {
                string accountToken = GetAccountToken();
                if (accountToken.Length > 0)
                {
                    int st;
                    HttpJson("POST", "/api/account/logout", "{}", accountToken, out st);
                }
                StopAgentJson();
                Dictionary<string, object> cfg = new Dictionary<string, object>();
                cfg["accountToken"] = "";
                cfg["accountName"] = "";
                cfg["accountEmail"] = "";
                cfg["token"] = "";
                SaveConfigValues(cfg);
                _accountName = "";
                _accountEmail = "";
                _needLogin = true;
                _accountError = "";
                AppendLog("[账号] 已退出登录");
                PushStateAsync();
                return Ok("已退出登录");
            }
            catch (Exception ex)
            {
                return Err("退出失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Normalises the path to start with "/", so "download" opens ServerUrl + "/download"; an
        /// empty path opens the site root. The URL is quoted and passed to explorer.exe.
        /// </summary>
        public string OpenSiteJson(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) path = "/";
                if (!path.StartsWith("/")) path = "/" + path;
                Process.Start("explorer.exe", "\"" + ServerUrl + path + "\"");
                return Ok("");
            }
            catch (Exception e) { return Err(e.Message); }
        }

        /// <summary>
        /// Starts the agent only when none is running and both the account token and the device
        /// token exist. The order matters: files are refreshed, stale agents are killed, and the
        /// stop flag and old status are removed before launch. The process is published to _agent
        /// only after Start succeeds.
        /// </summary>
        public string StartAgentJson()
        {
            // Starts are serialized from the running check to publishing _agent, so that the
            // start-up check on a pool thread and a click in the page never launch two agents.
            // A lock of its own keeps the timer's IsRunning from waiting on a start in progress.
            lock (_startLock)
            try
            {
                if (IsRunning()) return Ok("代理已经在运行");
                if (GetAccountToken().Length == 0) return Err("请先登录网站账号");
                if (!HasToken()) return Err("正在获取本机设备令牌，请稍后重试或重新登录");
                EnsureRuntime();
                KillStaleAgents();
                // A leftover stop flag would end the new agent, so it is removed first.
                try { if (File.Exists(_stopFlag)) File.Delete(_stopFlag); } catch { }
                // Deleting the old status keeps GetStateJson from reporting the new agent as
                // connected before it writes a status of its own.
                try { if (File.Exists(_statusPath)) File.Delete(_statusPath); } catch { }
                _stopping = false;

                string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                // Falls back to resolving powershell.exe on the search path when the system copy
                // is missing.
                if (!File.Exists(exe)) exe = "powershell.exe";
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + _agentPath + "\"";
                psi.WorkingDirectory = _baseDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                // The environment variables carry a GUI marker and this process's id into the
                // agent; setting either one may fail without stopping the launch.
                try { psi.EnvironmentVariables["SYC_GUI"] = "1"; } catch { }
                try { psi.EnvironmentVariables["SYC_GUI_PID"] = Process.GetCurrentProcess().Id.ToString(); } catch { }

                Process proc = new Process();
                proc.StartInfo = psi;
                proc.EnableRaisingEvents = true;
                // Output lines arrive on background threads and go straight into the log, and
                // stderr lines get an error prefix.
                proc.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) AppendLog(e.Data); };
                proc.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) AppendLog("[错误] " + e.Data); };
                proc.Exited += delegate (object s, EventArgs e)
                {
                    int code = -1; try { code = ((Process)s).ExitCode; } catch { }
                    AppendLog("[桌面] 代理进程已退出（" + code + "）");
                    // The restart hint is shown only for exits that neither closing nor a stop
                    // request caused.
                    if (!_closing && !_stopping) AppendLog("[桌面] 可点击「启动代理」重新连接");
                };
                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                lock (_agentLock) { _agent = proc; }
                AppendLog("[桌面] 已启动代理 v" + AppVersion);
                return Ok("代理已启动");
            }
            catch (Exception ex)
            {
                AppendLog("[桌面] 启动失败：" + ex.Message);
                return Err("启动失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns at once. A pool thread gives the agent 4.5 s to exit after the stop flag is
        /// written, kills it if it is still running, and then waits up to 2 s more. _agent is not
        /// cleared; IsRunning relies on HasExited instead.
        /// </summary>
        public string StopAgentJson()
        {
            Process proc;
            lock (_agentLock) { proc = _agent; }
            if (proc == null || SafeHasExited(proc)) return Ok("代理未在运行");
            try
            {
                _stopping = true;
                File.WriteAllText(_stopFlag, "stop", new UTF8Encoding(false));
                AppendLog("[桌面] 正在停止代理…");
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        if (!proc.WaitForExit(4500)) proc.Kill();
                        proc.WaitForExit(2000);
                    }
                    catch { }
                });
                return Ok("正在停止代理");
            }
            catch (Exception ex) { return Err("停止失败：" + ex.Message); }
        }

        /// <summary>
        /// Any failure to read HasExited counts as exited, so StopAgentJson reports nothing to
        /// stop.
        /// </summary>
        private static bool SafeHasExited(Process p)
        {
            try { return p.HasExited; }
            catch { return true; }
        }

        /// <summary>
        /// Saves a manually entered device token (trimmed, at least 8 characters), keeping the
        /// other config keys. A running agent keeps its old token until it is restarted.
        /// </summary>
        public string SaveTokenJson(string token)
        {
            token = (token ?? "").Trim();
            if (token.Length < 8) return Err("令牌格式不正确，请从网站「驾驶舱 → 设置」重新复制");
            try
            {
                Dictionary<string, object> cfg = ReadConfig();
                cfg["server"] = ServerUrl;
                cfg["token"] = token;
                File.WriteAllText(_configPath, _json.Serialize(cfg), new UTF8Encoding(false));
                AppendLog("[桌面] 设备令牌已保存");
                return Ok("令牌已保存" + (IsRunning() ? "，重启代理后生效" : "，现在可以启动代理"));
            }
            catch (Exception ex) { return Err("保存失败：" + ex.Message); }
        }

        /// <summary>
        /// Refuses while the game runs. It adds the window key bindings to every controls file
        /// found and reports how many files changed; 0 means every file already had the binding or
        /// had no matching lines.
        /// </summary>
        public string BindWindowsJson()
        {
            if (GameRunning()) return Err("请先完全退出欧卡 2，再安装车窗快捷键");
            try
            {
                List<string> files = FindControlsFiles();
                if (files.Count == 0) return Err("没有找到欧卡 2 的 controls.sii，请先启动一次游戏并进入存档");
                int modified = 0;
                foreach (string file in files) modified += PatchControlsFile(file);
                if (modified == 0) return Ok("车窗快捷键已经安装过了，不需要重复写入");
                AppendLog("[车窗] 已为 " + modified + " 个存档写入 F8/Ctrl+F8/F10/Ctrl+F10");
                return Ok("车窗快捷键已安装（" + modified + " 个存档），重启游戏后生效");
            }
            catch (Exception ex)
            {
                AppendLog("[车窗] 安装失败：" + ex.Message);
                return Err("安装失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Silent variant used after login: it skips while the game runs and only logs when a file
        /// changed.
        /// </summary>
        private void TryBindWindowsQuiet()
        {
            try
            {
                if (GameRunning()) return;
                List<string> files = FindControlsFiles();
                int modified = 0;
                foreach (string file in files) modified += PatchControlsFile(file);
                if (modified > 0) AppendLog("[车窗] 已自动写入车窗快捷键，重启游戏后生效");
            }
            catch { }
        }

        /// <summary>
        /// Searches the Personal folder, a synced Documents folder under the user profile and a
        /// fixed C:\Users path, skipping exact duplicate roots, for controls.sii under the game's
        /// documents folder in any subfolder. Paths containing ".bak", "profiles(1." or "backup",
        /// compared in lower case, are skipped.
        /// </summary>
        private List<string> FindControlsFiles()
        {
            List<string> results = new List<string>();
            List<string> docs = new List<string>();
            try { docs.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal)); } catch { }
            try { docs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "Documents")); } catch { }
            docs.Add(@"C:\Users\" + Environment.UserName + @"\Documents");
            foreach (string doc in docs.Distinct())
            {
                if (string.IsNullOrEmpty(doc) || !Directory.Exists(doc)) continue;
                string ets = Path.Combine(doc, "Euro Truck Simulator 2");
                if (!Directory.Exists(ets)) continue;
                try
                {
                    foreach (string file in Directory.GetFiles(ets, "controls.sii", SearchOption.AllDirectories))
                    {
                        string lower = file.ToLowerInvariant();
                        if (lower.Contains(".bak") || lower.Contains("profiles(1.") || lower.Contains("backup")) continue;
                        if (!results.Contains(file)) results.Add(file);
                    }
                }
                catch { }
            }
            return results;
        }

        /// <summary>
        /// Returns 1 when the file was rewritten and 0 when it was left alone. Any text containing
        /// the F8 binding counts as already patched. A one-time backup copy is made before the
        /// first rewrite, and the original byte order mark state is preserved.
        /// </summary>
        private int PatchControlsFile(string file)
        {
            byte[] raw = File.ReadAllBytes(file);
            bool hasBom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
            // ReadAllText drops any BOM, so the BOM check above is made on the raw bytes.
            string text = File.ReadAllText(file, Encoding.UTF8);
            if (text.IndexOf("keyboard.f8?0", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            string backup = file + ".syc-bak";
            if (!File.Exists(backup)) File.Copy(file, backup, false);

            // Each of the four replacements prepends a key to the backtick-quoted expression of
            // one mix line, so mix lwinopen `keyboard.x?0` becomes mix lwinopen `keyboard.f8?0 |
            // keyboard.x?0`. Ctrl variants are prepended to the matching close line, and F10 is
            // used for the r-prefixed pair.
            string t = Regex.Replace(text, @"(mix\s+lwinopen\s+`)([^`]*)`", delegate (Match m) { return m.Groups[1].Value + "keyboard.f8?0 | " + m.Groups[2].Value + "`"; });
            t = Regex.Replace(t, @"(mix\s+lwinclose\s+`)([^`]*)`", delegate (Match m) { return m.Groups[1].Value + "modifier(ctrl_only, keyboard.f8?0) | " + m.Groups[2].Value + "`"; });
            t = Regex.Replace(t, @"(mix\s+rwinopen\s+`)([^`]*)`", delegate (Match m) { return m.Groups[1].Value + "keyboard.f10?0 | " + m.Groups[2].Value + "`"; });
            t = Regex.Replace(t, @"(mix\s+rwinclose\s+`)([^`]*)`", delegate (Match m) { return m.Groups[1].Value + "modifier(ctrl_only, keyboard.f10?0) | " + m.Groups[2].Value + "`"; });
            // Unchanged text means no mix lines matched, so nothing is written, though the backup
            // may already exist.
            if (t == text) return 0;
            File.WriteAllText(file, t, new UTF8Encoding(hasBom));
            return 1;
        }

        /// <summary>
        /// The token (at least 8 characters) and server are read from a user-chosen JSON file; the
        /// server is taken from the file only when it is non-empty. The next SaveConfigValues call
        /// sets server back to ServerUrl.
        /// </summary>
        public string ImportConfigJson()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "选择旧版 config.json";
                ofd.Filter = "config.json|config.json|JSON 文件|*.json|所有文件|*.*";
                if (ofd.ShowDialog(this) != DialogResult.OK) return Err("已取消");
                try
                {
                    Dictionary<string, object> src = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ofd.FileName, Encoding.UTF8));
                    string token = (src != null && src.ContainsKey("token")) ? Convert.ToString(src["token"]).Trim() : "";
                    if (token.Length < 8) return Err("这个文件里没有有效令牌");
                    Dictionary<string, object> cfg = ReadConfig();
                    cfg["server"] = (src.ContainsKey("server") && !string.IsNullOrEmpty(Convert.ToString(src["server"]))) ? Convert.ToString(src["server"]) : ServerUrl;
                    cfg["token"] = token;
                    File.WriteAllText(_configPath, _json.Serialize(cfg), new UTF8Encoding(false));
                    AppendLog("[桌面] 已从旧版导入 config.json");
                    return Ok("已导入旧版配置" + (IsRunning() ? "，重启代理后生效" : ""));
                }
                catch (Exception ex) { return Err("导入失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// May prompt for the game folder. Each plugin DLL is written only when that architecture's
        /// bin folder exists. A DLL loaded by a running game usually cannot be overwritten, hence
        /// the hint in the error message.
        /// </summary>
        public string InstallPluginJson()
        {
            string root = FindGameRoot(true);
            if (root == null) return Err("没有找到欧卡 2 目录");
            try
            {
                byte[] dll64 = GetResourceBytes("SYC.plugin64.dll");
                byte[] dll32 = GetResourceBytes("SYC.plugin32.dll");
                string dir64 = Path.Combine(root, "bin", "win_x64", "plugins");
                string dir32 = Path.Combine(root, "bin", "win_x86", "plugins");
                if (Directory.Exists(Path.Combine(root, "bin", "win_x64")))
                {
                    Directory.CreateDirectory(dir64);
                    File.WriteAllBytes(Path.Combine(dir64, "ets2-telemetry-server.dll"), dll64);
                }
                if (Directory.Exists(Path.Combine(root, "bin", "win_x86")))
                {
                    Directory.CreateDirectory(dir32);
                    File.WriteAllBytes(Path.Combine(dir32, "ets2-telemetry-server.dll"), dll32);
                }
                AppendLog("[桌面] 遥测插件已安装到 " + root);
                return Ok("遥测插件已安装，重启游戏后生效");
            }
            catch (Exception ex) { return Err("安装失败（请先退出游戏再试）：" + ex.Message); }
        }

        private static byte[] GetResourceBytes(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new Exception("缺少内置资源：" + name);
                using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }

        public string OpenFolderJson()
        {
            try { Process.Start("explorer.exe", "\"" + _baseDir + "\""); return Ok(""); }
            catch (Exception e) { return Err(e.Message); }
        }

        public string OpenDownloadJson()
        {
            try { Process.Start("explorer.exe", "\"" + ServerUrl + "/download\""); return Ok(""); }
            catch (Exception e) { return Err(e.Message); }
        }

        /// <summary>
        /// The runas verb asks for elevation; if it is refused, Process.Start throws and this
        /// instance keeps running. On success, Application.Exit raises FormClosing, which stops the
        /// agent, and _closing keeps the restart hint out of the log.
        /// </summary>
        public string RestartAdminJson()
        {
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" });
                _closing = true;
                Application.Exit();
                return Ok("正在以管理员身份重启");
            }
            catch (Exception e) { return Err("未获得管理员权限：" + e.Message); }
        }

        private static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal pr = new WindowsPrincipal(id);
                return pr.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the cached folder while it stays valid. Otherwise it gathers install paths from the
        /// registry, library paths from each library folders file, and fixed guesses on drives C to
        /// F. Each candidate is tried as a game folder itself and then as a library holding the
        /// game under steamapps\common. Only with allowPrompt does it fall back to a folder dialog,
        /// and the chosen folder must pass IsGameRoot.
        /// </summary>
        private string FindGameRoot(bool allowPrompt)
        {
            if (!string.IsNullOrEmpty(_gameRoot) && IsGameRoot(_gameRoot)) return _gameRoot;
            List<string> candidates = new List<string>();
            AddRegistryPath(candidates, RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath");
            AddRegistryPath(candidates, RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
            AddRegistryPath(candidates, RegistryHive.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");
            // Iterates over a snapshot because library paths are appended to candidates inside the
            // loop.
            foreach (string steam in candidates.ToList())
            {
                string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                try
                {
                    if (!File.Exists(vdf)) continue;
                    string content = File.ReadAllText(vdf);
                    // The two patterns cover "path" entries and numeric-keyed entries; escaped
                    // double backslashes are turned back into single ones.
                    foreach (Match m in Regex.Matches(content, "\"path\"\\s+\"([^\"]+)\"")) candidates.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                    foreach (Match m in Regex.Matches(content, "\"\\d+\"\\s+\"([^\"]+)\"")) candidates.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                }
                catch { }
            }
            foreach (string drive in new[] { "C", "D", "E", "F" })
            {
                candidates.Add(drive + @":\Steam\steamapps\common\Euro Truck Simulator 2");
                candidates.Add(drive + @":\SteamLibrary\steamapps\common\Euro Truck Simulator 2");
                candidates.Add(drive + @":\Program Files (x86)\Steam\steamapps\common\Euro Truck Simulator 2");
            }
            foreach (string c in candidates.Distinct())
            {
                if (IsGameRoot(c)) { _gameRoot = c; return c; }
                string inLibrary = null;
                try { inLibrary = Path.Combine(c, "steamapps", "common", "Euro Truck Simulator 2"); } catch { }
                if (inLibrary != null && IsGameRoot(inLibrary)) { _gameRoot = inLibrary; return inLibrary; }
            }
            if (allowPrompt)
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "请选择 Euro Truck Simulator 2 游戏根目录（里面应有 bin 文件夹）";
                    if (dlg.ShowDialog(this) == DialogResult.OK && IsGameRoot(dlg.SelectedPath))
                    {
                        _gameRoot = dlg.SelectedPath;
                        return _gameRoot;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A folder counts as the game root when it contains bin\win_x64.
        /// </summary>
        private static bool IsGameRoot(string path)
        {
            try { return !string.IsNullOrEmpty(path) && Directory.Exists(Path.Combine(path, "bin", "win_x64")); }
            catch { return false; }
        }

        private static void AddRegistryPath(List<string> list, RegistryHive hive, string keyPath, string valueName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    if (key != null)
                    {
                        string v = Convert.ToString(key.GetValue(valueName));
                        // Trailing backslashes are trimmed so the joined paths and Distinct
                        // compare consistently.
                        if (!string.IsNullOrEmpty(v)) list.Add(v.TrimEnd('\\'));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Must run on the UI thread; off it, use PushStateAsync. It does nothing until the page
        /// document exists, and script errors are swallowed so a missing updateState cannot break
        /// the timer.
        /// </summary>
        private void PushState()
        {
            try
            {
                if (_browser == null || _browser.Document == null) return;
                _browser.Document.InvokeScript("updateState", new object[] { GetStateJson() });
            }
            catch { }
        }

        /// <summary>
        /// Blocks closing for up to 2.5 s while the agent sees the stop flag, then kills it.
        /// _closing is set first so the exit handler logs no restart hint.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            _closing = true;
            try
            {
                if (IsRunning())
                {
                    try { File.WriteAllText(_stopFlag, "stop", new UTF8Encoding(false)); } catch { }
                    Process proc;
                    lock (_agentLock) { proc = _agent; }
                    if (proc != null)
                    {
                        try { if (!proc.WaitForExit(2500)) proc.Kill(); }
                        catch { }
                    }
                }
            }
            catch { }
            if (_timer != null) _timer.Stop();
        }

        /// <summary>
        /// Ok and Err produce the result shapes the page receives: ok true with message, or ok
        /// false with error; a null error becomes a generic failure text.
        /// </summary>
        private static string Ok(string message)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            r["message"] = message ?? "";
            return new JavaScriptSerializer().Serialize(r);
        }

        private static string Err(string message)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = false;
            r["error"] = message ?? "操作失败";
            return new JavaScriptSerializer().Serialize(r);
        }
    }
}
