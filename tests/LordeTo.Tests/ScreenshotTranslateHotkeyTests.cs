using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LordeTo.Tests
{
    public class ScreenshotTranslateHotkeyTests
    {
        [Fact]
        public void SettingIsReadFromTheFirstServerThenTheRoot()
        {
            var config = JObject.Parse("{\"servers\":[{\"screenshot_translate\":{\"enabled\":true,\"hotkey\":\"Ctrl+Shift+Win+F8\"}}],\"screenshot_translate\":{\"enabled\":false,\"hotkey\":\"Alt+Q\"}}");
            Assert.True(ScreenshotTranslateHotkeyManager.Setting.Read(config, out ModifierKeys modifiers, out Key key));
            Assert.Equal(ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Windows, modifiers);
            Assert.Equal(Key.F8, key);

            var legacy = JObject.Parse("{\"servers\":[{\"game_mo\":1}],\"screenshot_translate\":{\"enabled\":true,\"hotkey\":\"Alt+D1\"}}");
            Assert.True(ScreenshotTranslateHotkeyManager.Setting.Read(legacy, out modifiers, out key));
            Assert.Equal(ModifierKeys.Alt, modifiers);
            Assert.Equal(Key.D1, key);
        }

        [Theory]
        [InlineData("{\"servers\":[{\"game_mo\":1}]}", false)]
        [InlineData("{\"servers\":[{\"screenshot_translate\":{\"enabled\":true}}]}", true)]
        [InlineData("{\"servers\":[{\"screenshot_translate\":{\"enabled\":true,\"hotkey\":\"Ctrl+Alt+NoSuchKey\"}}]}", true)]
        [InlineData("{\"servers\":[{\"screenshot_translate\":{\"enabled\":true,\"hotkey\":\"Hyper+Z\"}}]}", true)]
        [InlineData("{\"servers\":[{\"screenshot_translate\":{\"enabled\":\"yes\",\"hotkey\":\"Ctrl+7\"}}]}", false)]
        public void MissingOrMalformedSettingFallsBackToCtrlAltZ(string json, bool enabled)
        {
            Assert.Equal(enabled, ScreenshotTranslateHotkeyManager.Setting.Read(JObject.Parse(json), out ModifierKeys modifiers, out Key key));
            Assert.Equal(ModifierKeys.Control | ModifierKeys.Alt, modifiers);
            Assert.Equal(Key.Z, key);
        }
    }
}
