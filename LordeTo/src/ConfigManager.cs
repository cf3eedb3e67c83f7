/*
 * Keeps a per-user games.json under the local application data folder. The first time a path
 * lookup, read or write needs that file, it is seeded from the copy shipped in the install
 * directory's Data folder. Text-level read and write methods sit beneath JObject-level ones.
 * EnsureGameNode fills in a servers[0].game_nodes entry with default launch settings for a named
 * game. Reset and backup create timestamped copies beside the user file, validation only checks
 * that the content parses, and image lookups search the user Images folder before the install
 * Images folder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace LordeTo
{
    /// <summary>
    /// 配置文件管理器
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// Root for all per-user data: the config file and the Images folder both live here.
        /// EnsureUserConfigExists and GetImagesDirectory create it on demand.
        /// </summary>
        private static readonly string AppDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LordeTo");

        private static readonly string GamesJsonPath = Path.Combine(AppDataPath, "games.json");
        /// <summary>
        /// Read-only template beside the executable. It is copied to GamesJsonPath when the user
        /// file is missing, and it is the fallback when reading the user file fails.
        /// </summary>
        private static readonly string DefaultGamesJsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "games.json");

        /// <summary>
        /// 获取游戏配置文件路径
        /// </summary>
        /// <returns>配置文件路径</returns>
        public static string GetGamesJsonPath()
        {
            // Creates the file before returning the path, so callers can open it directly. Throws
            // if neither the user file nor the template exists.
            EnsureUserConfigExists();
            return GamesJsonPath;
        }

        /// <summary>
        /// 读取游戏配置文件内容
        /// </summary>
        /// <returns>配置文件内容</returns>
        public static string ReadGamesJson()
        {
            // Exceptions from this call are outside the try below. Only a failed read of an
            // existing user file falls back to the template.
            EnsureUserConfigExists();

            try
            {
                return File.ReadAllText(GamesJsonPath, Encoding.UTF8);
            }
            catch (Exception)
            {
                
                // 如果用户配置文件读取失败，尝试读取默认配置文件
                if (File.Exists(DefaultGamesJsonPath))
                {
                    return File.ReadAllText(DefaultGamesJsonPath, Encoding.UTF8);
                }
                
                // Reached when the user file cannot be read and the template is absent. The
                // original read error is not carried in this exception.
                throw new Exception("无法读取任何配置文件");
            }
        }

        /// <summary>
        /// 写入游戏配置文件
        /// </summary>
        /// <param name="content">配置文件内容</param>
        public static void WriteGamesJson(string content)
        {
            // Makes sure the directory exists. On a first run this also copies the template, which
            // the write below then replaces in full.
            EnsureUserConfigExists();

            try
            {
                File.WriteAllText(GamesJsonPath, content, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Wraps any write failure in a plain Exception that carries only the inner message
                // text.
                throw new Exception("无法保存配置文件: " + ex.Message);
            }
        }

        /// <summary>
        /// 读取游戏配置文件并解析为JSON对象
        /// </summary>
        /// <returns>JSON对象</returns>
        public static JObject ReadGamesJsonObject()
        {
            // Read and parse failures never escape this method. Any failure, including a missing
            // template, yields the in-memory default structure, and that default is not written to
            // disk here.
            try
            {
                string jsonContent = ReadGamesJson();
                // A top-level value that is not an object, such as an array, fails here, and the
                // catch below turns that into the default structure.
                var jsonObject = JsonConvert.DeserializeObject<JObject>(jsonContent);
                // Content that deserializes to null, such as the JSON literal null, also gets the
                // default structure.
                return jsonObject ?? CreateDefaultGamesJsonObject();
            }
            catch (Exception)
            {
                return CreateDefaultGamesJsonObject();
            }
        }

        /// <summary>
        /// 将JSON对象写入游戏配置文件
        /// </summary>
        /// <param name="jsonObject">JSON对象</param>
        public static void WriteGamesJsonObject(JObject jsonObject)
        {
            if (jsonObject == null)
            {
                throw new ArgumentNullException(nameof(jsonObject));
            }

            // Indented output keeps the file readable by hand. WriteGamesJson replaces the whole
            // file; nothing is merged.
            string jsonContent = JsonConvert.SerializeObject(jsonObject, Formatting.Indented);
            WriteGamesJson(jsonContent);
        }

        /// <summary>
        /// 确保游戏节点存在并返回游戏节点对象
        /// </summary>
        /// <param name="jsonObject">JSON对象</param>
        /// <param name="gameName">游戏名称</param>
        /// <returns>游戏节点JSON对象</returns>
        public static JObject EnsureGameNode(JObject jsonObject, string gameName)
        {
            if (jsonObject == null)
            {
                // Both checks run before anything is touched, so a bad argument leaves jsonObject
                // unchanged.
                throw new ArgumentNullException(nameof(jsonObject));
            }

            if (string.IsNullOrWhiteSpace(gameName))
            {
                throw new ArgumentException("游戏名称不能为空", nameof(gameName));
            }

            // 确保servers字段存在
            JArray servers = jsonObject["servers"] as JArray;
            // A missing servers key, or one holding a non-array value, is replaced by an empty
            // array attached to the root.
            if (servers == null)
            {
                servers = new JArray();
                jsonObject["servers"] = servers;
            }

            // 确保至少有一个服务器对象
            JObject serverObj;
            // Only the first server entry is used. A non-object at index 0 is overwritten, and any
            // entries after it are left untouched.
            if (servers.Count == 0 || !(servers[0] is JObject))
            {
                serverObj = new JObject
                {
                    ["game_mo"] = 1,
                    ["game_nodes"] = new JObject()
                };
                if (servers.Count == 0)
                {
                    servers.Add(serverObj);
                }
                else
                {
                    servers[0] = serverObj;
                }
            }
            else
            {
                serverObj = (JObject)servers[0];
            }

            // 确保game_mo字段存在
            if (serverObj["game_mo"] == null)
            {
                // Covers a first server object that exists but lacks game_mo. An existing value of
                // any type is kept.
                serverObj["game_mo"] = 1;
            }

            // 确保game_nodes字段存在
            JObject gameNodes = serverObj["game_nodes"] as JObject;
            // A game_nodes value that is not an object is discarded and replaced, losing whatever
            // it held.
            if (gameNodes == null)
            {
                gameNodes = new JObject();
                serverObj["game_nodes"] = gameNodes;
            }

            // 确保指定游戏的节点存在
            JObject gameNode = gameNodes[gameName] as JObject;
            if (gameNode == null)
            {
                // New game defaults: empty path and launch command, locale switching off, launch
                // and restore language strings, and a 30-second restore delay. These match the
                // fallbacks in GameLaunchCommandHelper.CreateStartInfo.
                gameNode = new JObject
                {
                    ["server_name"] = "",
                    ["node_name"] = "",
                    ["game_path"] = "",
                    ["locale_switch_enabled"] = false,
                    ["launch_language"] = "中文-繁体",
                    ["restore_delay_seconds"] = 30,
                    ["restore_language"] = "中文-简体",
                    ["launch_command"] = ""
                };
                gameNodes[gameName] = gameNode;
            }

            // 确保游戏节点包含所有必需的字段
            if (gameNode["server_name"] == null)
            {
                // Each missing key is back-filled on its own. A node that already has some keys
                // keeps their values, and only absent keys receive defaults.
                gameNode["server_name"] = "";
            }
            if (gameNode["node_name"] == null)
            {
                gameNode["node_name"] = "";
            }
            if (gameNode["game_path"] == null)
            {
                gameNode["game_path"] = "";
            }
            if (gameNode["locale_switch_enabled"] == null)
            {
                gameNode["locale_switch_enabled"] = false;
            }
            if (gameNode["launch_language"] == null)
            {
                gameNode["launch_language"] = "中文-繁体";
            }
            if (gameNode["restore_delay_seconds"] == null)
            {
                gameNode["restore_delay_seconds"] = 30;
            }
            if (gameNode["restore_language"] == null)
            {
                gameNode["restore_language"] = "中文-简体";
            }
            if (gameNode["launch_command"] == null)
            {
                gameNode["launch_command"] = "";
            }

            // 确保games数组存在
            if (jsonObject["games"] == null)
            {
                // Only creates the games array; nothing is added to it here and the returned node
                // does not depend on it.
                jsonObject["games"] = new JArray();
            }

            // The returned node is a live child of jsonObject. Edits to it are saved by passing
            // jsonObject to WriteGamesJsonObject.
            return gameNode;
        }

        /// <summary>
        /// 创建默认的游戏配置JSON对象
        /// </summary>
        /// <returns>默认游戏配置JSON对象</returns>
        private static JObject CreateDefaultGamesJsonObject()
        {
            // Same shape that EnsureGameNode builds: one server with game_mo 1 and no game nodes,
            // plus an empty games array.
            return new JObject
            {
                ["servers"] = new JArray
                {
                    new JObject
                    {
                        ["game_mo"] = 1,
                        ["game_nodes"] = new JObject()
                    }
                },
                ["games"] = new JArray()
            };
        }
        
        /// <summary>
        /// 确保用户配置文件存在
        /// </summary>
        private static void EnsureUserConfigExists()
        {
            // Called before the path, read, write and directory accessors, so any of them can
            // create the directory and seed the file on first use.
            try
            {
                // 确保AppData目录存在
                if (!Directory.Exists(AppDataPath))
                {
                    Directory.CreateDirectory(AppDataPath);
                }

                // 如果用户配置文件不存在，从默认配置复制
                if (!File.Exists(GamesJsonPath))
                {
                    if (File.Exists(DefaultGamesJsonPath))
                    {
                        string defaultContent = File.ReadAllText(DefaultGamesJsonPath, Encoding.UTF8);
                        // An existing user file is never overwritten here, so later calls keep the
                        // user's edits.
                        File.WriteAllText(GamesJsonPath, defaultContent, Encoding.UTF8);
                    }
                    else
                    {
                        // Thrown inside the try and rethrown unchanged, so callers see this
                        // message when the template is missing.
                        throw new Exception("默认配置文件不存在");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        

        /// <summary>
        /// 检查用户配置文件是否存在
        /// </summary>
        /// <returns>是否存在用户配置文件</returns>
        public static bool UserConfigExists()
        {
            // Only checks for the file; unlike the accessors, it creates nothing.
            return File.Exists(GamesJsonPath);
        }

        /// <summary>
        /// 重置配置为默认值
        /// </summary>
        public static void ResetToDefault()
        {
            try
            {
                // Without a template nothing is moved, so the current user file stays in place.
                if (File.Exists(DefaultGamesJsonPath))
                {
                    // 备份当前配置
                    if (File.Exists(GamesJsonPath))
                    {
                        string backupPath = Path.Combine(AppDataPath, $"games.json.backup.{DateTime.Now:yyyyMMddHHmmss}");
                        // The file is moved, not copied, so it is absent until the copy below
                        // finishes. The name has one-second resolution: a second reset in the same
                        // second targets an existing name, File.Move throws, and the wrapped error
                        // below is raised.
                        File.Move(GamesJsonPath, backupPath);
                    }

                    // 复制默认配置
                    File.Copy(DefaultGamesJsonPath, GamesJsonPath, true);
                }
                else
                {
                    throw new Exception("默认配置文件不存在");
                }
            }
            catch (Exception ex)
            {
                // Every failure is wrapped here, including the missing-template case, so the
                // message always starts with the reset prefix.
                throw new Exception("重置配置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取配置文件所在目录
        /// </summary>
        /// <returns>配置文件目录路径</returns>
        public static string GetConfigDirectory()
        {
            EnsureUserConfigExists();
            return AppDataPath;
        }

        /// <summary>
        /// 备份当前配置文件
        /// </summary>
        /// <returns>备份文件路径</returns>
        public static string BackupConfig()
        {
            // Returns null when there is nothing to back up; it does not create the file.
            if (!File.Exists(GamesJsonPath))
                return null;

            try
            {
                string backupPath = Path.Combine(AppDataPath, $"games.json.backup.{DateTime.Now:yyyyMMddHHmmss}");
                // Copies without overwrite and leaves the user file in place. A backup with the
                // same name made in the same second makes the copy throw.
                File.Copy(GamesJsonPath, backupPath);
                return backupPath;
            }
            catch (Exception ex)
            {
                throw new Exception("备份配置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 验证配置文件格式是否正确
        /// </summary>
        /// <returns>是否有效</returns>
        public static bool ValidateConfig()
        {
            try
            {
                // ReadGamesJson can return the template's text when the user file is unreadable,
                // so true does not always mean the user file itself parses.
                string content = ReadGamesJson();
                // Only checks that the text is well-formed JSON of any shape. The servers and
                // game_nodes structure is not inspected.
                JsonConvert.DeserializeObject(content);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取图片存储目录
        /// </summary>
        /// <returns>图片目录路径</returns>
        public static string GetImagesDirectory()
        {
            // Images live under the same per-user root. This folder is created here on demand,
            // independently of the config file.
            string imagesDir = Path.Combine(AppDataPath, "Images");
            if (!Directory.Exists(imagesDir))
            {
                Directory.CreateDirectory(imagesDir);
            }
            return imagesDir;
        }

        /// <summary>
        /// 获取游戏图片的完整路径
        /// </summary>
        /// <param name="relativeImagePath">相对图片路径（如：Images/1.jpg）</param>
        /// <returns>完整的图片路径</returns>
        public static string GetImagePath(string relativeImagePath)
        {
            // Null or empty input returns null before any directory is created.
            if (string.IsNullOrEmpty(relativeImagePath))
            {
                return null;
            }

            // 如果图片路径包含Images/前缀，移除它
            string fileName = relativeImagePath.Replace("Images/", "").Replace("Images\\", "");
            
            // 处理URL编码：同时尝试编码和解码后的文件名
            string decodedFileName = Uri.UnescapeDataString(fileName);
            
            // 首先尝试从用户配置目录获取（优先使用原始文件名）
            string userImagePath = Path.Combine(GetImagesDirectory(), fileName);
            // Search order: user folder with the raw name, then the unescaped name, then the
            // install Images folder raw, then unescaped. For example, a stored 'a%20b.jpg' finds a
            // user file named 'a b.jpg' in the second step. The Replace above strips every
            // 'Images/' occurrence, not just a leading one. When nothing matches, the raw-name
            // user path is returned anyway, so callers must check that it exists.
            if (File.Exists(userImagePath))
            {
                return userImagePath;
            }
            
            // 如果编码后的文件名不同，尝试解码后的文件名
            if (fileName != decodedFileName)
            {
                string userImagePathDecoded = Path.Combine(GetImagesDirectory(), decodedFileName);
                if (File.Exists(userImagePathDecoded))
                {
                    return userImagePathDecoded;
                }
            }
            
            // 如果用户目录没有，尝试从程序安装目录获取
            string installImagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", fileName);
            if (File.Exists(installImagePath))
            {
                return installImagePath;
            }
            
            // 如果编码后的文件名不同，尝试解码后的文件名
            if (fileName != decodedFileName)
            {
                string installImagePathDecoded = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", decodedFileName);
                if (File.Exists(installImagePathDecoded))
                {
                    return installImagePathDecoded;
                }
            }
            
            // 都没有找到，返回用户目录路径（用于显示默认图片处理）
            return userImagePath;
        }

        /// <summary>
        /// 保存游戏图片到用户配置目录
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="imageData">图片数据</param>
        public static void SaveGameImage(string fileName, byte[] imageData)
        {
            try
            {
                // fileName is used exactly as given, without the prefix stripping or unescaping
                // that GetImagePath applies. An existing file with that name is overwritten.
                string imagePath = Path.Combine(GetImagesDirectory(), fileName);
                File.WriteAllBytes(imagePath, imageData);
            }
            catch (Exception ex)
            {
                // Wraps failures, including a null fileName or null data, into one message-only
                // exception.
                throw new Exception("保存游戏图片失败: " + ex.Message);
            }
        }
    }
}
