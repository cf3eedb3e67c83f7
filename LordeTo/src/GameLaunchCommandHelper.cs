/*
 * Turns a game path and a game node's locale settings into a ProcessStartInfo. With locale
 * switching on, a hidden cmd.exe runs a chain that sets the Windows system locale, starts the
 * game, waits, and then sets the restore locale. Otherwise the path goes straight to the shell,
 * which also opens URLs and protocol links.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;

namespace LordeTo
{
    internal static class GameLaunchCommandHelper
    {
        public static bool IsProtocolLink(string gamePath)
        {
            if (string.IsNullOrWhiteSpace(gamePath))
            {
                return false;
            }

            // Any string containing a scheme separator counts, so the last check alone covers the
            // first three. Paths that count as links get no working directory.
            return gamePath.StartsWith("steam://", StringComparison.OrdinalIgnoreCase)
                || gamePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || gamePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || gamePath.Contains("://");
        }

        public static string BuildLaunchCommand(string gamePath, bool localeSwitchEnabled, string launchLanguage, int restoreDelaySeconds, string restoreLanguage)
        {
            // An empty result tells CreateStartInfo to launch directly; this happens both when
            // switching is off and when there is no path.
            if (string.IsNullOrWhiteSpace(gamePath) || !localeSwitchEnabled)
            {
                return string.Empty;
            }

            var launchLocale = MapLanguageToLocale(launchLanguage);
            var restoreLocale = MapLanguageToLocale(restoreLanguage);
            // Doubles embedded quotes before the path is wrapped in quotes for cmd.
            var safeGamePath = gamePath.Replace("\"", "\"\"");

            // The steps are joined with &, so each runs after the previous one whatever its
            // outcome. start returns at once, so with a delay of 30 the restore runs about 30
            // seconds after launch; negative delays are clamped to 0.
            return "powershell -Command \"Set-WinSystemLocale " + launchLocale + "\" & " +
                   "start \"\" \"" + safeGamePath + "\" & " +
                   "timeout /t " + Math.Max(0, restoreDelaySeconds) + " /nobreak >nul & " +
                   "powershell -Command \"Set-WinSystemLocale " + restoreLocale + "\"";
        }

        public static ProcessStartInfo CreateStartInfo(string gamePath, JObject gameNode)
        {
            // Only an explicit true enables switching. False, null, a missing key or a null node
            // all disable it.
            var localeSwitchEnabled = gameNode?["locale_switch_enabled"]?.Value<bool?>() == true;
            var launchLanguage = gameNode?["launch_language"]?.ToString() ?? "中文-繁体";
            var restoreDelaySeconds = gameNode?["restore_delay_seconds"]?.Value<int?>() ?? 30;
            var restoreLanguage = gameNode?["restore_language"]?.ToString() ?? "中文-简体";

            // Null or missing node values fall back to the same defaults EnsureGameNode writes.
            var launchCommand = BuildLaunchCommand(gamePath, localeSwitchEnabled, launchLanguage, restoreDelaySeconds, restoreLanguage);
            if (!string.IsNullOrWhiteSpace(launchCommand))
            {
                var shellStartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c " + launchCommand,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                if (!IsProtocolLink(gamePath))
                {
                    // For file paths, the working directory is the game's folder.
                    shellStartInfo.WorkingDirectory = Path.GetDirectoryName(gamePath);
                }

                return shellStartInfo;
            }

            // UseShellExecute lets the shell open URLs and protocol links as well as executables.
            var defaultStartInfo = new ProcessStartInfo
            {
                FileName = gamePath,
                UseShellExecute = true
            };

            if (!IsProtocolLink(gamePath))
            {
                defaultStartInfo.WorkingDirectory = Path.GetDirectoryName(gamePath);
            }

            return defaultStartInfo;
        }

        private static string MapLanguageToLocale(string language)
        {
            // A null or unrecognized name falls to the default branch and gives zh-CN, the same as
            // the Simplified Chinese entry.
            switch (language)
            {
                case "中文-简体":
                    return "zh-CN";
                case "中文-繁体":
                    return "zh-TW";
                case "英语":
                    return "en-US";
                case "日语":
                    return "ja-JP";
                case "韩语":
                    return "ko-KR";
                case "俄语":
                    return "ru-RU";
                case "泰语":
                    return "th-TH";
                case "越南语":
                    return "vi-VN";
                default:
                    return "zh-CN";
            }
        }
    }
}
