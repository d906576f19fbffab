/*
 * Runs the agent end to end: it is refused before sign-in, starts with the login, reports a
 * connection and version, turns a command posted to the website into a log line, and stops. The
 * second half releases two threads together with a Barrier, so both calls to startAgent race for
 * the same start.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace ElleNia.Tests
{
    [Collection("app")]
    public class AgentTests
    {
        private readonly AppFixture _app;
        public AgentTests(AppFixture app) { _app = app; _app.Reset(); }

        [Fact]
        public void AgentSyncsReportsStatusPressesCommandsAndStops()
        {
            using (MainForm form = new MainForm())
            {
                Bridge bridge = new Bridge(form);
                Assert.Equal("请先登录网站账号", _app.Parse(bridge.startAgent())["error"]);
                Assert.True((bool)_app.Parse(bridge.login("driver@example.com", "truck123"))["ok"]);
                Assert.True((bool)_app.Parse(bridge.getState())["running"]);
                // Passing the log as the message puts the agent's output into the failure report
                // if no connection shows up within 30 seconds.
                Assert.True(AppFixture.WaitFor(delegate { return (bool)_app.Parse(bridge.getState())["connected"]; }, 30000), bridge.getLog());
                Dictionary<string, object> state = _app.Parse(bridge.getState());
                Assert.Equal("1.2.0", state["agentVersion"]);
                Assert.Contains("未检测到遥测数据", (string)state["telemetryError"]);

                Dictionary<string, object> reply;
                // The command goes in through the website API with the stored account token, and
                // the agent picking it up shows as a tagged log line.
                Assert.Equal(200, _app.Api("POST", "/api/cab/command", "{\"command\":\"lwinopen\"}", (string)_app.Config()["accountToken"], out reply));
                Assert.True(AppFixture.WaitFor(delegate { return bridge.getLog().Contains("[指令] lwinopen"); }, 10000), bridge.getLog());

                Assert.True((bool)_app.Parse(bridge.stopAgent())["ok"]);
                Assert.True(AppFixture.WaitFor(delegate { return !(bool)_app.Parse(bridge.getState())["running"]; }, 10000));

                // Two starts at once, as the start-up check on a pool thread and a click in the page, launch one agent.
                string[] replies = new string[2];
                Barrier barrier = new Barrier(2);
                Thread other = new Thread(delegate () { barrier.SignalAndWait(); replies[1] = bridge.startAgent(); });
                other.Start();
                barrier.SignalAndWait();
                replies[0] = bridge.startAgent();
                other.Join();
                // Either thread may win the start, so only the joined replies are checked for the
                // text the losing call returns.
                Assert.Contains("代理已经在运行", replies[0] + replies[1]);
                bridge.stopAgent();
                Assert.True(AppFixture.WaitFor(delegate { return !(bool)_app.Parse(bridge.getState())["running"]; }, 10000));
            }
        }
    }
}
