using Newtonsoft.Json.Linq;
using Xunit;

namespace LordeTo.Tests
{
    public class GameLaunchCommandHelperTests
    {
        [Fact]
        public void WithoutLocaleSwitchTheGameStartsDirectly()
        {
            var info = GameLaunchCommandHelper.CreateStartInfo(@"C:\Games\Game\game.exe", null);
            Assert.Equal(@"C:\Games\Game\game.exe", info.FileName);
            Assert.True(info.UseShellExecute);

            var link = GameLaunchCommandHelper.CreateStartInfo("steam://rungameid/570", new JObject { ["locale_switch_enabled"] = false });
            Assert.Equal("steam://rungameid/570", link.FileName);
            Assert.Equal("", link.WorkingDirectory);
        }

        [Fact]
        public void LocaleSwitchRunsTheCommandThatSetsAndRestoresTheLocale()
        {
            var node = new JObject
            {
                ["locale_switch_enabled"] = true,
                ["launch_language"] = "日语",
                ["restore_delay_seconds"] = 45,
                ["restore_language"] = "中文-简体"
            };

            var info = GameLaunchCommandHelper.CreateStartInfo("C:\\Games\\a\"b\\game.exe", node);
            Assert.Equal("cmd.exe", info.FileName);
            Assert.False(info.UseShellExecute);
            Assert.Equal(
                "/c powershell -Command \"Set-WinSystemLocale ja-JP\" & start \"\" \"C:\\Games\\a\"\"b\\game.exe\" & timeout /t 45 /nobreak >nul & powershell -Command \"Set-WinSystemLocale zh-CN\"",
                info.Arguments);
        }
    }
}
