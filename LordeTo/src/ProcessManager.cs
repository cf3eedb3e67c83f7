namespace LordeTo
{
    /// <summary>
    /// 模式一的游戏进程监控。No code starts a monitor, so there is nothing to stop; the mode-1
    /// teardown in AccelerationStopHandler still calls StopMonitoring as its third step.
    /// </summary>
    public class ProcessManager
    {
        public static ProcessManager Instance { get; } = new ProcessManager();

        private ProcessManager()
        {
        }

        /// <summary>
        /// 停止进程监控：没有启动过监控，所以什么也不做
        /// </summary>
        public void StopMonitoring()
        {
        }
    }
}
