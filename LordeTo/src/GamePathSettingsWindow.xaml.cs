/*
 * Edits one game's launch settings in the games JSON config: the executable or protocol-link path,
 * the locale switch flag, the launch and restore languages, and the restore delay. Loading reads
 * the game's node through ConfigManager.EnsureGameNode and fills the controls with the stored
 * values or defaults. When no path is stored, it falls back to GlobalData's game path. Saving
 * rereads the config, overwrites this node's fields plus a launch command built from them by
 * GameLaunchCommandHelper, and writes the file back; OK closes with true only when that succeeds.
 * Test launch builds the same node in memory and starts a process from it without saving anything.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace LordeTo
{
    public partial class GamePathSettingsWindow : Window
    {
        /// <summary>
        /// Key used to look up this game's node in the config; an empty name is passed through as
        /// "".
        /// </summary>
        private string _currentGameName;
        private string _gamePath;
        public GamePathSettingsWindow(string currentGameName = "")
        {
            InitializeComponent();
            _currentGameName = currentGameName;
            UIScaleManager.Instance.RegisterWindow(this);
            // Must run after InitializeComponent so the named controls exist before they are
            // filled.
            InitializeData();
        }

        private void InitializeData()
        {
            GameNameTextBlock.Text = _currentGameName;

            LoadGameSettings();
        }

        private void LoadGameSettings()
        {
            try
            {
                JObject config = ConfigManager.ReadGamesJsonObject();
                JObject gameNode = ConfigManager.EnsureGameNode(config, _currentGameName);
                _gamePath = gameNode["game_path"]?.ToString() ?? "";

                GamePathTextBox.Text = _gamePath;
                // A missing key yields null, and null == true is false, so the box starts
                // unchecked.
                EnableRestoreLanguageCheckBox.IsChecked = gameNode["locale_switch_enabled"]?.Value<bool>() == true;

                // When a key is missing, a fixed default string is matched against the combo
                // items; if no item matches, the XAML selection is left as is.
                SetComboBoxSelection(LaunchLanguageComboBox, gameNode["launch_language"]?.ToString() ?? "中文-繁体");
                // A missing or null delay becomes 30 and is matched as the text "30".
                SetComboBoxSelection(RestoreDelayComboBox, (gameNode["restore_delay_seconds"]?.Value<int?>() ?? 30).ToString());
                SetComboBoxSelection(RestoreLanguageComboBox, gameNode["restore_language"]?.ToString() ?? "中文-简体");

                // The GlobalData fallback only fills the text box; it reaches the config only if
                // the user then saves.
                if (string.IsNullOrEmpty(_gamePath))
                {
                    string currentGamePath = GlobalData.Instance.GamePath;
                    if (!string.IsNullOrEmpty(currentGamePath))
                    {
                        _gamePath = currentGamePath;
                        GamePathTextBox.Text = _gamePath;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载游戏路径配置失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 保存游戏路径及启动配置
        private bool SaveGameSettings()
        {
            try
            {
                // The config is reread rather than cached, so only this game's fields are replaced
                // and the rest of the file is written back as just read.
                JObject config = ConfigManager.ReadGamesJsonObject();
                JObject gameNode = ConfigManager.EnsureGameNode(config, _currentGameName);

                // Leading and trailing spaces are dropped, and a null text becomes an empty path.
                string gamePath = GamePathTextBox.Text?.Trim() ?? "";
                bool enableRestoreLanguage = EnableRestoreLanguageCheckBox.IsChecked == true;
                string launchLanguage = GetSelectedComboBoxText(LaunchLanguageComboBox, "中文-繁体");
                int restoreDelaySeconds = GetSelectedDelaySeconds();
                string restoreLanguage = GetSelectedComboBoxText(RestoreLanguageComboBox, "中文-简体");

                gameNode["game_path"] = gamePath;
                gameNode["locale_switch_enabled"] = enableRestoreLanguage;
                gameNode["launch_language"] = launchLanguage;
                gameNode["restore_delay_seconds"] = restoreDelaySeconds;
                gameNode["restore_language"] = restoreLanguage;
                // The launch command is rebuilt from the same values on each save so it always
                // matches the stored fields.
                gameNode["launch_command"] = GameLaunchCommandHelper.BuildLaunchCommand(
                    gamePath,
                    enableRestoreLanguage,
                    launchLanguage,
                    restoreDelaySeconds,
                    restoreLanguage);

                ConfigManager.WriteGamesJsonObject(config);
                return true;
            }
            catch (Exception ex)
            {
                // On failure the error is shown and the window stays open.
                MessageBox.Show($"保存游戏路径配置失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        // 标题栏拖动窗口
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        // 关闭窗口
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the modal dialog with false and writes nothing.
            DialogResult = false;
        }

        // 浏览游戏文件
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择游戏执行文件",
                Filter = "可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*",
                FilterIndex = 1,
                CheckFileExists = true,
                CheckPathExists = true
            };

            // 设置初始目录
            string gamePath = GamePathTextBox.Text;
            // An existing file opens its folder with the file preselected. A missing file in an
            // existing folder opens that folder only. A bare name like "game.exe" has an empty
            // directory, which does not exist, so the defaults stay, as they do when a malformed
            // path throws.
            if (!string.IsNullOrEmpty(gamePath))
            {
                try
                {
                    // 尝试设置到文件所在目录
                    if (System.IO.File.Exists(gamePath))
                    {
                        openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(gamePath);
                        openFileDialog.FileName = System.IO.Path.GetFileName(gamePath);
                    }
                    else if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(gamePath)))
                    {
                        openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(gamePath);
                    }
                }
                catch
                {
                    // 如果路径无效，使用默认目录
                }
            }

            // ShowDialog returns a nullable bool; only an explicit true replaces the text.
            if (openFileDialog.ShowDialog() == true)
            {
                GamePathTextBox.Text = openFileDialog.FileName;
            }
        }

        // 测试启动
        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string gamePath = GamePathTextBox.Text?.Trim();

                if (string.IsNullOrEmpty(gamePath))
                {
                    CustomMessageBox.Show("游戏路径未设置，请先设置游戏路径", "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Warning);
                    return;
                }

                // Protocol links skip the file check, since they are not files on disk.
                if (!GameLaunchCommandHelper.IsProtocolLink(gamePath) && !System.IO.File.Exists(gamePath))
                {
                    CustomMessageBox.Show($"游戏文件不存在：\n{gamePath}\n\n请检查游戏路径设置", "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
                    return;
                }

                // The node reflects the current, possibly unsaved, controls, so a test can run
                // before saving.
                JObject gameNode = BuildCurrentGameNode(gamePath);
                var startInfo = GameLaunchCommandHelper.CreateStartInfo(gamePath, gameNode);

                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"启动游戏时出错：\n{ex.Message}", "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
            }
        }

        // 显示消息
        private void ShowMessage(string title, string message, MessageBoxImage icon)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, icon);
        }

        // 确认按钮
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // On failure the dialog stays open with the user's input intact.
            if (SaveGameSettings())
            {
                DialogResult = true;
            }
        }

        // 取消按钮
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // 根据当前界面设置构建游戏配置节点
        private JObject BuildCurrentGameNode(string gamePath)
        {
            bool enableRestoreLanguage = EnableRestoreLanguageCheckBox.IsChecked == true;
            string launchLanguage = GetSelectedComboBoxText(LaunchLanguageComboBox, "中文-繁体");
            int restoreDelaySeconds = GetSelectedDelaySeconds();
            string restoreLanguage = GetSelectedComboBoxText(RestoreLanguageComboBox, "中文-简体");

            return new JObject
            {
                ["game_path"] = gamePath,
                ["locale_switch_enabled"] = enableRestoreLanguage,
                ["launch_language"] = launchLanguage,
                ["restore_delay_seconds"] = restoreDelaySeconds,
                ["restore_language"] = restoreLanguage,
                ["launch_command"] = GameLaunchCommandHelper.BuildLaunchCommand(
                    gamePath,
                    enableRestoreLanguage,
                    launchLanguage,
                    restoreDelaySeconds,
                    restoreLanguage)
            };
        }

        /// <summary>
        /// Returns the selected item's content text, or the default when nothing is selected, the
        /// item is not a ComboBoxItem or its content is null.
        /// </summary>
        private static string GetSelectedComboBoxText(System.Windows.Controls.ComboBox comboBox, string defaultValue)
        {
            if (comboBox.SelectedItem is System.Windows.Controls.ComboBoxItem selectedItem && selectedItem.Content != null)
            {
                return selectedItem.Content.ToString();
            }

            return defaultValue;
        }

        private int GetSelectedDelaySeconds()
        {
            // Non-numeric item text falls back to 30, the same default used when loading.
            if (int.TryParse(GetSelectedComboBoxText(RestoreDelayComboBox, "30"), out int delaySeconds))
            {
                return delaySeconds;
            }

            return 30;
        }

        /// <summary>
        /// Selects the first item whose content text equals the value exactly; a stored value with
        /// no matching item leaves the current selection unchanged.
        /// </summary>
        private static void SetComboBoxSelection(System.Windows.Controls.ComboBox comboBox, string value)
        {
            foreach (var item in comboBox.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem comboBoxItem && comboBoxItem.Content?.ToString() == value)
                {
                    comboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }
        }
    }
}
