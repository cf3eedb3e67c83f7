/*
 * Styles a WinForms menu with a flat dark renderer and handles several main-window buttons and tab
 * changes. The upgrade button shows a modal login window if the user is not logged in. Otherwise
 * it opens a recharge window without blocking and subscribes to two static TcpClientHandler
 * events. Once both events have fired, in either order, it checks the first game, first server and
 * first exclusive card through that window's dispatcher. A TaskCompletionSource links this
 * selection run, the window's Closed handler and a 5000 ms timeout.
 */
using System;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using LordeTo.Models;
using System.Net.Http;
using System.ComponentModel;
using System.Windows.Input;
using System.Linq;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Timer = System.Threading.Timer;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using WinForms = System.Windows.Forms;
using Image = System.Windows.Controls.Image;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Drawing;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;
using System.Drawing.Imaging;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Rectangle = System.Drawing.Rectangle;
using System.Threading;
using Formatting = Newtonsoft.Json.Formatting;
using System.Diagnostics.CodeAnalysis;

namespace LordeTo
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // 自定义渲染器类
        private class CustomToolStripRenderer : WinForms.ToolStripProfessionalRenderer
        {
            /// <summary>
            /// Passing CustomColorTable to the base renderer makes the professional renderer take
            /// selection and border colors from that table.
            /// </summary>
            public CustomToolStripRenderer() : base(new CustomColorTable())
            {
            }

            protected override void OnRenderMenuItemBackground(WinForms.ToolStripItemRenderEventArgs e)
            {
                // Unselected items keep the base background, so only the selected item gets the
                // custom fill and text color.
                if (!e.Item.Selected)
                {
                    base.OnRenderMenuItemBackground(e);
                    return;
                }

                // Uses the same color the color table gives selected items, so the fill matches
                // the table's selection entries.
                using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(26, 29, 35)))
                {
                    e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
                }

                // ForeColor is set while the background is painted, so OnRenderItemText reads the
                // new color for this item's text.
                if (e.Item is System.Windows.Forms.ToolStripMenuItem menuItem)
                {
                    menuItem.ForeColor = System.Drawing.Color.FromArgb(255, 193, 7);
                }
            }

            /// <summary>
            /// Draws the text itself instead of calling the base method: centered vertically, with
            /// the left edge fixed 12 pixels inside the content rectangle.
            /// </summary>
            protected override void OnRenderItemText(System.Windows.Forms.ToolStripItemTextRenderEventArgs e)
            {
                // 计算文本位置
                var rect = e.Item.ContentRectangle;
                var textSize = e.Graphics.MeasureString(e.Text, e.Item.Font);
                // Example: a content rectangle 22 pixels high and a measured text height of 16
                // give y = Top + 3.
                var y = rect.Top + (rect.Height - textSize.Height) / 2;

                using (var brush = new System.Drawing.SolidBrush(e.Item.ForeColor))
                {
                    e.Graphics.DrawString(e.Text, e.Item.Font, brush, rect.Left + 12, y);
                }

                e.TextRectangle = System.Drawing.Rectangle.Empty;
            }
        }

        // 自定义颜色表
        private class CustomColorTable : WinForms.ProfessionalColorTable
        {
            /// <summary>
            /// The selected fill, both gradient ends and the item border use one color, so a
            /// selected item shows as a single flat block; the outer menu border has its own color.
            /// </summary>
            public override System.Drawing.Color MenuItemSelected => System.Drawing.Color.FromArgb(26, 29, 35);
            public override System.Drawing.Color MenuItemSelectedGradientBegin => System.Drawing.Color.FromArgb(26, 29, 35);
            public override System.Drawing.Color MenuItemSelectedGradientEnd => System.Drawing.Color.FromArgb(26, 29, 35);
            public override System.Drawing.Color MenuItemBorder => System.Drawing.Color.FromArgb(26, 29, 35);
            public override System.Drawing.Color MenuBorder => System.Drawing.Color.FromArgb(13, 15, 21);
        }

        private async void UpgradeExclusiveButton_Click(object sender, RoutedEventArgs e)
        {
            // 检查登录状态
            if (!GlobalData.Instance.IsLoggedIn)
            {
                // ShowDialog blocks, so the mask is collapsed only after the login window closes.
                // The method then returns without opening the recharge window, even after a
                // successful login.
                var loginWindow = new LoginWindow { Owner = this };
                MaskLayer.Visibility = Visibility.Visible;
                loginWindow.ShowDialog();
                MaskLayer.Visibility = Visibility.Collapsed;
                return;
            }

            var rechargeWindow = new RechargeWindow(this, true);
            MaskLayer.Visibility = Visibility.Visible;

            // 使用 TaskCompletionSource 等待事件完成
            var tcs = new TaskCompletionSource<bool>();
            // These flags are captured by the local functions below, which share them across both
            // event handlers.
            bool priceConfigReceived = false;
            bool gameListReceived = false;
            bool autoSelectionStarted = false; // 防止重复触发

            EventHandler<TcpClientHandler.RechargePriceConfig> priceConfigHandler = null;
            EventHandler<List<TcpClientHandler.ExclusiveGameData>> gameListHandler = null;

            // Runs the selection sequence at most once, and only after both events have arrived.
            // The first handler to arrive returns at once; the second one starts the sequence.
            async Task CheckAndAutoSelect()
            {
                if (priceConfigReceived && gameListReceived && !autoSelectionStarted)
                {
                    autoSelectionStarted = true;
                    // Any exception in the sequence is swallowed, and the finally block still
                    // completes tcs, so the click handler resumes.
                    try
                    {
                        await Task.Delay(100);

                        // 先选择游戏
                        var gameRadioButtons = await rechargeWindow.Dispatcher.InvokeAsync(() =>
                            RechargeWindow.FindVisualChildren<RadioButton>(rechargeWindow)
                                .Where(rb => rb.GroupName == "GameSelection")
                                .ToList());

                        // When no game button exists yet, the sequence stops here, but finally
                        // still marks tcs complete.
                        if (gameRadioButtons.Count == 0)
                        {
                            return;
                        }

                        await rechargeWindow.Dispatcher.InvokeAsync(() =>
                            gameRadioButtons[0].IsChecked = true);

                        // 等待游戏选择完成，触发服务器列表更新
                        await Task.Delay(150);

                        // 再选择服务器
                        var serverRadioButtons = await rechargeWindow.Dispatcher.InvokeAsync(() =>
                            RechargeWindow.FindVisualChildren<RadioButton>(rechargeWindow)
                                .Where(rb => rb.GroupName == "ServerSelection")
                                .ToList());

                        if (serverRadioButtons.Count == 0)
                        {
                            return;
                        }

                        await rechargeWindow.Dispatcher.InvokeAsync(() =>
                            serverRadioButtons[0].IsChecked = true);

                        // 等待服务器选择完成
                        await Task.Delay(150);

                        // 最后选择专属卡
                        await rechargeWindow.Dispatcher.InvokeAsync(() =>
                        {
                            // A null ExclusiveCards makes the comparison false, so neither null
                            // nor empty sets a card.
                            if (rechargeWindow.ExclusiveCards?.Count > 0)
                            {
                                rechargeWindow.SelectedCard = rechargeWindow.ExclusiveCards[0];
                            }
                        });
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        tcs.TrySetResult(true); // 无论成功与否，都标记完成
                    }
                }
            }

            // 使用命名方法创建事件处理程序
            async void HandlePriceConfig(object s, TcpClientHandler.RechargePriceConfig config)
            {
                // The payload is not used; only the arrival of the event matters.
                priceConfigReceived = true;
                await CheckAndAutoSelect();
            }

            async void HandleGameList(object s, List<TcpClientHandler.ExclusiveGameData> gameData)
            {
                gameListReceived = true;
                await CheckAndAutoSelect();
            }

            // 保存处理程序引用以便后续移除
            priceConfigHandler = HandlePriceConfig;
            gameListHandler = HandleGameList;

            // The events are static and outlive the window, so these handlers must be removed when
            // it closes.
            TcpClientHandler.OnPriceConfigUpdated += priceConfigHandler;
            TcpClientHandler.OnExclusiveGameDataReceived += gameListHandler;

            // Unsubscribing stops later events from acting on a closed window. TrySetCanceled has
            // no effect if the selection already completed tcs.
            rechargeWindow.Closed += (s, args) =>
            {
                TcpClientHandler.OnPriceConfigUpdated -= priceConfigHandler;
                TcpClientHandler.OnExclusiveGameDataReceived -= gameListHandler;
                tcs.TrySetCanceled();
            };

            // Subscribing before Show means events raised while the window loads are still seen.
            rechargeWindow.Show();

            // 等待异步操作完成
            try
            {
                // WhenAny returns whichever task finishes first and does not rethrow a canceled
                // task. After 5 s the click handler returns, but the event subscriptions stay
                // until the window closes.
                await Task.WhenAny(
                    tcs.Task,
                    Task.Delay(5000)
                );
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Repeated calls are harmless; after the first call the field is null and nothing happens.
        /// </summary>
        public void StopProgressTimer()
        {
            if (_progressBackgroundTimer != null)
            {
                _progressBackgroundTimer.Dispose();
                _progressBackgroundTimer = null;
            }
        }

        private void CustomerServiceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the link cannot be opened, the exception message is shown in a message box.
                System.Diagnostics.Process.Start("https://wpa.qq.com/msgrd?v=3&uin=10000000&site=qq&menu=yes");
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开客服链接：" + ex.Message);
            }
        }

        private void MainTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that also bubbles up from selectors inside the
            // tabs; this check ignores sources that are not a TabControl.
            if (e.Source is System.Windows.Controls.TabControl tabControl)
            {
                if (tabControl.SelectedIndex == 0 &&
                    (GlobalData.Instance.IsAccelerationActive ||
                     GlobalData.Instance.AccelerationState == AccelerationState.Accelerating))
                {
                    // While acceleration is active or in progress, selecting the first tab is
                    // redirected to the third tab (index 2).
                    tabControl.SelectedIndex = 2;
                }
            }
        }
    }
}
