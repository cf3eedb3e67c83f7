/*
 * Builds one clickable card for a game on the main window. The card shows the game's image, or a
 * dark fill when the image fails to load, plus a bottom gradient with the title, a hover layer
 * holding a quick-accelerate button, and a hidden delete button. Mouse enter and leave animate the
 * hover layer's opacity and the card's scale, and toggle the shadow and delete button, through a
 * shared captured isMouseOver flag. The quick button and a press on the hover layer both look up a
 * saved server and node for the game under servers[0].game_nodes and fill the shared GlobalData
 * selection. The button then starts acceleration or falls back to OpenAccelerateWindow, while the
 * layer press switches to tab 2 and sends a request through DllApi.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using Image = System.Windows.Controls.Image;

namespace LordeTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every handler below captures this same game instance and reads its name and imageUrl
        /// when it fires. Deletion and config lookups therefore act on exactly this object.
        /// </summary>
        private Border CreateGameCard(LordeTo.Models.Game game)
        {
            var card = new Border
            {
                Style = (Style)FindResource("GameCardStyle"),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // 添加缩放变换
            card.RenderTransform = new ScaleTransform(1, 1);
            // Scaling about the centre makes the hover zoom of 1.04 grow the 275 by 350 card
            // evenly: 286 by 364, or 5.5 px on each side horizontally and 7 px vertically.
            card.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

            // 添加圆角裁剪
            card.Clip = new RectangleGeometry
            {
                RadiusX = 10,
                RadiusY = 10,
                Rect = new Rect(0, 0, 275, 350)
            };

            // Children draw in the order they are added further down, later ones on top: image,
            // gradient, hover layer, title, delete button.
            var grid = new Grid();

            var image = new Image
            {
                Stretch = Stretch.UniformToFill
            };

            // A null bitmap and an exception from LoadGameImage are handled alike. The image is
            // collapsed and the grid shows a solid dark fill instead.
            try
            {
                var bitmap = LoadGameImage(game.imageUrl);
                if (bitmap != null)
                {
                    image.Source = bitmap;
                }
                else
                {
                    grid.Background = new SolidColorBrush(Color.FromRgb(26, 29, 35));
                    image.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                grid.Background = new SolidColorBrush(Color.FromRgb(26, 29, 35));
                image.Visibility = Visibility.Collapsed;
            }

            // The gradient stays transparent down to 60% of the height, then darkens to alpha 204
            // of 255 (80% black) at the bottom edge. This keeps the white title at the bottom
            // readable over bright images.
            var overlay = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(0, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.6),
                        new GradientStop(Color.FromArgb(204, 0, 0, 0), 1.0)
                    }
                }
            };

            // 悬停时的半透明黑色遮罩
            var hoverOverlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
                Opacity = 0,
                Visibility = Visibility.Collapsed,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var buttonPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // The panel is 45 + 150 + 20 = 215 tall and centred in the 350 card, so it starts at
            // 67.5. That puts the button at about 217.5 to 262.5, in the lower half.
            var quickAccelerateButton = new System.Windows.Controls.Button
            {
                Content = "立即加速",
                Style = (Style)FindResource("AccelerateButtonStyle"),
                Width = 160,
                Height = 45,
                Margin = new Thickness(0, 150, 0, 20)
            };

            quickAccelerateButton.Click += (s, e) =>
            {
                // The button itself already marks the mouse press as handled, so the hover layer's
                // press handler does not run when this button is clicked.
                e.Handled = true;
                
                if (!GlobalData.Instance.IsLoggedIn)
                {
                    var loginWindow = new LoginWindow();
                    loginWindow.Owner = this;
                    MaskLayer.Visibility = Visibility.Visible;
                    // ShowDialog blocks until the login window closes, and the mask is shown only
                    // for that time. The click then ends even after a successful login, so
                    // acceleration needs another click.
                    loginWindow.ShowDialog();
                    MaskLayer.Visibility = Visibility.Collapsed;
                    return;
                }
                
                try
                {
                    // The tips and link panels are hidden before the config lookup, so they stay
                    // hidden whichever branch follows, including the fallback window.
                    if (TipsBanner != null) TipsBanner.Visibility = Visibility.Hidden;
                    if (TipsBackground != null) TipsBackground.Visibility = Visibility.Hidden;
                    if (TipsText != null) TipsText.Visibility = Visibility.Hidden;
                    if (GameLinksPanel1 != null) GameLinksPanel1.Visibility = Visibility.Hidden;
                    if (GameLinksPanel2 != null) GameLinksPanel2.Visibility = Visibility.Hidden;
                    
                    var gamesJson = ConfigManager.ReadGamesJson();
                    // Without a target type, DeserializeObject yields a dynamic token tree. A read
                    // or parse failure lands in the catch and opens the accelerate window. A null
                    // result fails the null-conditional check below.
                    dynamic gamesConfig = JsonConvert.DeserializeObject(gamesJson);

                    // Only the first entry of servers is consulted, and the game is looked up by
                    // its display name.
                    if (gamesConfig?.servers?[0]?.game_nodes?[game.name] != null)
                    {
                        string serverName = gamesConfig.servers?[0]?.game_nodes?[game.name]?.server_name ?? "";
                        string nodeName = gamesConfig.servers?[0]?.game_nodes?[game.name]?.node_name ?? "";
                        
                        // A saved entry counts only when both names are non-empty. Otherwise
                        // control falls through to OpenAccelerateWindow.
                        if (!string.IsNullOrEmpty(serverName) && !string.IsNullOrEmpty(nodeName))
                        {
                            MainTabControl.SelectedIndex = 2;
                            SuccessPageTitle.Text = game.name;
                            
                            try
                            {
                                // A null bitmap or a load failure here leaves whatever
                                // SuccessPageImage showed before.
                                var bitmap = LoadGameImage(game.imageUrl);
                                if (bitmap != null)
                                {
                                    SuccessPageImage.Source = bitmap;
                                }
                            }
                            catch (Exception)
                            {

                            }
                            
                            // If ServerInfoText cannot be found, only the label is skipped. The
                            // selection below is still stored and acceleration still starts.
                            var serverInfoText = this.FindName("ServerInfoText") as TextBlock;
                            if (serverInfoText != null)
                            {
                                // A GameMo of 1 shows mode one, and every other value shows mode
                                // two.
                                string mode = GlobalData.Instance.GameMo == 1 ? "模式一" : "模式二";
                                serverInfoText.Text = $"{serverName} - {nodeName} - {mode}";
                            }

                            // These shared values are set before the deferred call below, so
                            // StartAccelerateButton_Click sees this game's server and node.
                            GlobalData.Instance.CurrentGameName = game.name;
                            GlobalData.Instance.CurrentServerName = serverName;
                            GlobalData.Instance.CurrentNodeName = nodeName;
                            
                            // Queued at Background priority, the start runs only after this
                            // handler returns and higher-priority work, such as laying out the
                            // newly selected tab, is processed. It is invoked with a null sender
                            // and null args.
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                StartAccelerateButton_Click(null, null);
                            }), DispatcherPriority.Background);
                            
                            return;
                        }
                    }
                    // Reached when the entry is missing or either name is empty.
                    OpenAccelerateWindow(game);
                }
                catch (Exception)
                {
                    OpenAccelerateWindow(game);
                }
            };

            buttonPanel.Children.Add(quickAccelerateButton);
            hoverOverlay.Child = buttonPanel;
            
            // 添加卡片点击事件
            hoverOverlay.MouseLeftButtonDown += (s, e) => {
                // Marking the press handled keeps it from reaching the card's own
                // MouseLeftButtonDown handler, which would otherwise open the accelerate window as
                // well.
                e.Handled = true;
                
                if (TipsBanner != null) TipsBanner.Visibility = Visibility.Hidden;
                if (TipsBackground != null) TipsBackground.Visibility = Visibility.Hidden;
                if (TipsText != null) TipsText.Visibility = Visibility.Hidden;
                if (GameLinksPanel1 != null) GameLinksPanel1.Visibility = Visibility.Hidden;
                if (GameLinksPanel2 != null) GameLinksPanel2.Visibility = Visibility.Hidden;
                
                // Unlike the quick button, this path switches to tab 2 even when no server and
                // node are saved.
                MainTabControl.SelectedIndex = 2;
                SuccessPageTitle.Text = game.name;

                try
                {
                    var bitmap = LoadGameImage(game.imageUrl);
                    if (bitmap != null)
                    {
                        SuccessPageImage.Source = bitmap;
                    }
                }
                catch (Exception) { }
                
                try
                {
                    // A missing or malformed file reads as the default config, with no saved
                    // selection.
                    dynamic gamesConfig = ConfigManager.ReadGamesJsonObject();
                    // Everything below, including the stored selection and both requests, runs
                    // only when ServerInfoText is found. Any exception is swallowed, leaving the
                    // tab switch and title above in place.
                    var serverInfoText = this.FindName("ServerInfoText") as TextBlock;
                    if (serverInfoText != null)
                    {
                        // With a saved server and node the current selection is filled in and the
                        // request carries text "name(server)"; without one the selection is
                        // cleared to null and text is the bare name.
                        if (gamesConfig?.servers?[0]?.game_nodes?[game.name] != null)
                        {
                            // The two names are read again from the same entry, and either one
                            // falls back to an empty string, which sends control to the cleared
                            // branch below.
                            string serverName = gamesConfig.servers?[0]?.game_nodes?[game.name]?.server_name ?? "";
                            string nodeName = gamesConfig.servers?[0]?.game_nodes?[game.name]?.node_name ?? "";
                            
                            if (!string.IsNullOrEmpty(serverName) && !string.IsNullOrEmpty(nodeName))
                            {
                                string mode = GlobalData.Instance.GameMo == 1 ? "模式一" : "模式二";
                                serverInfoText.Text = $"{serverName} - {nodeName} - {mode}";

                                GlobalData.Instance.CurrentGameName = game.name;
                                GlobalData.Instance.CurrentServerName = serverName;
                                GlobalData.Instance.CurrentNodeName = nodeName;
                                
                                // Both branches use the same port pair, packet number, serial and
                                // null tail fields. Only the text argument differs.
                                DllApi.SendRequest(
                                    3001, 8876,
                                    packetNo: 31,
                                    packetTotal: 0,
                                    text: game.name + $"({serverName})",
                                    binary: null,
                                    serial: -1,
                                    remainingTime: null,
                                    remainingTraffic: null,
                                    expiryTime: null,
                                    forcedLogoutTime: null);
                                // Returning here skips the cleared-selection branch that follows.
                                return;
                            }
                        }
                        // Reached when the entry is missing or either name is empty. The game is
                        // still recorded as current, with server and node reset.
                        serverInfoText.Text = "请选择区服节点";
                        GlobalData.Instance.CurrentGameName = game.name;
                        GlobalData.Instance.CurrentServerName = null;
                        GlobalData.Instance.CurrentNodeName = null;
                        DllApi.SendRequest(
                                        3001, 8876,
                                        packetNo: 31,
                                        packetTotal: 0,
                                        text: game.name ?? "",
                                        binary: null,
                                        serial: -1,
                                        remainingTime: null,
                                        remainingTraffic: null,
                                        expiryTime: null,
                                        forcedLogoutTime: null);
                    }
                }
                catch (Exception) { }
            };

            // 创建删除按钮
            var deleteButton = new System.Windows.Controls.Button
            {
                Content = "✕",
                FontSize = 14,
                Width = 28,
                Height = 28,
                Style = (Style)FindResource("CircularButtonStyle"),
                Background = new SolidColorBrush(Color.FromArgb(100, 128, 128, 128)),
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 8, 0),
                Visibility = Visibility.Collapsed
            };

            // 添加删除按钮点击事件
            deleteButton.Click += (s, e) =>
            {
                // Remove returns false when this instance is no longer in _games. In that case
                // nothing is saved or refreshed.
                e.Handled = true;
                if (_games.Remove(game))
                {
                    SaveGames();
                    // The list is saved before the cards are refreshed from _games.
                    UpdateGameCards();
                }
            };

            // With wrapping and a 15 margin, long names take several lines that grow upward from
            // the bottom edge.
            var title = new TextBlock
            {
                Text = game.name,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(15),
                VerticalAlignment = VerticalAlignment.Bottom
            };

            grid.Children.Add(image);
            grid.Children.Add(overlay);
            grid.Children.Add(hoverOverlay);
            grid.Children.Add(title);
            // Added last, the delete button sits above the hover layer and title, so it stays
            // clickable while the layer is shown.
            grid.Children.Add(deleteButton);

            card.Child = grid;

            // 悬停效果
            bool isMouseOver = false;

            // Each enter makes the layer visible immediately, then fades its opacity toward 1 from
            // its current value. Re-entering during a fade-out therefore resumes from partway
            // instead of restarting at 0.
            card.MouseEnter += (s, e) => {
                isMouseOver = true;
                hoverOverlay.Visibility = Visibility.Visible;
                deleteButton.Visibility = Visibility.Visible;

                // 遮罩层动画
                var overlayAnimation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                // BeginAnimation replaces any running opacity animation, including a fade-out
                // whose Completed handler has not fired yet.
                hoverOverlay.BeginAnimation(UIElement.OpacityProperty, overlayAnimation);
                
                var scaleAnimation = new DoubleAnimation
                {
                    To = 1.04,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                // One animation drives both axes, so the card scales uniformly.
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                
                // A new shadow is created on each enter and removed again on leave.
                card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    Direction = 315,
                    BlurRadius = 20,
                    ShadowDepth = 10,
                    Opacity = 0.5
                };
            };

            card.MouseLeave += (s, e) => {
                // The flag is cleared before the fade starts. The Completed check below reads it
                // only once the fade ends.
                isMouseOver = false;
                deleteButton.Visibility = Visibility.Collapsed;

                var overlayAnimation = new DoubleAnimation
                {
                    To = 0.0,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                // If the mouse comes back within the 200 ms fade, isMouseOver is true again and
                // the layer is not collapsed under the cursor.
                overlayAnimation.Completed += (sender, args) => {
                    if (!isMouseOver) {
                        hoverOverlay.Visibility = Visibility.Collapsed;
                    }
                };
                hoverOverlay.BeginAnimation(UIElement.OpacityProperty, overlayAnimation);
                
                var scaleAnimation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                // Scale returns to 1.0 from wherever the enter animation had reached, so a quick
                // leave shrinks back from the partial zoom.
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                
                card.Effect = null;
            };

            // 点击卡片时直接打开加速界面
            card.MouseLeftButtonDown += (s, e) =>
            {
                // This runs only for presses that no child has marked handled. The hover layer,
                // shown whenever the mouse is over the card, and both buttons mark theirs.
                OpenAccelerateWindow(game);
            };

            return card;
        }
    }
}
