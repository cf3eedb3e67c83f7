using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LordeTo.Tests
{
    public class ConfigManagerTests
    {
        [Fact]
        public void FirstUseCopiesTheTemplateAndWritesReadBack()
        {
            string userPath = ConfigManager.GetGamesJsonPath();
            Assert.StartsWith(TestFolders.Root, userPath);

            JObject config = ConfigManager.ReadGamesJsonObject();
            Assert.Equal(1, (int)config["servers"][0]["game_mo"]);
            Assert.True((bool)config["settings"]["dnsProxy"]);

            config["games"] = new JArray(new JObject { ["name"] = "原神", ["imageUrl"] = "Images/ys.jpg" });
            ConfigManager.WriteGamesJsonObject(config);

            Assert.Equal("原神", (string)ConfigManager.ReadGamesJsonObject()["games"][0]["name"]);
            Assert.Contains("原神", File.ReadAllText(userPath));
        }

        [Fact]
        public void EnsureGameNodeFillsDefaultsAndKeepsSetValues()
        {
            var config = new JObject
            {
                ["servers"] = new JArray(new JObject
                {
                    ["game_nodes"] = new JObject { ["游戏A"] = new JObject { ["game_path"] = @"C:\A\a.exe" } }
                })
            };

            JObject node = ConfigManager.EnsureGameNode(config, "游戏A");
            Assert.Equal(@"C:\A\a.exe", (string)node["game_path"]);
            Assert.False((bool)node["locale_switch_enabled"]);
            Assert.Equal("中文-繁体", (string)node["launch_language"]);
            Assert.Equal(30, (int)node["restore_delay_seconds"]);
            Assert.Equal("中文-简体", (string)node["restore_language"]);
            Assert.Equal(1, (int)config["servers"][0]["game_mo"]);
            Assert.IsType<JArray>(config["games"]);

            var empty = new JObject();
            JObject fresh = ConfigManager.EnsureGameNode(empty, "游戏B");
            Assert.Same(fresh, empty["servers"][0]["game_nodes"]["游戏B"]);
            Assert.Equal("", (string)fresh["server_name"]);
        }
    }
}
