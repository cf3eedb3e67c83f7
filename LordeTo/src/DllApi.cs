using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LordeTo
{
    /// <summary>
    /// 原生网络库 netclient.dll（32位，与 LordeTo.exe 放在同一目录）的封装：
    /// TCP 客户端、线程池和重连/心跳例程。所有导出和回调都是 stdcall。
    /// </summary>
    public static class DllApi
    {
        private const string DllName = "netclient.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnReceiveDelegate(IntPtr pSender, int dwConnID, IntPtr pData, int iLength);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnCloseDelegate(IntPtr pSender, int dwConnID, int enOperation, int iErrorCode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnConnectDelegate(IntPtr pSender, int dwConnID);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnReconnectionDelegate(int status);

        // 线程池任务：pTask 指向原生任务结构体，用 SocketTask.GetTaskFromPtr 读取
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void TaskProcDelegate(IntPtr pTask);

        // 线程池回调（调用方都传 null）
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnThreadPoolStartupDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnThreadPoolShutdownDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnWorkerThreadStartDelegate(int threadId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnWorkerThreadEndDelegate(int threadId);

        // 已交给原生线程池、尚未执行的任务委托；保持引用，防止被垃圾回收
        private static readonly HashSet<TaskProcDelegate> _pendingTasks = new HashSet<TaskProcDelegate>();

        /// <summary>
        /// 连接服务器（async 为 false 时同步连接），连接失败返回 false
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern bool TcpClientStart(string address, int port, bool async,
            OnReceiveDelegate onReceive, OnCloseDelegate onClose, OnConnectDelegate onConnect, bool smartConfig);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        private static extern bool TcpClientSend(byte[] data, int length);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "SubmitTask")]
        private static extern bool NativeSubmitTask(TaskProcDelegate fn, IntPtr pSender, int dwConnID, IntPtr pBuffer, int iLength,
            int bufferType, IntPtr wParam, IntPtr lParam, int dwMaxWait);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartThreadPool(OnThreadPoolStartupDelegate onStartup, OnThreadPoolShutdownDelegate onShutdown,
            OnWorkerThreadStartDelegate onWorkerThreadStart, OnWorkerThreadEndDelegate onWorkerThreadEnd);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CloseThreadPool(int maxWaitMilliseconds);

        /// <summary>
        /// 启动重连/心跳例程：每 intervalSeconds 秒在断线时重连，然后以连接状态（1 已连接，0 未连接）调用回调
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool Echs_TcpClient_ReConnection(int intervalSeconds, int callbackAddress);

        /// <summary>
        /// 按 TcpPacket 的帧格式组一个请求包并发送
        /// </summary>
        /// <param name="protocol">业务ID</param>
        /// <param name="flag">帧头标志（固定 8876）</param>
        /// <param name="packetNo">当前包编号（子命令）</param>
        /// <param name="packetTotal">总包编号</param>
        /// <param name="text">上行文本数据</param>
        /// <param name="binary">二进制数据</param>
        /// <param name="serial">流水号</param>
        /// <param name="remainingTime">剩余时长</param>
        /// <param name="remainingTraffic">剩余流量</param>
        /// <param name="expiryTime">过期时间</param>
        /// <param name="forcedLogoutTime">强制注销时间</param>
        public static bool SendRequest(int protocol, int flag, int packetNo, int packetTotal, string text, byte[] binary = null, int serial = -1,
            string remainingTime = null, string remainingTraffic = null, string expiryTime = null, string forcedLogoutTime = null)
        {
            byte[] frame = TcpPacket.Build(protocol, flag, packetNo, packetTotal, text, binary, serial, remainingTime, remainingTraffic, expiryTime, forcedLogoutTime);
            return TcpClientSend(frame, frame.Length);
        }

        /// <summary>
        /// 把任务交给原生线程池；bufferType 0 表示复制 pBuffer。
        /// fn 包在一个委托里，该委托在任务执行完之前一直被引用。
        /// </summary>
        public static bool SubmitTask(TaskProcDelegate fn, IntPtr pSender, int dwConnID, IntPtr pBuffer, int iLength,
            int bufferType, IntPtr wParam, IntPtr lParam, int dwMaxWait)
        {
            TaskProcDelegate wrapper = null;
            wrapper = pTask =>
            {
                try
                {
                    fn(pTask);
                }
                finally
                {
                    lock (_pendingTasks)
                    {
                        _pendingTasks.Remove(wrapper);
                    }
                }
            };

            lock (_pendingTasks)
            {
                _pendingTasks.Add(wrapper);
            }
            bool submitted = NativeSubmitTask(wrapper, pSender, dwConnID, pBuffer, iLength, bufferType, wParam, lParam, dwMaxWait);
            if (!submitted)
            {
                lock (_pendingTasks)
                {
                    _pendingTasks.Remove(wrapper);
                }
            }
            return submitted;
        }
    }
}
