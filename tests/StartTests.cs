/*
 * Covers what MainForm does when constructed, and two install actions. The first test checks that
 * an older ElleNia config.json is carried over, and that otherwise a new one gets this fixture's
 * server address, an empty token and the extracted agent and plugin files. The second patches
 * controls.sii files under the Documents profiles folder and checks encoding, backups and the
 * refusal while the game runs. The third points the Steam registry key at a temporary Steam folder
 * whose libraryfolders.vdf names the library that holds the game.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ElleNia.Tests
{
    [Collection("app")]
    public class StartTests
    {
        private readonly AppFixture _app;
        public StartTests(AppFixture app) { _app = app; _app.Reset(); }

        [Fact]
        public void StartMigratesOldConfigElseWritesServerAndEmptyTokenAndExtractsRuntime()
        {
            string old = Path.Combine(_app.LocalAppData, "ElleNia");
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "config.json"), "{\"server\":\"https://old.example\",\"token\":\"oldtoken1234\"}");
            // Constructing and disposing a form is enough to carry the old settings over, and only
            // the token is checked here.
            using (new MainForm()) { }
            Assert.Equal("oldtoken1234", _app.Config()["token"]);

            _app.Reset();
            // After Reset no old folder exists, so the form writes defaults instead of migrating.
            using (new MainForm()) { }
            Assert.Equal(_app.Server, _app.Config()["server"]);
            Assert.Equal("", _app.Config()["token"]);
            // Each extracted file must be non-empty. FileInfo.Length throws if a file is missing,
            // which also fails the test.
            foreach (string file in new[] { "agent.ps1", "README.txt", "plugin/win_x64/plugins/ets2-telemetry-server.dll", "plugin/win_x86/plugins/ets2-telemetry-server.dll" })
                Assert.True(new FileInfo(Path.Combine(_app.DataDir, file)).Length > 0, file);
        }

        [Fact]
        public void BindWindowsPatchesEachProfileOnceKeepsBomAndBackupAndRefusesWhileGameRuns()
        {
            string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Euro Truck Simulator 2", "profiles");
            string controls = "SiiNunit\n{\n mix lwinopen `keyboard.q?0`\n mix lwinclose `keyboard.w?0`\n mix rwinopen `keyboard.e?0`\n mix rwinclose `keyboard.r?0`\n}\n";
            string withBom = Path.Combine(profiles, "A", "controls.sii");
            string noBom = Path.Combine(profiles, "B", "controls.sii");
            // Profiles A and B differ only in the byte-order mark. The copy inside the backup
            // folder must come out unchanged.
            string backup = Path.Combine(profiles, "backup", "controls.sii");
            foreach (string f in new[] { withBom, noBom, backup }) Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(withBom, controls, new UTF8Encoding(true));
            File.WriteAllText(noBom, controls, new UTF8Encoding(false));
            File.WriteAllText(backup, controls, new UTF8Encoding(false));

            using (MainForm form = new MainForm())
            {
                Bridge bridge = new Bridge(form);
                Assert.True((bool)_app.Parse(bridge.bindWindows())["ok"]);
                string patched = File.ReadAllText(noBom);
                // Each window action starts with one key binding. The patch puts an F8 or F10
                // binding in front of it, with ctrl held for the close actions, and keeps the
                // original after a pipe.
                Assert.Contains("mix lwinopen `keyboard.f8?0 | keyboard.q?0`", patched);
                Assert.Contains("mix lwinclose `modifier(ctrl_only, keyboard.f8?0) | keyboard.w?0`", patched);
                Assert.Contains("mix rwinopen `keyboard.f10?0 | keyboard.e?0`", patched);
                Assert.Contains("mix rwinclose `modifier(ctrl_only, keyboard.f10?0) | keyboard.r?0`", patched);
                // 0xEF is the first byte of the UTF-8 byte-order mark, so the first file keeps its
                // BOM, while the other still starts with the S of SiiNunit.
                Assert.Equal(0xEF, File.ReadAllBytes(withBom)[0]);
                Assert.Equal((byte)'S', File.ReadAllBytes(noBom)[0]);
                // The .syc-bak file next to the patched profile holds the text from before the
                // patch.
                Assert.Equal(controls, File.ReadAllText(withBom + ".syc-bak"));
                Assert.Equal(controls, File.ReadAllText(backup));
                // A second run finds the bindings already there and answers with a message rather
                // than an error.
                Assert.Contains("已经安装过", (string)_app.Parse(bridge.bindWindows())["message"]);
            }

            // A process named eurotrucks2 stands for the running game.
            string game = Path.Combine(Path.GetTempPath(), "eurotrucks2");
            // Copying /bin/sleep under that name gives a process that lives 30 seconds, and
            // finally kills it even if the assertion fails.
            File.Copy("/bin/sleep", game, true);
            using (Process running = Process.Start(game, "30"))
            using (MainForm form = new MainForm())
            {
                try { Assert.Contains("退出欧卡 2", (string)_app.Parse(new Bridge(form).bindWindows())["error"]); }
                finally { running.Kill(); }
            }
        }

        [Fact]
        public void InstallPluginFindsTheGameThroughSteamLibraryFolders()
        {
            // Random suffixes keep these Steam and library folders apart from those of earlier
            // runs.
            string steam = Path.Combine(Path.GetTempPath(), "steam-" + Path.GetRandomFileName());
            string library = Path.Combine(Path.GetTempPath(), "library-" + Path.GetRandomFileName());
            string game = Path.Combine(library, "steamapps", "common", "Euro Truck Simulator 2");
            Directory.CreateDirectory(Path.Combine(game, "bin", "win_x64"));
            Directory.CreateDirectory(Path.Combine(game, "bin", "win_x86"));
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            // The VDF lists one library whose path is the only place the game folder exists, so
            // the plugin can be found only by following that entry.
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) key.SetValue("SteamPath", steam);

            using (MainForm form = new MainForm())
            {
                Bridge bridge = new Bridge(form);
                Assert.False((bool)_app.Parse(bridge.getState())["pluginInstalled"]);
                Assert.True((bool)_app.Parse(bridge.installPlugin())["ok"]);
                // Both the 64-bit and the 32-bit bin folders must get the DLL in a plugins
                // subfolder.
                Assert.True(File.Exists(Path.Combine(game, "bin", "win_x64", "plugins", "ets2-telemetry-server.dll")));
                Assert.True(File.Exists(Path.Combine(game, "bin", "win_x86", "plugins", "ets2-telemetry-server.dll")));
                Assert.True((bool)_app.Parse(bridge.getState())["pluginInstalled"]);
            }
        }
    }
}
