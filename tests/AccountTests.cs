/*
 * Exercises sign-in, the start-up account check and sign-out through a Bridge wrapped around a
 * MainForm, against the local website that AppFixture launches. Results are read two ways: the
 * JSON strings that Bridge methods return, parsed with AppFixture.Parse, and config.json on disk,
 * read with AppFixture.Config. A successful sign-in leaves the agent running, so the tests that
 * sign in wait for the running flag to drop before the form is disposed.
 */
using System.Collections.Generic;
using Xunit;

namespace ElleNia.Tests
{
    /// <summary>
    /// Every test class in the "app" collection shares one AppFixture, and xUnit does not run them
    /// in parallel. This matters because they all use the same data folder and SYC_SERVER value.
    /// </summary>
    [Collection("app")]
    public class AccountTests
    {
        private readonly AppFixture _app;
        /// <summary>
        /// xUnit builds a new instance for each test, so Reset runs before every test and not once
        /// per class.
        /// </summary>
        public AccountTests(AppFixture app) { _app = app; _app.Reset(); }

        [Fact]
        public void LoginChecksEmailShowsServerErrorThenSavesAccountAndDeviceToken()
        {
            using (MainForm form = new MainForm())
            {
                Bridge bridge = new Bridge(form);
                // The first call has no @ in the address, and the second uses the right address
                // with a wrong password, so each returns a different error text. Only the third
                // call, with the password the local website accepts, returns ok.
                Assert.Equal("请输入正确的邮箱", _app.Parse(bridge.login("driver.example.com", "truck123"))["error"]);
                Assert.Equal("邮箱或密码错误", _app.Parse(bridge.login("driver@example.com", "wrong-password"))["error"]);
                Assert.True((bool)_app.Parse(bridge.login("driver@example.com", "truck123"))["ok"]);
                // The checks sit in try so that a failed assertion still stops the agent that the
                // successful login started.
                try
                {
                    Dictionary<string, object> cfg = _app.Config();
                    Assert.NotEqual("", cfg["accountToken"]);
                    Assert.Equal("测试司机", cfg["accountName"]);
                    Assert.Equal("driver@example.com", cfg["accountEmail"]);
                    // The device token is stored apart from the account token and must be exactly
                    // 32 lowercase hex digits.
                    Assert.Matches("^[0-9a-f]{32}$", (string)cfg["token"]);
                    Dictionary<string, object> state = _app.Parse(bridge.getState());
                    Assert.True((bool)state["loggedIn"]);
                    Assert.Equal("测试司机", state["accountName"]);
                }
                finally
                {
                    bridge.stopAgent();
                    // WaitFor pumps window messages while polling, so the agent's exit can be
                    // reported back to the form within the ten seconds allowed.
                    Assert.True(AppFixture.WaitFor(delegate { return !(bool)_app.Parse(bridge.getState())["running"]; }, 10000));
                }
            }
        }

        [Fact]
        public void StartUpCheckConfirmsStoredAccountAndClearsTokensOn401()
        {
            // Creating and disposing a form first lays down the data folder and a default
            // config.json, which the next line overwrites with only an account token.
            new MainForm().Dispose();
            // A valid account token with an empty device token is the case where the check must
            // confirm the account and end with a 32-digit device token.
            System.IO.File.WriteAllText(System.IO.Path.Combine(_app.DataDir, "config.json"), "{\"accountToken\":\"" + _app.AccountToken() + "\",\"token\":\"\"}");
            using (MainForm form = new MainForm())
            {
                Bridge bridge = new Bridge(form);
                form.Show();
                // The window is shown, and then the test waits up to 15 seconds for a log line
                // carrying the account tag.
                Assert.True(AppFixture.WaitFor(delegate { return bridge.getLog().Contains("[账号]"); }, 15000));
                Assert.Contains("已确认登录：测试司机", bridge.getLog());
                Assert.Matches("^[0-9a-f]{32}$", (string)_app.Config()["token"]);
                Assert.True((bool)_app.Parse(bridge.getState())["loggedIn"]);
                // Closing the window stops the agent that the check started, through stop.flag.
                form.Close();
                Assert.True(AppFixture.WaitFor(delegate { return bridge.getLog().Contains("代理进程已退出"); }, 10000));
            }

            string expired = _app.AccountToken();
            Dictionary<string, object> reply;
            // Logging out on the server makes this token stale. The next start-up check then gets
            // refused and must clear both tokens, including the 16-digit device token written
            // below.
            _app.Api("POST", "/api/account/logout", "{}", expired, out reply);
            System.IO.File.WriteAllText(System.IO.Path.Combine(_app.DataDir, "config.json"), "{\"accountToken\":\"" + expired + "\",\"token\":\"0123456789abcdef\"}");
            using (MainForm form = new MainForm())
            {
                Bridge bridge = new Bridge(form);
                form.Show();
                Assert.True(AppFixture.WaitFor(delegate { return bridge.getLog().Contains("[账号]"); }, 15000));
                Assert.Equal("", _app.Config()["accountToken"]);
                Assert.Equal("", _app.Config()["token"]);
                Dictionary<string, object> state = _app.Parse(bridge.getState());
                Assert.True((bool)state["needLogin"]);
                Assert.Equal("登录已过期，请重新登录", state["accountError"]);
            }
        }

        [Fact]
        public void LogoutClearsCredentialsAndEndsTheServerSession()
        {
            using (MainForm form = new MainForm())
            {
                Bridge bridge = new Bridge(form);
                Assert.True((bool)_app.Parse(bridge.login("driver@example.com", "truck123"))["ok"]);
                string accountToken = (string)_app.Config()["accountToken"];
                Assert.True((bool)_app.Parse(bridge.logout())["ok"]);
                Dictionary<string, object> cfg = _app.Config();
                // All four account fields must be present as empty strings, since indexing cfg
                // with a missing key would throw.
                foreach (string key in new[] { "accountToken", "accountName", "accountEmail", "token" }) Assert.Equal("", cfg[key]);
                Assert.True((bool)_app.Parse(bridge.getState())["needLogin"]);
                Dictionary<string, object> reply;
                // The old account token now gets 401 from the server, which shows the logout also
                // ended the server session and did not only forget the token locally.
                Assert.Equal(401, _app.Api("GET", "/api/account/me", null, accountToken, out reply));
                Assert.True(AppFixture.WaitFor(delegate { return !(bool)_app.Parse(bridge.getState())["running"]; }, 10000));
            }
        }
    }
}
