/*
 * Counts down the remaining time held in GlobalData.TimeDisplay once per second while the billing
 * mode is 2. Start creates a System.Threading.Timer that fires immediately and then every 1000 ms
 * on a thread-pool thread. Each tick parses the hours, minutes and seconds strings, subtracts one
 * second, and posts the reformatted strings to the UI dispatcher. When the total reaches zero, the
 * tick clears GlobalData.IsTimerRunning and stops its own timer. The countdown has no separate
 * counter: the display strings are the time remaining, so whatever writes them sets the countdown.
 */
using System;
using System.Threading;
using System.Windows;

namespace LordeTo
{
    public class TimeDisplayTimer
    {
        private Timer _timer;
        private static TimeDisplayTimer _instance;
        private bool _isRunning;
        private DateTime _lastTickTime;
        private int _tickCount;

        public static TimeDisplayTimer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new TimeDisplayTimer();
                }
                return _instance;
            }
        }

        /// <summary>
        /// No timer exists until Start; Stop disposes it and the next Start creates a new one.
        /// </summary>
        private TimeDisplayTimer()
        {
            _isRunning = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread; errors are swallowed so the timer keeps firing.
        /// </summary>
        private void Timer_Tick(object state)
        {
            try
            {
                DateTime now = DateTime.Now;
                if (_lastTickTime != default(DateTime))
                {
                    _tickCount++;
                }
                _lastTickTime = now;

                // 如果计费模式为2，更新倒计时显示
                if (GlobalData.Instance.BillingMode == 2)
                {
                    UpdateRemainingTime();
                }
            }
            catch (Exception)
            {
            }
        }

        private void UpdateRemainingTime()
        {
            try
            {
                // 更新主窗口的倒计时显示
                if (GlobalData.Instance.TimeDisplay != null)
                {
                    // 计算剩余时间
                    int hours = int.Parse(GlobalData.Instance.TimeDisplay.Hours);
                    int minutes = int.Parse(GlobalData.Instance.TimeDisplay.Minutes);
                    int seconds = int.Parse(GlobalData.Instance.TimeDisplay.Seconds);

                    // 计算总秒数
                    int totalSeconds = hours * 3600 + minutes * 60 + seconds;

                    if (totalSeconds > 0)
                    {
                        totalSeconds--;

                        // 重新计算时分秒
                        hours = totalSeconds / 3600;
                        minutes = (totalSeconds % 3600) / 60;
                        seconds = totalSeconds % 60;

                        // 更新全局数据
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // D4 pads hours to four digits (12 becomes "0012"); minutes and
                            // seconds get two.
                            GlobalData.Instance.TimeDisplay.Hours = hours.ToString("D4");
                            GlobalData.Instance.TimeDisplay.Minutes = minutes.ToString("D2");
                            GlobalData.Instance.TimeDisplay.Seconds = seconds.ToString("D2");
                        }));
                    }
                    else
                    {
                        // 倒计时结束
                        GlobalData.Instance.IsTimerRunning = false;
                        // The timer is disposed from inside its own callback.
                        Stop();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Start()
        {
            if (!_isRunning)
            {
                // A due time of 0 means the first second is subtracted right after Start.
                _timer = new Timer(Timer_Tick, null, 0, 1000);
                _isRunning = true;
                _lastTickTime = DateTime.Now;
                _tickCount = 0;
            }
        }

        public void Stop()
        {
            // Disposing stops further callbacks; a tick already running may still finish.
            if (_isRunning && _timer != null)
            {
                _timer.Dispose();
                _timer = null;
                _isRunning = false;
            }
        }

        public bool IsRunning => _isRunning;
    }
}
