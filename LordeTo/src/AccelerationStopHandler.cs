/*
 * Stops an active acceleration session and returns the main window to its idle look.
 * StopAcceleration runs three stages in order: first the proxy teardown chosen by
 * GlobalData.Instance.GameMoshi on a thread-pool thread, then timer shutdown, then a UI and
 * GlobalData reset on the dispatcher. A single catch at the top shows an error box for any
 * failure. A failure also skips every later stage, so a failed teardown leaves the timers and UI
 * as they were.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LordeTo
{
    public class AccelerationStopHandler
    {

        public static async Task StopAcceleration()
        {
            try
            {

                LogStopInfo();
                await Task.Run(() =>
                {


                    // Mode "1" undoes two proxy calls, process monitoring and the DNS proxy
                    // setting, while mode "2" calls only StopProxy2; any other value, null
                    // included, skips teardown but still reaches the later stages.
                    if (GlobalData.Instance.GameMoshi == "1")
                    {
                        AccelerateCore.StopProxy1();
                        AccelerateCore.DelProcessProxy1();
                        ProcessManager.Instance.StopMonitoring();
                        AccelerateCore.SetDnsProxy("");
                    }
                    else if (GlobalData.Instance.GameMoshi == "2")
                    {
                        AccelerateCore.StopProxy2();
                    }

                });


                StopServices();


                await ResetUIState();
            }
            catch (Exception)
            {
                MessageBox.Show("停止加速时出错，请重试", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void LogStopInfo()
        {
        }

        private static void StopServices()
        {

            // The null check makes a second call harmless, and clearing the field after Stop means
            // later code sees no timer rather than a stopped one.
            if (GlobalData.Instance.AccelerationTimer != null)
            {
                GlobalData.Instance.AccelerationTimer.Stop();
                GlobalData.Instance.AccelerationTimer = null;
            }

            AccelerateTimer.Instance.Stop();
        }

        private static async Task ResetUIState()
        {
            // WPF elements may only be touched on the UI thread, so the lookups and the flag
            // updates share one dispatcher call; awaiting it delays completion until the reset is
            // done.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                if (mainWindow != null)
                {
                    var accelerateButton = mainWindow.FindName("AccelerateButton") as System.Windows.Controls.Button;
                    if (accelerateButton != null)
                    {
                        accelerateButton.Content = "开始加速";
                        // progressBar is a named part of the button's control template, so it is
                        // found through Template.FindName with the button as templated parent, not
                        // through the window.
                        var progressBar = accelerateButton.Template.FindName("progressBar", accelerateButton) as System.Windows.Controls.Border;
                        if (progressBar != null)
                        {
                            // Passing null removes any running Width animation; without it the
                            // animated value would keep overriding the Width of 0 set next.
                            progressBar.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, null);
                            progressBar.Width = 0;
                        }
                    }

                    var delayLabel = mainWindow.FindName("DelayLabel") as System.Windows.Controls.TextBlock;
                    if (delayLabel != null)
                    {
                        delayLabel.Text = "0ms";
                    }

                    var trafficLabel = mainWindow.FindName("TrafficLabel") as System.Windows.Controls.TextBlock;
                    if (trafficLabel != null)
                    {
                        trafficLabel.Text = "0KB";
                    }

                    // Cards are expected as Border, then Grid, then an inner Border, then
                    // StackPanel, then Button; each Button in that nesting is reset and children
                    // of other shapes are skipped silently.
                    var gameCardsPanel = mainWindow.FindName("GameCardsPanel") as System.Windows.Controls.WrapPanel;
                    if (gameCardsPanel != null)
                    {
                        foreach (var child in gameCardsPanel.Children)
                        {
                            if (child is System.Windows.Controls.Border gameCard)
                            {
                                if (gameCard.Child is System.Windows.Controls.Grid gameCardGrid)
                                {
                                    foreach (var gridChild in gameCardGrid.Children)
                                    {
                                        if (gridChild is System.Windows.Controls.Border accelerateOverlay)
                                        {
                                            if (accelerateOverlay.Child is System.Windows.Controls.StackPanel stackPanel)
                                            {
                                                foreach (var stackChild in stackPanel.Children)
                                                {
                                                    if (stackChild is System.Windows.Controls.Button cardAccelerateButton)
                                                    {
                                                        cardAccelerateButton.Content = "立即加速";
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    mainWindow.SetAnimationState(false);

                    mainWindow.DisableScreenshotTranslateHotkey();
                }


                // These flags are reset even when no MainWindow is open, so global state reads as
                // stopped regardless of the UI.
                GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;
                GlobalData.Instance.IsAccelerationActive = false;
            });
        }
    }
}
