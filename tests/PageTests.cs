/*
 * Checks Bridge calls that act on settings and the shell: saving a device token, and opening the
 * folder, the site and the download, each of which must return ok.
 */
using Xunit;

namespace ElleNia.Tests
{
    [Collection("app")]
    public class PageTests
    {
        private readonly AppFixture _app;
        public PageTests(AppFixture app) { _app = app; _app.Reset(); }

        [Fact]
        public void SaveTokenRefusesShortTokenAndSavesGoodOneMasked()
        {
            using (MainForm form = new MainForm())
            {
                Bridge bridge = new Bridge(form);
                // A five-character token is refused with the format error.
                Assert.StartsWith("令牌格式不正确", (string)_app.Parse(bridge.saveToken("abcde"))["error"]);
                // The padded token is saved trimmed, and the mask keeps the first and last four
                // characters around eight dots: 0123456789abcdef0123 becomes 0123••••••••0123.
                Assert.True((bool)_app.Parse(bridge.saveToken(" 0123456789abcdef0123 "))["ok"]);
                Assert.Equal("0123456789abcdef0123", _app.Config()["token"]);
                Assert.Equal("0123••••••••0123", _app.Parse(bridge.getState())["tokenMasked"]);
            }
        }

        [Fact]
        public void OpenFolderSiteAndDownloadHandTheirTargetToExplorer()
        {
            using (MainForm form = new MainForm())
            {
                Bridge bridge = new Bridge(form);
                Assert.True((bool)_app.Parse(bridge.openFolder())["ok"]);
                Assert.True((bool)_app.Parse(bridge.openSite("cab"))["ok"]);
                Assert.True((bool)_app.Parse(bridge.openDownload())["ok"]);
            }
        }
    }
}
