/*
 * Starts a single-instance Windows Forms app that hosts MainForm, and logs any unhandled exception
 * to a file under local application data. The COM-visible Bridge class gives callers access to
 * MainForm: each of its methods forwards to a MainForm method and returns that method's string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ElleNia
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Exceptions on non-UI threads are only logged. If ExceptionObject is not an
            // Exception, null is passed and "unknown" is written.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                LogCrash(e.ExceptionObject as Exception);
            };
            // CatchException sends UI-thread exceptions to the ThreadException handler below
            // instead of ending the process. It must be set before any form is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                LogCrash(e.Exception);
                MessageBox.Show("电脑端运行出错：\n" + (e.Exception == null ? "未知错误" : e.Exception.Message), "欧卡虚拟中控盒", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            try
            {
                // Forces TLS 1.2 for outgoing HTTPS. If setting it fails, the error is ignored and
                // startup continues.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
            catch { }

            bool createdNew;
            // The mutex name is in the Local namespace, so the single-instance check applies per
            // session. The using block keeps the mutex held until Application.Run returns.
            using (var mutex = new System.Threading.Mutex(true, @"Local\ETS2-Box-Desktop", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("欧卡虚拟中控盒已经在运行。", "欧卡虚拟中控盒", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }

        /// <summary>
        /// Appends one timestamped line per call. Any I/O failure is swallowed, so logging cannot
        /// throw from inside the exception handlers.
        /// </summary>
        private static void LogCrash(Exception ex)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ETS2-Box");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "desktop-error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (ex == null ? "unknown" : ex.ToString()) + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// <summary>
    /// ComVisible exposes these lower-case members to COM callers; each returns MainForm's string
    /// result unchanged.
    /// </summary>
    [ComVisible(true)]
    public class Bridge
    {
        private readonly MainForm _form;
        public Bridge(MainForm form) { _form = form; }
        public string getState() { return _form.GetStateJson(); }
        public string startAgent() { return _form.StartAgentJson(); }
        public string stopAgent() { return _form.StopAgentJson(); }
        public string login(string email, string password) { return _form.AccountLoginJson(email, password); }
        public string logout() { return _form.AccountLogoutJson(); }
        public string installPlugin() { return _form.InstallPluginJson(); }
        public string bindWindows() { return _form.BindWindowsJson(); }
        public string openFolder() { return _form.OpenFolderJson(); }
        public string openDownload() { return _form.OpenDownloadJson(); }
        public string openSite(string path) { return _form.OpenSiteJson(path); }
        public string restartAdmin() { return _form.RestartAdminJson(); }
        public string getLog() { return _form.GetLogText(); }
        public string saveToken(string token) { return _form.SaveTokenJson(token); }
        public string importConfig() { return _form.ImportConfigJson(); }
    }
}
